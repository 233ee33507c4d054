/*
 * Restores SharePoint and Exchange plugin items from the local copy and checks what the restore
 * hands to the host programs. The RESTORE_HOSTS variable points those hosts at a hosts folder; the
 * tests read their requests back from requests.log there through Requests, along with the item
 * files they write. SharePoint items end in stsadm requests, shaped by the overwrite-or-new box
 * and the new-server dialog. Exchange items end in ExchangeRestore requests whose session type
 * follows the 64Bit and exch2010 settings, or are copied as PST files. Dispose clears the
 * variable, the Exchange Folders registry key and the static Manager SharePoint fields, so one
 * test's values do not reach the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using Restore.UIControls;
using Xunit;
using Agent = BackupAgent.Agent;

namespace Tests
{
	/// <summary>
	/// SharePoint and Exchange restores handed to their host stand-ins, from the local copy.
	/// </summary>
	[Collection("ui")]
	public class SharePointExchangeTests : IDisposable
	{
		private Agent agent = TestCatalog.CreateWithLocalCopy();
		private string hosts, restored;

		public SharePointExchangeTests()
		{
			// Set in the constructor, before any dialog of the test is built.
			hosts = Path.Combine(agent.ClientDB, "hosts");
			restored = Path.Combine(agent.ClientDB, "restored");
			Environment.SetEnvironmentVariable("RESTORE_HOSTS", hosts);
			Registry.LocalMachine.OpenSubKey(Agent.SettingsKey, true).SetValue("RestoreFolder", restored);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("RESTORE_HOSTS", null);
			// With false, no exception is thrown when the Folders key was never created.
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Exchange\Servers\MAIL01\Folders", false);
			// The SharePoint statics are reset so values set during one test do not carry into the
			// next.
			Manager.SPNewRestore = false;
			Manager.SPSQLInstance = Manager.SPSQLUsername = Manager.SPSQLPassword = null;
		}

		/// <summary>
		/// The staging root: the expected stsadm arguments name folders under it.
		/// </summary>
		private string RefPath { get { return Path.Combine(agent.ClientDB, "temp"); } }

		private string[] Requests(string name)
		{
			string log = Path.Combine(hosts, "requests.log");
			// Each line starts with the request name and a '|'; with no log yet there are no
			// requests.
			return File.Exists(log) ? File.ReadAllLines(log).Where(l => l.StartsWith(name + "|")).ToArray() : new string[0];
		}

		private string ItemFile(string name, string text)
		{
			// The name may hold '/' folders, which CreateDirectory makes under ClientDB\plugins.
			string file = Path.Combine(agent.ClientDB, "plugins", name);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
			return file;
		}

		private void BackupSharePointItem()
		{
			string source = Path.Combine(agent.ClientDB, "farm");
			Directory.CreateDirectory(source);
			File.WriteAllText(Path.Combine(source, "spbackup.xml"), "<SPBackupRestoreHistory/>");
			string zip = Path.Combine(agent.ClientDB, "plugins", "SharePoint", "Backup Items", "WSS_Content.zip");
			Directory.CreateDirectory(Path.GetDirectoryName(zip));
			// FastZip packs the farm folder's files, without recursing, into WSS_Content.zip, and
			// the zip's name becomes the item WSS_Content in the stsadm line.
			new FastZip().CreateZip(zip, source, false, null);
			agent.BackupPlugin("SharePoint", "SharePoint", zip, new DateTime(2024, 3, 15, 14, 5, 9));
			// The stsadm setting points at the test's base directory; the credentials are stored
			// encrypted, and the LogonUser request shows them decrypted.
			Agent.PluginSettings("SharePoint", "stsadm", AppDomain.CurrentDomain.BaseDirectory, "Username", Agent.StringEncrypt("spadmin"),
				"Password", Agent.StringEncrypt("sp-password"), "Domain", Agent.StringEncrypt("CORP"));
		}

		[Fact]
		public void ASharePointItemIsRestoredOverTheOriginalByStsadmAsTheStoredAccount()
		{
			BackupSharePointItem();

			// Yes at the overwrite-or-new box picks the overwrite method.
			RestoreRun result = RestoreRun.InDialog(0, "No", () => new[] { Ui.Answer("SharePoint Restore - Overwrite or New", "Yes") });

			Assert.Empty(result.Errors);
			string temp = RefPath + "\\SharePoint-Temp";
			// The zip is unpacked to SharePoint-Temp under RefPath and restored from there with
			// -restoremethod overwrite.
			Assert.Equal("stsadm|-o|restore|-directory|" + temp + "|-item|WSS_Content|-restoremethod|overwrite|-suppressprompt", Requests("stsadm").Single());
			Assert.Equal("LogonUser|CORP|spadmin", Requests("LogonUser").Single());
			Assert.Equal("<SPBackupRestoreHistory/>", File.ReadAllText(Path.Combine(hosts, "sharepoint", "WSS_Content", "spbackup.xml")));
		}

		[Fact]
		public void ASiteCollectionIsRestoredToTheSiteItsFileNames()
		{
			string bak = ItemFile(@"SharePoint/Site Collections/http%1%2%2portal%2sites%2hr.bak", "site collection backup");
			agent.BackupPlugin("SharePoint", "SharePoint", bak, new DateTime(2024, 3, 15, 14, 5, 9));
			Agent.PluginSettings("SharePoint", "stsadm", AppDomain.CurrentDomain.BaseDirectory);

			RestoreRun result = RestoreRun.InDialog();

			Assert.Empty(result.Errors);
			// The tree node shows the decoded URL followed by " - ".
			Assert.StartsWith("http://portal/sites/hr - ", result.Root.Nodes[0].Text);
			Assert.Equal("stsadm|-o|restore|-url|http://portal/sites/hr|-filename|" + RefPath + "\\SharePoint\\http%1%2%2portal%2sites%2hr.bak|-overwrite", Requests("stsadm").Single());
			Assert.Equal("site collection backup", File.ReadAllText(Path.Combine(hosts, "sharepoint", "http%1%2%2portal%2sites%2hr", "http%1%2%2portal%2sites%2hr.bak")));
		}

		[Fact]
		public void TheNewServerDialogRefusesAnEmptyInstanceAndHandsItsAnswersToTheRestore()
		{
			BackupSharePointItem();
			string refusal = null;

			// No at the overwrite box opens the SharePoint Restore dialog for a new server, which
			// is answered twice below.
			RestoreRun.InDialog(0, "No", () => new[]
			{
				Ui.Answer("SharePoint Restore - Overwrite or New", "No"),
				new Prompt("SharePoint Restore", form =>
				{
					Button ok = form.Controls.OfType<Button>().Single(b => b.Text == "&Ok");
					// First pass: Ok with the instance left empty, which brings up the untitled
					// box handled below.
					if (refusal == null)
					{
						ok.PerformClick();
						return true;
					}
					Ui.Find<TextBox>(form, "txtSQLInstance").Text = "SPSQL2";
					// With index 1 chosen, the user and password are passed on as -username and
					// -password.
					Ui.Find<ComboBox>(form, "cmbSQlAuth").SelectedIndex = 1;
					Ui.Find<TextBox>(form, "txtUser").Text = "sqladmin";
					Ui.Find<TextBox>(form, "txtPass").Text = "sql-password";
					ok.PerformClick();
					return true;
				}),
				new Prompt("", form =>
				{
					// The refusal box is matched by its empty title; its text is kept and its only
					// button pressed, after which the dialog comes back for the second pass.
					refusal = Ui.MessageText(form);
					form.Controls.OfType<Button>().Single().PerformClick();
					return true;
				})
			});

			Assert.Equal("Please enter a valid SQL Instance Name", refusal);
			// New-server method: the SQL answers follow -suppressprompt in the stsadm line.
			Assert.Equal("stsadm|-o|restore|-directory|" + RefPath + "\\SharePoint-Temp|-item|WSS_Content|-restoremethod|new|-suppressprompt|-username|sqladmin|-password|sql-password|-newdatabaseserver|SPSQL2", Requests("stsadm").Single());
		}

		[Fact]
		public void ClosingTheNewServerDialogUnticksTheSharePointItem()
		{
			BackupSharePointItem();
			Ui.Run(() =>
			{
				// Closes the SharePoint Restore window instead of pressing Ok.
				using (Prompt overwrite = Ui.Answer("SharePoint Restore - Overwrite or New", "No"))
				using (Prompt close = new Prompt("SharePoint Restore", form => { form.Close(); return true; }))
				using (RBDeleteControl.rbDeleteControl dialog = new RBDeleteControl.rbDeleteControl())
				{
					dialog.Show();
					Ui.Find<Button>(dialog, "btnSearch").PerformClick();
					TreeNode item = Ui.Find<TreeView>(dialog, "tvwSelection").Nodes[0].Nodes[0];
					// The prompts are answered during this assignment, which is why no wait comes
					// before the checks.
					item.Checked = true;

					Assert.Equal(1, close.Answered);
					Assert.False(item.Checked);
				}
			});
		}

		private static string Last(string item)
		{
			// Text after the last backslash, or the whole string when there is none: "Exchange
			// Server\Public Folders\Projects" gives "Projects".
			return item.Substring(item.LastIndexOf('\\') + 1);
		}

		/// <summary>
		/// An Exchange server MAIL01 of the stand-in with bob's account, the Exchange settings with
		/// the given password, and two mailbox items and a public folder backed up.
		/// </summary>
		private string[] BackupExchangeItems(string password, string x64, string exch2010)
		{
			// The server's login list gets the test user with the right password; a test that
			// passes another password to this method makes the stored settings disagree with it.
			Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Exchange\Servers\MAIL01\Logins").SetValue("bob", "mail-password");
			// EncryptionMethod 1 and RestoreOverwrite true are fixed, while x64 and exch2010
			// choose the session type.
			Agent.PluginSettings("Exchange Server", "ServerName", "MAIL01", "FQDN", "MAIL01", "Domain", "CORP", "EncryptionMethod", "1",
				"Username", Agent.StringEncrypt("bob"), "Password", Agent.StringEncrypt(password), "RestoreOverwrite", "true", "64Bit", x64, "exch2010", exch2010);
			string[] items = { @"Exchange Server\MailBoxes\Bob\Inbox", @"Exchange Server\MailBoxes\Ann\Sent Items", @"Exchange Server\Public Folders\Projects" };
			foreach (string item in items)
				agent.BackupPlugin("Exchange", "Exchange Server", ItemFile(Last(item) + ".dat", "messages of " + item), new DateTime(2024, 3, 15, 14, 5, 9), 0, item);
			return items;
		}

		[Theory]
		[InlineData("false", "", "ExchangeBackup.Session")]
		[InlineData("true", "", "RemoteExchClient.ExchangeClient")]
		[InlineData("false", "2010", "RBExch2010.session")]
		public void ExchangeItemsGoIntoTheMailboxesThroughTheSessionTheSettingsChoose(string x64, string exch2010, string session)
		{
			// Rows: no flag gives ExchangeBackup.Session, 64Bit "true" gives
			// RemoteExchClient.ExchangeClient, and exch2010 "2010" gives RBExch2010.session.
			string[] items = BackupExchangeItems("mail-password", x64, exch2010);

			RestoreRun result = RestoreRun.InDialog(0, "No", () => new[] { Ui.Answer("Restore to PST file?", "No") });

			Assert.Empty(result.Errors);
			Assert.Equal("Restore Complete.", result.Status);
			foreach (string item in items)
			{
				string file = Last(item) + ".dat";
				// Dropping the "Exchange Server\" prefix leaves the mailbox path, such as "Public
				// Folders\Projects"; host files use '/' in its place.
				string mailbox = item.Substring("Exchange Server\\".Length);
				Assert.Contains(Requests("ExchangeRestore"), r => r.StartsWith("ExchangeRestore|" + session + "|MAIL01|" + mailbox));
				Assert.Equal("messages of " + item, File.ReadAllText(Path.Combine(hosts, "exchange", "MAIL01", mailbox.Replace('\\', '/'), file)));
			}
		}

		[Fact]
		public void ASecondExchange2010RestoreInTheSameWindowReachesTheServerToo()
		{
			BackupExchangeItems("mail-password", "false", "2010");
			Ui.Run(() =>
			{
				using (Prompt pst = Ui.Answer("Restore to PST file?", "No"))
				using (Prompt plugin = Ui.Answer("Plugin Restore", "Yes"))
				using (Prompt noServer = Ui.Answer("Connection Failed", "No"))
				using (RBDeleteControl.rbDeleteControl dialog = new RBDeleteControl.rbDeleteControl())
				{
					int finished = 0;
					dialog.Controls.OfType<RestoreUIControl>().Single().RestoreFinished += (s, e) => finished++;
					dialog.Show();
					// Search, tick and start twice in the same window, and each run must raise
					// RestoreFinished and end complete.
					for (int run = 1; run <= 2; run++)
					{
						Ui.Find<Button>(dialog, "btnSearch").PerformClick();
						Ui.Find<TreeView>(dialog, "tvwSelection").Nodes[0].Checked = true;
						Ui.Find<Button>(dialog, "btnRestore").PerformClick();
						Assert.True(Ui.WaitFor(() => finished == run));
						Assert.Equal("Restore Complete.", Ui.Find<StatusStrip>(dialog, "statusStrip1").Items["lblStatus"].Text);
					}
				}
			});

			// Three items over two runs give six requests.
			Assert.Equal(6, Requests("ExchangeRestore").Length);
		}

		/// <summary>
		/// The server has the folders named in folders (';' between them) and lacks the item's.
		/// </summary>
		[Theory]
		[InlineData("false", "", "MailBoxes", @"Public Folders\Projects")]
		[InlineData("true", "", "MailBoxes", @"Public Folders\Projects")]
		[InlineData("false", "2010", @"MailBoxes\Ann;Public Folders", @"MailBoxes\Bob\Inbox")]
		public void AnItemInAFolderTheServerLacksFailsWhileTheOthersRestore(string x64, string exch2010, string folders, string item)
		{
			BackupExchangeItems("mail-password", x64, exch2010);
			// Only the listed folders exist on the server, so the item whose folder is missing
			// fails.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Exchange\Servers\MAIL01\Folders");
			// In row three "MailBoxes\Ann;Public Folders" gives no entry for the Inbox item, so
			// that one fails and the other two go through, hence two requests.
			foreach (string folder in folders.Split(';'))
				key.SetValue(folder, "");

			RestoreRun result = RestoreRun.InDialog(0, "No", () => new[] { Ui.Answer("Restore to PST file?", "No") });

			Assert.Equal("Restore Completed With Errors.", result.Status);
			Assert.StartsWith(@"Exchange Server Folder Restore Failed, Path(Exchange Server\" + item + ")", result.Errors.Single()[4]);
			Assert.Equal(2, Requests("ExchangeRestore").Length);
		}

		[Fact]
		public void Exchange2010ItemsAreCopiedAsPstFilesToTheRestoreFolder()
		{
			string[] items = BackupExchangeItems("mail-password", "false", "2010");

			RestoreRun result = RestoreRun.InDialog(0, "No", () => new[] { Ui.Answer("Restore to PST file?", "Yes") });

			Assert.Empty(result.Errors);
			// Yes to PST sends no request to the Exchange host; each item is copied under restored
			// at its item path as its last segment plus ".pst".
			Assert.Empty(Requests("ExchangeRestore"));
			foreach (string item in items)
				Assert.Equal("messages of " + item, File.ReadAllText(Path.Combine(restored, item.Replace('\\', '/'), Last(item) + ".pst")));
		}

		[Theory]
		[InlineData("")]
		[InlineData("2010")]
		public void AWrongExchangePasswordFailsEveryItemWithTheLoginMessage(string exch2010)
		{
			// The stored password differs from the one in the server's login list.
			string[] items = BackupExchangeItems("not-the-password", "false", exch2010);

			RestoreRun result = RestoreRun.InDialog(0, "No", () => new[] { Ui.Answer("Restore to PST file?", "No") });

			// One error row per item, and no request reaches the host.
			Assert.Equal(items.Length, result.Errors.Length);
			Assert.All(result.Errors, row => Assert.Equal("Exchange Server Login Failed", row[4]));
			Assert.Equal("Restore Completed With Errors.", result.Status);
			Assert.Empty(Requests("ExchangeRestore"));
		}
	}
}
