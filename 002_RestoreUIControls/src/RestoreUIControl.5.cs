/*
 * Drives a restore run from one polling loop that repeats every 100 ms until the run is cancelled,
 * finishes or throws. On each pass at most one download is handed to the thread pool, gated by the
 * shared DownloadinProgress flag on cRestoreList, and all base downloads are taken before regular
 * ones. Files whose downloads have ended, in success or error, are then passed one per pass to
 * StartRestore. Once the restores have caught up, any Exchange restore runs before
 * OnRestoreFinished is raised. Disposal frees the designer components.
 */
using System;
using System.Windows.Forms;
using System.Threading;

using RBExch2010;
using SQLBackupAgent;

namespace Restore.UIControls
{
    /// <summary>
    /// Windows user control for restore.
    /// </summary>
    public partial class RestoreUIControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Returns only when the loop exits and sleeps 100 ms between passes, so the calling thread
        /// is held for the whole run.
        /// </summary>
        private void Restore_Tick()
        {
            Manager.WriteLog("Restore_Tick()", 3);

            bool bExitLoop = false;
            EventArgs e = new EventArgs();

			try
			{
				while (!bExitLoop)
				{
					// Cancellation is checked first on each pass, so it wins over any pending
					// download or restore; the loop then ends without raising the finished event.
					if (Manager.ProcessCancelled)
					{
						cRestoreList.Logout();
						Manager.CanClose = true;
						cRestoreList.ReleaseFTPComponent();
						OnCancelled(e);
						bExitLoop = true;
					}
					else if (cRestoreList.Count > 0)
					{
						// Downloads count as outstanding while done plus error falls short of the
						// total, for either the regular or the base list; for example, Count 3
						// with 2 done and 1 failed counts as complete.
						if ((cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount < cRestoreList.Count) || (cRestoreList.BaseDownloadDoneCount + cRestoreList.BaseDownloadErrorCount < cRestoreList.BaseCount))
                        {
                            // Only one download is in flight at a time: the flag is set here
                            // before work is queued, and no pass queues anything while it is set.
                            if (!cRestoreList.DownloadinProgress)
							{
                                // The next file is announced through OnFileInfoRequested before a
                                // download is chosen; cRestItem is then overwritten by the item
                                // that is actually downloaded.
                                cRestItem = cRestoreList.getNextFile();
                                if (cRestItem != null)
                                {
                                    fArgs = new FileEventArgs(cRestItem);
                                    OnFileInfoRequested(fArgs);
                                }
                                // Base downloads take priority, so regular downloads are only
                                // picked once every base download has ended in success or error.
                                if (cRestoreList.BaseDownloadDoneCount + cRestoreList.BaseDownloadErrorCount < cRestoreList.BaseCount)
                                {
                                    cRestItem = cRestoreList.getNextBaseDownload();
                                    if (cRestItem != null)
                                    {
                                        cRestoreList.DownloadinProgress = true;
                                        cRestoreList.RestoreClass = cRestItem;

                                        cRestoreList.UpdateLocations(cRestItem.SubFolder, cRestItem.StoreName);

                                        // Local and cloud sources are queued without a login;
                                        // other sources need a connected FTP session first, and
                                        // DoLogin is called only until it has once succeeded.
                                        if (cRestoreList.bLocal || cRestoreList.bCloud)
                                        {
                                            ThreadPool.QueueUserWorkItem(cRestoreList.RestoreBaseFTP, state);
                                        }
                                        else
                                        {
                                            if (!bLoginStatus)
                                                bLoginStatus = DoLogin(true);

                                            if (cRestoreList.FTPConnected())
                                            {
                                                ThreadPool.QueueUserWorkItem(cRestoreList.RestoreBaseFTP, state);
                                            }
                                            else
                                            {
                                                // Nothing was queued, so a later tick tries the
                                                // download again.
                                                AddStatus("Unable to connect to server..");
                                                cRestoreList.DownloadinProgress = false;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    cRestItem = cRestoreList.getNextDownload();
                                    if (cRestItem != null)
                                    {
                                        cRestoreList.DownloadinProgress = true;
                                        cRestoreList.RestoreClass = cRestItem;

                                        cRestoreList.UpdateLocations(cRestItem.SubFolder, cRestItem.StoreName);

                                        if (cRestoreList.bLocal || cRestoreList.bCloud)
                                        {
                                            // Same hand-off as the base branch, but with
                                            // RestoreFTP as the worker.
                                            ThreadPool.QueueUserWorkItem(cRestoreList.RestoreFTP, state);
                                        }
                                        else
                                        {
                                            if (!bLoginStatus)
                                                bLoginStatus = DoLogin(true);

                                            if (cRestoreList.FTPConnected())
                                            {
                                                ThreadPool.QueueUserWorkItem(cRestoreList.RestoreFTP, state);
                                            }
                                            else
                                            {
                                                AddStatus("Unable to connect to server..");
                                                cRestoreList.DownloadinProgress = false;
                                            }
                                        }
                                    }
                                }
							}
						}

                        //Start restore for files that have been downloaded.
                        if (cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount < cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount)
                        {
                            try
                            {
                                // While decryption is blocked, no restore starts and the lagging
                                // counts make a later pass try again; exceptions from StartRestore
                                // are ignored so the loop keeps running.
                                if (!Manager.bBlockingDecryption)
                                {
                                    // The extract count is raised before StartRestore, so it is
                                    // counted even if StartRestore throws.
                                    cRestoreList.IncrementExtractCount();
                                    StartRestore();
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else if ((cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount > 0) &&
                            (cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount == cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount) &&
                            (cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount >= cRestoreList.Count))
                        {
                            // Reached only when at least one restore has ended, restores equal
                            // downloads, and every download has ended; for example Count 3,
                            // downloads 3, restores 2 done and 1 failed. bExchRestoreinProgress
                            // keeps ExchangeRestore from being started again on later passes.
                            if (cRestoreList.ExchRestoreCount() > 0 && !bExchRestoreinProgress)
                            {
                                bExchRestoreinProgress = true;
                                ExchangeRestore();	
                            }
                            else if (cRestoreList.ExchRestoreCount() == 0 && !bExchRestoreinProgress && (cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount >= cRestoreList.Count))
                            {
                                // Finishing needs no pending Exchange restores and none in
                                // progress; the log line reports errors from either the file
                                // restores or the Exchange restore.
                                OnRestoreFinished();

                                if (cRestoreList.RestoreErrorCount > 0 || hasExchangeRestoreErrors)
                                    Manager.WriteLog("Restore Completed With Errors.", 0);
                                else
                                    Manager.WriteLog("Restore Complete.", 0);

                                bExitLoop = true;

                                // The system-state flag is cleared after its restart notice so
                                // that a later run does not repeat it.
                                if (Manager.bSysStateRestoreCompleted)
                                {
                                    Manager.WriteLog("The Machine has to be restarted for the System State Restore to take effect.", 0);
                                    Manager.bSysStateRestoreCompleted = false;
                                }
                            }
                        }
                    }

                    // The sleep is skipped after the final pass so the method returns at once.
                    if (!bExitLoop)
                        Thread.Sleep(100);
                }
            }
			catch (Exception e1)
            {
                // Any exception ends the loop here after logging, without raising the cancelled or
                // finished events.
                Manager.WriteLog("Error in Restore_Tick, Error: " + e1.Message, 0);
            }
        }

        /// <summary>
        /// Releases the designer components only on explicit disposal, then the base control; any
        /// exception during disposal is swallowed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }
            catch (Exception)
            {
            }
        }
    }
}
