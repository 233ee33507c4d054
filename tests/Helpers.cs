using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BackupAgent;
using Xunit;
using Microsoft.Win32;

namespace Tests
{
	/// <summary>
	/// Runs a test's window work on its own STA thread, as a WinForms host does, and answers the
	/// prompts the code shows.
	/// </summary>
	public static class Ui
	{
		public static void Run(Action body, int seconds = 120)
		{
			Exception error = null;
			Thread thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			if (!thread.Join(seconds * 1000))
				throw new TimeoutException("The window work did not end in " + seconds + " s.");
			if (error != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
		}

		/// <summary>
		/// Pumps window messages until the condition holds; false when the time runs out.
		/// </summary>
		public static bool WaitFor(Func<bool> condition, int seconds = 60)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		/// <summary>
		/// Clicks the button on every prompt with this caption (any caption when null) that comes
		/// up while the returned timer runs; Answered counts them.
		/// </summary>
		public static Prompt Answer(string caption, string button)
		{
			return new Prompt(caption, form =>
			{
				Button target = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button);
				if (target != null)
					target.PerformClick();
				return target != null;
			});
		}

		/// <summary>
		/// The text of a message box (Mono draws it rather than holding it in a label).
		/// </summary>
		public static string MessageText(Form messageBox)
		{
			return (string)messageBox.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(messageBox);
		}

		public static T Find<T>(Control root, string name) where T : Control
		{
			return (T)root.Controls.Find(name, true).Single();
		}
	}

	/// <summary>
	/// What a restore in the dialog left: the tree's first root, the Error tab's rows and the
	/// status text.
	/// </summary>
	public class RestoreRun
	{
		public TreeNode Root;
		public string[][] Errors;
		public string Status;

		/// <summary>
		/// Restores in the dialog as a user does: lists every file, ticks one item (every item
		/// when id is 0), presses Start Restore and waits for RestoreFinished. The plug-in and
		/// connection prompts are answered, and the test's own prompt handlers are up too.
		/// </summary>
		public static RestoreRun InDialog(long id = 0, string connectionAnswer = "No", Func<Prompt[]> prompts = null)
		{
			RestoreRun run = new RestoreRun();
			Ui.Run(() =>
			{
				Prompt[] handlers = prompts == null ? new Prompt[0] : prompts();
				using (Prompt plugin = Ui.Answer("Plugin Restore", "Yes"))
				using (Prompt connection = Ui.Answer("Connection Failed", connectionAnswer))
				using (Prompt restart = Ui.Answer("System State Restore", "OK"))
				using (RBDeleteControl.rbDeleteControl dialog = new RBDeleteControl.rbDeleteControl())
				{
					int finished = 0;
					dialog.Controls.OfType<Restore.UIControls.RestoreUIControl>().Single().RestoreFinished += (s, e) => finished++;
					dialog.Show();
					Ui.Find<Button>(dialog, "btnSearch").PerformClick();
					TreeView tree = Ui.Find<TreeView>(dialog, "tvwSelection");
					(id == 0 ? tree.Nodes[0] : Leaf(tree.Nodes, id)).Checked = true;
					Ui.Find<Button>(dialog, "btnRestore").PerformClick();
					Assert.True(Ui.WaitFor(() => finished > 0));
					GlacialComponents.Controls.GlacialList errors = Ui.Find<GlacialComponents.Controls.GlacialList>(dialog, "EProgressGLList");
					run.Root = tree.Nodes[0];
					run.Errors = Enumerable.Range(0, ((ListView)errors).Items.Count).Select(i => errors.Items[i].SubItems.Select(s => s.Text).ToArray()).ToArray();
					run.Status = Ui.Find<StatusStrip>(dialog, "statusStrip1").Items["lblStatus"].Text;
				}
				foreach (Prompt handler in handlers)
					handler.Dispose();
			});
			return run;
		}

		private static TreeNode Leaf(TreeNodeCollection nodes, long id)
		{
			foreach (TreeNode node in nodes)
			{
				Restore.UIControls.cRestore item = node.Tag as Restore.UIControls.cRestore;
				TreeNode found = (item != null && item.RcdID == id && node.Nodes.Count == 0) ? node : Leaf(node.Nodes, id);
				if (found != null)
					return found;
			}
			return null;
		}
	}

	public class Prompt : IDisposable
	{
		private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		public int Answered;

		/// <summary>
		/// Acts on every visible form with this caption (any caption when null) that comes up while
		/// the timer runs; Answered counts the forms the action took.
		/// </summary>
		public Prompt(string caption, Func<Form, bool> act)
		{
			timer.Interval = 100;
			timer.Tick += (s, e) =>
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
				{
					if (form.Visible && (caption == null || form.Text == caption) && act(form))
						Answered++;
				}
			};
			timer.Start();
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}

	/// <summary>
	/// A fresh client folder with its settings key and catalog, made by the backup agent.
	/// </summary>
	public static class TestCatalog
	{
		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "restore-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static Agent Create()
		{
			return Agent.Init(NewFolder(), "127.0.0.1", "2121", "user", "password", "account");
		}

		/// <summary>
		/// The settings and catalog rows of archives kept in a local copy: the vault folder.
		/// </summary>
		public static Agent CreateWithLocalCopy()
		{
			Agent agent = Create();
			agent.BackupLocation = "0100";
			RegistryKey settings = Registry.LocalMachine.OpenSubKey(Agent.SettingsKey, true);
			settings.SetValue("LocalTransfer", "true");
			settings.SetValue("LocalTransferPath", agent.Vault);
			return agent;
		}

		public static string WriteFile(Agent agent, string relative, string text)
		{
			string file = Path.Combine(agent.ClientDB, "files", relative);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
			return file;
		}

		public static object Mark(Agent agent, long id)
		{
			using (Mono.Data.Sqlite.SqliteConnection con = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + agent.DBPath))
			{
				con.Open();
				Mono.Data.Sqlite.SqliteCommand cmd = con.CreateCommand();
				cmd.CommandText = "SELECT CAST([Delete] AS INTEGER) FROM Catalog WHERE ID = " + id;
				return cmd.ExecuteScalar();
			}
		}
	}
}
