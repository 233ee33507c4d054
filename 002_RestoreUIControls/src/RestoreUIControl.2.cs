/*
 * Drives the restore side of the control: searching backups, choosing files in the tvwSelection
 * tree, and starting a restore. A search runs on a thread-pool thread while the fLoading dialog is
 * shown modally, and it re-enables the buttons through an Invoke back to the UI thread. Checking a
 * node adds or removes cRestore entries in the shared cRestoreList, updates the counters, the
 * plugin-file count and the Exchange flag, and then pushes the check state to descendants and
 * ancestors. The bLoading flag stops that propagation from re-entering itself. The restore button
 * loads override settings, asks about redirect, plugin and PST options, and then hands control to
 * tmrRestore. Decryption helpers and progress-list setup and refresh complete the file.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using GlacialComponents.Controls;

using VssLibrary;
using RBSysLibNet82;
using Microsoft.Win32;

using Xceed.Zip;
using DESBytes;
using System.Security.Cryptography;
using Xceed.FileSystem;

namespace Restore.UIControls
{
	public partial class RestoreUIControl : System.Windows.Forms.UserControl 
	{
        #region "Find nodes"
        /// <summary>
        /// Resolves a backslash-separated path in sNodeTag to a tree node by matching node Text.
        /// The first segment is matched against the root nodes, unless cNode is given, in which
        /// case the search starts from cNode. When bRoot is false and there is no cNode, GetChild
        /// supplies the segment at each separator in turn, starting with the first separator, and
        /// the search moves down one level whenever a child matches. A segment with no matching
        /// child leaves the current node in place. When cNode is given, a single level is searched
        /// for a child whose Text equals sNodeName.
        /// </summary>
        private TreeNode FindByText(string sNodeName, string sNodeTag, bool bRoot, TreeNode cNode)
        {
            TreeNode retNode = null;
            TreeNode testNode = null;
            TreeNodeCollection cSearchNodes = tvwSelection.Nodes;
            int i = 0;
            string strNodeName = sNodeTag;

            // A tag with no backslash, or one that starts with a backslash (IndexOf returns 0), is
            // used whole as the root name.
            i = sNodeTag.IndexOf("\\");
            if (i > 0)
                strNodeName = sNodeTag.Substring(0, i);
            if (cNode == null)
            {
                foreach (TreeNode tn in cSearchNodes)
                {
                    if (tn.Text == strNodeName)
                    {
                        retNode = tn;
                        break;
                    }
                }
            }
            else
            {
                retNode = cNode;
            }
            if (!bRoot)
            {
                if (cNode == null)
                {
                    // Math.Max turns the -1 from a tag with no separator into 0. Otherwise the
                    // search restarts at the first separator, so that separator is the first one
                    // handed to GetChild.
                    i = sNodeTag.IndexOf("\\", Math.Max(i, 0));
                    while (i > 0)
                    {
                        strNodeName = GetChild(sNodeTag, i);
                        if (strNodeName != null)
                        {
                            testNode = null;
                            foreach (TreeNode tn in retNode.Nodes)
                            {
                                if (tn.Text == strNodeName)
                                {
                                    testNode = tn;
                                    break;
                                }
                            }
                            if (testNode != null)
                                retNode = testNode;
                        }
                        i = sNodeTag.IndexOf("\\", i + 1);
                    }
                }
                else
                {
                    foreach (TreeNode tn in retNode.Nodes)
                    {
                        if (tn.Text == sNodeName)
                        {
                            testNode = tn;
                            break;
                        }
                    }
                    if (testNode != null)
                        retNode = testNode;
                }
            }
            return retNode;


        }

        /// <summary>
        /// Works like FindByText but compares each node's Tag.ToString() instead of its Text, so
        /// every node it visits must have a non-null Tag. Root tags are compared with a trailing
        /// backslash: for "C:\Data\a.txt" the root sought is "C:\". Descent starts from the second
        /// separator, because the first separator belongs to the root tag. When cNode is given, its
        /// children are compared with the whole sNodeTag rather than with sNodeName.
        /// </summary>
        private TreeNode FindByTag(string sNodeName, string sNodeTag, bool bRoot, TreeNode cNode)
        {
            TreeNode retNode = null;
            TreeNode testNode = null;
            TreeNode testNode1 = null;
            TreeNodeCollection cSearchNodes = tvwSelection.Nodes;
            int i = 0;
            string strNodeName = sNodeTag;

            i = sNodeTag.IndexOf("\\");
            if (i > 0)
                strNodeName = sNodeTag.Substring(0, i);
            // Gives the root name a trailing backslash, so "C:" becomes "C:\". A tag with no
            // separator at all also gets one appended.
            if (!(strNodeName.EndsWith("\\")))
                strNodeName += "\\";
            if (cNode == null)
            {
                foreach (TreeNode tn in cSearchNodes)
                {
                    if (tn.Tag.ToString() == strNodeName)
                    {
                        retNode = tn;
                        break;
                    }
                }
            }
            else
            {
                retNode = cNode;
            }
            if (!bRoot)
            {
                if (cNode == null)
                {
                    i = sNodeTag.IndexOf("\\", i + 1);
                    while (i > 0)
                    {
                        strNodeName = GetChild(sNodeTag, i);
                        if (strNodeName != null)
                        {
                            // Scans the current node's children through FirstNode/NextNode and
                            // stops at the first child whose tag equals the segment.
                            testNode = retNode.FirstNode;
                            while (testNode != null)
                            {
                                if (testNode.Tag.ToString() == strNodeName)
                                {
                                    testNode1 = testNode;
                                    break;
                                }
                                testNode = testNode.NextNode;
                            }
                            if (testNode1 != null)
                                retNode = testNode1;
                        }
                        i = sNodeTag.IndexOf("\\", i + 1);
                    }
                }
                else
                {
                    foreach (TreeNode tn in retNode.Nodes)
                    {
                        if (tn.Tag.ToString() == sNodeTag)
                        {
                            testNode1 = tn;
                            break;
                        }
                    }
                    if (testNode1 != null)
                        retNode = testNode1;
                }
            }
            return retNode;
        }
        #endregion "Find Nodes"

        /// <summary>
        /// Disables add, list, search and restore so that no second search or restore can start
        /// while a search is in progress. SearchFinished turns them back on.
        /// </summary>
        public void SearchStart()
		{
			btnAdd.Enabled = false;
			btnList.Enabled = false;
			btnSearch.Enabled = false;
			btnRestore.Enabled = false;
		}
		/// <summary>
		/// The search runs on a thread-pool thread, so its completion is marshalled to the UI
		/// thread with Invoke. Invoke blocks the calling thread until SearchFinished has run.
		/// </summary>
		public void SearchFinishedDelegate()
		{
			this.Invoke( new DelSearchFinished(SearchFinished));
		}
		public void SearchFinished()
		{
			btnAdd.Enabled = true;
			btnList.Enabled = true;
			btnSearch.Enabled = true;
			btnRestore.Enabled = true;
			// Closing fLoading ends the modal ShowDialog call in SearchFiles, which lets the UI
			// thread continue.
			fLoading.Close();
		}
		/// <summary>
		/// Resets the selection state: it empties the tree, the restore list, the selection labels,
		/// and the error and summary progress lists.
		/// </summary>
		private void btnList_Click(object sender, System.EventArgs e)
		{
			tvwSelection.Nodes.Clear();
			cRestoreList.Clear();
			lblFilesSelected.Text = "";
			lblBytesSelected.Text = "";
			EProgressGLList.Items.Clear();
			RProgressGLList.Items.Clear();
		}

		/// <summary>
		/// Does nothing when no files are selected. Otherwise it loads overrides, asks in turn
		/// about the redirect, plugin files and Exchange PST output, raises RestoreStarted, and
		/// enables tmrRestore. The restore itself then proceeds from the timer rather than from
		/// this handler.
		/// </summary>
		private void btnRestore_Click(object sender, System.EventArgs e)
		{
			string sMsg;
			string title;
			bool bRes = true;
			if(cRestoreList.Count > 0)
			{
                string strApplicationFolder = "";
                       
                try
	            {
                    // The override folder sits on the same drive as the registered
                    // ApplicationFolder. For example, "D:\Apps\Backup" gives
                    // "D:\RestoreControloverride". Any failure, including a missing key or value,
                    // falls back to C:\RestoreControloverride.
                    RegistryKey hkLocalMachine = Microsoft.Win32.Registry.LocalMachine;
                    RegistryKey key = hkLocalMachine.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                    strApplicationFolder = key.GetValue("ApplicationFolder").ToString();
                    // An empty ApplicationFolder leaves the folder string empty, so no drive
                    // prefix or fallback is applied.
                    if (!(String.IsNullOrEmpty(strApplicationFolder)))
                    {
                        strApplicationFolder = strApplicationFolder.Substring(0, 2) + "\\RestoreControloverride";
                        // A derived folder that does not exist is replaced by the fixed path on
                        // C:.
                        if (!(Directory.Exists(strApplicationFolder)))
                        {
                            strApplicationFolder = @"C:\RestoreControloverride";
                        }
                    }
                }
	            catch(Exception)
	            {
                    strApplicationFolder = @"C:\RestoreControloverride";
	            }
                // Override.ini is read from the chosen folder before any prompt is shown or the
                // restore is started.
                this.cRestoreList.GetOverrideVaues(strApplicationFolder, "Override.ini");

                #region "Set up redirect"
                // An empty strRedirect means files go back to their original location. Only in
                // that case is the user offered a redirect.
                if (strRedirect == "")
				{
					if (bLoadCustom)
					{
						sMsg = GetIniFileString(langfile, "restore", "sMsg", "Warning, your program is set to restore files to their original location.\nDo you wish to redirect the restore to another location?");
						title = GetIniFileString(langfile, "restore", "sMsgTitle", "Redirect Restore");
					}
					else
					{
						sMsg = "Warning, your program is set to restore files to their original location.\nDo you wish to redirect the restore to another location?";
						title = "Redirect Restore";
					}
					DialogResult dlgRes = MessageBox.Show(sMsg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if(dlgRes == DialogResult.Yes)
					{
						dlgRes = fldrRestore.ShowDialog();
						if(dlgRes == DialogResult.OK)
						{
							// The chosen folder becomes the redirect for this run and is also
							// stored as RestoreFolder in the registry. A failed SetValue is
							// ignored, so the redirect still applies to this run.
							strRedirect = fldrRestore.SelectedPath;
                            // Write Redirect To Registry
                            RegistryKey hkLocalMachine = Microsoft.Win32.Registry.LocalMachine;
                            RegistryKey key = hkLocalMachine.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings", true);
                            try
                            {
                                key.SetValue("RestoreFolder", strRedirect);
                            }
                            catch (Exception)
                            {

                            }
							// A dialog that returns OK with an empty path resets the label to the
							// original location.
							if(strRedirect == "")
							{
								if (bLoadCustom)
									lblRedirect.Text = GetIniFileString(langfile, "restore", "lblRedirect", "Restore to: Original Location");
								else
									lblRedirect.Text = "Restore to: Original Location";
							}
							else
							{
								// Paths longer than 40 characters are shortened for display, with
								// the full path kept in the tooltip. For a 50-character path the
								// label shows the first 19 characters plus "...", and the text box
								// shows the first 29 characters plus "...".
								if(strRedirect.Length > 40)
								{
									if (bLoadCustom)
									{
										lblRedirect.Text = GetIniFileString(langfile, "restore", "RestoreTo", "Restore to: ") + strRedirect.Substring(0,19) + "...";
										lblRedirect.ToolTipText = strRedirect;
										txtRedirectLocation.Text = strRedirect.Substring(0,29) + "...";
									}
									else
									{
										lblRedirect.Text = "Restore to: " + strRedirect.Substring(0,19) + "...";
										lblRedirect.ToolTipText = strRedirect;
										txtRedirectLocation.Text = strRedirect.Substring(0,29) + "...";
									}
								}
								else
								{
									if (bLoadCustom)
										lblRedirect.Text = GetIniFileString(langfile, "restore", "RestoreTo", "Restore to: ") + strRedirect;
									else
										lblRedirect.Text = "Restore to: " + strRedirect;
									txtRedirectLocation.Text = strRedirect;
								}
							}
						}
					}
				}
                #endregion "Set up redirect"

                #region "SharePoint plugin files message"
                // Asked only when redirecting with at least one plugin file selected. Answering No
                // aborts before any restore state is changed.
                if (strRedirect != "" && strRedirect != null && intPluginFiles > 0)
                {
                    DialogResult result = MessageBox.Show("Plugin Files(System State, Active Directory, SQL Server, Exchange Server, SharePoint) will always be restored to the Original Location. Do you wish to continue?.", "Plugin Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.No)
                    {
                        return;
                    }
                }
                #endregion "SharePoint plugin files message"

                #region "Exch2010 Data to PST Message"
                // Offered only when an Exchange item has been checked and the registry marks
                // Exchange 2010. Answering Yes with no redirect asks for a folder; with a redirect
                // set, the redirect path is reused.
                if (bExchItemSelected && isExch2010())
                {
                    sMsg = "Exchange Server 2010 data can be restored to PST file format, instead of restoring back to Exchange Server.\nSelect 'Yes' to restore selected mailboxes to PST format?\nSelect 'No' to restore to Exchange Server";
                    title = "Restore to PST file?";
                    DialogResult dlgRes = MessageBox.Show(sMsg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (dlgRes == DialogResult.Yes)
                    {
                        if (strRedirect == "" || strRedirect == null)
                        {
                            dlgRes = fldrRestore.ShowDialog();
                            if (dlgRes == DialogResult.OK)
                            {
                                Exch2010RedirectLocation = fldrRestore.SelectedPath;
                            }
                        }
                        else
                        {
                            Exch2010RedirectLocation = strRedirect;

                        }

                        // PST output is enabled only when a non-empty location was obtained. A
                        // folder dialog that was cancelled leaves the flag false unless a location
                        // was already set.
                        if (Exch2010RedirectLocation != "" && Exch2010RedirectLocation != null)
                        {
                            Manager.WriteLog("Exchange Redirect Location: " + Exch2010RedirectLocation, 0);
                            bExch2010Redirect = true;
                        }
                        else
                        {
                            bExch2010Redirect = false;
                        }
                    }
                    else
                    {
                        bExch2010Redirect = false;
                    }
                }
                #endregion "Exch2010 Data to PST Message"

                OnRestoreStarted(e);
				if(cRestoreList.Count > 0)
				{
					// The retry count is copied to the list on every run, so a changed setting
					// takes effect at the next restore.
					cRestoreList.DownloadRetryCount = intDownloadRetryCount;
					bRes = true;

					if(bRes)
					{
						// Progress columns are created, the Exchange error flag is cleared, and
						// restore and list are disabled before the timer starts ticking.
						InitializeProgress();
						hasExchangeRestoreErrors = false;
						btnRestore.Enabled = false;
						btnList.Enabled = false;
						tmrRestore.Enabled = true;
					}
				}
			}
		}
        /// <summary>
        /// Returns true for any non-empty exch2010 value under the Exchange Server plugin key, even
        /// "0". A missing key or value causes a null dereference, which is caught and reported as
        /// false.
        /// </summary>
        public bool isExch2010()
        {
            try
            {
                RegistryKey hkLocalMachine = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey key = hkLocalMachine.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Plugins\\Exchange Server");
                string blnExch2010 = key.GetValue("exch2010").ToString();
                if (blnExch2010 != "")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            
        }

		/// <summary>
		/// Starts a restore without any user interaction. There are no override load, redirect or
		/// PST prompts, no progress setup and no timer. It calls Restore_Tick once, directly on the
		/// calling thread. An empty list is only logged, and exceptions are logged rather than
		/// rethrown.
		/// </summary>
		public void Restore_Start()
		{
			Manager.WriteLog("Restore_Start()", 0);
			bool bRes = true;
			EventArgs e = new EventArgs();
			try
			{			
				if(cRestoreList.Count > 0)
				{
					OnRestoreStarted(e);
					cRestoreList.DownloadRetryCount = intDownloadRetryCount;
					bRes = true;

					if(bRes)
					{
						hasExchangeRestoreErrors = false;
						Restore_Tick();
					}
				}
				else
				{
					Manager.WriteLog("No files marked for restore, Please mark the files in the database and try the restore again", 0);
				}
			}
			catch(Exception ex) 
			{
				Manager.WriteLog("Error in Restore_Start, Error:" + ex.Message, 0);
			}
		}

		/// <summary>
		/// Recursively walks every descendant of tNode, including those under unchecked nodes. It
		/// adds each checked node whose cRestore Tag has RealRestore set and a FileName. tNode
		/// itself is not examined, and a Tag that is not a cRestore throws on the cast.
		/// </summary>
		private void SelectedNodes(TreeNode tNode)
		{
			cRestore cRest;
			foreach (TreeNode tn in tNode.Nodes)
			{
				if(tn.Checked)
				{
					cRest = (cRestore)tn.Tag;
					if(cRest.RealRestore && cRest.FileName != null)
						cRestoreList.Add(cRest);
				}
				this.SelectedNodes(tn);
			}
		}

		/// <summary>
		/// Clears the same state as the list button, then runs an asynchronous search with the mask
		/// from the search box.
		/// </summary>
		private void btnSearch_Click(object sender, System.EventArgs e)
		{
			tvwSelection.Nodes.Clear();
			cRestoreList.Clear();
			lblFilesSelected.Text = "";
			lblBytesSelected.Text = "";
			EProgressGLList.Items.Clear();
			RProgressGLList.Items.Clear();
			string strSearchMask = txtSearchString.Text;
			SearchFiles(strSearchMask, 0);
		}

		/// <summary>
		/// Strips the time from both date pickers and rebuilds the dates through an en-US string,
		/// so each date is midnight whatever the current culture is. The filter is stored in
		/// cSelect before StartSearch reads it.
		/// </summary>
		public void SearchFiles(string strMask, int intFast)
		{
			CultureInfo ci = new CultureInfo("en-US");
			string sD = dtpFrom.Value.Date.ToString(ci);
			string md = dtpTo.Value.Date.ToString(ci);
			DateTime dtFrom = Convert.ToDateTime(sD, ci.DateTimeFormat);
			DateTime dtTo = Convert.ToDateTime(md, ci.DateTimeFormat);
			SelectInfoEventArgs SelectArg = new SelectInfoEventArgs(strMask, cmbBackupset.Text, cmbDate.Text, dtFrom, dtTo, chkLatest.Checked);
			// Mode 0 runs StartSearch on the thread pool while fLoading.ShowDialog blocks this
			// method until SearchFinished closes the dialog. Any other value runs the search
			// synchronously on the caller's thread without the loading dialog.
			if (intFast == 0)
			{
				IdleDelegate Idle = new IdleDelegate(StartSearch);
				object[] xObj = null;
				SearchStart();
				this.cSelect = SelectArg;
				Idle.BeginInvoke(new AsyncCallback(DoNothingCallBack), xObj);
				fLoading.ShowDialog();
			}
			else
			{
				SearchStart();
				this.cSelect = SelectArg;
				StartSearch();
			}
		}

        /// <summary>
        /// Raises the search event with the stored filter, on whichever thread called it.
        /// </summary>
        private void StartSearch()
        {
            onSearchStarted(cSelect);
        }

        /// <summary>
        /// Completion callback for BeginInvoke. It takes no action, because SearchFinished already
        /// handles the end of the search.
        /// </summary>
        private void DoNothingCallBack(IAsyncResult ar)
        {
        }

        /// <summary>
        /// Public pass-throughs to Manager's file-name and path helpers.
        /// </summary>
        public string OnlyFileName(string sIn)
        {
            return Manager.OnlyFileName(sIn);
        }

        public string FileNameOnly(string sIn)
        {
            return Manager.FileNameOnly(sIn);
        }

        public string FilePath(string sIn)
        {
            return Manager.FilePath(sIn);
        }
        private void tvwSelection_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
        }

        /// <summary>
        /// Keeps cRestoreList in step with the check boxes. Grouped nodes add or remove all their
        /// real entries, while single nodes go through plugin checks, with extra prompts for
        /// SharePoint. The file and byte counters are refreshed and OnChecked is raised for each
        /// entry. Setting Checked on other nodes raises AfterCheck again, so the bLoading flag
        /// limits propagation to the first event. The nested events still update the list for every
        /// descendant and ancestor.
        /// </summary>
        private void tvwSelection_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            int iImageIndex = 0;
            int i = 0;
            Cursor cSaveCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            string sFileCount = "0";
            iImageIndex = e.Node.ImageIndex;
            // Image indexes 6 to 11 mark nodes whose Tag is a colRestore. Every entry in the
            // colRestore that has a FileName and RealRestore set is toggled together.
            if (iImageIndex >= 6 && iImageIndex < 12)
            {
                cColRest = (colRestore)e.Node.Tag;
                if (cColRest != null)
                {
                    for (i = 0; i < cColRest.Count; i++)
                    {
                        cRest = cColRest.EntryByIndex(i);
                        if ((cRest.FileName != null) && cRest.RealRestore)
                        {
                            string sFN = cRest.FileName;
                            if (e.Node.Checked)
                            {
                                if (cRest.FileName != null)
                                {
                                    cRestoreList.Add(cRest);
                                    // This flag is what makes btnRestore_Click offer the Exchange
                                    // PST prompt.
                                    if (cRest.PlugIn == "Exchange Server")
                                        bExchItemSelected = true;
                                    sFileCount = cRestoreList.FileCount.ToString();
                                    AddStatus("Updating File Selection (" + sFileCount + " Files)");
                                    lblFilesSelected.Text = sFileCount;
                                    lblBytesSelected.Text = Manager.FileSize(cRestoreList.RestoreSize);
                                    // The shared fCheckArgs is refilled with the record id and its
                                    // new state before each OnChecked call.
                                    fCheckArgs.SetSelection(cRest.RcdID, true);
                                    OnChecked(fCheckArgs);
                                }
                            }
                            else
                            {
                                if (cRest.FileName != null)
                                {
                                    cRestoreList.Remove(cRest);
                                    sFileCount = cRestoreList.FileCount.ToString();
                                    if (bLoadCustom)
                                    {
                                        sMsg1 = GetIniFileString(langfile, "restore", "Msg7", "Updating File Selection (");
                                        sMsg2 = " " + GetIniFileString(langfile, "restore", "Msg6", " Files)");
                                    }
                                    else
                                    {
                                        sMsg1 = "Updating File Selection (";
                                        sMsg2 = " Files)";
                                    }
                                    AddStatus(sMsg1 + sFileCount + sMsg2);
                                    lblFilesSelected.Text = sFileCount;
                                    lblBytesSelected.Text = Manager.FileSize(cRestoreList.RestoreSize);
                                    fCheckArgs.SetSelection(cRest.RcdID, false);
                                    OnChecked(fCheckArgs);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Any other node must carry a single cRestore in its Tag.
                cRest = (cRestore)e.Node.Tag;
                if (cRest.FileName != null)
                {
                    if ((cRest.FileName != null) && cRest.RealRestore)
                    {
                        string sFN = cRest.FileName;
                        if (e.Node.Checked)
                        {
                            if (cRest.FileName != null)
                            {
                                #region "SharePoint Restore"
                                // A SharePoint restore needs StsAdm.exe. If SharePoint is not
                                // detected locally, the user picks a folder, and
                                // Manager.StsAdmTool is set only when StsAdm.exe exists there.
                                if (cRest.PlugIn == "SharePoint")
                                {
                                    if (!Manager.isSharePointInstalled())
                                    {
                                        MessageBox.Show("SharePoint has to be installed on the local machine for this restore to work, Please click on ok and select the folder that has the StsAdm tool", "SharePoint", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                        fldrRestore.ShowDialog();
                                        string newPath = fldrRestore.SelectedPath;
                                        if (File.Exists(Manager.AppendBS(newPath) + "StsAdm.exe"))
                                        {
                                            Manager.StsAdmTool = Manager.AppendBS(newPath) + "StsAdm.exe";
                                        }
                                        else
                                        {
                                            MessageBox.Show("Selected Folder doesn't have the StsAdm tool", "SharePoint", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                        }

                                    }
                                    if (Manager.StsAdmTool != null && Manager.StsAdmTool != "")
                                    {
                                        string sFilePath = Path.GetDirectoryName(cRest.FileName);
                                        string strVersionPath = Manager.GetUpOneFolderLevel(sFilePath);


                                        // Entries whose parent folder, as returned by
                                        // GetUpOneFolderLevel, is "Site Collections" are counted
                                        // with no overwrite prompt.
                                        if (strVersionPath == "Site Collections")
                                        {
                                            intPluginFiles += 1;
                                        }
                                        else
                                        {
                                        
                                            // Yes means overwrite in place. No opens
                                            // SpRedirectRestore for a new server, and cancelling
                                            // that form unchecks the node. Cancel also unchecks
                                            // the node. Every cancelled path restores the cursor
                                            // and returns before the entry is added.
                                            DialogResult dlgRes = MessageBox.Show("Do you wish to restore the contents and settings of SharePoint to their original location? \r\n Select Yes to Overwrite. \r\n Select No to restore the contents and settings to a new server.", "SharePoint Restore - Overwrite or New", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                                            if (dlgRes == DialogResult.No)
                                            {
                                                SpRedirectRestore frmRedirect = new SpRedirectRestore();
                                                frmRedirect.ShowDialog();
                                                if (frmRedirect.bCancalled)
                                                {
                                                    Manager.SPNewRestore = false;
                                                    e.Node.Checked = false;
                                                    this.Cursor = cSaveCursor;
                                                    return;
                                                }
                                                    
                                                else
                                                {
                                                    intPluginFiles += 1;
                                                }

                                            }
                                            else if (dlgRes == DialogResult.Cancel)
                                            {
                                                Manager.SPNewRestore = false;
                                                e.Node.Checked = false;
                                                this.Cursor = cSaveCursor;
                                                return;
                                            }
                                            else
                                            {
                                                Manager.SPNewRestore = false;
                                                intPluginFiles += 1;
                                            }

                                        }
                                    }
                                    else
                                    {
                                        // With no StsAdm tool available, the node is unchecked and
                                        // nothing is added.
                                        e.Node.Checked = false;
                                        this.Cursor = cSaveCursor;
                                        return;
                                    }
                                
                                }
                                #endregion "SharePoint Restore"
                                else if (cRest.PlugIn != null && cRest.PlugIn != "")
                                {
                                    intPluginFiles += 1;
                                }
                                cRestoreList.Add(cRest);
                                sFileCount = cRestoreList.FileCount.ToString();
                                if (bLoadCustom)
                                {
                                    sMsg1 = GetIniFileString(langfile, "restore", "Msg7", "Updating File Selection (");
                                    sMsg2 = " " + GetIniFileString(langfile, "restore", "Msg6", " Files)");
                                }
                                else
                                {
                                    sMsg1 = "Updating File Selection (";
                                    sMsg2 = " Files)";
                                }
                                AddStatus(sMsg1 + sFileCount + sMsg2);
                                lblFilesSelected.Text = sFileCount;
                                lblBytesSelected.Text = Manager.FileSize(cRestoreList.RestoreSize);
                                fCheckArgs.SetSelection(cRest.RcdID, true);
                                OnChecked(fCheckArgs);
                            }
                        }
                        else
                        {
                            if (cRest.FileName != null)
                            {
                                cRestoreList.Remove(cRest);
                                sFileCount = cRestoreList.FileCount.ToString();
                                if (bLoadCustom)
                                {
                                    sMsg1 = GetIniFileString(langfile, "restore", "Msg7", "Updating File Selection (");
                                    sMsg2 = " " + GetIniFileString(langfile, "restore", "Msg6", " Files)");
                                }
                                else
                                {
                                    sMsg1 = "Updating File Selection (";
                                    sMsg2 = " Files)";
                                }
                                AddStatus(sMsg1 + sFileCount + sMsg2);
                                lblFilesSelected.Text = sFileCount;
                                lblBytesSelected.Text = Manager.FileSize(cRestoreList.RestoreSize);
                                AddStatus(sMsg1 + cRestoreList.FileCount.ToString() + sMsg2);
                                // Unchecking a plugin entry reduces the plugin count that the
                                // restore warning relies on.
                                if (cRest.PlugIn != null && cRest.PlugIn != "")
                                {
                                    intPluginFiles -= 1;
                                }
                                fCheckArgs.SetSelection(cRest.RcdID, false);
                                OnChecked(fCheckArgs);
                            }

                        }
                    }
                }
            }
            // Only the outermost AfterCheck propagates. The Checked changes it makes raise
            // AfterCheck again, and the flag stops them from starting their own propagation.
            if (!(bLoading))
            {
                bLoading = true;
                // Both states propagate the same way: descendants take the node's state, and then
                // the ancestors are recomputed from their children.
                if (e.Node.Checked)
                {
                    CheckChildren(e.Node);
                    CheckParent(e.Node);
                }
                else
                {
                    CheckChildren(e.Node);
                    CheckParent(e.Node);
                }
                bLoading = false;
            }
            this.Cursor = cSaveCursor;
            // The final status is written after propagation, so its count includes entries added
            // or removed for descendants and ancestors.
            if (bLoadCustom)
            {
                sMsg1 = GetIniFileString(langfile, "restore", "Msg6", "File Selection Complete (");
                sMsg2 = " " + GetIniFileString(langfile, "restore", "Msg7", " Files)");
            }
            else
            {
                sMsg1 = "File Selection Complete (";
                sMsg2 = " Files)";
            }
            AddStatus(sMsg1 + cRestoreList.FileCount.ToString() + sMsg2);
        }

        /// <summary>
        /// Adds straight to the list, bypassing the tree, the counters and the plugin counting.
        /// </summary>
        public void AddItemToRestore(cRestore cRest)
        {
            cRestoreList.Add(cRest);
        }
		#region "Check sub routines"
		/// <summary>
		/// Recomputes ancestor check states after a change. A checked node that has children checks
		/// its parent if any of its own children is checked, and unchecks the parent otherwise. A
		/// checked leaf checks its parent. An unchecked node checks its parent only if some sibling
		/// is still checked. For example, unchecking one of three checked siblings leaves the
		/// parent checked, while unchecking the last one clears it. The method then moves one level
		/// up until the parent is a root. Errors are shown in a message box.
		/// </summary>
		private void CheckParent(TreeNode nodeSource)
		{
			try
			{
                TreeNode cNode;

                int iCount;
                Boolean bTopLevel = false;
                TreeNodeCollection cNodes = tvwSelection.Nodes;

                // Root nodes have no parent to update, so the method stops at once for them.
                foreach (TreeNode tn in cNodes)
                {
                    if (tn == nodeSource)
                        return;
                }
				
                if (nodeSource.Parent == null)   // Top Level
                    return;
               
                iCount = 0;
                if(nodeSource.Checked)
                {

                    cNode = nodeSource.FirstNode;
                    if (cNode != null)
                    {
                        while (cNode != null)
                        {
                            if (cNode.Checked)
                                iCount++;
                            cNode = cNode.NextNode;
                        }
                        if (iCount > 0)
                            nodeSource.Parent.Checked = true;
                        else
                            nodeSource.Parent.Checked = false;
                    }
                    else
                    {
                        if (nodeSource.Checked)
                            nodeSource.Parent.Checked = true;
                    }
                }
                else
                {
                    iCount = 0;
                    foreach (TreeNode tn in nodeSource.Parent.Nodes)
                    {
                        if (tn.Checked)
                            iCount++;
                    }
                    if (iCount > 0)
                        nodeSource.Parent.Checked = true;
                    else
                        nodeSource.Parent.Checked = false;
                }
                
                // Recursion stops when the parent is a root node. The root's state has already
                // been set above.
                foreach (TreeNode tn in cNodes)
                {
                    if (nodeSource.Parent == tn)
                    {
                        bTopLevel = true;
                    }
                }
                if (!bTopLevel)
				    CheckParent(nodeSource.Parent);
			}
            catch (Exception x)
			{
				MessageBox.Show("Error in making selection (parent node), Error Information: " + x.Message);
			}
		}

		/// <summary>
		/// Copies the node's state to every descendant, depth first. Each assignment raises
		/// AfterCheck, so each descendant's entries are added or removed individually. An exception
		/// stops the remaining siblings at that level and is shown in a message box.
		/// </summary>
		private void CheckChildren(TreeNode nodeSource)
		{
			try
			{
				foreach (TreeNode tn in nodeSource.Nodes)
				{
					tn.Checked = nodeSource.Checked;
					CheckChildren(tn);
				}
			}
			catch(Exception x)
			{
				MessageBox.Show("Error in making selection (child nodes), Error Information: " + x.Message);
			}
		}
		#endregion "Check sub routines"

		/// <summary>
		/// Clears the same selection and progress state as the list button.
		/// </summary>
		private void btnAdd_Click(object sender, System.EventArgs e)
		{
			tvwSelection.Nodes.Clear();
			cRestoreList.Clear();
			lblFilesSelected.Text = "";
			lblBytesSelected.Text = "";
			EProgressGLList.Items.Clear();
			RProgressGLList.Items.Clear();
		}
        #region "Crypto code"
        /// <summary>
        /// Accepts two encodings. An all-hex string goes to desNEW.DecryptBYTES. Any other string
        /// is converted to hex, DES-decrypted with the hex form of the fixed key through
        /// CryptoSysAPI, converted back to text, and stripped of trailing spaces and NUL padding.
        /// An empty input returns "". A null input makes the regex throw, and like any other
        /// failure it is reported by message box, or by log when the interface is silent.
        /// </summary>
        public string DecryptString(string sIn)
        {
            string sRet = "";
            string sRawKey;
            string sHexKey;
            string sDecrypted;
            string sHex;
            string sHexOut;
            string sOut;
            char[] trimChars = { ' ', '\0' };

            try
            {
                sRawKey = "YOUR_DES_KEY";
                if (sIn == "")
                    return sRet;
                if (OnlyHexInString(sIn))
                {
                    sRet = desNEW.DecryptBYTES(ref sIn);
                }
                else
                {
                    sOut = sIn;
                    sHex = CryptoSysAPI.Cnv.ToHex(sOut);
                    sHexKey = CryptoSysAPI.Cnv.ToHex(sRawKey);
                    sDecrypted = new string(' ', sHex.Length);
                    sDecrypted = CryptoSysAPI.Des.Decrypt(sHex, sHexKey);
                    sHexOut = CryptoSysAPI.Cnv.StringFromHex(sDecrypted);
                    sRet = sHexOut.TrimEnd(trimChars);
                }
            }
            catch (Exception x)
            {
                if ((sRet == null) || (sRet == ""))
                {
                    if (bSilentInterface)
                    {
                        Manager.WriteLog("Erron in decryption, Error Information: " + x.Message, 0);
                    }
                    else
                    {
                        MessageBox.Show("Erron in decryption, Error Information: " + x.Message);
                    }
                }
            }
            return sRet;
        }
        /// <summary>
        /// Anchored from \A to \Z, so the whole string must be one or more hex digits, optionally
        /// followed by a final newline. "0A1f" matches, while "0x1F" and "" do not.
        /// </summary>
        public bool OnlyHexInString(string test)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }
        /// <summary>
        /// Delegates to disys.stringDecrypt with an empty second argument. Empty input returns ""
        /// without calling it, and failures are only logged, so "" comes back.
        /// </summary>
        public string StringDecrypt(string sIn)
        {
            string sRet = "";
            try
            {
                if (sIn == "")
                {
                    sRet = "";
                }
                else
                {
                    sRet = disys.stringDecrypt(sIn, "");
                }
            }
            catch (Exception x)
            {
                if ((sRet == null) || (sRet == ""))
                {
                    Manager.WriteLog("Error in decryption, Error Information: " + x.Message, 0);
                }
            }

            return sRet;
        }
        #endregion "Crypto code"

        public string AppendBS(string strA)
        {
            return Manager.AppendBS(strA);
        }
        /// <summary>
        /// Public pass-through to hasActiveDirectory.
        /// </summary>
        public bool hasActDir(string sServer)
        {
            return hasActiveDirectory(sServer);
        }

        #region "Progress bar code"
        /// <summary>
        /// Clears the file and summary progress items on every call. Columns for all three lists
        /// are added only when a list has none, so repeated restores never duplicate headers.
        /// Header text comes from the language file when bLoadCustom is set.
        /// </summary>
        private void InitializeProgress()
        {
            ProgressGLList.Items.Clear();
            if(ProgressGLList.Columns.Count <= 0)
            {
                if(bLoadCustom)
                {
                    ProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "FileName", "FileName"), 100);
                    ProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Path", "Path"), 100);
                    ProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Size", "Size"), 80);
                    ProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Process", "Process"), 80);
                    ProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Status", "Status"), 100);
                }
                else
                {
                    ProgressGLList.Columns.Add("FileName", 100);
                    ProgressGLList.Columns.Add("Path", 100);
                    ProgressGLList.Columns.Add("Size", 80);
                    ProgressGLList.Columns.Add("Process", 80);
                    ProgressGLList.Columns.Add("Status", 100);
                }
            }
            RProgressGLList.Items.Clear();
            if(RProgressGLList.Columns.Count <= 0)
            {
                if(bLoadCustom)
                {
                    // The unnamed first column holds the row labels "Files" and "Bytes" that
                    // UpdateAllItems writes and later matches on.
                    RProgressGLList.Columns.Add("", 100);
                    RProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Selected", "Selected"), 100);
                    RProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Restored", "Restored"), 100);
                    RProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "NotRestored", "Not Restored"), 100);
                }
                else
                {
                    RProgressGLList.Columns.Add("", 100);
                    RProgressGLList.Columns.Add("Selected", 100);
                    RProgressGLList.Columns.Add("Restored", 100);
                    RProgressGLList.Columns.Add("Not Restored", 100);
                }
            }
            if (EProgressGLList.Columns.Count <= 0)
            {
                if(bLoadCustom)
                {
                    EProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "FileName", "Filename"), 100);
                    EProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Path", "Path"), 100);
                    EProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Size", "Size"), 80);
                    EProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Process", "Process"), 80);
                    EProgressGLList.Columns.Add(GetIniFileString(langfile, "restore", "Error", "Error"), 100);
                }
                else
                {
                    EProgressGLList.Columns.Add("FileName", 100);
                    EProgressGLList.Columns.Add("Path", 100);
                    EProgressGLList.Columns.Add("Size", 80);
                    EProgressGLList.Columns.Add("Process", 80);
                    EProgressGLList.Columns.Add("Error", 100);
                }
            }

        }

        /// <summary>
        /// Refreshes the progress view unless the interface is silent. Each file row is updated,
        /// and rows with status 4 or above are marked restored and removed. The "Files" and "Bytes"
        /// summary rows are then rewritten from cRestoreList. bUpdateAllItemRunning stops a second
        /// call from starting while one is in progress.
        /// </summary>
        private void UpdateAllItems()
        {
            if (bSilentInterface == false)
            {
                GLItem lvli = null;
                cRestore cRest;
                GLItemCollection cItemCol;
                ArrayList cDelList = new ArrayList();
                if (!(bUpdateAllItemRunning))
                {
                    bUpdateAllItemRunning = true;
                    cItemCol = ProgressGLList.Items;
                    IEnumerator myEnum = cItemCol.GetEnumerator();
                    // MoveNext here only tests for an empty list. Reset rewinds so that the loop
                    // starts from the first row.
                    if (myEnum.MoveNext())
                    {
                        myEnum.Reset();
                        while (myEnum.MoveNext())
                        {
                            lvli = (GLItem)myEnum.Current;
                            cRest = (cRestore)lvli.Tag;
                            UpdateProgressItem(cRest, lvli);
                            // A status of 4 or higher counts as complete.
                            if (cRest.Status >= 4) // complete
                            {
                                MarkFileRestored(cRest.RcdID);
                                cDelList.Add(lvli);
                            }
                        }
                    }
                    // Rows are removed after the loop, because removing them while enumerating
                    // would invalidate the enumerator.
                    if (cDelList.Count > 0)
                    {
                        foreach (GLItem lDelItem in cDelList)
                        {
                            ProgressGLList.Items.Remove(lDelItem);
                        }
                    }

                    cItemCol = RProgressGLList.Items;
                    IEnumerator rowEnum = cItemCol.GetEnumerator();
                    // Existing summary rows are found by their label. For FileCount 10,
                    // RestoreDoneCount 3 and RestoreErrorCount 1, the Files row reads 10, 3 and 1.
                    if (rowEnum.MoveNext())
                    {
                        rowEnum.Reset();
                        while (rowEnum.MoveNext())
                        {
                            lvli = (GLItem)rowEnum.Current;
                            if (lvli.Text == "Files")
                            {
                                lvli.SubItems[1].Text = cRestoreList.FileCount.ToString();
                                lvli.SubItems[2].Text = cRestoreList.RestoreDoneCount.ToString();
                                lvli.SubItems[3].Text = cRestoreList.RestoreErrorCount.ToString();
                            }
                            else if (lvli.Text == "Bytes")
                            {
                                lvli.SubItems[1].Text = Manager.FileSize(cRestoreList.RestoreSize);
                                lvli.SubItems[2].Text = Manager.FileSize(cRestoreList.RestoredSize);
                                lvli.SubItems[3].Text = Manager.FileSize(cRestoreList.NotRestoredSize);
                            }
                        }
                    }
                    else
                    {
                        // On the first refresh both summary rows are created with only the
                        // Selected and Restored columns filled. Not Restored is filled by later
                        // refreshes.
                        lvli = RProgressGLList.Items.Add("Files");
                        lvli.SubItems[1].Text = cRestoreList.FileCount.ToString();
                        lvli.SubItems[2].Text = cRestoreList.RestoreDoneCount.ToString();
                        lvli = RProgressGLList.Items.Add("Bytes");
                        lvli.SubItems[1].Text = Manager.FileSize(cRestoreList.RestoreSize);
                        lvli.SubItems[2].Text = Manager.FileSize(cRestoreList.RestoredSize);
                    }

                    bUpdateAllItemRunning = false;

                }
            }
        }

        #endregion "Progress bar code"
    }
}
