/*
 * Restores the Exchange items queued in cRestoreList from the staged folders in the "Exchange
 * Server" folder under the reference path. RestoreExch2010 either drives an RBExch2010.session
 * against the server or, when bExch2010Redirect is set, copies each staged file into
 * Exch2010RedirectLocation as a .pst file. RestoreExchange does the same job through an
 * ExchangeBackup.Session opened with domain credentials. Both read connection settings from the
 * Exchange Server plugin key under HKLM and walk the queue, removing each handled item. They
 * report progress to the UI thread through Invoke, queue staged folders in arrDelete for deletion
 * at the end, then set hasExchangeRestoreErrors and clear bExchRestoreinProgress.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Data;
using System.Threading;

namespace Restore.UIControls
{	
	public partial class RestoreUIControl : UserControl
	{
		#region Exchange Restore Functions

		#region |	Restore Exchange Server 2010	|

		/// <summary>
		/// Restore Exchange 2010 
		/// </summary>
		private void RestoreExch2010()
		{
			// arrPath is either the live cRestoreList.ExchangeList (connected path) or a clone of
			// it (paths that remove items while walking).
			ArrayList arrPath;
			ArrayList arrDelete = new ArrayList();
			string sServer = null;
			string sUsername = null;
			string sPassword = null;	
			// sEncryptionMethod is set here and never read from the registry in this method, so
			// the credentials below go through StringDecrypt.
			string sEncryptionMethod = "1";
			// bIsError records connection, login and per-file failures, and at the end it alone
			// decides hasExchangeRestoreErrors.
			bool bIsError = false;

            #region |   Connect to Exchange Server via Remote PowerShell   |
            // In redirect mode no Exchange connection is made; the else branch copies the staged
            // files to Exch2010RedirectLocation instead.
            if (!bExch2010Redirect)
            {
                try
                {
                    // If constructing the session throws, the error is reported and bIsError is
                    // set, but the method still goes on to read settings and try to connect.
                    rExch2010 = new RBExch2010.session();
                    gExch2010Connected = false;
                    rExch2010.IsRestore = true;	// Set this property to TRUE to tell the Exchange DLL that it's a restore.
                    rExch2010.RestoreLog = Manager.LogFile;
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Error in creating Exchange Session: " + ex.Message, 0);
                    // Update the Check box item as well, to mark as an error.
                    RestoreUIControl.UpdateStatus oUpdate = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                    // Control.Invoke runs AddThreadStatus on the UI thread and blocks this worker
                    // until it returns, so status lines appear in the order they are sent; the
                    // control's handle must exist.
                    this.Invoke(oUpdate, new object[] { "Error: " + ex.Message });
                    hasExchangeRestoreErrors = true;
                    bIsError = true;
                }

                // Temp array for containing items added to the restore list for Exchange.
                // This will be used to delete the top level folder after all properties have been restored.
                arrDelete.Add(" ");

                // With an empty queue, the registry, connection and cleanup steps are skipped and
                // only the closing flag updates run.
                if (cRestoreList.ExchRestoreCount() > 0)
                {
                    // Get the Registry Details
                    Microsoft.Win32.RegistryKey MyRegLocalKey;
                    Microsoft.Win32.RegistryKey MyRegKey;

                    MyRegLocalKey = Microsoft.Win32.Registry.LocalMachine;
                    // OpenSubKey returns null when the key is absent; the first GetValue call
                    // below then throws inside the try, leaving the server and credentials null.
                    MyRegKey = MyRegLocalKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server");

                    try
                    {
                        // GetValue returns null for a missing value, so ToString throws; the first
                        // missing value ends the reads and the later variables stay null.
                        sServer = MyRegKey.GetValue("ServerName").ToString();
                        if (sEncryptionMethod == "1")
                        {
                            sUsername = StringDecrypt(MyRegKey.GetValue("Username").ToString());
                            sPassword = StringDecrypt(MyRegKey.GetValue("Password").ToString());
                        }
                        else
                        {
                            sUsername = DecryptString(MyRegKey.GetValue("Username").ToString());
                            sPassword = DecryptString(MyRegKey.GetValue("Password").ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Read failures are only logged. The connection step still runs with
                        // whatever was read, and GetExchangeServers decides whether the restore
                        // goes ahead.
                        Manager.WriteLog("Error in reading Exchange Server Connection parameters: " + ex.Message, 0);
                    }

                    #region |   Authenticate Exchange Server |
                    try
                    {
                        // gExch2010Connected is cleared with each new session above, so the
                        // server name, credentials and temp path are applied to every session.
                        if (gExch2010Connected == false)
                        {
                            RestoreUIControl.UpdateStatus oUpdate = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                            this.Invoke(oUpdate, new object[] { "Connecting to Exchange Server" });
                            rExch2010.ExchServerName = sServer;
                            rExch2010.ExchUsername = sUsername;
                            rExch2010.ExchPassword = sPassword;
                            // The session's temp folder is built from strRefpath, while the import
                            // paths below are built from Manager.RefPath.
                            string restorepath = AppendBS(strRefpath) + "Exchange Server";
                            rExch2010.ExchTemp = AppendBS(restorepath);
                            rExch2010.LogLevel = 2;
                            rExch2010.Version = "V11.3.0";
                            // Connection success is judged only by GetExchangeServers returning a
                            // non-empty string; an empty result counts as a failed connection and
                            // Messages() is logged as the reason.
                            string Srvs = rExch2010.GetExchangeServers();
                            if (Srvs != "")
                            {
                                gExch2010Connected = true;
                            }
                            else
                            {
                                gExch2010Connected = false;
                                Manager.WriteLog("\n Error connecting to Exchange 2010: " + rExch2010.Messages(), 0);
                                RestoreUIControl.UpdateStatus oUpdate11 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                this.Invoke(oUpdate11, new object[] { "Error connecting to Exchange Server" });
                                hasExchangeRestoreErrors = true;
                                bIsError = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("\n Error: " + ex.Message, 0);
                        // Update the Check box item as well, to mark as an error.
                        RestoreUIControl.UpdateStatus oUpdate = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                        this.Invoke(oUpdate, new object[] { "Error: " + ex.Message });
                        hasExchangeRestoreErrors = true;
                        bIsError = true;
                    }
                    #endregion

                    #region |   Restore Exchange Item:  |
                    // Only try and restore objects if connected
                    if (gExch2010Connected == true)
                    {
                        // Every branch of the loop body removes the handled item from
                        // cRestoreList. Because the enumerator is rebuilt from the current list
                        // after each item, each pass takes the head of the remaining queue, and
                        // the loop ends once the list is empty.
                        arrPath = cRestoreList.ExchangeList;
                        IEnumerator enumPath = arrPath.GetEnumerator();
                        while (enumPath.MoveNext())
                        {
                            string strPath = (string)enumPath.Current;
                            Manager.WriteLog("Restore Exchange Item " + strPath, 0);
                            // Get the top level import path.
                            string strImportpath = System.IO.Path.Combine(Manager.AppendBS(Manager.RefPath) + "Exchange Server", strPath);
                            Manager.WriteLog("Item path: " + strImportpath, 0);
                            RestoreUIControl.UpdateStatus oUpdate = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                            this.Invoke(oUpdate, new object[] { "Updating " + strPath });
                            try
                            {
                                // Directory.GetFiles throws if the staged folder is missing; the
                                // catch below then removes the item and reports the error.
                                string[] files = System.IO.Directory.GetFiles(strImportpath);
                                foreach (string s in files)
                                {
                                    // One restore is started per staged file, passing the item
                                    // path, its folder and the bare file name; each file is waited
                                    // on before the next one starts.
                                    rExch2010.StartRestore(strPath, strImportpath, System.IO.Path.GetFileName(s));
                                    // Polls the session with no delay between checks. Each pass
                                    // tests cancellation first, then errors raised by the session.
                                    while (rExch2010.isRestoreRunning() == true)
                                    {
                                        // Cancelling returns at once: remaining items stay queued,
                                        // arrDelete folders are not removed, and
                                        // hasExchangeRestoreErrors is not recomputed. Only
                                        // bExchRestoreinProgress is cleared.
                                        if (Manager.ProcessCancelled == true)
                                        {
                                            RestoreUIControl.UpdateStatus oUpdate4 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                            this.Invoke(oUpdate4, new object[] { "Restore Cancelled" });
                                            // Need to cancel the restore.
                                            bExchRestoreinProgress = false;
                                            return;
                                        }
                                        // A session error marks the item failed and removes it,
                                        // but the wait continues until isRestoreRunning turns
                                        // false. Resetting hasRestoreErrors stops the same error
                                        // from being reported on every poll.
                                        if (rExch2010.hasRestoreErrors == true)
                                        {
                                            cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + rExch2010.sessionerror(), 5);
                                            RestoreUIControl.UpdateStatus oUpdate11 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                            this.Invoke(oUpdate11, new object[] { "Update Failed, " + strPath });
                                            cRestoreList.RemoveExchangeItem(strPath);
                                            Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + rExch2010.sessionerror(), 0);
                                            bIsError = true;
                                            rExch2010.hasRestoreErrors = false; // Reset properties
                                            hasExchangeRestoreErrors = true;
                                        }

                                    }
                                }
                                // Check Restore response ok
                                if (rExch2010.isRestoreSucessful() == true)
                                {
                                    cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Finished Successfully.", 4);
                                    RestoreUIControl.UpdateStatus oUpdate1 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                    this.Invoke(oUpdate1, new object[] { "Update Successful, " + strPath });
                                    cRestoreList.RemoveExchangeItem(strPath);
                                    rExch2010.hasRestoreErrors = false; // Reset properties
                                    hasExchangeRestoreErrors = true;
                                    try
                                    {
                                        // Here a folder is queued for deletion only after a
                                        // successful restore (or a failed login below); items that
                                        // fail keep their staged files. Contains stops a folder
                                        // from being queued twice.
                                        if (arrDelete.Count > 0)
                                        {
                                            if (!(arrDelete.Contains(strImportpath)))
                                            { arrDelete.Add(strImportpath); }
                                        }
                                        else
                                        {
                                            arrDelete.Add(strImportpath);
                                        }
                                    }
                                    catch (Exception) { }
                                    // Do not delete folder as it will be done at the end of the process.
                                }
                                else
                                {
                                    // When the session reports no success, the item is marked
                                    // failed with the session's error text and removed, like the
                                    // in-loop failure.
                                    cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + rExch2010.sessionerror(), 5);
                                    RestoreUIControl.UpdateStatus oUpdate17 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                    this.Invoke(oUpdate17, new object[] { "Update Failed, " + strPath });
                                    cRestoreList.RemoveExchangeItem(strPath);
                                    Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + rExch2010.sessionerror(), 0);
                                    bIsError = true;
                                    rExch2010.hasRestoreErrors = false; // Reset properties
                                    hasExchangeRestoreErrors = true;
                                }

                            }
                            catch (Exception ex)
                            {
                                // An exception from listing files or from the session fails the
                                // item without a status-code update; the item is removed and
                                // reported, and bIsError is not set.
                                cRestoreList.RemoveExchangeItem(strPath);
                                RestoreUIControl.UpdateStatus oUpdate1 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                this.Invoke(oUpdate1, new object[] { "Error in Updating Exchange Objects,Error: " + ex.Message });
                                hasExchangeRestoreErrors = true;
                            }
                            // The enumerator must be rebuilt because the list was changed; moving
                            // an ArrayList enumerator after its list is modified throws
                            // InvalidOperationException.
                            arrPath = cRestoreList.ExchangeList;
                            enumPath = arrPath.GetEnumerator();
                        }
                    }
                    else
                    {
                        // Reached when the session could not be created or GetExchangeServers
                        // returned an empty string.
                        Manager.WriteLog("\n Error: Error connecting to Exchange Server", 0);
                        RestoreUIControl.UpdateStatus oUpdate1 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                        this.Invoke(oUpdate1, new object[] { "Error: Error connecting to Exchange Server" });
                        // Set up flags for errors
                        bIsError = true;
                        // Need to set all current Files as failed.
                        arrPath = (ArrayList)cRestoreList.ExchangeList.Clone();
                        // On a failed login every queued item is marked failed and dropped from
                        // the list, so none is attempted. A copy of the list is walked, since
                        // the items are removed from the list itself.
                        foreach (string strPath in arrPath)
                        {
                            cRestoreList.UpdateExchItems(strPath, "Exchange Server Login Failed", 5);
                            cRestoreList.RemoveExchangeItem(strPath);
                            // Staged folders of items failed at login are still queued, so their
                            // files are removed at cleanup.
                            string strImportpath = System.IO.Path.Combine(Manager.AppendBS(Manager.RefPath) + "Exchange Server", strPath);
                            if (arrDelete.Count > 0)
                            {
                                if (!(arrDelete.Contains(strImportpath)))
                                { arrDelete.Add(strImportpath); }
                            }
                            else
                            {
                                arrDelete.Add(strImportpath);
                            }
                        }
                        // Blocks this worker thread for ten seconds before cleanup starts.
                        System.Threading.Thread.Sleep(10000);
                    }
                    #endregion

                    #region   |	Delete items in Delete array:	|

                    // Deletion is recursive, removing each staged folder with its contents; the "
                    // " seed entry is skipped and any delete error is ignored.
                    foreach (string sdel in arrDelete)
                    {
                        try
                        {
                            Manager.WriteLog("Delete Item: " + sdel, 0);
                            if (sdel != " ")
                            {
                                System.IO.Directory.Delete(sdel, true);
                            }
                        }
                        catch (Exception) { } // Ignore folders that do not exist.
                    }
                    #endregion
                }
            }
            #endregion
            else
            {
                // Redirect mode seeds arrDelete with the same " " entry, which the cleanup loop
                // skips.
                arrDelete.Add(" ");

                if (cRestoreList.ExchRestoreCount() > 0)
                {
                    // This outer try swallows any error raised while walking the queue outside the
                    // per-item catch, then moves straight on to cleanup.
                    try
                    {
                        RestoreUIControl.UpdateStatus oUpdate = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                        this.Invoke(oUpdate, new object[] { "Restoring Exchange data to PST format" });

                        // A copy of the list is walked, since each item is removed from the list
                        // itself once it is handled.
                        arrPath = (ArrayList)cRestoreList.ExchangeList.Clone();
                        // The clone is walked with foreach because items are removed from the live
                        // list inside the loop, which would make a live enumerator throw.
                        foreach (string strPath in arrPath)
                        {
                            Manager.WriteLog("Restore Exchange Item " + strPath, 0);
                            string strImportpath = System.IO.Path.Combine(Manager.AppendBS(Manager.RefPath) + "Exchange Server", strPath);
                            Manager.WriteLog("Item path: " + strImportpath, 0);
                            // bItemError is reset for each item and records a failure of any of
                            // that item's files.
                            bool bItemError = false;
                            try
                            {
                                string[] files = System.IO.Directory.GetFiles(strImportpath);
                                string filename, onlyfilename;
                                string[] splitString;
                                string completepath;
                                string destinationfilepath;

                                foreach (string s in files)
                                {
                                    filename = System.IO.Path.GetFileName(s);
                                    // VB Strings.Split with a limit of -1 returns every piece, and
                                    // only the text before the first dot is kept, so "Mbx1.data"
                                    // and "Mbx1.v2.data" both give "Mbx1".
                                    splitString = Microsoft.VisualBasic.Strings.Split(filename, ".", -1, Microsoft.VisualBasic.CompareMethod.Text);
                                    onlyfilename = splitString[0];
                                    completepath = System.IO.Path.Combine(Manager.AppendBS(strImportpath), filename);
                                    // The target is the base name plus ".pst" inside the item's
                                    // folder under the redirect root; for example, file Mbx1.data
                                    // of item Mbx1 is copied to Mbx1.pst in the Mbx1 folder under
                                    // Exch2010RedirectLocation.
                                    destinationfilepath = AppendBS(System.IO.Path.Combine(AppendBS(Exch2010RedirectLocation), strPath)) + onlyfilename + ".pst";

                                    Manager.WriteLog("Complete path: " + completepath, 0);
                                    Manager.WriteLog("Destination path: " + destinationfilepath, 0);

                                    RestoreUIControl.UpdateStatus oUpdate1 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                    this.Invoke(oUpdate1, new object[] { "Updating " + strPath });

                                    // Copy .pst file from Restore path to User defined path
                                    if (System.IO.Directory.Exists(Exch2010RedirectLocation))
                                    {
                                        if (!(System.IO.Directory.Exists(System.IO.Path.Combine(AppendBS(Exch2010RedirectLocation), strPath))))
                                        {
                                            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(AppendBS(Exch2010RedirectLocation), strPath));
                                        }

                                        // With overwrite set to true, File.Copy replaces a .pst of
                                        // the same name already in the target folder.
                                        System.IO.File.Copy(completepath, destinationfilepath, true);

                                        // The target is checked after the copy; a copy that throws
                                        // goes to the item's catch instead of this branch.
                                        if (System.IO.File.Exists(destinationfilepath))
                                        {
                                            // Queue Temp folder for deletion
                                            try
                                            {
                                                if (arrDelete.Count > 0)
                                                {
                                                    if (!(arrDelete.Contains(strImportpath)))
                                                    { arrDelete.Add(strImportpath); }
                                                }
                                                else
                                                {
                                                    arrDelete.Add(strImportpath);
                                                }
                                            }
                                            catch (Exception) { }
                                        }
                                        else
                                        {
                                            // A failed copy fails and removes the item, but its
                                            // remaining files are still processed in this loop.
                                            RestoreUIControl.UpdateStatus oUpdate17 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                            this.Invoke(oUpdate17, new object[] { "Copy Failed, " + strPath });
                                            cRestoreList.UpdateExchItems(strPath, "Exchange Item Copy Failed.", 5);
                                            cRestoreList.RemoveExchangeItem(strPath);
                                            bItemError = true;
                                            bIsError = true;
                                            hasExchangeRestoreErrors = true;
                                        }
                                    }
                                    else
                                    {
                                        // The redirect root is checked per file, so each file of
                                        // the item reaches this branch and repeats the failure
                                        // update and removal.
                                        cRestoreList.UpdateExchItems(strPath, "Exchange Item restore failed. Redirected path does not exist.", 5);
                                        Manager.WriteLog("Exchange Redirected path does not exist.", 0);
                                        cRestoreList.RemoveExchangeItem(strPath);
                                        bItemError = true;
                                        bIsError = true;
                                        hasExchangeRestoreErrors = true;
                                    }
                                }

                                // Success is reported when no file of this item failed.
                                if (!bItemError)
                                {
                                    // Status code 4 goes with the success text here; the failure
                                    // branches use 5.
                                    cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Finished Successfully.", 4);
                                    RestoreUIControl.UpdateStatus oUpdate1 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                    this.Invoke(oUpdate1, new object[] { "Copy Successful, " + strPath });
                                    cRestoreList.RemoveExchangeItem(strPath);
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception fails only this item, with ex.Message as the
                                // reason; the remaining items in the clone are still processed.
                                cRestoreList.UpdateExchItems(strPath, "Exchange Item Restore Failed, Path(" + strPath + ") Reason: " + ex.Message, 5);
                                cRestoreList.RemoveExchangeItem(strPath);
                                Manager.WriteLog("Error in Restoring Exchange Objects,Error: " + ex.Message, 0);
                                RestoreUIControl.UpdateStatus oUpdate1 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
                                this.Invoke(oUpdate1, new object[] { "Error in Restoring Exchange Objects,Error: " + ex.Message });
                                hasExchangeRestoreErrors = true;
                            }
                        }
                    }
                    catch (Exception)
                    { }

                    #region |   Delete items in Delete array:   |

                    // Same cleanup as the connected path: recursive delete, " " entry skipped,
                    // errors ignored.
                    foreach (string sdel in arrDelete)
                    {
                        try
                        {
                            Manager.WriteLog("Delete Item: " + sdel, 0);
                            if (sdel != " ")
                            {
                                System.IO.Directory.Delete(sdel, true);
                            }
                        }
                        catch (Exception) { }
                    }

                    #endregion
                }
            }

            // Per-item catch blocks set only hasExchangeRestoreErrors, and this final assignment
            // from bIsError replaces any earlier value.
            if (bIsError == true)
            {
                hasExchangeRestoreErrors = true;
            }
            else
            {
                hasExchangeRestoreErrors = false;
            }
            // bExchRestoreinProgress is cleared last, after hasExchangeRestoreErrors has its final
            // value.
            bExchRestoreinProgress = false;
        }
        #endregion		



		
		/// <summary>
		/// Restore Microsoft Exchange Server
		/// </summary>
		/// <param name="state"></param>
		private void RestoreExchange(Object state)
		{
			ArrayList arrPath;
			ArrayList arrDelete = new ArrayList(); // Holds Exchange folders to be deleted after restore.
			string sDomain=null;
			string sFQDN=null;
			string sUsername=null;
			string sPassword=null;
			// Here sEncryptionMethod is overwritten from the registry; any value other than "1"
			// sends the credentials through DecryptString.
			string sEncryptionMethod="1";
			bool bOverWrite = false;
			bool bIsError = false;
			// bIsError is set only when the session is not opened; bIsError2 covers connection
			// exceptions and per-item failures. Either one makes the final flag true.
			bool bIsError2 = false;
			// bClusterRestore comes from the "64Bit" registry value. When it is true,
			// RestoreRecoverableError is not checked and every successful restore is reported as
			// complete.
			bool bClusterRestore = false;
			// bRetry is set when a failure was already reported for the current item during the
			// wait, so the check after the wait does not report it a second time.
			bool bRetry = false;
			// The session is created on every call before the queue is checked, even when nothing
			// is queued.
			ExchangeBackup.Session RBEx = new ExchangeBackup.Session(); // Set up Session as object

			// Temp array for containing items added to the restore list for Exchange.
			// This will be used to delete the top level folder after all properties have been restored.
			arrDelete.Add(" ");

           
			if (cRestoreList.ExchRestoreCount() > 0)
			{
				// Get the Registry Details
				Microsoft.Win32.RegistryKey MyRegLocalKey;
				Microsoft.Win32.RegistryKey MyRegKey;
				
				MyRegLocalKey = Microsoft.Win32.Registry.LocalMachine;
				// If this key is absent, OpenSubKey returns null and the first GetValue call
				// throws inside the try below.
				MyRegKey = MyRegLocalKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server");
				
				try{
					
					// Values are read in this order: Domain, FQDN, EncryptionMethod, credentials,
					// 64Bit, RestoreOverwrite. A missing one ends the reads, so a missing
					// EncryptionMethod, for example, leaves the credentials null and bOverWrite
					// false.
					sDomain = MyRegKey.GetValue("Domain").ToString();
					sFQDN = MyRegKey.GetValue("FQDN").ToString();
					sEncryptionMethod = MyRegKey.GetValue("EncryptionMethod").ToString();
					if(sEncryptionMethod=="1")
					{
						sUsername = StringDecrypt(MyRegKey.GetValue("Username").ToString());
						sPassword = StringDecrypt(MyRegKey.GetValue("Password").ToString());
					}
					else
					{
						sUsername = DecryptString(MyRegKey.GetValue("Username").ToString());
						sPassword = DecryptString(MyRegKey.GetValue("Password").ToString());
					}

					// The nested try lets a missing "64Bit" value leave bClusterRestore false
					// without skipping the RestoreOverwrite read.
					try
					{
						string sn64Fmft = MyRegKey.GetValue("64Bit").ToString();
						if(sn64Fmft.ToLower()=="true")
						{
							bClusterRestore=true;
						}
					}
					catch(Exception){}

					String sOVerWrite = MyRegKey.GetValue("RestoreOverwrite").ToString();
					// Only a case-insensitive "true" turns overwrite on; any other text leaves it
					// off.
					if(sOVerWrite.ToLower()=="true")
						bOverWrite=true;
					else
						bOverWrite=false;
				}
				catch(Exception){}

				#region |   Authenticate Exchange Server |
				try
				{
					// Whether the restore goes ahead is decided below by IsOpened, not by whether
					// this catch ran.
					if(RBEx.IsOpened==false)
					{
						RestoreUIControl.UpdateStatus oUpdate = new RestoreUIControl.UpdateStatus(AddThreadStatus);
						this.Invoke(oUpdate, new object[]{"Connecting to Exchange Server"});
						RBEx.Open(sFQDN, sDomain, sUsername, sPassword);
					}
				}
				catch (Exception ex)
				{
					Manager.WriteLog("\n Error: " + ex.Message, 0);
					// Update the Check box item as well, to mark as an error.
					RestoreUIControl.UpdateStatus oUpdate = new RestoreUIControl.UpdateStatus(AddThreadStatus);
					this.Invoke(oUpdate, new object[]{"Error: " + ex.Message});
					hasExchangeRestoreErrors = true;
					bIsError2 = true;
				}
				#endregion
				
				#region |   Restore Exchange Item:  |
				// Only try and restore objects if the session was opened
					if(RBEx.IsOpened==true)
					{
						// Same walk as in RestoreExch2010: each handled item is removed and the
						// enumerator is rebuilt from the current list after every item.
						arrPath = cRestoreList.ExchangeList;
						IEnumerator enumPath = arrPath.GetEnumerator();
						while (enumPath.MoveNext())
						{
							string strPath = (string)enumPath.Current;
							Manager.WriteLog("Restore Exchange Item " + strPath, 0);
							// Get the top level import path.
							string strImportpath = System.IO.Path.Combine(Manager.AppendBS(Manager.RefPath) + "Exchange Server", strPath);
							Manager.WriteLog("Restoring Exchange Objects: " + strPath, 0);
							RestoreUIControl.UpdateStatus oUpdate = new RestoreUIControl.UpdateStatus(AddThreadStatus);
							this.Invoke(oUpdate, new object[]{"Updating " + strPath});
							try
							{
                                // Items whose import path contains "Exchange Server\Public
                                // Folders" use startRestore, which returns false on failure, and
                                // are not polled. All other items are started with initiateRestore
                                // and polled below. Contains is ordinal and case-sensitive.
                                if (strImportpath.Contains(@"Exchange Server\Public Folders"))
								{
									//Add the public folder to restore
									if(!RBEx.startRestore(strImportpath,bOverWrite))
									{
										RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
										this.Invoke(oUpdate2, new object[]{"Update Failed, " + strPath});
										cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreErrorMessage, 5);
										cRestoreList.RemoveExchangeItem(strPath);
										Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreErrorMessage, 0);
										bIsError2 = true;
										hasExchangeRestoreErrors = true;
									}
									else if (RBEx.hasRestoreErrors == true) {
										RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
										this.Invoke(oUpdate2, new object[]{"Update Failed, " + strPath});
										cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreErrorMessage, 5);
										cRestoreList.RemoveExchangeItem(strPath);
										Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreErrorMessage, 0);
										bIsError2 = true;
										RBEx.RestoreErrorMessage = ""; // Reset properties
										RBEx.hasRestoreErrors = false;
										hasExchangeRestoreErrors = true;
									}
									else
									{
										//if restore is successfull
										if(bClusterRestore==false)
										{
											// A non-empty RestoreRecoverableError fails the item
											// and is cleared to null so it does not carry over to
											// the next item.
											if (RBEx.RestoreRecoverableError != null && RBEx.RestoreRecoverableError != "")
											{
												RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
												this.Invoke(oUpdate2, new object[]{"Update Failed, " + strPath});
												cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreRecoverableError, 5);
												cRestoreList.RemoveExchangeItem(strPath);
												Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreRecoverableError, 0);
												bIsError2 = true;
												RBEx.RestoreErrorMessage = ""; // Reset properties
												RBEx.hasRestoreErrors = false;
												RBEx.RestoreRecoverableError = null;
												hasExchangeRestoreErrors = true;
											} 
											else 
											{
												RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
												this.Invoke(oUpdate2, new object[]{"Update Successful, " + strPath});
												// On success the item is removed before
												// UpdateExchItems records its status, the reverse of
												// the order used in the failure branches.
												cRestoreList.RemoveExchangeItem(strPath);
												cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Finished Successfully.", 4);
												try
												{
													// Only successful items queue their staged folder
													// for deletion; failed items keep their files.
													if(arrDelete.Count > 0)
													{ if(!(arrDelete.Contains(strImportpath))) {arrDelete.Add(strImportpath);}}
													else
													{arrDelete.Add(strImportpath);}
												}
												catch(Exception){}
											}
										}
										else
										{
											RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
											this.Invoke(oUpdate2, new object[]{"Update Successful, " + strPath});
											cRestoreList.RemoveExchangeItem(strPath);
											cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Finished Successfully.", 4);
											try
											{
												if(arrDelete.Count > 0)
												{ if(!(arrDelete.Contains(strImportpath))) {arrDelete.Add(strImportpath);}}
												else
												{arrDelete.Add(strImportpath);}
											}
											catch(Exception){}
										}
									}
								}
								else
								{
                                    // bRetry is cleared for each item before its restore starts.
                                    bRetry = false;
                                    RBEx.initiateRestore(strImportpath, bOverWrite);
									//Wait until restore finishes or aborts.
									while(RBEx.isRestoreRunning==true)
									{
										if(Manager.ProcessCancelled==true)
										{
											RestoreUIControl.UpdateStatus oUpdate3 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
											this.Invoke(oUpdate3, new object[]{"Restore Cancelled"});
											bExchRestoreinProgress = false;
											return;
										}
										// The failure is reported and the item removed while the
										// restore is still running; bRetry marks it as already
										// handled.
										if(RBEx.hasRestoreErrors == true)
										{
											cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreErrorMessage, 5);
											RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
											this.Invoke(oUpdate2, new object[]{"Update Failed, " + strPath});
											cRestoreList.RemoveExchangeItem(strPath);
											Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreErrorMessage, 0);
											bIsError2 = true;
											RBEx.RestoreErrorMessage = ""; // Reset properties
											RBEx.hasRestoreErrors = false;
											bRetry = true;
											hasExchangeRestoreErrors = true;
										}
										
									}
									// Check Restore response ok
										if(RBEx.isRestoreSuccess==true)
										{
											//if restore is successfull
											if(bClusterRestore==false)
											{
												if (RBEx.RestoreRecoverableError != null && RBEx.RestoreRecoverableError != "")
												{
													cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Partially Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreRecoverableError, 5);
													RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
													this.Invoke(oUpdate2, new object[]{"Update Failed, " + strPath});
													cRestoreList.RemoveExchangeItem(strPath);
													Manager.WriteLog("Exchange Server Folder Restore Partially Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreRecoverableError, 0);
													bIsError2 = true;
													RBEx.RestoreErrorMessage = ""; // Reset properties
													RBEx.hasRestoreErrors = false;
													RBEx.RestoreRecoverableError = null;
													bRetry = true;
													hasExchangeRestoreErrors = true;
												} 
												else 
												{
													RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
													this.Invoke(oUpdate2, new object[]{"Update Successful, " + strPath});
													cRestoreList.RemoveExchangeItem(strPath);
													cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Finished Successfully.", 4);
													try
													{
														if(arrDelete.Count > 0)
														{ if(!(arrDelete.Contains(strImportpath))) {arrDelete.Add(strImportpath);}}
														else
														{arrDelete.Add(strImportpath);}
													}
													catch(Exception){}
												}
											}
											else
											{
												RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
												this.Invoke(oUpdate2, new object[]{"Update Successful, " + strPath});
												cRestoreList.RemoveExchangeItem(strPath);
												cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Finished Successfully.", 4);
												try
												{
													if(arrDelete.Count > 0)
													{ if(!(arrDelete.Contains(strImportpath))) {arrDelete.Add(strImportpath);}}
													else
													{arrDelete.Add(strImportpath);}
												}
												catch(Exception){}
											}
										}
										else
										{
											// Check if hasError, item has already been dealt with.
											if(bRetry==false)
											{
												cRestoreList.UpdateExchItems(strPath, "Exchange Server Folder Restore Failed, Path(" + strPath + ") Reason: " + RBEx.RestoreErrorMessage, 5);
												RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
												this.Invoke(oUpdate2, new object[]{"Update Failed, " + strPath});
												cRestoreList.RemoveExchangeItem(strPath);
												Manager.WriteLog("Exchange Server Folder Restore Failed(Not Reported), Path(" + strPath + ") Reason: " + RBEx.RestoreErrorMessage, 0);
												bIsError2 = true;
												RBEx.RestoreErrorMessage = ""; // Reset properties
												RBEx.hasRestoreErrors = false;
												hasExchangeRestoreErrors = true;
											}
										}
									}
							}
							catch(Exception ex)
							{
								// The item is removed and the error shown in status, but
								// UpdateExchItems is not called and bIsError2 is not set.
								cRestoreList.RemoveExchangeItem(strPath);
								RestoreUIControl.UpdateStatus oUpdate2 = new RestoreUIControl.UpdateStatus(AddThreadStatus);
								this.Invoke(oUpdate2, new object[]{"Error in Updating Exchange Objects,Error: " + ex.Message});
								hasExchangeRestoreErrors = true;
							}
							// The enumerator is rebuilt because the list changed during the item;
							// a stale ArrayList enumerator would throw.
							arrPath = cRestoreList.ExchangeList;
							enumPath = arrPath.GetEnumerator();
						}
					}
					else
					{
						// Reached when Open threw or left the session unopened; SessionError is
						// logged and shown as the reason.
						Manager.WriteLog("\n Error: " + RBEx.SessionError, 0);
						// Update the Check box item as well, to mark as an error.
						RestoreUIControl.UpdateStatus oUpdate = new RestoreUIControl.UpdateStatus(AddThreadStatus);
						this.Invoke(oUpdate, new object[]{"Error: " + RBEx.SessionError});
						// Set up flags for errors
						bIsError = true;
						// Need to set all current Files as failed.
						arrPath = (ArrayList)cRestoreList.ExchangeList.Clone();
						// On a failed login every queued item is marked failed and dropped from
						// the list, so none is attempted. A copy of the list is walked, since
						// the items are removed from the list itself.
						foreach (string strPath in arrPath)
						{
							cRestoreList.UpdateExchItems(strPath, "Exchange Server Login Failed", 5);
							cRestoreList.RemoveExchangeItem(strPath);
							// Staged folders of items failed at login are queued for deletion like
							// successful ones.
							string strImportpath = System.IO.Path.Combine(Manager.AppendBS(Manager.RefPath) + "Exchange Server", strPath);
							if(arrDelete.Count > 0)
							{ if(!(arrDelete.Contains(strImportpath))) {arrDelete.Add(strImportpath);}}
							else
							{arrDelete.Add(strImportpath);}
						}
						// Blocks this worker thread for ten seconds before cleanup starts.
						System.Threading.Thread.Sleep(10000);
					}
				#endregion
				
				#region   |	Delete items in Delete array:	|

				// Unlike the redirect and 2010 paths, Directory.Delete is called here without the
				// recursive flag. It only removes empty folders, so a folder that still holds
				// files throws and is skipped.
				foreach(string sdel in arrDelete)
				{
					try{
						Manager.WriteLog("Delete Item: " + sdel, 0);
						if(sdel!=" ")
						{
							System.IO.Directory.Delete(sdel);
						}
					}catch(Exception){} // Ignore folders that do not exist or are not empty.
				}
					#endregion
			}

			// The final flag depends only on bIsError and bIsError2; this replaces any value set
			// directly inside the loop.
			if(bIsError == true || bIsError2 == true)
			{
				hasExchangeRestoreErrors = true;
			}
			else
			{
				hasExchangeRestoreErrors = false;
			}
			// bExchRestoreinProgress is cleared last, after hasExchangeRestoreErrors has its final
			// value.
			bExchRestoreinProgress = false;
		}
		#endregion		
	}
}
