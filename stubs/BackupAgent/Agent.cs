// Stand-in for the backup side of the client, which the restore side reads after: it writes the
// settings key, creates the catalog (backup.mdb, a SQLite file, from the schema that ships with
// 001_RBDeleteControl) and backs up files into named sets, writing each file's archive (zip with
// the file's key, then encrypted by the item's encrypt method) to the vault folder and its rows
// to the catalog.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using Mono.Data.Sqlite;

namespace BackupAgent
{
	public class Agent
	{
		public const string SettingsKey = @"Software\FennoVik, Inc.\Remote Backup\Settings";
		public const string DateFormat = "yyyy-MM-dd HH:mm:ss";

		public string ClientDB;
		public string Vault;

		/// <summary>
		/// Where BackupLocation rows say the archive is kept: server, local, cloud, copy-to-disk.
		/// </summary>
		public string BackupLocation = "1000";

		private static RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

		public Agent(string strClientDB)
		{
			ClientDB = strClientDB;
			Vault = Path.Combine(strClientDB, "vault");
		}

		public string DBPath { get { return Path.Combine(ClientDB, "backup.mdb"); } }

		/// <summary>
		/// Writes the settings key and creates an empty catalog with its Preferences row.
		/// </summary>
		public static Agent Init(string strClientDB, string strServerUrl, string strPort, string strUser, string strPassword, string strAccount)
		{
			Agent agent = new Agent(strClientDB);
			Directory.CreateDirectory(agent.Vault);
			string strTemp = Path.Combine(strClientDB, "temp");
			Directory.CreateDirectory(Path.Combine(strTemp, "Cache"));
			Directory.CreateDirectory(Path.Combine(strClientDB, "log"));

			RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey);
			key.SetValue("ClientDB", strClientDB);
			key.SetValue("LogFolder", Path.Combine(strClientDB, "log"));
			key.SetValue("LogLevel", 3);
			key.SetValue("RetryDownload", 3);
			key.SetValue("RestoreFolder", "");
			key.SetValue("Culture", "English US");
			key.SetValue("DBType", 0);
			key.SetValue("UseAccount", "True");
			key.SetValue("SendVersion", "True");
			key.SetValue("UsePassive", "True");
			key.SetValue("ForcePassive", "True");
			key.SetValue("Timeout", 30);

			if (File.Exists(agent.DBPath))
				File.Delete(agent.DBPath);
			SqliteConnection.CreateFile(agent.DBPath);
			string strSchema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.sql"));
			agent.Execute(strSchema);
			agent.Execute("INSERT INTO Preferences (FTPLogin, FTPPassword, ServerURL, FTPPort, Authentication, TempPath, PatchRefPath) VALUES (?, ?, ?, ?, ?, ?, ?)",
				Encrypt(strUser), Encrypt(strPassword), Encrypt(strServerUrl), strPort, Encrypt(strAccount), strTemp, Path.Combine(strClientDB, "patch"));
			return agent;
		}

		/// <summary>
		/// Encrypts a settings or catalog field the way the restore side's DecryptString reads it.
		/// </summary>
		public static string Encrypt(string strIn)
		{
			return new DESBytes.clsDESBytesClass().EncryptBYTES(strIn ?? "");
		}

		private SqliteConnection Open()
		{
			SqliteConnection con = new SqliteConnection("Data Source=" + DBPath + ";Version=3");
			con.Open();
			return con;
		}

		public long Execute(string strSql, params object[] values)
		{
			using (SqliteConnection con = Open())
			using (SqliteCommand cmd = con.CreateCommand())
			{
				cmd.CommandText = strSql;
				foreach (object value in values)
					cmd.Parameters.Add(new SqliteParameter { Value = value ?? DBNull.Value });
				cmd.ExecuteNonQuery();
				cmd.CommandText = "SELECT last_insert_rowid()";
				cmd.Parameters.Clear();
				return (long)cmd.ExecuteScalar();
			}
		}

		/// <summary>
		/// The set's ID, creating the set the first time.
		/// </summary>
		public long SetID(string strSet)
		{
			using (SqliteConnection con = Open())
			using (SqliteCommand cmd = con.CreateCommand())
			{
				cmd.CommandText = "SELECT ID FROM SetNames WHERE Name = ?";
				cmd.Parameters.Add(new SqliteParameter { Value = strSet });
				object id = cmd.ExecuteScalar();
				if (id != null)
					return (long)id;
			}
			// The client keeps each set's schedule under the settings key; the restore reads the
			// FTP settings only when the key has such subkeys.
			Registry.LocalMachine.CreateSubKey(SettingsKey + @"\Sets\" + strSet);
			return Execute("INSERT INTO SetNames (Name) VALUES (?)", strSet);
		}

		/// <summary>
		/// Records a backup run of the set at the given time.
		/// </summary>
		public long AddSet(string strSet, DateTime dtWhen)
		{
			long lngSet = SetID(strSet);
			Execute("INSERT INTO BackupAudit (SetNameID, DateStamp) VALUES (?, ?)", lngSet, dtWhen.ToString(DateFormat));
			return lngSet;
		}

		/// <summary>
		/// The catalog name of a local file: drive Z: stands for the root folder, as under Wine.
		/// </summary>
		public static string CatalogName(string strFile)
		{
			return "Z:" + Path.GetFullPath(strFile).Replace('/', '\\');
		}

		/// <summary>
		/// The client's cache of base versions (Preferences.PatchRefPath\BitBackup).
		/// </summary>
		public string PatchCache { get { return Path.Combine(ClientDB, "patch", "BitBackup"); } }

		/// <summary>
		/// Backs up one file into the set: writes its archive to the vault and its catalog row.
		/// The archive key is new unless one is given. A base version (iPatch 1) is also kept in
		/// the patch cache, as its Patch row says. Returns the catalog ID.
		/// </summary>
		public long Backup(string strSet, string strFile, DateTime dtWhen, int iEncryptMethod, string strKey = null, int iPatch = 0)
		{
			long lngSet = AddSet(strSet, dtWhen);
			long lngID = Store(lngSet, strFile, strFile, dtWhen, iEncryptMethod, strKey ?? NewKey(), iPatch, null);
			if (iPatch == 1)
			{
				string strBase = Path.GetFileName(strFile) + "." + dtWhen.ToString("yyyyMMddHHmmss");
				Directory.CreateDirectory(PatchCache);
				File.Copy(strFile, Path.Combine(PatchCache, strBase), true);
				Execute("INSERT INTO Patch (CatalogID, FileName, SetNameID, BasePatchName, PatchStatus) VALUES (?, ?, ?, ?, 0)", lngID, Filename(strFile), lngSet, strBase);
			}
			return lngID;
		}

		/// <summary>
		/// Backs up a newer version of a file as a bsdiff patch of its latest base version (in any
		/// set), under the base's key (or a key of its own, when one is given) and encrypt method;
		/// the archive's comment is the base's store path. Returns the catalog ID.
		/// </summary>
		public long BackupDelta(string strSet, string strFile, DateTime dtWhen, string strOwnKey = null)
		{
			string strBase, strKey, strBaseStore;
			int iEncryptMethod;
			using (SqliteConnection con = Open())
			using (SqliteCommand cmd = con.CreateCommand())
			{
				cmd.CommandText = "SELECT Patch.BasePatchName, Catalog.Attributes, Catalog.SubFolder || '/' || Catalog.StoreName, Catalog.EncryptMethod FROM Catalog INNER JOIN Patch ON Patch.CatalogID = Catalog.ID WHERE Catalog.Filename = ? AND Catalog.Patch = 1 ORDER BY Catalog.DateStamp DESC LIMIT 1";
				cmd.Parameters.Add(new SqliteParameter { Value = Filename(strFile) });
				using (SqliteDataReader dr = cmd.ExecuteReader())
				{
					if (!dr.Read())
						throw new InvalidOperationException("No base version of " + strFile);
					strBase = Path.Combine(PatchCache, dr.GetString(0));
					string strAttributes = dr.GetString(1);
					strKey = new DESBytes.clsDESBytesClass().DecryptBYTES(ref strAttributes);
					strBaseStore = dr.GetString(2);
					iEncryptMethod = dr.GetInt32(3);
				}
			}
			string strPatch = Path.Combine(ClientDB, "temp", Path.GetFileName(strFile) + ".bsdiff");
			using (System.Diagnostics.Process bsdiff = System.Diagnostics.Process.Start("bsdiff", "\"" + strBase + "\" \"" + strFile + "\" \"" + strPatch + "\""))
			{
				bsdiff.WaitForExit();
				if (bsdiff.ExitCode != 0)
					throw new InvalidOperationException("bsdiff failed for " + strFile);
			}
			long lngID = Store(AddSet(strSet, dtWhen), strFile, strPatch, dtWhen, iEncryptMethod, strOwnKey ?? strKey, 2, strBaseStore);
			File.Delete(strPatch);
			return lngID;
		}

		/// <summary>
		/// Backs up a plug-in item (a SQL Server backup file, a zip of the files of a System State,
		/// Active Directory, VSS or SharePoint backup, or an Exchange item's export) under the
		/// plug-in's name. A differential gives the catalog ID of the full backup it depends on,
		/// whose SubFolder its DependentFolder names; an Exchange item gives its mailbox path.
		/// </summary>
		public long BackupPlugin(string strSet, string strPlugin, string strItemFile, DateTime dtWhen, long lngFullID = 0, string strItem = null)
		{
			long lngID = Backup(strSet, strItemFile, dtWhen, 0);
			Execute("UPDATE Catalog SET Plugin = ?, DependentFolder = (SELECT SubFolder FROM Catalog WHERE ID = ?), File = coalesce(?, File) WHERE ID = ?", strPlugin, lngFullID, strItem, lngID);
			return lngID;
		}

		/// <summary>
		/// Writes values of a plug-in's settings key.
		/// </summary>
		public static void PluginSettings(string strPlugin, params string[] nameValues)
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\" + strPlugin);
			for (int i = 0; i + 1 < nameValues.Length; i += 2)
				key.SetValue(nameValues[i], nameValues[i + 1]);
		}

		/// <summary>
		/// Encrypts a plug-in setting (a login) the way the restore side's StringDecrypt reads it.
		/// </summary>
		public static string StringEncrypt(string strIn)
		{
			return new RBSysLibNet82.cCryptoSys().stringEncrypt(strIn, "");
		}

		/// <summary>
		/// The SQL Server instance and login (none for Windows authentication) of a set's
		/// SQL Server backups.
		/// </summary>
		public void SetSqlLogin(string strSet, string strInstance, string strUser, string strPassword)
		{
			Execute("UPDATE SetNames SET SQLInstance = ?, SQLUser = ?, SQLPass = ? WHERE ID = ?", strInstance,
				strUser == null ? null : Encrypt(strUser), strUser == null ? null : Encrypt(strPassword), SetID(strSet));
		}

		/// <summary>
		/// The Filename column: the catalog name, cut to 255 characters when the whole name goes
		/// to LongPaths.
		/// </summary>
		private static string Filename(string strFile)
		{
			string strName = CatalogName(strFile);
			return strName.Length > 255 ? strName.Substring(0, 255) : strName;
		}

		/// <summary>
		/// Writes the archive of strContent under strFile's name, and strFile's catalog row. A long
		/// name is kept once in LongPaths, so every version of the file has the same path ID.
		/// </summary>
		private long Store(long lngSet, string strFile, string strContent, DateTime dtWhen, int iEncryptMethod, string strKey, int iPatch, string strComment)
		{
			string strName = CatalogName(strFile);
			string strSubFolder = "/" + lngSet + "/" + dtWhen.ToString("yyyyMMddHHmmss");
			string strStoreName = Path.GetFileName(strFile) + "." + dtWhen.ToString("yyyyMMddHHmmss");
			string strArchive = Path.Combine(Vault + strSubFolder, strStoreName);
			Directory.CreateDirectory(Path.GetDirectoryName(strArchive));
			WriteArchive(strFile, strContent, strArchive, strKey, iEncryptMethod, strComment);

			if (strName.Length > 255)
				Execute("INSERT INTO LongPaths (LongPath) SELECT ? WHERE NOT EXISTS (SELECT 1 FROM LongPaths WHERE LongPath = ?)", strName, strName);
			return Execute("INSERT INTO Catalog (DateStamp, SetNameID, Filename, Extension, File, LongPathID, Attributes, StoreMethod, StoreName, SubFolder, EncryptMethod, OrigSize, PrepSize, Status, Patch, ModifiedDate, BackupLocation) VALUES (?, ?, ?, ?, ?, (SELECT PathID FROM LongPaths WHERE LongPath = ?), ?, 1, ?, ?, ?, ?, ?, 2, ?, ?, ?)",
				dtWhen.ToString(DateFormat), lngSet, Filename(strFile), Path.GetExtension(strFile).TrimStart('.'), Path.GetFileName(strFile), strName, Encrypt(strKey),
				strStoreName, strSubFolder, iEncryptMethod, (double)new FileInfo(strFile).Length, (double)new FileInfo(strArchive).Length, iPatch,
				File.GetLastWriteTime(strFile).ToString(DateFormat), BackupLocation);
		}

		private static string NewKey()
		{
			const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
			byte[] data = new byte[16];
			rng.GetBytes(data);
			char[] key = new char[data.Length];
			for (int i = 0; i < data.Length; i++)
				key[i] = chars[data[i] % chars.Length];
			return new string(key);
		}

		/// <summary>
		/// Zips strContent under strFile's path without the root, with the key as password, then
		/// encrypts the zip: method 0 with the key, method 1 not at all, methods 2 and up with
		/// algorithm method - 2 and the key in hex.
		/// </summary>
		private static void WriteArchive(string strFile, string strContent, string strArchive, string strKey, int iEncryptMethod, string strComment)
		{
			string strZip = strArchive + ".zip";
			using (FileStream fs = File.Create(strZip))
			using (ZipOutputStream zip = new ZipOutputStream(fs))
			{
				zip.Password = strKey;
				if (strComment != null)
					zip.SetComment(strComment);
				zip.PutNextEntry(new ZipEntry(Path.GetFullPath(strFile).TrimStart('/')) { Comment = strComment });
				using (FileStream input = File.OpenRead(strContent))
					input.CopyTo(zip);
				zip.CloseEntry();
			}
			RBSysLibNet82.cCryptoSys crypto = new RBSysLibNet82.cCryptoSys();
			if (iEncryptMethod == 0)
				crypto.EncryptFile(strZip, strArchive, strKey);
			else if (iEncryptMethod == 1)
				File.Copy(strZip, strArchive, true);
			else
				crypto.EncryptFile((short)(iEncryptMethod - 2), strZip, strArchive, crypto.StringToHex(ref strKey));
			File.Delete(strZip);
		}
	}
}
