using System;
using System.Drawing;
using System.Windows.Forms;

namespace Restore.UIControls
{
	/// <summary>
	/// Shown as a modal box while a search runs; SearchFinished closes it.
	/// </summary>
	public class frmLoading : System.Windows.Forms.Form
	{
		public frmLoading()
		{
			Label lblLoading = new Label();
			lblLoading.Dock = DockStyle.Fill;
			lblLoading.TextAlign = ContentAlignment.MiddleCenter;
			lblLoading.Text = "Loading Please Wait ...";
			this.Controls.Add(lblLoading);
			this.ClientSize = new Size(260, 70);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.ControlBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Loading";
		}
	}
}
