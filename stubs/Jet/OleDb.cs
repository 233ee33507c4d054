// Stand-in for the Jet OLE DB provider (Mono has no System.Data.OleDb): the classes and members
// the restore code calls, over Mono.Data.Sqlite. The connection string's Data Source is a SQLite
// file; the Jet dialect the code sends is translated: CREATE/DROP PROC as views, #date# literals
// (en-US) to the stored 'yyyy-MM-dd HH:mm:ss' form, IsNull and First as functions, ? parameters by
// position and reserved words after a dot.
using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	internal class OleDbConnection : IDisposable
	{
		internal SqliteConnection sqlite;

		static OleDbConnection()
		{
			SqliteFunction.RegisterFunction(typeof(JetIsNull));
			SqliteFunction.RegisterFunction(typeof(JetFirst));
		}

		public OleDbConnection() { }

		public OleDbConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString { get; set; }

		public ConnectionState State
		{
			get { return (sqlite == null) ? ConnectionState.Closed : sqlite.State; }
		}

		public void Open()
		{
			Match m = Regex.Match(ConnectionString ?? "", @"Data Source=([^;]+)", RegexOptions.IgnoreCase);
			if (!m.Success || !IO.File.Exists(m.Groups[1].Value))
				throw new InvalidOperationException("Could not find file '" + (m.Success ? m.Groups[1].Value : "") + "'.");
			sqlite = new SqliteConnection("Data Source=" + m.Groups[1].Value + ";Version=3;DateTimeFormat=ISO8601");
			sqlite.Open();
		}

		public void Close()
		{
			if (sqlite != null)
				sqlite.Close();
		}

		public void Dispose()
		{
			Close();
		}
	}

	internal class OleDbParameterCollection
	{
		internal ArrayList values = new ArrayList();

		public void AddWithValue(string parameterName, object value)
		{
			values.Add(value);
		}
	}

	internal class OleDbCommand : IDisposable
	{
		private OleDbParameterCollection parameters = new OleDbParameterCollection();

		public OleDbCommand() { }

		public OleDbCommand(string cmdText, OleDbConnection connection)
		{
			CommandText = cmdText;
			Connection = connection;
		}

		public OleDbConnection Connection { get; set; }
		public string CommandText { get; set; }
		public OleDbParameterCollection Parameters { get { return parameters; } }

		internal SqliteCommand Prepare()
		{
			if (Connection == null || Connection.State != ConnectionState.Open)
				throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
			SqliteCommand cmd = Connection.sqlite.CreateCommand();
			cmd.CommandText = Translate(CommandText);
			foreach (object value in parameters.values)
				cmd.Parameters.Add(new SqliteParameter { Value = value });
			return cmd;
		}

		/// <summary>
		/// Turns the Jet statement into SQLite's dialect.
		/// </summary>
		internal static string Translate(string sql)
		{
			sql = Regex.Replace(sql, @"^\s*CREATE\s+PROC\b", "CREATE VIEW", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"^\s*DROP\s+PROC\b", "DROP VIEW", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"#([^#']+)#", m => "'" + DateTime.Parse(m.Groups[1].Value, new CultureInfo("en-US")).ToString("yyyy-MM-dd HH:mm:ss") + "'");
			sql = Regex.Replace(sql, @"\[(\w+)\.(\w+)\]", "[$1].[$2]");
			sql = Regex.Replace(sql, @"\.(Delete)\b", ".[$1]", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\bIsNull\s*\(", "JetIsNull(", RegexOptions.IgnoreCase);
			return sql;
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(Prepare().ExecuteReader());
		}

		public OleDbDataReader ExecuteReader(CommandBehavior behavior)
		{
			return new OleDbDataReader(Prepare().ExecuteReader(behavior));
		}

		public int ExecuteNonQuery()
		{
			return Prepare().ExecuteNonQuery();
		}

		public void Dispose() { }
	}

	/// <summary>
	/// Reads values the way the Jet provider types them: whole numbers, doubles and dates.
	/// </summary>
	internal class OleDbDataReader : IDisposable
	{
		private DbDataReader reader;

		internal OleDbDataReader(DbDataReader dr)
		{
			reader = dr;
		}

		public bool HasRows { get { return reader.HasRows; } }
		public bool Read() { return reader.Read(); }
		public int GetOrdinal(string name) { return reader.GetOrdinal(name); }
		public object GetValue(int i) { return reader.GetValue(i); }
		public int GetInt32(int i) { return Convert.ToInt32(reader.GetValue(i)); }
		public double GetDouble(int i) { return Convert.ToDouble(reader.GetValue(i)); }
		public string GetString(int i) { return (string)reader.GetValue(i); }

		public DateTime GetDateTime(int i)
		{
			object value = reader.GetValue(i);
			return (value is DateTime) ? (DateTime)value : DateTime.Parse((string)value, CultureInfo.InvariantCulture);
		}

		public DataTable GetSchemaTable()
		{
			DataTable schema = new DataTable();
			schema.Columns.Add("ColumnName", typeof(string));
			for (int i = 0; i < reader.FieldCount; i++)
				schema.Rows.Add(reader.GetName(i));
			return schema;
		}

		public void Close() { reader.Close(); }
		public void Dispose() { reader.Dispose(); }
	}

	internal class OleDbDataAdapter
	{
		public OleDbDataAdapter() { }

		public OleDbDataAdapter(OleDbCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}

		public OleDbCommand SelectCommand { get; set; }

		public int Fill(DataTable dataTable)
		{
			using (SqliteDataReader dr = SelectCommand.Prepare().ExecuteReader())
			{
				dataTable.Load(dr);
			}
			return dataTable.Rows.Count;
		}

		public int Fill(DataSet dataSet, string srcTable)
		{
			DataTable table = dataSet.Tables.Contains(srcTable) ? dataSet.Tables[srcTable] : dataSet.Tables.Add(srcTable);
			return Fill(table);
		}
	}

	/// <summary>
	/// Jet's IsNull(x), a keyword in SQLite and so renamed: true (-1) when x is null.
	/// </summary>
	[SqliteFunction(Name = "JetIsNull", Arguments = 1, FuncType = FunctionType.Scalar)]
	internal class JetIsNull : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			return (args[0] == null || args[0] is DBNull) ? -1 : 0;
		}
	}

	/// <summary>
	/// Jet's First(x): the value of the first row of the group.
	/// </summary>
	[SqliteFunction(Name = "First", Arguments = 1, FuncType = FunctionType.Aggregate)]
	internal class JetFirst : SqliteFunction
	{
		public override void Step(object[] args, int stepNumber, ref object contextData)
		{
			if (stepNumber == 1)
				contextData = args[0];
		}

		public override object Final(object contextData)
		{
			return contextData;
		}
	}
}
