/*
 * Runs the Exchange part of a restore and drives the whole restore from a timer. The two
 * RestoreExchange overloads do the same work, each with a different session type. Each reads
 * connection settings from the registry and opens a session. It then restores every pending
 * Exchange entry of cRestoreList from its buffer folder, records a status for each entry, and
 * deletes the buffer folders that were restored. tmrRestore_Tick moves the restore forward one
 * step per tick: it queues one download at a time to the thread pool, starts an extraction when
 * finished downloads outnumber finished restores, and calls ExchangeRestore once every download
 * has been restored. After that it reports completion. Progress text from the restore code reaches
 * the control through this.Invoke with the UpdateStatus delegate, and the shared flags
 * bExchRestoreinProgress, hasExchangeRestoreErrors and Manager.ProcessCancelled link the timer to
 * the Exchange pass.
 */
namespace Restore.UIControls
{
	using System;
	using System.Collections;
	using System.Threading;
	using System.Data;

	using System.Windows.Forms;
    using Microsoft.Win32;
    using System.IO;
    using RBReports;

    public partial class RestoreUIControl : System.Windows.Forms.UserControl
	{
        /// <summary>
        /// Restores the pending Exchange entries through an ExchangeBackup.Session. Every entry
        /// handled is removed from cRestoreList whatever its outcome, which is what lets the loop
        /// below end. On the way out, bExchRestoreinProgress is cleared, except when the restore is
        /// cancelled, which returns early. hasExchangeRestoreErrors is set from bPartialError only
        /// when the method reaches its end.
        /// </summary>
        private void RestoreExchange(ExchangeBackup.Session exchBackup)
        {
            // Per-item flag, reset before each non-public-folder restore, that marks a failure as
            // already reported.
            bool bPartialRestore = false;
            ArrayList exchList;
            IEnumerator exchEnum;
            // Collects the buffer folders to delete once all entries are processed. It holds
            // successful entries, or every pending entry after a login failure.
            ArrayList exchpathlist = new ArrayList();

            string strDomain = null;
            string strServer = null;
            string strUser = null;
            string strPass = null;
            // The default is replaced as soon as EncryptionMethod is read. It only matters inside
            // the try block, where it picks the decryption routine.
            string strEncryptionMethod = "1";
            string strOverwrite = "false";

            // Stays false unless the RestoreOverwrite registry value reads "true" in any letter
            // case. The value is passed to both startRestore and initiateRestore.
            bool bOverwrite = false;
            bool bPartialError= false;
            // Seeds the delete list with a single-space entry. The delete loop skips entries equal
            // to " ", so this entry never reaches Directory.Delete. It also keeps Count above zero
            // for the rest of the method.
            @exchpathlist.Add(" ");
            // With no Exchange entries pending, nothing here runs, and the method only resets
            // hasExchangeRestoreErrors to false and clears bExchRestoreinProgress.
            if (cRestoreList.ExchRestoreCount() > 0)
            {
                RegistryKey rkey = Registry.LocalMachine;
                // Opened read-only. OpenSubKey returns null when the key is absent. The GetValue
                // calls then throw, and the empty catch below leaves the credentials null and
                // bOverwrite false.
                RegistryKey rKeyMapB = rkey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server");


                try
                {
                    strDomain = rKeyMapB.GetValue("Domain").ToString();
                    strServer = rKeyMapB.GetValue("FQDN").ToString();
                    strEncryptionMethod = rKeyMapB.GetValue("EncryptionMethod").ToString();
                    // An EncryptionMethod of "1" selects StringDecrypt for the stored username and
                    // password. Any other value selects DecryptString.
                    if (strEncryptionMethod == "1")
                    {
                        strUser = StringDecrypt(rKeyMapB.GetValue("Username").ToString());
                        strPass = StringDecrypt(rKeyMapB.GetValue("Password").ToString());
                    }
                    else
                    {
                        strUser = DecryptString(rKeyMapB.GetValue("Username").ToString());
                        strPass = DecryptString(rKeyMapB.GetValue("Password").ToString());
                    }
                    // Read last, so if any earlier value is missing or fails to decrypt, this line
                    // is skipped and the overwrite setting stays false.
                    strOverwrite = rKeyMapB.GetValue("RestoreOverwrite").ToString();
                    if (strOverwrite.ToLower() == "true")
                    {
                        bOverwrite = true;
                    }
                }
                catch (Exception getvalerr)
                {
                    
                }



                // The empty catch above means a settings failure does not stop the attempt to open
                // the session with whatever values were read.
                try
                {
                    // Open is only called when the session is not already open, so a session that
                    // is still open is reused rather than logged into again.
                    if (!exchBackup.IsOpened)
                    {
                        // Invoke runs AddThreadStatus on the thread that owns the control and
                        // blocks until it returns, so the status text is applied before the
                        // connection attempt starts.
                        UpdateStatus del = new UpdateStatus(AddThreadStatus);
                        this.Invoke(del, new object[] { "Connecting to Exchange Server" });
                        exchBackup.Open(strServer, strDomain, strUser, strPass);
                    }
                }
                catch (Exception exch_err)
                {
                    // A failed Open is logged and shown, then control falls through to the
                    // IsOpened check. If the session is still closed, that check sends every
                    // pending entry to the login-failure branch.
                    Manager.WriteLog("\n Error: " + exch_err.Message, 0);
                    UpdateStatus del = new UpdateStatus(AddThreadStatus);
                    this.Invoke(del, new object[] { "Error: " + exch_err.Message });
                    hasExchangeRestoreErrors = true;
                    bPartialError = true;
                }

                // An open session leads to the per-entry loop. A closed one marks all pending
                // entries as a login failure and queues their buffer folders for deletion.
                if (exchBackup.IsOpened)
                {
                    exchList = cRestoreList.ExchangeList;
                    exchEnum = exchList.GetEnumerator();

                    // Each pass handles the first entry left in ExchangeList. Every path through
                    // the body removes that entry, and the enumerator is taken afresh at the end
                    // of the pass. With entries [A, B], the first pass restores and removes A, the
                    // second finds B, and the third MoveNext returns false on the empty list.
                    while (exchEnum.MoveNext())
                    {
                        string s = (string)exchEnum.Current;
                        Manager.WriteLog("Restore Exchange Item " + s, 0);
                        // Path.Combine puts the entry under the "Exchange Server" folder of the
                        // reference path. An entry that starts with "Public Folders" therefore
                        // yields a path containing "Exchange Server\Public Folders", which the
                        // check below relies on.
                        string strbufferpath = System.IO.Path.Combine((Manager.AppendBS(Manager.RefPath) + "Exchange Server"), s);
                        Manager.WriteLog("Restoring Exchange Objects: " + s, 0);
                        UpdateStatus del = new UpdateStatus(AddThreadStatus);
                        this.Invoke(del, new object[] { "Updating " + s });
                        try
                        {
                            // Public-folder entries use startRestore, which returns its outcome as
                            // a bool once it returns. All other entries use initiateRestore and
                            // then poll the session until isRestoreRunning turns false.
                            if (strbufferpath.Contains("Exchange Server\\Public Folders"))
                            {
                                // A false return is reported as a failed folder restore, with the
                                // session's RestoreErrorMessage as the reason. The entry is then
                                // removed so the loop moves on.
                                if (!exchBackup.startRestore(strbufferpath, bOverwrite))
                                {
                                    UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                    this.Invoke(del2, new object[] { "Update Failed, " + s });
                                    cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, (int)RBReport.eRestoreStatus.Error);
                                    cRestoreList.RemoveExchangeItem(s);
                                    Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, 0);
                                    bPartialError = true;
                                    hasExchangeRestoreErrors = true;
                                }
                                else
                                {
                                    // Even when startRestore returns true, the session may have
                                    // recorded errors. Each failure case clears
                                    // RestoreErrorMessage, hasRestoreErrors and
                                    // RestoreRecoverableError so the next entry starts with an
                                    // empty error state.
                                    if (exchBackup.hasRestoreErrors)
                                    {
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Update Failed, " + s });
                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, (int)RBReport.eRestoreStatus.Error);
                                        cRestoreList.RemoveExchangeItem(s);
                                        Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, 0);
                                        bPartialError = true;
                                        exchBackup.RestoreErrorMessage = "";
                                        exchBackup.hasRestoreErrors = false;
                                        exchBackup.RestoreRecoverableError = null;
                                        hasExchangeRestoreErrors = true;
                                    }
                                    else if (exchBackup.RestoreRecoverableError != null && exchBackup.RestoreRecoverableError != "")
                                    {
                                        // A non-empty RestoreRecoverableError after a true return
                                        // is also reported as a failure with status Error, and it
                                        // counts toward bPartialError.
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Update Failed, " + s });
                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, (int)RBReport.eRestoreStatus.Error);
                                        cRestoreList.RemoveExchangeItem(s);
                                        Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, 0);
                                        bPartialError = true;
                                        exchBackup.RestoreErrorMessage = "";
                                        exchBackup.hasRestoreErrors = false;
                                        exchBackup.RestoreRecoverableError = null;
                                        hasExchangeRestoreErrors = true;
                                    }
                                    else
                                    {
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        // A clean public-folder restore marks the entry
                                        // RestoreCompleted and queues its buffer folder for
                                        // deletion.
                                        this.Invoke(del2, new object[] { "Update Successful, " + s });

                                        cRestoreList.RemoveExchangeItem(s);


                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Finished Successfully.", (int)RBReport.eRestoreStatus.RestoreCompleted);
                                        try
                                        {
                                            // Because the placeholder keeps Count at one or more,
                                            // the Contains check is the part that matters: it
                                            // keeps a path from being queued twice when two
                                            // entries map to the same buffer folder.
                                            if (exchpathlist.Count > 0)
                                            {
                                                if (!exchpathlist.Contains(strbufferpath))
                                                {
                                                    exchpathlist.Add(strbufferpath);
                                                }

                                            }
                                            else
                                            {
                                                exchpathlist.Add(strbufferpath);
                                            }

                                        }
                                        catch (Exception dirError)
                                        {
                                        }
                                    }

                                }

                            }
                            else
                            {
                                // Cleared before each polled restore so a failure reported for an
                                // earlier entry does not suppress this entry's report.
                                bPartialRestore = false;
                                // initiateRestore only starts the work. Its outcome is read later
                                // from isRestoreRunning, hasRestoreErrors, isRestoreSuccess and
                                // RestoreRecoverableError.
                                exchBackup.initiateRestore(strbufferpath, bOverwrite);
                                



                                // Polls until the session reports the restore has stopped.
                                // Cancellation and error reports are checked on every pass.
                                while (exchBackup.isRestoreRunning)
                                {
                                    // Cancellation returns at once. It clears
                                    // bExchRestoreinProgress so the timer is not held, but it
                                    // skips the buffer-folder deletion and the final
                                    // hasExchangeRestoreErrors assignment, and the current entry
                                    // stays in the list.
                                    if (Manager.ProcessCancelled)
                                    {
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Restore Cancelled" });
                                        bExchRestoreinProgress = false;
                                        return;
                                    }

                                    // An error raised while the restore is still running is
                                    // reported right away, and the session's error fields are
                                    // reset. If the session raises another error before it stops,
                                    // that error is reported again on a later pass.
                                    if (exchBackup.hasRestoreErrors)
                                    {
                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, (int)RBReport.eRestoreStatus.Error);
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Update Failed, " + s });
                                        cRestoreList.RemoveExchangeItem(s);
                                        Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, 0);
                                        bPartialError = true;
                                        exchBackup.RestoreErrorMessage = "";
                                        exchBackup.hasRestoreErrors = false;
                                        exchBackup.RestoreRecoverableError = null;
                                        // bPartialRestore records that this item's failure was
                                        // already reported. The branch below then does not report
                                        // it a second time when isRestoreSuccess is false. The
                                        // flag is cleared before each item's restore starts.
                                        bPartialRestore = true;
                                        hasExchangeRestoreErrors = true;

                                    }
                                    
                                }

                                // Once running stops, isRestoreSuccess decides the outcome. A
                                // success that still carries a recoverable error is recorded as a
                                // partial failure with status Error.
                                if (exchBackup.isRestoreSuccess)
                                {
                                    if (exchBackup.RestoreRecoverableError != null && exchBackup.RestoreRecoverableError != "")
                                    {
                                        // The reason shown here is RestoreRecoverableError, not
                                        // RestoreErrorMessage, and the message says "Partially
                                        // Failed" so it can be told apart from a full failure.
                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Partially Failed, Path(" + s + ") Reason: " + exchBackup.RestoreRecoverableError, (int)RBReport.eRestoreStatus.Error);
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Update Failed, " + s });
                                        cRestoreList.RemoveExchangeItem(s);
                                        Manager.WriteLog("Exchange Server Folder Restore Partially Failed, Path(" + s + ") Reason: " + exchBackup.RestoreRecoverableError, 0);
                                        bPartialError = true;
                                        exchBackup.RestoreErrorMessage = "";
                                        exchBackup.hasRestoreErrors = false;
                                        exchBackup.RestoreRecoverableError = null;
                                        bPartialRestore = true;
                                        hasExchangeRestoreErrors = true;

                                    }
                                    else
                                    {
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        // A clean polled restore marks the entry RestoreCompleted
                                        // and queues its buffer folder for deletion, the same way
                                        // as the public-folder success path.
                                        this.Invoke(del2, new object[] { "Update Successful, " + s });

                                        cRestoreList.RemoveExchangeItem(s);

                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Finished Successfully.", (int)RBReport.eRestoreStatus.RestoreCompleted);

                                        try
                                        {
                                            // The same duplicate guard as the public-folder
                                            // branch. Count is at least one because of the
                                            // placeholder, so only Contains decides whether the
                                            // path is added.
                                            if (exchpathlist.Count > 0)
                                            {
                                                if (!exchpathlist.Contains(strbufferpath))
                                                {
                                                    exchpathlist.Add(strbufferpath); 
                                                }

                                            }
                                            else
                                            {
                                                exchpathlist.Add(strbufferpath); 
                                            }
                                            
                                        }
                                        catch (Exception dirError)
                                        {
                                        }
                                    }

                                }
                                else if (!bPartialRestore)
                                {
                                    // Reached only when the restore did not succeed and no error
                                    // was reported while it ran. The log marks it "(Not Reported)"
                                    // so it can be told apart from failures caught during polling.
                                    cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, (int)RBReport.eRestoreStatus.Error);
                                    UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                    this.Invoke(del2, new object[] { "Update Failed, " + s });
                                    cRestoreList.RemoveExchangeItem(s);
                                    Manager.WriteLog("Exchange Server Folder Restore Failed(Not Reported), Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, 0);
                                    bPartialError = true;
                                    exchBackup.RestoreErrorMessage = "";
                                    exchBackup.hasRestoreErrors = false;
                                    exchBackup.RestoreRecoverableError = null;
                                    hasExchangeRestoreErrors = true;

                                }

                            }
                        }
                        catch (Exception universal_err)
                        {
                            // The item is removed so the restarted enumerator does not pick it up
                            // again.
                            cRestoreList.RemoveExchangeItem(s);
                            
                            // Any exception while handling one entry is shown and flagged, and the
                            // loop goes on with the next entry. The failed entry's buffer folder
                            // is not queued for deletion.
                            UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                            this.Invoke(del2, new object[] { "Error in Updating Exchange Objects,Error: " + universal_err.Message });
                            
                            bPartialError = true;
                            hasExchangeRestoreErrors = true;
                        }
                        // The list has changed by now, so a new enumerator is taken. The loop ends
                        // when the list holds no entries.
                        exchList = cRestoreList.ExchangeList;
                        exchEnum = exchList.GetEnumerator();
                    }
                }
                else
                {
                    // The session never opened, either because Open threw or because it returned
                    // without opening. The session's own error text is logged and shown.
                    Manager.WriteLog("\n Error: " + exchBackup.SessionError, 0);
                    UpdateStatus del = new UpdateStatus(AddThreadStatus);
                    this.Invoke(del, new object[] { "Error: " + exchBackup.SessionError });
                    bPartialError = true;
                    // After a login failure the buffer folders of the pending entries of
                    // ExchangeList go on the delete list, before RemoveAllExchangeItems.
                    foreach (string s in cRestoreList.ExchangeList)
                        exchpathlist.Add(System.IO.Path.Combine((Manager.AppendBS(Manager.RefPath) + "Exchange Server"), s));
                    // Every entry still pending gets the same "Exchange Server Login Failed"
                    // status with Error, and then all entries are removed, which keeps the timer
                    // from starting another Exchange pass for them.
                    cRestoreList.UpdateAllExchItems("Exchange Server Login Failed", (int)RBReport.eRestoreStatus.Error);
                    cRestoreList.RemoveAllExchangeItems();
                }
                // Directory.Delete with only a path removes an empty directory and throws if the
                // directory holds files. Each attempt sits in its own try block, so one failure
                // does not stop the remaining deletions.
                foreach (string s in exchpathlist)
                {
                    try
                    {
                        // The single-space placeholder is logged here as well, because this log
                        // line comes before the skip check.
                        Manager.WriteLog("Delete Item: " + s, 0);
                        if (s != " ")
                        {
                            System.IO.Directory.Delete(s);
                        }
                    }
                    catch (Exception dirError)
                    {
                    }
                }
               
            }

            // hasExchangeRestoreErrors is set only from bPartialError, so any value set earlier in
            // this call is overwritten. When no Exchange entries were pending, it ends up false.
            if(bPartialError==true)
            {
                hasExchangeRestoreErrors = true;
            }
            else
            {
                hasExchangeRestoreErrors = false;
            }
            // Clearing this lets tmrRestore_Tick leave its wait on the Exchange pass and run its
            // completion step on a later tick.
            bExchRestoreinProgress = false;
        }

        /// <summary>
        /// Same restore flow as the ExchangeBackup.Session overload, but for a
        /// RemoteExchClient.ExchangeClient. CreateConn must succeed before Open is tried. The
        /// public-folder path has no RestoreRecoverableError branch, and a polled restore that
        /// succeeds is treated as complete without checking a recoverable error.
        /// </summary>
        private void RestoreExchange(RemoteExchClient.ExchangeClient exchBackup)
        {
            bool bPartialRestore = false;
            ArrayList exchList;
            IEnumerator exchEnum;
            ArrayList exchpathlist = new ArrayList();

            string strDomain = null;
            string strServer = null;
            string strUser = null;
            string strPass = null;
            string strEncryptionMethod = "1";
            string strOverwrite = "false";

            bool bOverwrite = false;
            bool bPartialError = false;
            // The single-space placeholder has the same role as in the other overload: the delete
            // loop skips it, and it keeps Count above zero.
            @exchpathlist.Add(" ");
            if (cRestoreList.ExchRestoreCount() > 0)
            {
                RegistryKey rkey = Registry.LocalMachine;
                // A missing key or value ends in the empty catch below and leaves the credentials
                // null and bOverwrite false, as in the other overload.
                RegistryKey rKeyMapB = rkey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server");


                try
                {
                    strDomain = rKeyMapB.GetValue("Domain").ToString();
                    strServer = rKeyMapB.GetValue("FQDN").ToString();
                    strEncryptionMethod = rKeyMapB.GetValue("EncryptionMethod").ToString();
                    // An EncryptionMethod of "1" selects StringDecrypt for the username and
                    // password. Any other value selects DecryptString.
                    if (strEncryptionMethod == "1")
                    {
                        strUser = StringDecrypt(rKeyMapB.GetValue("Username").ToString());
                        strPass = StringDecrypt(rKeyMapB.GetValue("Password").ToString());
                    }
                    else
                    {
                        strUser = DecryptString(rKeyMapB.GetValue("Username").ToString());
                        strPass = DecryptString(rKeyMapB.GetValue("Password").ToString());
                    }
                    strOverwrite = rKeyMapB.GetValue("RestoreOverwrite").ToString();
                    if (strOverwrite.ToLower() == "true")
                    {
                        bOverwrite = true;
                    }
                }
                catch (Exception getvalerr)
                {

                }



                try
                {
                    // CreateConn has to return true before the login is tried. If it returns
                    // false, nothing is opened and the outcome depends on isOpened below.
                    if (exchBackup.CreateConn())
                    {
                        if (!exchBackup.isOpened)
                        {
                            UpdateStatus del = new UpdateStatus(AddThreadStatus);
                            this.Invoke(del, new object[] { "Connecting to Exchange Server" });
                            // The log records the server and domain being contacted, but not the
                            // username or password.
                            Manager.WriteLog("\n Login to Exchange Server(FQDN:" + strServer + ",Domain: " + strDomain, 0);
                            exchBackup.Open(strServer, strDomain, strUser, strPass);
                        }
                    }
                    else
                    {
                        // A failed CreateConn is only logged, with no status shown to the user.
                        // The isOpened check that follows then decides whether the login-failure
                        // branch runs.
                        Manager.WriteLog("CreateConnection Failed", 0);
                    }
                    
                }
                catch (Exception exch_err)
                {
                    // An exception from CreateConn or Open is logged and shown. Control then falls
                    // through to the isOpened check.
                    Manager.WriteLog("\n Error: " + exch_err.Message, 0);
                    UpdateStatus del = new UpdateStatus(AddThreadStatus);
                    this.Invoke(del, new object[] { "Error: " + exch_err.Message });
                    hasExchangeRestoreErrors = true;
                    bPartialError = true;
                }

                // An open session leads to the per-entry loop. Otherwise every pending entry is
                // marked as a login failure.
                if (exchBackup.isOpened)
                {
                    exchList = cRestoreList.ExchangeList;
                    exchEnum = exchList.GetEnumerator();

                    // As in the other overload, each pass handles the first remaining entry,
                    // removes it on every path, and takes a fresh enumerator, so the loop ends
                    // when the list is empty.
                    while (exchEnum.MoveNext())
                    {
                        string s = (string)exchEnum.Current;
                        Manager.WriteLog("Restore Exchange Item " + s, 0);
                        string strbufferpath = System.IO.Path.Combine((Manager.AppendBS(Manager.RefPath) + "Exchange Server"), s);
                        Manager.WriteLog("Restoring Exchange Objects: " + s, 0);
                        UpdateStatus del = new UpdateStatus(AddThreadStatus);
                        this.Invoke(del, new object[] { "Updating " + s });
                        try
                        {
                            // Entries under "Public Folders" are restored with the synchronous
                            // startRestore. Everything else is started with initiateRestore and
                            // polled.
                            if (strbufferpath.Contains("Exchange Server\\Public Folders"))
                            {
                                if (!exchBackup.startRestore(strbufferpath, bOverwrite))
                                {
                                    UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                    this.Invoke(del2, new object[] { "Update Failed, " + s });
                                    cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, (int)RBReport.eRestoreStatus.Error);
                                    cRestoreList.RemoveExchangeItem(s);
                                    Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, 0);
                                    bPartialError = true;
                                    hasExchangeRestoreErrors = true;
                                }
                                else
                                {
                                    // Only hasRestoreErrors is checked after a true return. This
                                    // client's path never looks at RestoreRecoverableError.
                                    if (exchBackup.hasRestoreErrors)
                                    {
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Update Failed, " + s });
                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, (int)RBReport.eRestoreStatus.Error);
                                        cRestoreList.RemoveExchangeItem(s);
                                        Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, 0);
                                        bPartialError = true;
                                        exchBackup.RestoreErrorMessage = "";
                                        exchBackup.hasRestoreErrors = false;
                                        hasExchangeRestoreErrors = true;
                                    }
                                    
                                    else
                                    {
                                        // A clean public-folder restore marks the entry
                                        // RestoreCompleted and queues its buffer folder for
                                        // deletion, with the same duplicate guard as the other
                                        // overload.
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Update Successful, " + s });

                                        cRestoreList.RemoveExchangeItem(s);


                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Finished Successfully.", (int)RBReport.eRestoreStatus.RestoreCompleted);
                                        try
                                        {
                                            if (exchpathlist.Count > 0)
                                            {
                                                if (!exchpathlist.Contains(strbufferpath))
                                                {
                                                    exchpathlist.Add(strbufferpath);
                                                }

                                            }
                                            else
                                            {
                                                exchpathlist.Add(strbufferpath);
                                            }

                                        }
                                        catch (Exception dirError)
                                        {
                                        }
                                    }

                                }

                            }
                            else
                            {
                                bPartialRestore = false;
                                // Starts the restore without waiting for it. The loop below polls
                                // isRestoreRunning.
                                exchBackup.initiateRestore(strbufferpath, bOverwrite);




                                while (exchBackup.isRestoreRunning)
                                {
                                    // Cancellation returns right away and clears
                                    // bExchRestoreinProgress. It skips the buffer-folder deletion
                                    // and the final error-flag assignment.
                                    if (Manager.ProcessCancelled)
                                    {
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Restore Cancelled" });
                                        bExchRestoreinProgress = false;
                                        return;
                                    }

                                    // An error raised while running is reported as soon as it is
                                    // seen, and RestoreErrorMessage and hasRestoreErrors are
                                    // reset.
                                    if (exchBackup.hasRestoreErrors)
                                    {
                                        
                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, (int)RBReport.eRestoreStatus.Error);
                                        
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Update Failed, " + s });
                                        cRestoreList.RemoveExchangeItem(s);
                                        Manager.WriteLog("Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, 0);
                                        bPartialError = true;
                                        exchBackup.RestoreErrorMessage = "";
                                        exchBackup.hasRestoreErrors = false;
                                        // Marks this item's failure as already reported, so the
                                        // not-success branch below does not report it again. The
                                        // flag is cleared before each item's restore starts.
                                        bPartialRestore = true;
                                        hasExchangeRestoreErrors = true;

                                    }

                                }

                                // Success here is taken as complete, with no check for a
                                // recoverable error.
                                if (exchBackup.isRestoreSuccess)
                                {
                                        UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                        this.Invoke(del2, new object[] { "Update Successful, " + s });

                                        cRestoreList.RemoveExchangeItem(s);


                                        cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Finished Successfully.", (int)RBReport.eRestoreStatus.RestoreCompleted);

                                        try
                                        {
                                            if (exchpathlist.Count > 0)
                                            {
                                                if (!exchpathlist.Contains(strbufferpath))
                                                {
                                                    exchpathlist.Add(strbufferpath);
                                                }

                                            }
                                            else
                                            {
                                                exchpathlist.Add(strbufferpath);
                                            }

                                        }
                                        catch (Exception dirError)
                                        {
                                        }
                                }
                                else if (!bPartialRestore)
                                {
                                    // Reached only when the restore failed and no error was
                                    // reported while it ran. It is logged with "(Not Reported)".
                                    cRestoreList.UpdateExchItems(s, "Exchange Server Folder Restore Failed, Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, (int)RBReport.eRestoreStatus.Error);
                                    UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                                    this.Invoke(del2, new object[] { "Update Failed, " + s });
                                    cRestoreList.RemoveExchangeItem(s);
                                    Manager.WriteLog("Exchange Server Folder Restore Failed(Not Reported), Path(" + s + ") Reason: " + exchBackup.RestoreErrorMessage, 0);
                                    bPartialError = true;
                                    exchBackup.RestoreErrorMessage = "";
                                    exchBackup.hasRestoreErrors = false;
                                    hasExchangeRestoreErrors = true;
                                }
                                
                            }
                        }
                        catch (Exception universal_err)
                        {
                            // The failing entry is removed before the status is shown, so the
                            // restarted enumerator moves past it.
                            cRestoreList.RemoveExchangeItem(s);

                            UpdateStatus del2 = new UpdateStatus(AddThreadStatus);
                            this.Invoke(del2, new object[] { "Error in Updating Exchange Objects,Error: " + universal_err.Message });

                            bPartialError = true;
                            hasExchangeRestoreErrors = true;
                        }
                        // A fresh enumerator over the changed list. The loop ends when no entries
                        // are left.
                        exchList = cRestoreList.ExchangeList;
                        exchEnum = exchList.GetEnumerator();
                    }
                }
                else
                {
                    // The login did not produce an open session. The client's SessionError is
                    // logged and shown.
                    Manager.WriteLog("\n Error: " + exchBackup.SessionError, 0);
                    UpdateStatus del = new UpdateStatus(AddThreadStatus);
                    this.Invoke(del, new object[] { "Error: " + exchBackup.SessionError });
                    bPartialError = true;
                    // After a login failure the buffer folders of the pending entries go on the
                    // delete list, before they are removed from the restore list.
                    foreach (string s in cRestoreList.ExchangeList)
                        exchpathlist.Add(System.IO.Path.Combine((Manager.AppendBS(Manager.RefPath) + "Exchange Server"), s));
                    // All pending entries are marked "Exchange Server Login Failed" with status
                    // Error and removed together.
                    cRestoreList.UpdateAllExchItems("Exchange Server Login Failed", (int)RBReport.eRestoreStatus.Error);
                    cRestoreList.RemoveAllExchangeItems();
                }
                // Each non-empty buffer folder is removed with Directory.Delete, which only
                // succeeds on an empty directory. Errors are ignored one by one.
                foreach (string s in exchpathlist)
                {
                    try
                    {
                        // Unlike the other overload, the placeholder is skipped before logging, so
                        // it never appears in the log.
                        if (s != " ")
                        {
                            Manager.WriteLog("Delete Item: " + s, 0);
                            System.IO.Directory.Delete(s);
                        }
                    }
                    catch (Exception dirError)
                    {
                    }
                }
                
            }

            // The final error flag comes only from bPartialError and overwrites any earlier
            // assignment in this call.
            if (bPartialError == true)
            {
               
                hasExchangeRestoreErrors = true;
            }
            else
            {
                hasExchangeRestoreErrors = false;
            }
            // Clears the in-progress flag that tmrRestore_Tick checks before it finishes the
            // restore.
            bExchRestoreinProgress = false;
        }

        /// <summary>
        /// Lets code on another thread report that a file finished restoring. Invoke runs
        /// MarkFileRestored on the control's thread and blocks the caller until the handlers of
        /// OnFileRestoreFinished have returned.
        /// </summary>
        public void DelegateFileFinishRestore(long lngFileID)
        {
            FileFinishRestore FinishRestore = new FileFinishRestore(this.MarkFileRestored);
            this.Invoke(FinishRestore, new object[] { lngFileID });
        }

        /// <summary>
        /// Wraps the file id in FileIDEventArgs and raises the file-restore-finished event on the
        /// control's thread.
        /// </summary>
        void MarkFileRestored(long lngFileID)
        {
            FileIDEventArgs args = new FileIDEventArgs();
            args.FileID = lngFileID;
				
            this.OnFileRestoreFinished(args);
        }

		/// <summary>
		/// Sets the shared cancel flag. The polling loops in RestoreExchange and the next
		/// tmrRestore_Tick read it and stop.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			Manager.ProcessCancelled = true;
		}

		/// <summary>
		/// Clicking the label toggles the restore location in the same way as the Change button.
		/// </summary>
		private void lblRedirect_Click(object sender, System.EventArgs e)
		{
            UpdateRestoreLocation();
		}

		/// <summary>
		/// Shares the toggle with the other redirect controls.
		/// </summary>
		private void lblRedirectAction_Click(object sender, System.EventArgs e)
		{
            UpdateRestoreLocation();
		}

		/// <summary>
		/// Toggles between a chosen folder and the original location. When no folder is set, the
		/// folder dialog is shown, and on OK the choice is saved. When a folder is set, it is
		/// cleared. Either way the value goes to RestoreFolder under the Settings key in HKLM, and
		/// the labels are then refreshed. A cancelled dialog leaves the location at "Original
		/// Location".
		/// </summary>
		private void UpdateRestoreLocation()
		{
            if (strRedirect == "")
            {
                if (DialogResult.OK == fldrRestore.ShowDialog())
                {

                    strRedirect = fldrRestore.SelectedPath;
                    // Opened writable so SetValue can store the folder. If the key is missing or
                    // cannot be written, the exception is swallowed and the choice lasts only for
                    // this session.
                    RegistryKey rKeySettings = Registry.LocalMachine.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Settings", true);

                    try
                    {
                        rKeySettings.SetValue("RestoreFolder", strRedirect);
                    }
                    catch (Exception rErr)
                    {
                    }

                }
            }
            else
            {
                strRedirect = "";
                // Clearing stores an empty RestoreFolder value, which stands for restoring to the
                // original location.
                RegistryKey rKeySettings = Registry.LocalMachine.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Settings", true);

                try
                {
                    rKeySettings.SetValue("RestoreFolder", strRedirect);
                }
                catch (Exception rErr)
                {
                }
            }

            // Refreshes the label and text box to match strRedirect, whichever way the toggle
            // went.
            if (strRedirect == "")
            {
                if (bLoadCustom)
                {
                    // When bLoadCustom is set, the texts come from the restore section of
                    // langfile, with the English wording as the fallback default.
                    string strRedirectLabelValue = GetIniFileString(langfile, "restore", "lblRedirect", "Restore to: Original Location");
                    lblRedirect.Text = strRedirectLabelValue;
                    txtRedirectLocation.Text = GetIniFileString(langfile, "restore", "txtRedirectLocation", "Original Location");
                }
                else
                {
                    lblRedirect.Text = "Restore to: Original Location";
                    txtRedirectLocation.Text = "Original Location";
                }
            }
            else
            {
                // Paths longer than 40 characters are shortened in the label to their first 19
                // characters. The full path goes in the tooltip and text box. A 50-character path
                // shows as the prefix followed by 19 characters.
                if (strRedirect.Length > 40)
                {
                    if (bLoadCustom)
                    {
                        // The localized "RestoreTo" prefix is put in front of the shortened path,
                        // with "Restore to: " as its default.
                        lblRedirect.Text = GetIniFileString(langfile, "restore", "RestoreTo", "Restore to: ") + strRedirect.Substring(0, 19);
                        lblRedirect.ToolTipText = strRedirect;
                        txtRedirectLocation.Text = strRedirect;
                    }
                    else
                    {
                        lblRedirect.Text = "Restore to: " + strRedirect.Substring(0, 19);
                        lblRedirect.ToolTipText = strRedirect;
                        txtRedirectLocation.Text = strRedirect;
                    }
                }
                else
                {
                    if (bLoadCustom)
                    {
                        // A path of 40 characters or fewer is shown in full after the localized
                        // prefix.
                        lblRedirect.Text = GetIniFileString(langfile, "restore", "RestoreTo", "Restore to: ") + strRedirect;
                    }
                    else
                    {
                        lblRedirect.Text = "Restore to: " + strRedirect;
                    }
                    txtRedirectLocation.Text = strRedirect;
                }
            }
		}

		private void ProgressGLList_Click(object sender, System.EventArgs e)
		{
	
		}

		private void tableLayoutRight_Paint(object sender, PaintEventArgs e)
        {

        }

        private void btnChange_Click(object sender, EventArgs e)
        {
            UpdateRestoreLocation();
        }

        private void tableLayoutLeftBottom_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// Each tick moves the restore forward one step. It starts a download if none is running,
        /// starts an extraction if downloads are ahead of restores, or, once everything is
        /// restored, runs the Exchange pass and then the completion step.
        /// </summary>
        private void tmrRestore_Tick(object sender, EventArgs e)
        {
            Manager.WriteLog("calling tmrRestore_tick()..", 3);
            // The whole tick is skipped while an earlier tick's work is still marked as running.
            // The flag is cleared at the end even after a caught exception.
            if (!bOperationinProgress)
            {
                bOperationinProgress = true;
                // The login is tried until it succeeds. Once bLoginStatus is true, later ticks
                // skip it.
                if (!bLoginStatus)
                {
                    bLoginStatus = DoLogin(true);
                }
                // The return value is ignored here. The download branches call FTPConnected again
                // and act on its result.
                cRestoreList.FTPConnected();
                try
                {
                    // Cancellation logs out, allows the form to close, releases the FTP component
                    // and raises the cancelled event. No new download or extraction is started on
                    // this tick.
                    if (Manager.ProcessCancelled)
                    {
                        cRestoreList.Logout();
                        Manager.CanClose = true;
                        cRestoreList.ReleaseFTPComponent();
                        OnCancelled(e);
                    }
                    else if (cRestoreList.Count > 0)
                    {
                        // Downloads remain while finished regular downloads plus errors are below
                        // Count, or finished base downloads plus errors are below BaseCount. With
                        // Count 10, 7 done and 1 error, 8 is below 10, so another download is
                        // tried.
                        if (cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount < cRestoreList.Count || cRestoreList.BaseDownloadDoneCount + cRestoreList.BaseDownloadErrorCount < cRestoreList.BaseCount)
                        {
                            // Only one download runs at a time. DownloadinProgress is set before
                            // the work item is queued, and this method clears it only when the
                            // connection fails.
                            if (!cRestoreList.DownloadinProgress)
                            {
                                // The item from getNextFile is used only to raise
                                // OnFileInfoRequested. cRestItem is then replaced by the item
                                // picked for download.
                                cRestItem = cRestoreList.getNextFile();

                                if (cRestItem != null)
                                {
                                    fArgs = new FileEventArgs(cRestItem);
                                    OnFileInfoRequested(fArgs);
                                }
                                if (bLoadCustom)
                                {
                                    AddStatus(GetIniFileString(langfile, "restore", "Msg2", "Restore in Progress..."));
                                }
                                else
                                {
                                    AddStatus("Restore in Progress...");
                                }
                                // All base downloads are handled before any regular download
                                // starts.
                                if (cRestoreList.BaseDownloadDoneCount + cRestoreList.BaseDownloadErrorCount < cRestoreList.BaseCount)
                                {

                                    cRestItem = cRestoreList.getNextBaseDownload();
                                    if (cRestItem != null)
                                    {
                                        // The item is stored as RestoreClass and its locations are
                                        // updated before queueing, so the worker that runs
                                        // RestoreBaseFTP picks up this item.
                                        cRestoreList.DownloadinProgress = true;
                                        cRestoreList.RestoreClass = cRestItem;
                                        cRestoreList.UpdateLocations(cRestItem.SubFolder, cRestItem.StoreName);
                                        // Local and cloud restores are queued directly. Any other
                                        // restore needs a login and a live FTP connection first.
                                        if (cRestoreList.bLocal || cRestoreList.bCloud)
                                        {
                                            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(cRestoreList.RestoreBaseFTP), state);
                                        }
                                        else
                                        {
                                            if (!bLoginStatus)
                                            {
                                                bLoginStatus = DoLogin(true);
                                            }
                                            if (cRestoreList.FTPConnected())
                                            {
                                                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(cRestoreList.RestoreBaseFTP), state);
                                            }
                                            else
                                            {
                                                // The flag is cleared so the next tick can try this
                                                // download again.
                                                AddStatus("Unable to connect to server..");
                                                cRestoreList.DownloadinProgress = false;
                                            }



                                        }
                                        UpdateProgressItem(cRestItem);
                                    }




                                }
                                else
                                {
                                    // Regular downloads run only after every base download has
                                    // finished or failed.
                                    cRestItem = cRestoreList.getNextDownload();
                                    if (cRestItem != null)
                                    {
                                        cRestoreList.DownloadinProgress = true;
                                        cRestoreList.RestoreClass = cRestItem;
                                        cRestoreList.UpdateLocations(cRestItem.SubFolder, cRestItem.StoreName);
                                        // The same routing as for base downloads: local and cloud
                                        // go straight to RestoreFTP, and anything else needs a
                                        // connection check first.
                                        if (cRestoreList.bLocal || cRestoreList.bCloud)
                                        {
                                            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(cRestoreList.RestoreFTP), state);
                                        }
                                        else
                                        {
                                            if (!bLoginStatus)
                                            {
                                                bLoginStatus = DoLogin(true);
                                            }
                                            if (cRestoreList.FTPConnected())
                                            {
                                                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(cRestoreList.RestoreFTP), state);
                                            }
                                            else
                                            {
                                                // A failed connection clears the in-progress flag so
                                                // a later tick retries.
                                                AddStatus("Unable to connect to server..");
                                                cRestoreList.DownloadinProgress = false;
                                            }
                                        }
                                        UpdateProgressItem(cRestItem);
                                    }
                                }
                            }

                        }
                        // When fewer files are restored or failed than downloaded or failed, one
                        // more extraction is started, unless Manager.bBlockingDecryption is set.
                        // With 5 downloads settled and 3 restores settled, one extraction starts
                        // on this tick.
                        if (cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount < cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount)
                        {
                            try
                            {
                                if (!Manager.bBlockingDecryption)
                                {
                                    // The extract count is raised before StartRestore runs, and
                                    // any exception from either is swallowed.
                                    cRestoreList.IncrementExtractCount();
                                    StartRestore();
                                }
                            }
                            catch (Exception xx)
                            {

                            }

                        }
                        else if (cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount > 0 && cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount == cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount && cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount >= cRestoreList.Count)
                        {


                            // Reached when every settled download has been restored or failed, at
                            // least one restore has settled, and all Count downloads have settled.
                            // The flag is set before ExchangeRestore is called so later ticks do
                            // not start a second Exchange pass.
                            if ((cRestoreList.ExchRestoreCount() > 0) && (bExchRestoreinProgress == false))
                            {
                                bExchRestoreinProgress = true;
                                ExchangeRestore();

                            }
                            else if((cRestoreList.ExchRestoreCount()==0) && (bExchRestoreinProgress == false) && (cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount >= cRestoreList.Count))
                            {
                                // Completion runs only when no Exchange entries remain and no
                                // Exchange pass is marked as running.
                                UpdateAllItems();
                                if (bSilentInterface == false)
                                {
                                    tabRestoreProgress.Show();
                                }
                                OnRestoreFinished();
                                // The run counts as having errors if any file restore failed or
                                // the last Exchange pass set hasExchangeRestoreErrors.
                                if (cRestoreList.RestoreErrorCount > 0 || hasExchangeRestoreErrors)
                                {
                                    if (bLoadCustom)
                                    {
                                        AddStatus(GetIniFileString(langfile, "restore", "Msg3", "Restore Completed With Errors."));
                                    }
                                    else
                                    {
                                        AddStatus("Restore Completed With Errors.");
                                    }
                                }
                                else
                                {
                                    if (bLoadCustom)
                                    {
                                        AddStatus(GetIniFileString(langfile, "restore", "RestoreCompleted", "Restore Complete."));
                                    }
                                    else
                                    {
                                        AddStatus("Restore Complete.");
                                    }
                                }
                                // Stopping the timer keeps the completion step from running again
                                // on later ticks.
                                tmrRestore.Enabled = false;
                                if (bSilentInterface == false)
                                {
                                    btnList.Enabled = true;
                                    btnRestore.Enabled = true;
                                }
                                // The system-state notice appears once. In silent mode it is
                                // written to the log instead of a message box, and the flag is
                                // then reset.
                                if (Manager.bSysStateRestoreCompleted)
                                {
                                    if (bSilentInterface)
                                    {
                                        Manager.WriteLog("The Machine has to be restarted for the System State Restore to take effect.", 0);
                                    }
                                    else
                                    {
                                        MessageBox.Show("The Machine has to be restarted for the System State Restore to take effect.", "System State Restore", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }
                                    Manager.bSysStateRestoreCompleted = false;
                                }
                            }
                        }
                        UpdateAllItems();
                    }
                    UpdateAllItems();
                }
                catch (Exception timer_err)
                {
                    Manager.WriteLog("Error in Timer_Event, Error: " + timer_err.Message, 0);
                }
                // Cleared outside the try block so a caught exception does not leave every later
                // tick skipped.
                bOperationinProgress = false;
            }
        }
	}
}
