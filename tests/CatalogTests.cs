/*
 * Tests the delete-selection dialog against a real catalog. Each test instance builds its own
 * client folder and backs up four file versions. It then drives the dialog's search fields, tree
 * checkboxes and buttons on an STA thread, and checks the tree, the labels and the catalog's
 * Delete column. Search fills the form and clicks Search. Listed reduces the tree to sorted
 * catalog IDs, and Delete reads a row's mark straight from the database, so a UI action can be
 * checked against stored state. The "ui" collection keeps these tests from running in parallel
 * with the other window tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RBDeleteControl;
using Restore.UIControls;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Search, marking and the resume prompt, on a catalog the backup agent made: report.txt in
	/// two versions of set Documents, notes.txt in Documents, service.log in set Logs.
	/// </summary>
	[Collection("ui")]
	public class CatalogTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets a fresh client folder and
		/// catalog.
		/// </summary>
		private BackupAgent.Agent agent = TestCatalog.Create();
		private long report1, report2, notes, service;

		public CatalogTests()
		{
			string files = Path.Combine(agent.ClientDB, "files");
			Directory.CreateDirectory(Path.Combine(files, "docs"));
			Directory.CreateDirectory(Path.Combine(files, "logs"));
			File.WriteAllText(Path.Combine(files, "docs", "report.txt"), "first report");
			File.WriteAllText(Path.Combine(files, "docs", "notes.txt"), "notes");
			File.WriteAllText(Path.Combine(files, "logs", "service.log"), "service started");
			// The times are chosen for the date tests: report1 and notes on 15 March at 14:05:09,
			// service on 2 April and report2 on 1 May. report.txt is rewritten before report2, so
			// Documents holds two versions of one path.
			report1 = agent.Backup("Documents", Path.Combine(files, "docs", "report.txt"), new DateTime(2024, 3, 15, 14, 5, 9), 0);
			notes = agent.Backup("Documents", Path.Combine(files, "docs", "notes.txt"), new DateTime(2024, 3, 15, 14, 5, 9), 0);
			service = agent.Backup("Logs", Path.Combine(files, "logs", "service.log"), new DateTime(2024, 4, 2, 9, 30, 0), 0);
			File.WriteAllText(Path.Combine(files, "docs", "report.txt"), "second report, longer");
			report2 = agent.Backup("Documents", Path.Combine(files, "docs", "report.txt"), new DateTime(2024, 5, 1, 8, 0, 0), 0);
		}

		private static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
		{
			// Flattens the tree depth-first, each parent before its children, so lookups reach
			// files at any depth.
			return nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));
		}

		/// <summary>
		/// The catalog IDs of the files the tree lists.
		/// </summary>
		private static long[] Listed(TreeView tree)
		{
			// Only nodes whose cRestore has a file name count, and the IDs come out ascending, so
			// every expected array must be written in ascending ID order.
			return All(tree.Nodes).Select(n => n.Tag as cRestore).Where(c => c != null && c.FileName != null).Select(c => c.RcdID).OrderBy(id => id).ToArray();
		}

		private static string Status(Control dialog)
		{
			return Ui.Find<StatusStrip>(dialog, "statusStrip1").Items["lblStatus"].Text;
		}

		/// <summary>
		/// Each call resets the mask, set, date mode and latest box, but sets a picker only when
		/// its value is given, so an omitted bound keeps whatever the last search left there.
		/// </summary>
		private static void Search(Control dialog, string mask, string set = "All", string dateMode = "All", DateTime? from = null, DateTime? to = null, bool latest = false)
		{
			Ui.Find<TextBox>(dialog, "txtSearchString").Text = mask;
			Ui.Find<ComboBox>(dialog, "cmbBackupset").Text = set;
			Ui.Find<ComboBox>(dialog, "cmbDate").Text = dateMode;
			if (from.HasValue)
				Ui.Find<DateTimePicker>(dialog, "dtpFrom").Value = from.Value;
			if (to.HasValue)
				Ui.Find<DateTimePicker>(dialog, "dtpTo").Value = to.Value;
			Ui.Find<CheckBox>(dialog, "chkLatest").Checked = latest;
			Ui.Find<Button>(dialog, "btnSearch").PerformClick();
		}

		/// <summary>
		/// Returns the row's Delete column as an integer: the assertions treat -1 as marked and 0
		/// as cleared.
		/// </summary>
		private object Delete(long id)
		{
			return TestCatalog.Mark(agent, id);
		}

		[Fact]
		public void SearchListsTheMatchingFilesUnderTheirDriveWithTheCount()
		{
			Ui.Run(() =>
			{
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					dialog.Show();
					// Both versions of report.txt match one mask, and they are expected under a
					// single root node.
					Search(dialog, "report");
					TreeView tree = Ui.Find<TreeView>(dialog, "tvwSelection");
					Assert.Equal(new[] { report1, report2 }, Listed(tree));
					Assert.Equal("Z:", tree.Nodes.Cast<TreeNode>().Single().Text);
					Assert.Equal("Select files to delete (2 Files)", Status(dialog));

					// A semicolon joins two masks, and files matching either one are listed.
					Search(dialog, "notes;service");
					Assert.Equal(new[] { notes, service }, Listed(tree));

					// Two 120-character folder names push the path past the 260-character Windows
					// limit. The listed name is expected to be the agent's catalog form of that
					// path.
					string deep = Path.Combine(agent.ClientDB, "files", new string('d', 120), new string('e', 120), "deep.txt");
					Directory.CreateDirectory(Path.GetDirectoryName(deep));
					File.WriteAllText(deep, "deep");
					long deepId = agent.Backup("Documents", deep, new DateTime(2024, 3, 15, 14, 5, 9), 0);
					Search(dialog, "deep.txt");
					cRestore longPath = All(tree.Nodes).Select(n => n.Tag as cRestore).Single(c => c != null && c.FileName != null);
					Assert.Equal(deepId, longPath.RcdID);
					Assert.Equal(BackupAgent.Agent.CatalogName(deep), longPath.FileName);

					string inbox = Path.Combine(agent.ClientDB, "files", "Inbox.dat");
					File.WriteAllText(inbox, "mail");
					// The root of a plug-in item is expected to be the first part of its display
					// path, not a drive letter.
					agent.BackupPlugin("Exchange", "Exchange Server 2007", inbox, new DateTime(2024, 3, 15, 14, 5, 9), 0, @"Exchange Server\MailBoxes\Bob\Inbox");
					Search(dialog, "Inbox");
					Assert.Equal("Exchange Server", tree.Nodes.Cast<TreeNode>().Single().Text);

					Search(dialog, "nothing-like-this");
					Assert.Empty(tree.Nodes);
					Assert.Equal("Select files to delete (0 Files)", Status(dialog));
				}
			});
		}

		/// <summary>
		/// The IDs are numbered 1 report1, 2 notes, 3 service and 4 report2. Between Dates from 15
		/// March 15:00 still includes the two 14:05:09 rows of that day, so the bounds are expected
		/// to hold by day. On Date 2 April picks service alone.
		/// </summary>
		[Theory]
		[InlineData("Before Date", "2024-03-16", null, new[] { 1, 2 })]
		[InlineData("After Date", "2024-04-01", null, new[] { 3, 4 })]
		[InlineData("Between Dates", "2024-03-15 15:00", "2024-04-30", new[] { 1, 2, 3 })]
		[InlineData("On Date", "2024-04-02", null, new[] { 3 })]
		public void EachDateModeSelectsTheRowsOfItsRange(string mode, string from, string to, int[] expected)
		{
			Ui.Run(() =>
			{
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					dialog.Show();
					// The mask is empty so that the date mode alone filters the rows.
					Search(dialog, "", "All", mode, DateTime.Parse(from), to == null ? (DateTime?)null : DateTime.Parse(to));
					long[] ids = { report1, notes, service, report2 };
					// Expected positions are mapped to IDs and sorted to match Listed's order.
					Assert.Equal(expected.Select(i => ids[i - 1]).OrderBy(id => id), Listed(Ui.Find<TreeView>(dialog, "tvwSelection")));
				}
			});
		}

		[Fact]
		public void LatestOnlyKeepsTheNewestVersionOfEachFile()
		{
			Ui.Run(() =>
			{
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					dialog.Show();
					TreeView tree = Ui.Find<TreeView>(dialog, "tvwSelection");
					// With latest on, report1 drops out because report2 is a newer version of the
					// same path. Narrowing to Documents also drops service, and turning latest off
					// brings report1 back.
					Search(dialog, "", "All", latest: true);
					Assert.Equal(new[] { notes, service, report2 }, Listed(tree));
					Search(dialog, "", "Documents", latest: true);
					Assert.Equal(new[] { notes, report2 }, Listed(tree));
					Search(dialog, "", "Documents");
					Assert.Equal(new[] { report1, notes, report2 }, Listed(tree));
				}
			});
		}

		[Fact]
		public void TickingMarksTheFileAndItsFolderAndClearSearchEmptiesTheList()
		{
			Ui.Run(() =>
			{
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					dialog.Show();
					// The mask matches the docs folder in the paths, so the three Documents files
					// are listed under one folder node.
					Search(dialog, "docs");
					TreeView tree = Ui.Find<TreeView>(dialog, "tvwSelection");
					TreeNode notesNode = All(tree.Nodes).Single(n => n.Tag is cRestore && ((cRestore)n.Tag).RcdID == notes);
					// Checking a node is expected to write the mark to the catalog at once. The
					// byte label reads 5.00 Bytes because notes.txt holds the five characters of
					// "notes".
					notesNode.Checked = true;
					Assert.Equal(-1L, Delete(notes));
					Assert.True(notesNode.Parent.Checked);
					Assert.Equal("1", Ui.Find<Label>(dialog, "lblFilesSelected").Text);
					Assert.Equal("5.00 Bytes", Ui.Find<Label>(dialog, "lblBytesSelected").Text);

					notesNode.Checked = false;
					Assert.Equal(0L, Delete(notes));
					Assert.False(notesNode.Parent.Checked);

					// Checking the folder node marks every file below it, both report versions
					// included.
					notesNode.Parent.Checked = true;
					Assert.Equal(new object[] { -1L, -1L, -1L }, new[] { report1, notes, report2 }.Select(Delete));
					Assert.Equal("3", Ui.Find<Label>(dialog, "lblFilesSelected").Text);

					// Pressing btnAdd is expected to clear the search, emptying the tree and the
					// selected-files label.
					Ui.Find<Button>(dialog, "btnAdd").PerformClick();
					Assert.Empty(tree.Nodes);
					Assert.Equal("", Ui.Find<Label>(dialog, "lblFilesSelected").Text);
				}
			});
		}

		[Theory]
		[InlineData("Yes")]
		[InlineData("No")]
		public void TheResumePromptReloadsOrClearsTheMarks(string answer)
		{
			// The Delete column and two marked rows exist before the dialog opens, so the dialog
			// finds marks on start.
			agent.Execute("ALTER TABLE [Catalog] ADD COLUMN [Delete] BIT");
			agent.Execute("UPDATE Catalog SET [Delete] = -1 WHERE ID IN (?, ?)", notes, service);
			Ui.Run(() =>
			{
				// A timer on this thread answers the Resume Delete prompt, and WaitFor pumps
				// messages until exactly one prompt has been clicked.
				using (Prompt prompt = Ui.Answer("Resume Delete", answer))
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					dialog.Show();
					Assert.True(Ui.WaitFor(() => prompt.Answered == 1));
					TreeView tree = Ui.Find<TreeView>(dialog, "tvwSelection");
					// Yes reloads the marked rows as checked files. No leaves the tree empty and
					// resets both marks to 0 in the catalog.
					if (answer == "Yes")
					{
						Assert.Equal(new[] { notes, service }, Listed(tree));
						Assert.All(All(tree.Nodes).Where(n => n.Tag is cRestore && ((cRestore)n.Tag).FileName != null), n => Assert.True(n.Checked));
						Assert.Equal("2", Ui.Find<Label>(dialog, "lblFilesSelected").Text);
					}
					else
					{
						Assert.Empty(tree.Nodes);
						Assert.Equal(new object[] { 0L, 0L }, new[] { notes, service }.Select(Delete));
					}
				}
			});
		}
	}
}
