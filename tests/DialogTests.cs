/*
 * Checks that opening the delete dialog lists All and then each backup set, and bounds both date
 * pickers by the earliest and latest set times given to the agent.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using RBDeleteControl;
using Xunit;

namespace Tests
{
	[Collection("ui")]
	public class DialogTests
	{
		[Fact]
		public void OpeningTheDialogListsEverySetAndBoundsTheDatesByTheAudit()
		{
			BackupAgent.Agent agent = TestCatalog.Create();
			agent.AddSet("Documents", new DateTime(2024, 3, 15, 14, 5, 9));
			agent.AddSet("Photos", new DateTime(2024, 5, 1, 8, 0, 0));

			Ui.Run(() =>
			{
				using (rbDeleteControl dialog = new rbDeleteControl())
				{
					dialog.Show();
					// Lets pending window messages run before the controls are read.
					Application.DoEvents();

					Assert.Equal("Select Files to Delete", dialog.Text);
					ComboBox sets = Ui.Find<ComboBox>(dialog, "cmbBackupset");
					Assert.Equal(new[] { "All", "Documents", "Photos" }, sets.Items.Cast<object>().Select(o => o.ToString()));
					foreach (string picker in new[] { "dtpFrom", "dtpTo" })
					{
						DateTimePicker dates = Ui.Find<DateTimePicker>(dialog, picker);
						Assert.Equal(new DateTime(2024, 3, 15, 14, 5, 9), dates.MinDate);
						Assert.Equal(new DateTime(2024, 5, 1, 8, 0, 0), dates.MaxDate);
					}
				}
			});
		}
	}
}
