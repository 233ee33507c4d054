/*
 * Drives the restore dialog and its silent mode against a catalog whose archives sit in the
 * agent's local copy, with no server listening. Each test backs files up through Backup, which
 * records catalog ID to source path in files. It then either operates the dialog on the UI thread
 * through Ui.Run, with Prompt handlers answering message boxes by title, or calls Start_Restore on
 * a silently built control. Results are checked by comparing restored files with their sources at
 * the path Restored computes, by the catalog's per-file mark, and by the dialog's status and error
 * rows. The static Manager.ProcessCancelled flag is shared across tests, so tests that can leave
 * it set clear it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GlacialComponents.Controls;
using Microsoft.Win32;
using RBDeleteControl;
using Restore.UIControls;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Restores from the local copy (the agent's vault) with no server running.
	/// </summary>
	[Collection("ui")]
	public class RestoreTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own catalog and vault
		/// from this initializer.
		/// </summary>
		private BackupAgent.Agent agent = TestCatalog.CreateWithLocalCopy();
		/// <summary>
		/// Catalog ID to source path, filled by Backup; the content checks iterate its keys.
		/// </summary>
		private Dictionary<long, string> files = new Dictionary<long, string>();

		/// <summary>
		/// Every file is backed up under the "Documents" set with the same timestamp, so rows
		/// differ only in path, content, encryption method and key; key stays null unless a test
		/// passes one.
		/// </summary>
		private long Backup(string relative, string text, int encryptMethod, string key = null)
		{
			string file = TestCatalog.WriteFile(agent, relative, text);
			long id = agent.Backup("Documents", file, new DateTime(2024, 3, 15, 14, 5, 9), encryptMethod, key);
			files[id] = file;
			return id;
		}

		private static RestoreUIControl Control(Form dialog)
		{
			// Single throws unless exactly one RestoreUIControl is a direct child of the dialog.
			return dialog.Controls.OfType<RestoreUIControl>().Single();
		}

		private static void SetRestoreFolder(string folder)
		{
			// Opened writable; tests that run through RestoreRun.InDialog set their target folder
			// here instead of picking it in the folder browser.
			Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey, true).SetValue("RestoreFolder", folder);
		}

		/// <summary>
		/// Lists every file, ticks them all and presses Start Restore.
		/// </summary>
		private static void SelectAllAndStart(Form dialog)
		{
			// The root node only exists once Search has filled the tree, so Search must come
			// first.
			Ui.Find<Button>(dialog, "btnSearch").PerformClick();
			Ui.Find<TreeView>(dialog, "tvwSelection").Nodes[0].Checked = true;
			Ui.Find<Button>(dialog, "btnRestore").PerformClick();
		}

		private static string[] Row(GlacialList list, int index)
		{
			// Cell texts of one row in column order, so a whole row is compared in one assertion.
			return list.Items[index].SubItems.Select(s => s.Text).ToArray();
		}

		/// <summary>
		/// Where a file of the catalog lands under a redirect folder: its path without the drive.
		/// </summary>
		private string Restored(string folder, long id)
		{
			// Every assertion about restored content goes through this, so the redirect layout is
			// defined in one place.
			return Path.Combine(folder, Path.GetFullPath(files[id]).Substring(1));
		}

		/// <summary>
		/// Stands for the user's pick in the folder browser that the next "Browse For Folder" shows.
		/// </summary>
		private static void ChooseFolder(Form dialog, string folder)
		{
			Directory.CreateDirectory(folder);
			// The path is set on the control's private fldrRestore browser, so when the Browse For
			// Folder prompt is answered OK the control reads this path as the pick; the folder is
			// created beforehand so it already exists by then.
			FolderBrowserDialog browser = (FolderBrowserDialog)typeof(RestoreUIControl).GetField("fldrRestore", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Control(dialog));
			browser.SelectedPath = folder;
		}

		[Fact]
		public void StartRestoreRestoresEachFileFromTheLocalCopyToTheChosenFolder()
		{
			// One file for each encryption method 0, 1 and 2, all restored from the same local
			// copy.
			long a = Backup("docs/a.txt", "plain text, method 0", 0);
			long b = Backup("docs/b.bin", "not encrypted, method 1", 1);
			long c = Backup("docs/c.dat", "algorithm 0, method 2", 2);
			string folder = Path.Combine(agent.ClientDB, "restored");

			Ui.Run(() =>
			{
				// Yes takes the redirect, OK accepts the pick that ChooseFolder set, and No
				// declines each Connection Failed box, since no server is listening.
				using (Prompt redirect = Ui.Answer("Redirect Restore", "Yes"))
				using (Prompt browse = Ui.Answer("Browse For Folder", "OK"))
				using (Prompt noServer = Ui.Answer("Connection Failed", "No"))
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					List<long> finished = new List<long>();
					int restoreFinished = 0, fileRows = 0;
					// Hooked before Show, so no event raised during the run is missed.
					Control(dialog).FileRestoreFinished += (s, e) => finished.Add(e.FileID);
					Control(dialog).RestoreFinished += (s, e) => restoreFinished++;
					dialog.Show();
					// Set before SelectAllAndStart, so the pick is in place by the time the
					// browser is shown.
					ChooseFolder(dialog, folder);
					SelectAllAndStart(dialog);
					GlacialList progress = Ui.Find<GlacialList>(dialog, "ProgressGLList");
					// The progress list is sampled on every poll and the largest count kept, so
					// the later check sees rows that appeared during the run even if the list
					// changes afterwards.
					Assert.True(Ui.WaitFor(() => { fileRows = Math.Max(fileRows, ((ListView)progress).Items.Count); return restoreFinished > 0; }));

					Assert.Equal(1, redirect.Answered);
					Assert.Equal(1, restoreFinished);
					Assert.True(fileRows > 0);
					// Sorted, so the order in which the files finish does not matter.
					Assert.Equal(new[] { a, b, c }, finished.OrderBy(id => id));
					Assert.All(files.Keys, id => Assert.Equal(File.ReadAllText(files[id]), File.ReadAllText(Restored(folder, id))));
					// Each restored file's mark reads 0 afterwards, while the cancel tests expect
					// -1 on a file left unrestored.
					Assert.All(files.Keys, id => Assert.Equal(0L, TestCatalog.Mark(agent, id)));
					// The summary row: its label, then three counts, here 3, 3 and 0 for the three
					// files.
					Assert.Equal(new[] { "Files", "3", "3", "0" }, Row(Ui.Find<GlacialList>(dialog, "RProgressGLList"), 0));
					Assert.Equal("Restore Complete.", Ui.Find<StatusStrip>(dialog, "statusStrip1").Items["lblStatus"].Text);
					// The folder picked in the browser is kept in the registry for the next open.
					Assert.Equal(folder, Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey).GetValue("RestoreFolder"));
				}
			});
		}

		[Fact]
		public void ASelectionFromTheLocalAndTheCloudCopyRestoresEveryFile()
		{
			// CS is turned on with CSPath at the same vault, so files of both copies are read from
			// one folder.
			RegistryKey settings = Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey, true);
			settings.SetValue("CS", "true");
			settings.SetValue("CSPath", agent.Vault);
			for (int i = 0; i < 6; i++)
			{
				// The first three files get one location string and the last three another, and
				// each file's text names the copy it is meant for, so the selection spans both.
				agent.BackupLocation = i < 3 ? "0100" : "0010";
				Backup("docs/file" + i + ".txt", "kept in the " + (i < 3 ? "local" : "cloud") + " copy, file " + i, 0);
			}
			string folder = Path.Combine(agent.ClientDB, "restored");
			// InDialog restores into this folder without a browser pick.
			SetRestoreFolder(folder);

			Assert.Equal("Restore Complete.", RestoreRun.InDialog().Status);

			Assert.All(files.Keys, id => Assert.Equal(File.ReadAllText(files[id]), File.ReadAllText(Restored(folder, id))));
		}

		[Fact]
		public void TheOverrideIniTurnsOnTheLocalCopyOfAServerOnlyCatalog()
		{
			// The catalog gets a server-only location and LocalTransfer is off, so the local copy
			// is reached only through the override.
			agent.BackupLocation = "1000";
			long a = Backup("docs/a.txt", "kept on the server and in the local copy", 0);
			RegistryKey settings = Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey, true);
			settings.SetValue("LocalTransfer", "false");
			settings.SetValue("ApplicationFolder", "./Remote Backup");
			string folder = Path.Combine(agent.ClientDB, "restored");
			SetRestoreFolder(folder);
			Directory.CreateDirectory(Path.Combine(agent.ClientDB, "RestoreControloverride"));
			// The override's [Restore] section turns Local on and points LocalPath at the vault.
			File.WriteAllText(Path.Combine(agent.ClientDB, "RestoreControloverride", "Override.ini"), "[Restore]\nLocal=True\nLocalPath=" + agent.Vault + "\n");
			string current = Directory.GetCurrentDirectory();
			// The override folder sits in ClientDB, which becomes the working directory for the
			// run; the working directory is process-wide, so finally puts it back even when an
			// assertion fails.
			Directory.SetCurrentDirectory(agent.ClientDB);
			try
			{
				Assert.Equal("Restore Complete.", RestoreRun.InDialog().Status);
				Assert.Equal(File.ReadAllText(files[a]), File.ReadAllText(Restored(folder, a)));
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
			}
		}

		[Fact]
		public void ChangeLocationKeepsTheFolderForTheNextOpenAndTheLinkTurnsItBack()
		{
			// The name is long enough that the status label shortens it to "Restore to: " plus its
			// first 19 characters.
			string folder = Path.Combine(agent.ClientDB, "restores to a folder with a long name");
			Ui.Run(() =>
			{
				using (Prompt browse = Ui.Answer("Browse For Folder", "OK"))
				{
					using (rbDeleteControl dialog = new rbDeleteControl())
					{
						dialog.Show();
						ChooseFolder(dialog, folder);
						// Change applies the browser pick at once, without starting a restore.
						Ui.Find<Button>(dialog, "btnChange").PerformClick();
						// Right after Change the label has the first 19 characters with no "...",
						// while the location label holds the full path.
						Assert.Equal("Restore to: " + folder.Substring(0, 19), Ui.Find<StatusStrip>(dialog, "statusStrip1").Items["lblRedirect"].Text);
						Assert.Equal(folder, Ui.Find<Label>(dialog, "txtRedirectLocation").Text);
					}
					// Closing the dialog leaves the folder saved in the registry.
					Assert.Equal(folder, Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey).GetValue("RestoreFolder"));

					using (rbDeleteControl dialog = new rbDeleteControl())
					{
						dialog.Show();
						ToolStripItemCollection status = Ui.Find<StatusStrip>(dialog, "statusStrip1").Items;
						// On the next open the label is built from the saved folder and ends in
						// "...".
						Assert.Equal("Restore to: " + folder.Substring(0, 19) + "...", status["lblRedirect"].Text);
						// The link beside the label turns the redirect off, and the saved value is
						// an empty string once this dialog closes.
						status["lblRedirectAction"].PerformClick();
						Assert.Equal("Restore to: Original Location", status["lblRedirect"].Text);
						Assert.Equal("Original Location", Ui.Find<Label>(dialog, "txtRedirectLocation").Text);
					}
					Assert.Equal("", Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey).GetValue("RestoreFolder"));
				}
			});
		}

		[Fact]
		public void AWrongKeyEndsInTheDecryptionErrorWhileTheOtherFilesRestore()
		{
			long good = Backup("docs/good.txt", "good", 0);
			long bad = Backup("docs/bad.txt", "bad", 0);
			// Only the bad row's Attributes get an encrypted "not the key", so that file alone
			// fails to decrypt.
			agent.Execute("UPDATE Catalog SET Attributes = ? WHERE ID = ?", BackupAgent.Agent.Encrypt("not the key"), bad);
			string redirectFolder = Path.Combine(agent.ClientDB, "restored");
			SetRestoreFolder(redirectFolder);

			RestoreRun run = RestoreRun.InDialog();

			string restored = Restored(redirectFolder, good);
			Assert.Equal("good", File.ReadAllText(restored));
			// Nothing named bad.txt may be left beside the good file, not even a partial one.
			Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(restored), "bad.txt")));
			// Column 0 of the single error row holds the file name and column 4 the message.
			Assert.Equal("bad.txt", run.Errors.Single()[0]);
			Assert.Equal("Error in Decrypting File.", run.Errors.Single()[4]);
			Assert.Equal("Restore Completed With Errors.", run.Status);
		}

		[Fact]
		public void AnEmptyFileIsRestoredOverTheFileInItsPlace()
		{
			long a = Backup("docs/empty.txt", "", 0);
			// The client keeps an empty file as an empty store file.
			File.WriteAllBytes(Directory.GetFiles(agent.Vault, "empty.txt.*", SearchOption.AllDirectories).Single(), new byte[0]);
			string folder = Path.Combine(agent.ClientDB, "restored");
			SetRestoreFolder(folder);
			// An older file already sits at the target, so the test shows that the empty restore
			// replaces it rather than skipping it.
			Directory.CreateDirectory(Path.GetDirectoryName(Restored(folder, a)));
			File.WriteAllText(Restored(folder, a), "an older text");

			Assert.Equal("Restore Complete.", RestoreRun.InDialog().Status);

			Assert.Equal("", File.ReadAllText(Restored(folder, a)));
		}

		[Fact]
		public void StartRestoreWithNothingSelectedDoesNothing()
		{
			// Backed up but never listed: Search is not pressed, so nothing can be ticked.
			Backup("docs/a.txt", "a", 0);
			Ui.Run(() =>
			{
				// Answered is checked to be 0 at the end: no box of any title is expected.
				using (Prompt anyPrompt = Ui.Answer(null, "No"))
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					int started = 0;
					Control(dialog).RestoreStarted += (s, e) => started++;
					dialog.Show();
					Ui.Find<Button>(dialog, "btnRestore").PerformClick();
					// A wait that never succeeds, bounded by its timeout argument of 1, gives a
					// restore that did start time to raise RestoreStarted.
					Ui.WaitFor(() => false, 1);
					Assert.Equal(0, started);
					Assert.Equal(0, anyPrompt.Answered);
					Assert.True(Ui.Find<Button>(dialog, "btnRestore").Enabled);
				}
			});
		}

		[Fact]
		public void CancelStopsTheRestoreAndClosesTheDialog()
		{
			long a = Backup("docs/a.txt", "a", 0);
			string redirectFolder = Path.Combine(agent.ClientDB, "restored");
			SetRestoreFolder(redirectFolder);
			try
			{
				Ui.Run(() =>
				{
					using (Prompt noServer = Ui.Answer("Connection Failed", "No"))
					{
						// Not in a using block: Cancel disposes the dialog itself, which WaitFor
						// checks through IsDisposed.
						rbDeleteControl dialog = new rbDeleteControl();
						int cancelled = 0;
						Control(dialog).Cancelled += (s, e) => cancelled++;
						dialog.Show();
						SelectAllAndStart(dialog);
						Ui.Find<Button>(dialog, "btnCancel").PerformClick();
						Assert.True(Ui.WaitFor(() => dialog.IsDisposed));
						// The extra wait lets any restore work still queued run out before the
						// files and the mark are checked.
						Ui.WaitFor(() => false, 1);
						Assert.Equal(1, cancelled);
						Assert.False(Directory.Exists(redirectFolder) && Directory.GetFiles(redirectFolder, "*", SearchOption.AllDirectories).Any());
						// The mark stays -1, as it was before the run.
						Assert.Equal(-1L, TestCatalog.Mark(agent, a));
					}
				});
			}
			finally
			{
				// The static flag is shared by all tests, so it is cleared even when an assertion
				// fails.
				Manager.ProcessCancelled = false;
			}
		}

		/// <summary>
		/// Each row enables one copy, LocalTransfer or CS, gives the catalog that copy's location
		/// string and points the copy's path at the vault.
		/// </summary>
		[Theory]
		[InlineData("LocalTransfer", "0100")]
		[InlineData("CS", "0010")]
		public void SilentRestoreRestoresEveryMarkedFileIntoTheFolderAndClearsTheMarks(string copySetting, string backupLocation)
		{
			RegistryKey settings = Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey, true);
			// LocalTransfer is switched off first, so in the CS row only CS points at the vault.
			settings.SetValue("LocalTransfer", "false");
			settings.SetValue(copySetting, "true");
			settings.SetValue(copySetting + "Path", agent.Vault);
			agent.BackupLocation = backupLocation;
			long a = Backup("docs/a.txt", "first", 0);
			// Method 3 with a key holding characters outside ASCII.
			long b = Backup("logs/b.log", "second, its key past ASCII goes to the cCryptoSys unzip", 3, "Schlüssel-ß");
			Backup("docs/unmarked.txt", "not marked", 0);
			// The Delete column is added here; a and b are set to -1 and the third file is left
			// unset, so it must not be restored.
			agent.Execute("ALTER TABLE [Catalog] ADD COLUMN [Delete] BIT");
			agent.Execute("UPDATE Catalog SET [Delete] = -1 WHERE ID IN (?, ?)", a, b);
			string folder = Path.Combine(agent.ClientDB, "silent");
			string logFolder = Path.Combine(agent.ClientDB, "log");

			// Built with true and the target folder and started straight away, with no dialog
			// shown and no prompt answered.
			Ui.Run(() => new rbDeleteControl(true, folder).Start_Restore());

			foreach (long id in new[] { a, b })
				Assert.Equal(File.ReadAllText(files[id]), File.ReadAllText(Restored(folder, id)));
			// Exactly two files: the unmarked one stays out.
			Assert.Equal(2, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);
			Assert.Equal(new object[] { 0L, 0L }, new[] { a, b }.Select(id => TestCatalog.Mark(agent, id)));
			// The silent run writes its outcome to a RestoreLog.log_ file in ClientDB's log
			// folder.
			Assert.Contains(Directory.GetFiles(logFolder, "RestoreLog.log_*"), log => File.ReadAllText(log).Contains("Restore Complete."));
		}

		/// <summary>
		/// The first marked file's archive is gone from the local copy.
		/// </summary>
		[Fact]
		public void ASilentRestoreEndsWithErrorsWhenAFileCannotBeFetched()
		{
			long gone = Backup("docs/gone.txt", "its archive is gone", 0);
			long kept = Backup("docs/kept.txt", "kept", 0);
			// The vault archive is removed while the catalog row stays, so only that file's fetch
			// fails.
			File.Delete(Directory.GetFiles(agent.Vault, "gone.txt.*", SearchOption.AllDirectories).Single());
			agent.Execute("ALTER TABLE [Catalog] ADD COLUMN [Delete] BIT");
			// With no WHERE both files are marked.
			agent.Execute("UPDATE Catalog SET [Delete] = -1");
			string folder = Path.Combine(agent.ClientDB, "silent");

			// Ui.Run is given 60 here, leaving room for the failed fetch to give up.
			Ui.Run(() => new rbDeleteControl(true, folder).Start_Restore(), 60);

			Assert.Equal("kept", File.ReadAllText(Restored(folder, kept)));
			Assert.False(File.Exists(Restored(folder, gone)));
			Assert.Contains(Directory.GetFiles(Path.Combine(agent.ClientDB, "log"), "RestoreLog.log_*"), log => File.ReadAllText(log).Contains("Restore Completed With Errors."));
		}

		[Fact]
		public void ACancelledSilentRestoreStops()
		{
			long a = Backup("docs/a.txt", "a", 0);
			agent.Execute("ALTER TABLE [Catalog] ADD COLUMN [Delete] BIT");
			agent.Execute("UPDATE Catalog SET [Delete] = -1");
			string folder = Path.Combine(agent.ClientDB, "silent");
			// Set before the run, so the silent restore finds itself cancelled from the start.
			Manager.ProcessCancelled = true;
			try
			{
				Ui.Run(() => new rbDeleteControl(true, folder).Start_Restore(), 20);
			}
			finally
			{
				Manager.ProcessCancelled = false;
			}

			// The file is not written and its mark keeps -1.
			Assert.False(File.Exists(Restored(folder, a)));
			Assert.Equal(-1L, TestCatalog.Mark(agent, a));
		}
	}
}
