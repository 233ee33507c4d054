/*
 * Runs restores over an FTP server started for each test, with no local copy, so each archive is
 * downloaded before it is decrypted. Setup starts the server on a free port and builds an agent
 * catalog that reaches it; Dispose stops it after the test. Tests check restored content through
 * Restored, the commands the server logged, the dialog's status and the agent's log files.
 * AnswerConnectionFailed lets a test choose the button for each Connection Failed box from its
 * text, which is how failover and retry are steered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using BackupServer;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Restores over the backup server stand-in, with no local copy.
	/// </summary>
	[Collection("ui")]
	public class ServerTests : IDisposable
	{
		private FtpServer server;
		private BackupAgent.Agent agent;
		private Dictionary<long, string> files = new Dictionary<long, string>();
		private string restored;
		/// <summary>
		/// Kept so a stopped server can be started again on the same port.
		/// </summary>
		private int port;

		/// <summary>
		/// A server for alice (with account "sales" when one is given) and a catalog that reaches it
		/// through serverUrl, where {port} is the server's port.
		/// </summary>
		private void Setup(string account, Marker marker, string clientPassword = "s3cret", string serverUrl = "127.0.0.1")
		{
			// Each setup gets a fresh folder for the vault, the catalog and the restored files.
			string folder = TestCatalog.NewFolder();
			server = new FtpServer(Path.Combine(folder, "vault"), "alice", "s3cret", account, marker);
			// Port 0 lets the server take a free port; Start returns the port it got.
			port = server.Start(0);
			// A missing account is passed as an empty string; the client password defaults to the
			// server's, so only a test that passes another fails to log in.
			agent = BackupAgent.Agent.Init(folder, serverUrl.Replace("{port}", port.ToString()), port.ToString(), "alice", clientPassword, account ?? "");
			restored = Path.Combine(folder, "restored");
			Settings().SetValue("RestoreFolder", restored);
		}

		/// <summary>
		/// xUnit calls Dispose after each test, so the server is stopped even when an assertion
		/// fails.
		/// </summary>
		public void Dispose()
		{
			server.Stop();
		}

		private static RegistryKey Settings()
		{
			return Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey, true);
		}

		private long Backup(string name, string text, int encryptMethod)
		{
			string file = TestCatalog.WriteFile(agent, name, text);
			long id = agent.Backup("Documents", file, new DateTime(2024, 3, 15, 14, 5, 9), encryptMethod);
			files[id] = file;
			return id;
		}

		private string Restored(long id)
		{
			return Path.Combine(restored, Path.GetFullPath(files[id]).Substring(1));
		}

		[Fact]
		public void StartRestoreDownloadsDecryptsAndRestoresEachFile()
		{
			Setup("sales", Marker.Double);
			long a = Backup("docs/a.txt", "over the server, method 0", 0);
			long b = Backup("docs/b.dat", "over the server, method 4", 4);

			Assert.Equal("Restore Complete.", RestoreRun.InDialog().Status);

			Assert.All(files.Keys, id => Assert.Equal(File.ReadAllText(files[id]), File.ReadAllText(Restored(id))));
			// Each archive is fetched with one RETR under /1/, so two files give two.
			Assert.Equal(2, server.Commands.Count(c => c.StartsWith("RETR /1/")));
			// Each download leaves one .zqx file in the agent's temp\Cache folder.
			Assert.Equal(2, Directory.GetFiles(Path.Combine(agent.ClientDB, "temp", "Cache"), "*.zqx").Length);
		}

		[Theory]
		[InlineData(false, false, Marker.None, false, true)]
		[InlineData(true, false, Marker.None, false, false)]
		[InlineData(true, true, Marker.None, true, false)]
		[InlineData(true, true, Marker.Single, false, false)]
		public void EachLoginVariantReachesTheFiles(bool useAccount, bool sendVersion, Marker marker, bool usePassive, bool forcePassive)
		{
			// Setup passes an account only when both UseAccount and SendVersion are on.
			Setup(useAccount && sendVersion ? "sales" : null, marker);
			// bool.ToString writes "True" or "False".
			Settings().SetValue("UseAccount", useAccount.ToString());
			Settings().SetValue("SendVersion", sendVersion.ToString());
			Settings().SetValue("UsePassive", usePassive.ToString());
			Settings().SetValue("ForcePassive", forcePassive.ToString());
			long a = Backup("docs/a.txt", "login variant", 0);

			Assert.Equal("Restore Complete.", RestoreRun.InDialog().Status);

			Assert.Equal(File.ReadAllText(files[a]), File.ReadAllText(Restored(a)));
			// UsePassive or ForcePassive makes the client send PASV; only rows two and four, with
			// both off, expect PORT.
			Assert.Contains(usePassive || forcePassive ? "PASV" : "PORT", server.Commands.Select(c => c.Split(' ')[0]));
		}

		[Fact]
		public void AWrongPasswordEndsInTheLoginMessageAndNoFile()
		{
			// The client password differs from the server's, so the login is answered with 530.
			Setup("sales", Marker.Double, "not-the-password");
			long a = Backup("docs/a.txt", "never restored", 0);

			Assert.Equal("Restore Completed With Errors.", RestoreRun.InDialog().Status);

			Assert.False(File.Exists(Restored(a)));
			Assert.Contains(Directory.GetFiles(Path.Combine(agent.ClientDB, "log")), log => File.ReadAllText(log).Contains("Please Check the Username, Password and Account Group. Response: 530"));
		}

		/// <summary>
		/// A server list whose first entry is a port nobody listens on.
		/// </summary>
		private void SetupWithTheFirstServerDown()
		{
			// Binding port 0 and stopping at once yields a port that nothing listens on.
			TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
			unused.Start();
			int down = ((IPEndPoint)unused.LocalEndpoint).Port;
			unused.Stop();
			// Two servers separated by ';', the down one first; Setup fills {port} with the live
			// server's port.
			Setup("sales", Marker.Double, serverUrl: "127.0.0.1:" + down + ";127.0.0.1:{port}");
		}

		[Fact]
		public void WithTheFirstServerDownTheNextOneIsUsed()
		{
			SetupWithTheFirstServerDown();
			long a = Backup("docs/a.txt", "from the second server", 0);

			Assert.Equal("Restore Complete.", RestoreRun.InDialog(0, "Yes").Status);

			Assert.Equal(File.ReadAllText(files[a]), File.ReadAllText(Restored(a)));
		}

		/// <summary>
		/// A prompt handler that answers each "Connection Failed" box with the button the function
		/// gives for the box's text.
		/// </summary>
		private static Func<Prompt[]> AnswerConnectionFailed(Func<string, string> button)
		{
			// The handler returns true after clicking; Single throws if no button has the text the
			// function returned.
			return () => new[] { new Prompt("Connection Failed", form =>
			{
				string answer = button(Ui.MessageText(form));
				form.Controls.OfType<Button>().Single(b => b.Text == answer).PerformClick();
				return true;
			}) };
		}

		/// <summary>
		/// No at the first offer of the next server tries the first one again, and No at the
		/// prompt to try again ends that login; the next login takes the offer.
		/// </summary>
		[Fact]
		public void NoAtTheFailoverPromptTriesTheSameServerAgain()
		{
			SetupWithTheFirstServerDown();
			long a = Backup("docs/a.txt", "from the second server, at the second offer", 0);
			List<bool> offers = new List<bool>();

			Assert.Equal("Restore Complete.", RestoreRun.InDialog(0, "none", AnswerConnectionFailed(text =>
			{
				// Records whether the box offers the next server, answering No until a second
				// offer: offer, No to retry the same server; try-again prompt, No to end that
				// login; second offer, Yes, giving true, false, true.
				offers.Add(text.Contains("next configured server"));
				return offers.Count(offer => offer) > 1 ? "Yes" : "No";
			})).Status);

			Assert.Equal(new[] { true, false, true }, offers);
			Assert.Equal(File.ReadAllText(files[a]), File.ReadAllText(Restored(a)));
		}

		[Fact]
		public void ADownloadThatFoundTheServerDownStartsOnceItIsBack()
		{
			Setup("sales", Marker.Double);
			long a = Backup("docs/a.txt", "after the server came back", 0);
			// Stopped after the backup, so the first download attempts find nothing listening.
			server.Stop();
			int asked = 0;

			Assert.Equal("Restore Complete.", RestoreRun.InDialog(0, "none", AnswerConnectionFailed(text =>
			{
				// The first box is answered No with the server still down; at the second the
				// server is started on the same port before No, and the next attempt gets through.
				if (++asked == 2)
					server.Start(port);
				return "No";
			})).Status);

			Assert.Equal(File.ReadAllText(files[a]), File.ReadAllText(Restored(a)));
		}

		[Fact]
		public void AnArchiveSmallerThanTheCatalogSaysIsRestored()
		{
			Setup("sales", Marker.Double);
			long a = Backup("docs/a.txt", "the catalog's size is off", 0);
			// The catalog claims 100 bytes more than the archive holds, yet the restore must still
			// complete with the right content.
			agent.Execute("UPDATE Catalog SET PrepSize = PrepSize + 100 WHERE ID = ?", a);

			Assert.Equal("Restore Complete.", RestoreRun.InDialog().Status);

			Assert.Equal(File.ReadAllText(files[a]), File.ReadAllText(Restored(a)));
		}
	}
}
