/*
 * Dialog that asks for a SQL Server instance and an authentication mode for a SharePoint restore,
 * requiring a username and password only when SQL authentication is chosen. Ok validates the
 * fields, copies them into static Manager properties and sets bCancalled to false before closing,
 * while Cancel or any other way of closing leaves it true.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Restore.UIControls
{
	public class SpRedirectRestore : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label lblSQLPassword;
		private System.Windows.Forms.Label lblSQLUser;
		private System.Windows.Forms.Label lblSQlAuth;
		private System.Windows.Forms.Label lblSQLInstance;
		private System.Windows.Forms.ComboBox cmbSQlAuth;
		private System.Windows.Forms.TextBox txtPass;
		private System.Windows.Forms.TextBox txtUser;
		private System.Windows.Forms.TextBox txtSQLInstance;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		/// <summary>
		/// Written only by this form; false means Ok passed validation and the Manager settings
		/// were stored.
		/// </summary>
		public bool bCancalled;



		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SpRedirectRestore()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SpRedirectRestore));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.cmbSQlAuth = new System.Windows.Forms.ComboBox();
			this.txtPass = new System.Windows.Forms.TextBox();
			this.txtUser = new System.Windows.Forms.TextBox();
			this.txtSQLInstance = new System.Windows.Forms.TextBox();
			this.lblSQLPassword = new System.Windows.Forms.Label();
			this.lblSQLUser = new System.Windows.Forms.Label();
			this.lblSQlAuth = new System.Windows.Forms.Label();
			this.lblSQLInstance = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.cmbSQlAuth);
			this.groupBox1.Controls.Add(this.txtPass);
			this.groupBox1.Controls.Add(this.txtUser);
			this.groupBox1.Controls.Add(this.txtSQLInstance);
			this.groupBox1.Controls.Add(this.lblSQLPassword);
			this.groupBox1.Controls.Add(this.lblSQLUser);
			this.groupBox1.Controls.Add(this.lblSQlAuth);
			this.groupBox1.Controls.Add(this.lblSQLInstance);
			this.groupBox1.Location = new System.Drawing.Point(12, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(376, 170);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Restore Options";
			// 
			// cmbSQlAuth
			// 
			this.cmbSQlAuth.FormattingEnabled = true;
			this.cmbSQlAuth.Items.AddRange(new object[] {
															"Windows",
															"SQL"});
			this.cmbSQlAuth.Location = new System.Drawing.Point(169, 61);
			this.cmbSQlAuth.Name = "cmbSQlAuth";
			this.cmbSQlAuth.Size = new System.Drawing.Size(139, 21);
			this.cmbSQlAuth.TabIndex = 7;
			this.cmbSQlAuth.SelectedIndexChanged += new System.EventHandler(this.cmbSQlAuth_SelectedIndexChanged);
			// 
			// txtPass
			// 
			this.txtPass.Location = new System.Drawing.Point(169, 124);
			this.txtPass.Name = "txtPass";
			this.txtPass.PasswordChar = '*';
			this.txtPass.Size = new System.Drawing.Size(163, 20);
			this.txtPass.TabIndex = 6;
			// 
			// txtUser
			// 
			this.txtUser.Location = new System.Drawing.Point(169, 91);
			this.txtUser.Name = "txtUser";
			this.txtUser.Size = new System.Drawing.Size(163, 20);
			this.txtUser.TabIndex = 5;
			// 
			// txtSQLInstance
			// 
			this.txtSQLInstance.Location = new System.Drawing.Point(169, 30);
			this.txtSQLInstance.Name = "txtSQLInstance";
			this.txtSQLInstance.Size = new System.Drawing.Size(163, 20);
			this.txtSQLInstance.TabIndex = 4;
			// 
			// lblSQLPassword
			// 
			this.lblSQLPassword.AutoSize = true;
			this.lblSQLPassword.Location = new System.Drawing.Point(74, 127);
			this.lblSQLPassword.Name = "lblSQLPassword";
			this.lblSQLPassword.Size = new System.Drawing.Size(80, 13);
			this.lblSQLPassword.TabIndex = 3;
			this.lblSQLPassword.Text = "SQL Password:";
			// 
			// lblSQLUser
			// 
			this.lblSQLUser.AutoSize = true;
			this.lblSQLUser.Location = new System.Drawing.Point(72, 94);
			this.lblSQLUser.Name = "lblSQLUser";
			this.lblSQLUser.Size = new System.Drawing.Size(82, 13);
			this.lblSQLUser.TabIndex = 2;
			this.lblSQLUser.Text = "SQL Username:";
			// 
			// lblSQlAuth
			// 
			this.lblSQlAuth.AutoSize = true;
			this.lblSQlAuth.Location = new System.Drawing.Point(52, 64);
			this.lblSQlAuth.Name = "lblSQlAuth";
			this.lblSQlAuth.Size = new System.Drawing.Size(102, 13);
			this.lblSQlAuth.TabIndex = 1;
			this.lblSQlAuth.Text = "SQL Authentication:";
			// 
			// lblSQLInstance
			// 
			this.lblSQLInstance.AutoSize = true;
			this.lblSQLInstance.Location = new System.Drawing.Point(45, 33);
			this.lblSQLInstance.Name = "lblSQLInstance";
			this.lblSQLInstance.Size = new System.Drawing.Size(109, 13);
			this.lblSQLInstance.TabIndex = 0;
			this.lblSQLInstance.Text = "SQL Server Instance:";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(124, 197);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(70, 28);
			this.button1.TabIndex = 1;
			this.button1.Text = "&Ok";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(216, 197);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(70, 28);
			this.button2.TabIndex = 2;
			this.button2.Text = "&Cancel";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// SpRedirectRestore
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(400, 241);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SpRedirectRestore";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "SharePoint Restore";
			this.Load += new System.EventHandler(this.SpRedirectRestore_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		private void SpRedirectRestore_Load(object sender, System.EventArgs e)
		{
			// Counts as cancelled until Ok accepts the input, so closing the window any other way
			// cancels too.
			bCancalled = true;
			// Setting the index raises SelectedIndexChanged, so the form opens on "Windows" with
			// the username and password boxes disabled.
			cmbSQlAuth.SelectedIndex = 0;
		}

		private void cmbSQlAuth_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Index 0 is "Windows" and index 1 is "SQL", following the order of the items added to
			// the combo box.
			if(cmbSQlAuth.SelectedIndex == 0)
			{
				txtUser.Enabled = false;
				txtPass.Enabled = false;
			}
			else
			{
				txtUser.Enabled = true;
				txtPass.Enabled = true;
			}
		}

		/// <summary>
		/// Fields are checked in order (instance, then user, then password), and the method stops
		/// at the first empty one after showing its message; user and password are checked only
		/// when SQL authentication is selected.
		/// </summary>
		private bool ValidateInput()
		{
			if((txtSQLInstance.Text == "") || (txtSQLInstance.Text == null))
			{
				MessageBox.Show("Please enter a valid SQL Instance Name");
				return false;
			}
			else
			{
				if(cmbSQlAuth.SelectedIndex == 1)
				{
					if((txtUser.Text == "") || (txtUser.Text == null))
					{
						MessageBox.Show("Please enter a valid SQL User");
						return false;
					}
					if((txtPass.Text == "") || (txtPass.Text == null))
					{
						MessageBox.Show("Please enter a valid SQL Pass");
						return false;
					}
				}
				return true;
			}
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
            if (ValidateInput())
            {
                // With Windows authentication, SPSQLUsername and SPSQLPassword are not assigned,
                // so Manager keeps whatever values they already held.
                Manager.SPNewRestore = true;
                Manager.SPSQLInstance = txtSQLInstance.Text;
                if (cmbSQlAuth.SelectedIndex == 1)
                {
                    Manager.SPSQLUsername = txtUser.Text;
                    Manager.SPSQLPassword = txtPass.Text;
                }
                bCancalled = false;
                Close();
            }
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			bCancalled = true;
			Close();
		}
	}
}
