namespace Restore.UIControls
{
    public partial class RestoreUIControl
    {
        private System.Windows.Forms.Button btnCancel;

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.HorzsplitContainer = new System.Windows.Forms.SplitContainer();
            this.VersplitContainer = new System.Windows.Forms.SplitContainer();
            this.tableLayoutLeft = new System.Windows.Forms.TableLayoutPanel();
            this.label2 = new System.Windows.Forms.Label();
            this.tableLayoutLeftBottom = new System.Windows.Forms.TableLayoutPanel();
            this.lblSearch = new System.Windows.Forms.Label();
            this.txtSearchString = new System.Windows.Forms.TextBox();
            this.lblbackupset = new System.Windows.Forms.Label();
            this.cmbBackupset = new System.Windows.Forms.ComboBox();
            this.lblDate = new System.Windows.Forms.Label();
            this.cmbDate = new System.Windows.Forms.ComboBox();
            this.lblDtFrom = new System.Windows.Forms.Label();
            this.dtpFrom = new System.Windows.Forms.DateTimePicker();
            this.lblDtTo = new System.Windows.Forms.Label();
            this.dtpTo = new System.Windows.Forms.DateTimePicker();
            this.chkLatest = new System.Windows.Forms.CheckBox();
            this.btnSearch = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.txtRedirectLocation = new System.Windows.Forms.Label();
            this.btnChange = new System.Windows.Forms.Button();
            this.tableLayoutRight = new System.Windows.Forms.TableLayoutPanel();
            this.tvwSelection = new System.Windows.Forms.TreeView();
            this.imlList = new System.Windows.Forms.ImageList(this.components);
            this.tableLayoutRightBottom = new System.Windows.Forms.TableLayoutPanel();
            this.lblDFilesSelected = new System.Windows.Forms.Label();
            this.lblFilesSelected = new System.Windows.Forms.Label();
            this.lblDBytesSelected = new System.Windows.Forms.Label();
            this.lblBytesSelected = new System.Windows.Forms.Label();
            this.lblDBytesSelected2 = new System.Windows.Forms.Label();
            this.lblBytesSelected2 = new System.Windows.Forms.Label();
            this.btnList = new System.Windows.Forms.Button();
            this.btnRestore = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tabProgress = new System.Windows.Forms.TabControl();
            this.tabFileProgress = new System.Windows.Forms.TabPage();
            this.ProgressGLList = new GlacialComponents.Controls.GlacialList();
            this.tabRestoreProgress = new System.Windows.Forms.TabPage();
            this.RProgressGLList = new GlacialComponents.Controls.GlacialList();
            this.tabErrorProgress = new System.Windows.Forms.TabPage();
            this.EProgressGLList = new GlacialComponents.Controls.GlacialList();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblRedirect = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblRedirectAction = new System.Windows.Forms.ToolStripStatusLabel();
            this.fldrRestore = new System.Windows.Forms.FolderBrowserDialog();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tmrRestore = new System.Windows.Forms.Timer(this.components);
            this.HorzsplitContainer.Panel1.SuspendLayout();
            this.HorzsplitContainer.Panel2.SuspendLayout();
            this.HorzsplitContainer.SuspendLayout();
            this.VersplitContainer.Panel1.SuspendLayout();
            this.VersplitContainer.Panel2.SuspendLayout();
            this.VersplitContainer.SuspendLayout();
            this.tableLayoutLeft.SuspendLayout();
            this.tableLayoutLeftBottom.SuspendLayout();
            this.tableLayoutRight.SuspendLayout();
            this.tableLayoutRightBottom.SuspendLayout();
            this.tabProgress.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // HorzsplitContainer
            // 
            this.HorzsplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.HorzsplitContainer.Name = "HorzsplitContainer";
            this.HorzsplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.HorzsplitContainer.Panel1.Controls.Add(this.VersplitContainer);
            this.HorzsplitContainer.Panel2.Controls.Add(this.tabProgress);
            this.HorzsplitContainer.Size = new System.Drawing.Size(671, 456);
            this.HorzsplitContainer.SplitterDistance = 316;
            // 
            // VersplitContainer
            // 
            this.VersplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersplitContainer.Name = "VersplitContainer";
            this.VersplitContainer.Panel1.Controls.Add(this.tableLayoutLeft);
            this.VersplitContainer.Panel2.Controls.Add(this.tableLayoutRight);
            this.VersplitContainer.Size = new System.Drawing.Size(671, 316);
            this.VersplitContainer.SplitterDistance = 270;
            // 
            // tableLayoutLeft
            // 
            this.tableLayoutLeft.ColumnCount = 1;
            this.tableLayoutLeft.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutLeft.Controls.Add(this.label2, 0, 0);
            this.tableLayoutLeft.Controls.Add(this.tableLayoutLeftBottom, 0, 1);
            this.tableLayoutLeft.Controls.Add(this.label1, 0, 2);
            this.tableLayoutLeft.Controls.Add(this.txtRedirectLocation, 0, 3);
            this.tableLayoutLeft.Controls.Add(this.btnChange, 0, 4);
            this.tableLayoutLeft.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutLeft.Name = "tableLayoutLeft";
            this.tableLayoutLeft.RowCount = 5;
            this.tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tableLayoutLeft.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont, System.Drawing.FontStyle.Bold);
            this.label2.Name = "label2";
            this.label2.Text = "Select Files To Restore";
            // 
            // tableLayoutLeftBottom
            // 
            this.tableLayoutLeftBottom.ColumnCount = 2;
            this.tableLayoutLeftBottom.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tableLayoutLeftBottom.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutLeftBottom.Controls.Add(this.lblSearch, 0, 0);
            this.tableLayoutLeftBottom.Controls.Add(this.txtSearchString, 1, 0);
            this.tableLayoutLeftBottom.Controls.Add(this.lblbackupset, 0, 1);
            this.tableLayoutLeftBottom.Controls.Add(this.cmbBackupset, 1, 1);
            this.tableLayoutLeftBottom.Controls.Add(this.lblDate, 0, 2);
            this.tableLayoutLeftBottom.Controls.Add(this.cmbDate, 1, 2);
            this.tableLayoutLeftBottom.Controls.Add(this.lblDtFrom, 0, 3);
            this.tableLayoutLeftBottom.Controls.Add(this.dtpFrom, 1, 3);
            this.tableLayoutLeftBottom.Controls.Add(this.lblDtTo, 0, 4);
            this.tableLayoutLeftBottom.Controls.Add(this.dtpTo, 1, 4);
            this.tableLayoutLeftBottom.Controls.Add(this.chkLatest, 0, 5);
            this.tableLayoutLeftBottom.Controls.Add(this.btnSearch, 0, 6);
            this.tableLayoutLeftBottom.Controls.Add(this.btnAdd, 1, 6);
            this.tableLayoutLeftBottom.SetColumnSpan(this.chkLatest, 2);
            this.tableLayoutLeftBottom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutLeftBottom.Name = "tableLayoutLeftBottom";
            this.tableLayoutLeftBottom.RowCount = 8;
            this.tableLayoutLeftBottom.Paint += new System.Windows.Forms.PaintEventHandler(this.tableLayoutLeftBottom_Paint);
            // 
            // search criteria
            // 
            this.lblSearch.AutoSize = true;
            this.lblSearch.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblSearch.Name = "lblSearch";
            this.lblSearch.Text = "All or part of filename:";
            this.txtSearchString.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtSearchString.Name = "txtSearchString";
            this.lblbackupset.AutoSize = true;
            this.lblbackupset.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblbackupset.Name = "lblbackupset";
            this.lblbackupset.Text = "Backup Set:";
            this.cmbBackupset.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cmbBackupset.Name = "cmbBackupset";
            this.lblDate.AutoSize = true;
            this.lblDate.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDate.Name = "lblDate";
            this.lblDate.Text = "Date Search:";
            this.cmbDate.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cmbDate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDate.Items.AddRange(new object[] { "All", "Before Date", "After Date", "Between Dates", "On Date" });
            this.cmbDate.Name = "cmbDate";
            this.cmbDate.SelectedIndexChanged += new System.EventHandler(this.cmbDate_SelectedIndexChanged);
            this.lblDtFrom.AutoSize = true;
            this.lblDtFrom.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDtFrom.Name = "lblDtFrom";
            this.lblDtFrom.Text = "Date From:";
            this.lblDtFrom.Visible = false;
            this.dtpFrom.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpFrom.Name = "dtpFrom";
            this.dtpFrom.Visible = false;
            this.lblDtTo.AutoSize = true;
            this.lblDtTo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDtTo.Name = "lblDtTo";
            this.lblDtTo.Text = "Date To:";
            this.lblDtTo.Visible = false;
            this.dtpTo.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpTo.Name = "dtpTo";
            this.dtpTo.Visible = false;
            this.chkLatest.AutoSize = true;
            this.chkLatest.Name = "chkLatest";
            this.chkLatest.Text = "Only Most Recent Version";
            this.btnSearch.AutoSize = true;
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Text = "Search";
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            this.btnAdd.AutoSize = true;
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Text = "Clear Search";
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // restore location
            // 
            this.label1.AutoSize = true;
            this.label1.Name = "label1";
            this.label1.Text = "Restore Location:";
            this.txtRedirectLocation.AutoSize = true;
            this.txtRedirectLocation.Name = "txtRedirectLocation";
            this.txtRedirectLocation.Text = "Original Location";
            this.btnChange.AutoSize = true;
            this.btnChange.Name = "btnChange";
            this.btnChange.Text = "Change Location";
            this.btnChange.Click += new System.EventHandler(this.btnChange_Click);
            this.toolTip1.SetToolTip(this.btnChange, "Restore to the original location or to another folder");
            // 
            // tableLayoutRight
            // 
            this.tableLayoutRight.ColumnCount = 1;
            this.tableLayoutRight.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutRight.Controls.Add(this.tvwSelection, 0, 0);
            this.tableLayoutRight.Controls.Add(this.tableLayoutRightBottom, 0, 1);
            this.tableLayoutRight.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutRight.Name = "tableLayoutRight";
            this.tableLayoutRight.RowCount = 2;
            this.tableLayoutRight.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutRight.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tableLayoutRight.Paint += new System.Windows.Forms.PaintEventHandler(this.tableLayoutRight_Paint);
            // 
            // tvwSelection
            // 
            for (int i = 0; i <= 14; i++)
            {
                this.imlList.Images.Add(i == 12 ? "ini" : i.ToString(), new System.Drawing.Bitmap(16, 16));
            }
            this.tvwSelection.CheckBoxes = true;
            this.tvwSelection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvwSelection.ImageList = this.imlList;
            this.tvwSelection.Name = "tvwSelection";
            this.tvwSelection.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.tvwSelection_AfterCheck);
            this.tvwSelection.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvwSelection_AfterSelect);
            // 
            // tableLayoutRightBottom
            // 
            this.tableLayoutRightBottom.AutoSize = true;
            this.tableLayoutRightBottom.ColumnCount = 3;
            this.tableLayoutRightBottom.Controls.Add(this.lblDFilesSelected, 0, 0);
            this.tableLayoutRightBottom.Controls.Add(this.lblFilesSelected, 1, 0);
            this.tableLayoutRightBottom.Controls.Add(this.lblDBytesSelected, 0, 1);
            this.tableLayoutRightBottom.Controls.Add(this.lblBytesSelected, 1, 1);
            this.tableLayoutRightBottom.Controls.Add(this.lblDBytesSelected2, 0, 2);
            this.tableLayoutRightBottom.Controls.Add(this.lblBytesSelected2, 1, 2);
            this.tableLayoutRightBottom.Controls.Add(this.btnList, 0, 3);
            this.tableLayoutRightBottom.Controls.Add(this.btnRestore, 1, 3);
            this.tableLayoutRightBottom.Controls.Add(this.btnCancel, 2, 3);
            this.tableLayoutRightBottom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutRightBottom.Name = "tableLayoutRightBottom";
            this.tableLayoutRightBottom.RowCount = 4;
            this.lblDFilesSelected.AutoSize = true;
            this.lblDFilesSelected.Name = "lblDFilesSelected";
            this.lblDFilesSelected.Text = "Files Selected for Restore:";
            this.lblFilesSelected.AutoSize = true;
            this.lblFilesSelected.Name = "lblFilesSelected";
            this.lblDBytesSelected.AutoSize = true;
            this.lblDBytesSelected.Name = "lblDBytesSelected";
            this.lblDBytesSelected.Text = "Bytes Selected for Restore:";
            this.lblBytesSelected.AutoSize = true;
            this.lblBytesSelected.Name = "lblBytesSelected";
            this.lblDBytesSelected2.AutoSize = true;
            this.lblDBytesSelected2.Name = "lblDBytesSelected2";
            this.lblBytesSelected2.AutoSize = true;
            this.lblBytesSelected2.Name = "lblBytesSelected2";
            this.btnList.AutoSize = true;
            this.btnList.Name = "btnList";
            this.btnList.Text = "Clear Search";
            this.btnList.Click += new System.EventHandler(this.btnList_Click);
            this.btnRestore.AutoSize = true;
            this.btnRestore.Name = "btnRestore";
            this.btnRestore.Text = "Start Restore";
            this.btnRestore.Click += new System.EventHandler(this.btnRestore_Click);
            this.btnCancel.AutoSize = true;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // tabProgress
            // 
            this.tabProgress.Controls.Add(this.tabFileProgress);
            this.tabProgress.Controls.Add(this.tabRestoreProgress);
            this.tabProgress.Controls.Add(this.tabErrorProgress);
            this.tabProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabProgress.Name = "tabProgress";
            this.tabFileProgress.Controls.Add(this.ProgressGLList);
            this.tabFileProgress.Name = "tabFileProgress";
            this.tabFileProgress.Text = "File Progress";
            this.ProgressGLList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ProgressGLList.Name = "ProgressGLList";
            this.ProgressGLList.Click += new System.EventHandler(this.ProgressGLList_Click);
            this.tabRestoreProgress.Controls.Add(this.RProgressGLList);
            this.tabRestoreProgress.Name = "tabRestoreProgress";
            this.tabRestoreProgress.Text = "Restore Progress";
            this.RProgressGLList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RProgressGLList.Name = "RProgressGLList";
            this.tabErrorProgress.Controls.Add(this.EProgressGLList);
            this.tabErrorProgress.Name = "tabErrorProgress";
            this.tabErrorProgress.Text = "Errors";
            this.EProgressGLList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.EProgressGLList.Name = "EProgressGLList";
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.lblStatus, this.lblRedirect, this.lblRedirectAction });
            this.statusStrip1.Name = "statusStrip1";
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Spring = true;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblRedirect.Name = "lblRedirect";
            this.lblRedirect.Text = "Restore to: Original Location";
            this.lblRedirect.Click += new System.EventHandler(this.lblRedirect_Click);
            this.lblRedirectAction.IsLink = true;
            this.lblRedirectAction.Name = "lblRedirectAction";
            this.lblRedirectAction.Text = "Change";
            this.lblRedirectAction.Click += new System.EventHandler(this.lblRedirectAction_Click);
            // 
            // tmrRestore
            // 
            this.tmrRestore.Interval = 200;
            this.tmrRestore.Tick += new System.EventHandler(this.tmrRestore_Tick);
            // 
            // RestoreUIControl
            // 
            this.Controls.Add(this.HorzsplitContainer);
            this.Controls.Add(this.statusStrip1);
            this.Name = "RestoreUIControl";
            this.Size = new System.Drawing.Size(671, 478);
            this.HorzsplitContainer.Panel1.ResumeLayout(false);
            this.HorzsplitContainer.Panel2.ResumeLayout(false);
            this.HorzsplitContainer.ResumeLayout(false);
            this.VersplitContainer.Panel1.ResumeLayout(false);
            this.VersplitContainer.Panel2.ResumeLayout(false);
            this.VersplitContainer.ResumeLayout(false);
            this.tableLayoutLeft.ResumeLayout(false);
            this.tableLayoutLeft.PerformLayout();
            this.tableLayoutLeftBottom.ResumeLayout(false);
            this.tableLayoutLeftBottom.PerformLayout();
            this.tableLayoutRight.ResumeLayout(false);
            this.tableLayoutRight.PerformLayout();
            this.tableLayoutRightBottom.ResumeLayout(false);
            this.tableLayoutRightBottom.PerformLayout();
            this.tabProgress.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
