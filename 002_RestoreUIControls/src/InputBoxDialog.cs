/*
 * Builds a fixed-size prompt form entirely in code and exposes the label, title bar and text box
 * through string properties. A caller sets FormPrompt, FormCaption and DefaultValue, shows the
 * form modally, then reads InputResponse.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Restore.UIControls
{
	/// <summary>
	/// A prompt with one text box; InputResponse holds the text when OK was pressed, else "".
	/// </summary>
	public class InputBoxDialog : System.Windows.Forms.Form
	{
		private Label lblPrompt = new Label();
		private TextBox txtInput = new TextBox();
		private Button btnOK = new Button();
		private Button btnCancel = new Button();

		public InputBoxDialog()
		{
			lblPrompt.SetBounds(9, 9, 372, 40);
			txtInput.SetBounds(12, 52, 369, 20);
			btnOK.SetBounds(225, 82, 75, 23);
			btnOK.Text = "OK";
			// A button with a DialogResult closes a modal form with that result when clicked,
			// which is what InputResponse checks.
			btnOK.DialogResult = DialogResult.OK;
			btnCancel.SetBounds(306, 82, 75, 23);
			btnCancel.Text = "Cancel";
			btnCancel.DialogResult = DialogResult.Cancel;
			this.Controls.AddRange(new Control[] { lblPrompt, txtInput, btnOK, btnCancel });
			this.ClientSize = new Size(393, 114);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			// Enter presses OK and Escape presses Cancel.
			this.AcceptButton = btnOK;
			this.CancelButton = btnCancel;
		}

		public string FormPrompt
		{
			get { return lblPrompt.Text; }
			set { lblPrompt.Text = value; }
		}

		public string FormCaption
		{
			get { return this.Text; }
			set { this.Text = value; }
		}

		public string DefaultValue
		{
			// Reads the same text box as InputResponse, so after the dialog it returns what the
			// user typed, not the value first set.
			get { return txtInput.Text; }
			set { txtInput.Text = value; }
		}

		public string InputResponse
		{
			get { return (this.DialogResult == DialogResult.OK) ? txtInput.Text : ""; }
		}
	}
}
