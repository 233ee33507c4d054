/*
 * Tests restores of patch-based versions. Each test writes a 2000-line file, backs it up as a
 * base, changes one line and appends text. It then makes delta backups, alters the patch cache,
 * the vault copy or the catalog rows, and restores through the dialog. Most runs pass when the
 * Error tab is empty and the restored copy under the redirect folder equals the file on disk. The
 * missing-base tests instead check the error text and that no copy was written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// A newer version backed up as a bsdiff patch of its base, restored from the local copy.
	/// </summary>
	[Collection("ui")]
	public class PatchTests
	{
		/// <summary>
		/// Archives go to the vault folder of a local copy, so tests can delete a stored version
		/// straight from disk.
		/// </summary>
		private BackupAgent.Agent agent = TestCatalog.CreateWithLocalCopy();
		private string file, folder;
		private long baseId;

		public PatchTests()
		{
			StringBuilder text = new StringBuilder();
			for (int i = 0; i < 2000; i++)
				text.AppendLine("line " + i + " of the first version");
			file = TestCatalog.WriteFile(agent, "docs/report.txt", text.ToString());
			baseId = agent.Backup("Full", file, new DateTime(2024, 3, 15, 14, 5, 9), 0, null, 1);
			File.WriteAllText(file, text.ToString().Replace("line 1000 of the first", "line 1000 of the second") + "and a new ending\n");
			folder = Path.Combine(agent.ClientDB, "restored");
			// Restores are redirected into this folder rather than the original path.
			Registry.LocalMachine.OpenSubKey(BackupAgent.Agent.SettingsKey, true).SetValue("RestoreFolder", folder);
		}

		/// <summary>
		/// Drops the first character of the full path so that an absolute path starting with a
		/// separator is appended under the folder. Otherwise Path.Combine would return the rooted
		/// path alone.
		/// </summary>
		private string Restored { get { return Path.Combine(folder, Path.GetFullPath(file).Substring(1)); } }

		[Theory]
		[InlineData("Full")]
		[InlineData("Delta")]
		public void ThePatchVersionIsRebuiltFromItsFetchedBase(string deltaSet)
		{
			long deltaId = agent.BackupDelta(deltaSet, file, new DateTime(2024, 4, 2, 9, 30, 0));
			// With the patch cache removed, the vault copy is the only local base left.
			Directory.Delete(agent.PatchCache, true);

			Assert.Empty(RestoreRun.InDialog(deltaId).Errors);

			Assert.Equal(File.ReadAllText(file), File.ReadAllText(Restored));
		}

		/// <summary>
		/// A delta archive under a key of its own is rebuilt from the base its catalog row finds:
		/// here the delta names its base's folder with a leading '/', which the base's own row
		/// keeps without it.
		/// </summary>
		[Fact]
		public void ADeltaNamingItsBaseFolderIsRebuiltFromThatBase()
		{
			long deltaId = agent.BackupDelta("Full", file, new DateTime(2024, 4, 2, 9, 30, 0), "the delta's own key");
			Directory.Delete(agent.PatchCache, true);
			// The base's SubFolder loses its first character, and the delta's FullPFolder becomes
			// '/' plus that shortened value. The two rows then name the same folder only once the
			// leading '/' is ignored.
			agent.Execute("UPDATE Catalog SET SubFolder = substr(SubFolder, 2) WHERE ID = ?", baseId);
			agent.Execute("UPDATE Catalog SET FullPFolder = '/' || (SELECT SubFolder FROM Catalog WHERE ID = ?) WHERE ID = ?", baseId, deltaId);

			Assert.Empty(RestoreRun.InDialog(deltaId).Errors);

			Assert.Equal(File.ReadAllText(file), File.ReadAllText(Restored));
		}

		[Fact]
		public void ADeltaOfAFileNamedByItsLongPathIsRebuiltFromItsBase()
		{
			string deep = TestCatalog.WriteFile(agent, Path.Combine(new string('d', 130), new string('e', 130), "deep.txt"), "the first version of a deeply kept file\n");
			long deepBase = agent.Backup("Full", deep, new DateTime(2024, 3, 15, 14, 5, 9), 0, null, 1);
			File.AppendAllText(deep, "and its second version\n");
			long deltaId = agent.BackupDelta("Full", deep, new DateTime(2024, 4, 2, 9, 30, 0), "the delta's own key");
			// The catalog keeps a long name in LongPaths alone.
			agent.Execute("UPDATE Catalog SET Filename = NULL WHERE ID = ?", deepBase);
			Directory.Delete(agent.PatchCache, true);

			Assert.Empty(RestoreRun.InDialog(deltaId).Errors);

			// The restored path is built the same way Restored builds it, here for the deep file.
			Assert.Equal(File.ReadAllText(deep), File.ReadAllText(Path.Combine(folder, Path.GetFullPath(deep).Substring(1))));
		}

		[Fact]
		public void ADeltaListedAfterOneWhosePatchIsKeptLocallyIsStillFetched()
		{
			long first = agent.BackupDelta("Full", file, new DateTime(2024, 4, 2, 9, 30, 0));
			// The first delta gets a patch file kept in the cache and named in its row. The second
			// delta, made after a third version, must still be fetched and rebuilt.
			File.WriteAllText(Path.Combine(agent.PatchCache, "report.txt.patch"), "the first delta's patch, kept");
			agent.Execute("UPDATE Catalog SET PatchName = 'report.txt.patch' WHERE ID = ?", first);
			File.AppendAllText(file, "and a third version\n");
			long second = agent.BackupDelta("Full", file, new DateTime(2024, 4, 9, 9, 30, 0));

			Assert.Empty(RestoreRun.InDialog(second).Errors);

			Assert.Equal(File.ReadAllText(file), File.ReadAllText(Restored));
		}

		[Fact]
		public void TheBaseTimeIsReadFromTheStoreName()
		{
			// The digits after the first character read as yyyyMMddHHmm, so 201103041530 gives the
			// year 2011 and the time 15:30.
			Assert.Equal("2011 15:30", Restore.UIControls.Manager.timeStampfromFilename("x201103041530.zip").ToString("yyyy HH:mm"));
		}

		[Fact]
		public void ABaseVersionIsCopiedFromThePatchCache()
		{
			// The cache copy is named by the file name and its backup time: 15 March 2024 14:05:09
			// becomes 20240315140509. Single requires exactly one vault copy before it is deleted.
			string first = File.ReadAllText(Path.Combine(agent.PatchCache, "report.txt.20240315140509"));
			File.Delete(Directory.GetFiles(agent.Vault, "report.txt.20240315140509", SearchOption.AllDirectories).Single());

			Assert.Empty(RestoreRun.InDialog(baseId).Errors);

			Assert.Equal(first, File.ReadAllText(Restored));
		}

		[Fact]
		public void AMissingBaseEndsInTheDownloadError()
		{
			long deltaId = agent.BackupDelta("Full", file, new DateTime(2024, 4, 2, 9, 30, 0));
			Directory.Delete(agent.PatchCache, true);
			// Both the cache and the vault copy of the base are removed, so no base remains
			// anywhere local.
			File.Delete(Directory.GetFiles(agent.Vault, "report.txt.20240315140509", SearchOption.AllDirectories).Single());

			string[][] errors = RestoreRun.InDialog(deltaId).Errors;

			// Index 4 of an error row holds the message.
			Assert.Equal("Error in downloading file from server.", errors.Single()[4]);
			Assert.False(File.Exists(Restored));
		}

		[Fact]
		public void ADeltaWhoseBaseIsInAnotherSetAndMissingEndsInAnErrorWhileTheOtherFilesRestore()
		{
			// The delta sits in set Delta while its base is in Full, and three plain files share
			// the delta's set.
			agent.BackupDelta("Delta", file, new DateTime(2024, 4, 2, 9, 30, 0));
			string[] others = Enumerable.Range(1, 3).Select(i => TestCatalog.WriteFile(agent, "docs/other" + i + ".txt", "other file " + i)).ToArray();
			foreach (string other in others)
				agent.Backup("Delta", other, new DateTime(2024, 4, 2, 9, 30, 0), 0);
			Directory.Delete(agent.PatchCache, true);
			File.Delete(Directory.GetFiles(agent.Vault, "report.txt.20240315140509", SearchOption.AllDirectories).Single());

			// An id of 0 ticks the first root, so everything listed is restored. Two error rows
			// for report.txt are expected, while the other three files are still written.
			RestoreRun run = RestoreRun.InDialog();

			Assert.Equal("Restore Completed With Errors.", run.Status);
			Assert.Equal(new[] { "report.txt", "report.txt" }, run.Errors.Select(row => row[0]));
			Assert.False(File.Exists(Restored));
			Assert.All(others, other => Assert.Equal(File.ReadAllText(other), File.ReadAllText(Path.Combine(folder, Path.GetFullPath(other).Substring(1)))));
		}
	}
}
