using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Plug-in restores handed to the host stand-ins, from the local copy into a redirect folder.
	/// </summary>
	[Collection("ui")]
	public class PluginTests : IDisposable
	{
		private BackupAgent.Agent agent = TestCatalog.CreateWithLocalCopy();
		private string hosts;

		public PluginTests()
		{
			hosts = Path.Combine(agent.ClientDB, "hosts");
			Environment.SetEnvironmentVariable("RESTORE_HOSTS", hosts);
			Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey, true).SetValue("RestoreFolder", Path.Combine(agent.ClientDB, "restored"));
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("RESTORE_HOSTS", null);
		}

		/// <summary>
		/// The staging folder the expected request texts are built on.
		/// </summary>
		private string RefPath { get { return Path.Combine(agent.ClientDB, "temp"); } }

		private string[] Requests(string name)
		{
			string log = Path.Combine(hosts, "requests.log");
			// Matching on the name plus '|' keeps Restore from also taking RestoreBackupSet lines.
			// A missing log means no request was made.
			return File.Exists(log) ? File.ReadAllLines(log).Where(l => l.StartsWith(name + "|")).ToArray() : new string[0];
		}

		/// <summary>
		/// A zip of the given files (name, text), as a plug-in backs up its files.
		/// </summary>
		private string ItemZip(string name, params string[] files)
		{
			string source = Path.Combine(agent.ClientDB, "payload", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(source);
			// files holds name/text pairs, so its length must be even. The zip is made without
			// recursion from a fresh folder, so only these files go in.
			for (int i = 0; i < files.Length; i += 2)
				File.WriteAllText(Path.Combine(source, files[i]), files[i + 1]);
			string zip = Path.Combine(agent.ClientDB, "plugins", name);
			Directory.CreateDirectory(Path.GetDirectoryName(zip));
			new FastZip().CreateZip(zip, source, false, null);
			return zip;
		}

		/// <summary>
		/// A SQL Server instance SALESDB of the stand-in with the login sa, and a backup of its
		/// Sales database in a set whose login has the given password; returns the backup file.
		/// </summary>
		private string BackupSalesDatabase(string password)
		{
			// As the two SQL tests show, the instance's SQLPath decides the data folder the
			// request names. The sa password stored here must match the set's login for the
			// restore to proceed.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Microsoft SQL Server\SALESDB");
			key.CreateSubKey("Setup").SetValue("SQLPath", Path.Combine(agent.ClientDB, "sqlserver"));
			key.CreateSubKey("Logins").SetValue("sa", "sql-password");
			string bak = Path.Combine(agent.ClientDB, "plugins", "Sales.bak");
			Directory.CreateDirectory(Path.GetDirectoryName(bak));
			File.WriteAllText(bak, "backup of the Sales database");
			agent.BackupPlugin("Databases", "SQL Server", bak, new DateTime(2024, 3, 15, 14, 5, 9));
			agent.SetSqlLogin("Databases", "SALESDB", "sa", password);
			return bak;
		}

		[Fact]
		public void ASqlServerBackupIsRestoredIntoItsDatabase()
		{
			BackupSalesDatabase("sql-password");

			RestoreRun result = RestoreRun.InDialog();

			Assert.Empty(result.Errors);
			Assert.Equal("SQL Server", result.Root.Text);
			Assert.Equal(5, result.Root.ImageIndex);
			string data = "//" + Path.Combine(agent.ClientDB, "sqlserver", "Data") + "/";
			// Backslashes become slashes before comparing. The data folder is SQLPath\Data with a
			// leading '//', and the backup file is staged under RefPath\SQL Server.
			Assert.Equal("RestoreBackupSet|Sales|" + data + "|" + Path.Combine(RefPath, "SQL Server") + "/Sales.bak", Requests("RestoreBackupSet").Single().Replace('\\', '/'));
			Assert.Equal("backup of the Sales database", File.ReadAllText(Path.Combine(agent.ClientDB, "sqlserver", "Data", "Sales", "Sales.bak")));
		}

		[Fact]
		public void ARefusedSqlLoginEndsInTheItemsError()
		{
			string bak = BackupSalesDatabase("not-the-password");

			string[] error = RestoreRun.InDialog().Errors.Single();

			Assert.Equal("Error in restoring SQL Databases, File: " + BackupAgent.Agent.CatalogName(bak) + " , Error: Login failed for user 'sa'.", error[4]);
			Assert.Empty(Requests("RestoreBackupSet"));
		}

		[Theory]
		[InlineData("System State", "SysState", 3, "Restore|", "SystemState")]
		[InlineData("Active Directory", "ActDir", 4, "ADRestore|" + "{machine}|", "ActiveDirectory")]
		public void ASystemStateOrActiveDirectoryBackupIsExtractedForTheRestore(string plugin, string folder, int icon, string request, string store)
		{
			// Both cases zip the same two files. Only the plug-in name, the folder under RefPath
			// and the store folder differ.
			string zip = ItemZip(plugin.Replace(" ", "") + ".zip", "registry.dat", "hive", "ntds.dit", "directory");
			agent.BackupPlugin("System", plugin, zip, new DateTime(2024, 3, 15, 14, 5, 9));

			RestoreRun result = RestoreRun.InDialog();

			Assert.Empty(result.Errors);
			Assert.Equal(plugin, result.Root.Text);
			Assert.Equal(icon, result.Root.ImageIndex);
			// For System State the expected line is Restore|RefPath\System State\SysState|2.
			// Split('|')[0] yields the request name used to filter the log.
			Assert.Equal(request.Replace("{machine}", Environment.MachineName) + RefPath + "\\" + plugin + "\\" + folder + "|2", Requests(request.Split('|')[0]).Single());
			Assert.Equal(new[] { "ntds.dit", "registry.dat" }, Directory.GetFiles(Path.Combine(hosts, store)).Select(Path.GetFileName).OrderBy(name => name));
			Assert.Equal("hive", File.ReadAllText(Path.Combine(hosts, store, "registry.dat")));
			// The extraction folder under RefPath is expected to be gone after the restore.
			Assert.False(Directory.Exists(Path.Combine(RefPath, plugin, folder)));
		}

		[Theory]
		[InlineData("false", "VssLibrary.Session")]
		[InlineData("true", "RemoteExchClient.VssClient")]
		public void AVssDifferentialIsRestoredAfterItsFullBackupInOrder(string x64, string writer)
		{
			// The 64Bit value picks the writer client named in the request: false gives
			// VssLibrary.Session and true gives RemoteExchClient.VssClient.
			Registry.LocalMachine.CreateSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server").SetValue("64Bit", x64);
			Registry.LocalMachine.CreateSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server(VSS)").SetValue("WriterId", "{76fe1ac4-15f7-4bcd-987e-8e1acb462fb7}");
			long full = agent.BackupPlugin("Exchange", "Exchange Server(VSS)", ItemZip("First Storage Group.zip", "mailbox.edb", "database"), new DateTime(2024, 3, 15, 14, 5, 9));
			// The last argument ties the differential to the full backup. Ticking only the
			// differential is expected to restore both.
			long differential = agent.BackupPlugin("Exchange", "Exchange Server(VSS)", ItemZip("First Storage Group.zip", "E00.log", "new log"), new DateTime(2024, 3, 16, 14, 5, 9), full);

			Assert.Empty(RestoreRun.InDialog(differential).Errors);

			string parts = RefPath + @"\Exchange Server(VSS)\Exchange Server(VSS)";
			// A single PerformRestore request lists the parts in order: the full as part 1 with
			// True, then the differential as part 2 with False. Each part is a folder under
			// RefPath followed by its type and two flags.
			Assert.Equal("PerformRestore|" + writer + "|{76fe1ac4-15f7-4bcd-987e-8e1acb462fb7}|*.chk|" + parts + "\\1;Full;True;False|" + parts + "\\2;Differential;False;False", Requests("PerformRestore").Single());
			string store = Path.Combine(hosts, "vss", "{76fe1ac4-15f7-4bcd-987e-8e1acb462fb7}");
			Assert.Equal("database", File.ReadAllText(Path.Combine(store, "1", "mailbox.edb")));
			Assert.Equal("new log", File.ReadAllText(Path.Combine(store, "2", "E00.log")));
		}
	}
}
