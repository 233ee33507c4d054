/*
 * Checks the dialog's translations. UseCulture names a culture in the settings key and maps it to
 * a code in cinfo.ini, and a language file in that code's folder supplies texts by section. Keys
 * missing from the file keep their English text, and a culture without any file keeps English
 * throughout.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using RBDeleteControl;
using Xunit;

namespace Tests
{
	[Collection("ui")]
	public class LanguageTests
	{
		private BackupAgent.Agent agent = TestCatalog.Create();

		private void UseCulture(string culture, string code)
		{
			Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey, true).SetValue("Culture", culture);
			File.WriteAllText(Path.Combine(agent.ClientDB, "cinfo.ini"), "[Culture Info]\n" + culture + "=" + code + "\n");
		}

		[Fact]
		public void AGermanLanguageFileTranslatesTheLabelsAndTheResumePrompt()
		{
			UseCulture("Deutsch", "de-DE");
			Directory.CreateDirectory(Path.Combine(agent.ClientDB, "de-DE"));
			// Msg5 in the delete section is expected as the resume prompt's caption, so the prompt
			// handler below can only answer once the caption is translated.
			File.WriteAllText(Path.Combine(agent.ClientDB, "de-DE", "lang_DE.ini"),
				"[restore]\nlblSearch=Dateiname ganz oder teilweise:\nbtnRestore=Wiederherstellung starten\n" +
				"[delete]\nMsg4=Es sind Dateien zum Löschen markiert. Laden?\nMsg5=Löschen fortsetzen\n");
			string file = Path.Combine(agent.ClientDB, "a.txt");
			File.WriteAllText(file, "a");
			long id = agent.Backup("Dokumente", file, System.DateTime.Now, 0);
			agent.Execute("ALTER TABLE [Catalog] ADD COLUMN [Delete] BIT");
			agent.Execute("UPDATE Catalog SET [Delete] = -1 WHERE ID = ?", id);

			Ui.Run(() =>
			{
				using (Prompt prompt = Ui.Answer("Löschen fortsetzen", "No"))
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					dialog.Show();
					Assert.True(Ui.WaitFor(() => prompt.Answered == 1));
					Assert.Equal("Dateiname ganz oder teilweise:", Ui.Find<Label>(dialog, "lblSearch").Text);
					Assert.Equal("Wiederherstellung starten", Ui.Find<Button>(dialog, "btnRestore").Text);
					// The file has no lblbackupset key, so this label stays in English.
					Assert.Equal("Backup Set:", Ui.Find<Label>(dialog, "lblbackupset").Text);
				}
			});
		}

		[Fact]
		public void ACultureWithoutALanguageFileKeepsEnglish()
		{
			UseCulture("Svenska", "sv-SE");
			Ui.Run(() =>
			{
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					dialog.Show();
					Assert.Equal("All or part of filename:", Ui.Find<Label>(dialog, "lblSearch").Text);
					Assert.Equal("Start Restore", Ui.Find<Button>(dialog, "btnRestore").Text);
				}
			});
		}
	}
}
