/*
 * Keeps a restore job's progress rows up to date and drives the job from connecting to finishing.
 * Status changes for each cRestore are written into ProgressGLList rows, and errors are copied
 * into EProgressGLList. With bLoadCustom set, labels come from the language INI file. FTP settings
 * from the caller are combined with local-backup flags read from the registry. DoLogin then walks
 * the semicolon-separated server list through CurrentServer until a connection succeeds. A polling
 * pass, run from a timer or from a loop that sleeps 100 ms, queues one download at a time on the
 * thread pool (base files first), starts extractions as downloads finish, runs any Exchange
 * restore, and then reports completion.
 */
namespace Restore.UIControls
{
	using System;
	using System.Windows.Forms;
	using System.Data;
	using System.IO;
	using System.Security.Principal;
	using GlacialComponents.Controls;
	using RBReports;
	using Dart.PowerTCP.Ftp;
	using Microsoft.Win32;
	using System.Threading;

	public partial class RestoreUIControl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Finds or creates the ProgressGLList row for cRest and rewrites its size, phase and
		/// detail columns from cRest.Status. Rows are matched by reference on their Tag, so a
		/// cRestore already shown is updated in place rather than added again. When
		/// bSilentInterface is set, nothing is touched.
		/// </summary>
		private void UpdateProgressItem(cRestore cRest)
		{
			if (!bSilentInterface)
			{
				bool bFound = false;
				// iTotalProcessed holds the raw percentage and iPercentage the clamped value that
				// is displayed.
				int iTotalProcessed = 0;
				int iPercentage = 0;

				GLItem itm = null;
				// A linear scan by reference equality on Tag, repeated on every update, so each
				// update costs more as the list grows.
				foreach (GLItem item in ProgressGLList.Items)
				{
					cRestore ctmp = (cRestore)item.Tag;
					if (ctmp == cRest)
					{
						itm = item;
						bFound = true;
						break;
					}
				}
				if (!bFound)
				{
					// A new row gets the file name in column 0, the path in column 1, and cRest as
					// its Tag for later lookups.
					itm = ProgressGLList.Items.Add(FileNameOnly(cRest.FileName));
					itm.SubItems[1].Text = FilePath(cRest.FileName);
					itm.Tag = cRest;
				}

				// Column 2 shows OrigSize formatted by Manager.FileSize in every phase.
				itm.SubItems[2].Text = Manager.FileSize(cRest.OrigSize);

				// Column 3 holds the phase label. A completed state shares its phase's label:
				// FTPDownloadCompleted shows Download and RestoreCompleted shows Extract. With
				// bLoadCustom, the text is read from the "restore" section of langfile, and the
				// literal is the fallback.
				if (cRest.Status == (int)RBReport.eRestoreStatus.Initializing)
				{
					if (bLoadCustom)
					{
						itm.SubItems[3].Text = GetIniFileString(langfile, "restore", "Initializing", "Initializing");
					}
					else
					{
						itm.SubItems[3].Text = "Initializing";
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownload || cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted)
				{
					if (bLoadCustom)
					{
						itm.SubItems[3].Text = GetIniFileString(langfile, "restore", "Download", "Download");
					}
					else
					{
						itm.SubItems[3].Text = "Download";
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.ArchiveExtract || cRest.Status == (int)RBReport.eRestoreStatus.RestoreCompleted)
				{
					if (bLoadCustom)
					{
						itm.SubItems[3].Text = GetIniFileString(langfile, "restore", "Extract", "Extract");
					}
					else
					{
						itm.SubItems[3].Text = "Extract";
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.Error || cRest.Status == (int)RBReport.eRestoreStatus.ErrorProcessed)
				{
					// Error and ErrorProcessed get a fixed, untranslated label and are also copied
					// into the error list through UpdateErrorProgressItem.
					itm.SubItems[3].Text = "Error in process";
					UpdateErrorProgressItem(cRest);
				}

				// Works out the percentage for column 4. Download progress is measured against the
				// prepared sizes (PrepSize + bPrepSize), and extraction against prepared plus
				// original sizes. FTPDownloadCompleted, RestoreCompleted and Error count as 100;
				// ErrorProcessed and any other state leave it at 0.
				if (cRest.Status == (int)RBReport.eRestoreStatus.Initializing)
				{
					iTotalProcessed = 0;
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownload)
				{
					// When the prepared total is zero, a TotalDownload of zero or less counts as
					// complete, while a TotalDownload above zero leaves the value at 0.
					if ((cRest.PrepSize + cRest.bPrepSize) > 0)
					{
						iTotalProcessed = System.Convert.ToInt32((cRest.TotalDownload / (cRest.PrepSize + cRest.bPrepSize) * 100));
					}
					else if (cRest.TotalDownload <= 0)
					{
						iTotalProcessed = 100;
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.ArchiveExtract)
				{
					if ((cRest.OrigSize + cRest.bOrigSize) > 0)
					{
						// The divisor adds the prepared and original totals. For example, prepared
						// 100 plus original 200 gives 300, and a TotalExtract of 300 yields 100.
						iTotalProcessed = System.Convert.ToInt32(cRest.TotalExtract / (cRest.PrepSize + cRest.bPrepSize + cRest.OrigSize + cRest.bOrigSize) * 100);
					}
					else if (cRest.TotalExtract <= 0)
					{
						iTotalProcessed = 100;
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted ||
					cRest.Status == (int)RBReport.eRestoreStatus.RestoreCompleted ||
					cRest.Status == (int)RBReport.eRestoreStatus.Error)
				{
					iTotalProcessed = 100;
				}
				// Clamps the value to 0..100. For example, a TotalDownload of 400 against a
				// prepared total of 200 gives 200, which is shown as 100%.
				if (iTotalProcessed > 100)
				{
					iPercentage = 100;
				}
				else if (iTotalProcessed < 0)
				{
					iPercentage = 0;
				}
				else
				{
					iPercentage = iTotalProcessed;
				}

				// Column 4 shows "(NN%) " before SubStatus for the two active phases and a fixed
				// message for the two completed states. Every other state, including Error, shows
				// SubStatus alone.
				if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownload ||
					cRest.Status == (int)RBReport.eRestoreStatus.ArchiveExtract)
				{
					itm.SubItems[4].Text = "(" + iPercentage + "%) " + cRest.SubStatus;
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted ||
					cRest.Status == (int)RBReport.eRestoreStatus.RestoreCompleted)
				{
					if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted)
					{
						if (bLoadCustom)
						{
							itm.SubItems[4].Text = GetIniFileString(langfile, "restore", "DownloadCompleted", "Download Completed");
						}
						else
						{
							itm.SubItems[4].Text = "Download Completed.";
						}
					}
					else
					{
						if (bLoadCustom)
						{
							itm.SubItems[4].Text = GetIniFileString(langfile, "restore", "RestoreCompleted", "Restore Completed");
						}
						else
						{
							itm.SubItems[4].Text = "Restore Completed.";
						}
					}
				}

				else
				{
					itm.SubItems[4].Text = cRest.SubStatus;
				}
			}
		}

		/// <summary>
		/// Works like the single-argument overload, except that a non-null currentItem picks the
		/// row directly through FindItemIndex instead of searching by Tag. In that case no row is
		/// added and the row's Tag is not compared with cRest.
		/// </summary>
		private void UpdateProgressItem(cRestore cRest, GLItem currentItem)
		{
			if (!bSilentInterface)
			{
				bool bFound = false;
				int iTotalProcessed = 0;
				int iPercentage = 0;

				GLItem itm = null;
				int idx = 0;

				if (currentItem == null)
				{
					foreach (GLItem item in ProgressGLList.Items)
					{
						cRestore ctmp = (cRestore)item.Tag;
						if (ctmp == cRest)
						{
							itm = item;
							bFound = true;
							break;
						}
					}
					if (!bFound)
					{
						itm = ProgressGLList.Items.Add(FileNameOnly(cRest.FileName));
						itm.SubItems[1].Text = FilePath(cRest.FileName);
						itm.Tag = cRest;
					}
				}
				else
				{
					idx = ProgressGLList.Items.FindItemIndex(currentItem);
					itm = (GLItem)ProgressGLList.Items[idx];
				}

				// From here the logic matches the other overload step for step, so a change to
				// labels or percentages must be made in both.
				itm.SubItems[2].Text = Manager.FileSize(cRest.OrigSize);

				if (cRest.Status == (int)RBReport.eRestoreStatus.Initializing)
				{
					if (bLoadCustom)
					{
						itm.SubItems[3].Text = GetIniFileString(langfile, "restore", "Initializing", "Initializing");
					}
					else
					{
						itm.SubItems[3].Text = "Initializing";
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownload || cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted)
				{
					if (bLoadCustom)
					{
						itm.SubItems[3].Text = GetIniFileString(langfile, "restore", "Download", "Download");
					}
					else
					{
						itm.SubItems[3].Text = "Download";
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.ArchiveExtract || cRest.Status == (int)RBReport.eRestoreStatus.RestoreCompleted)
				{
					if (bLoadCustom)
					{
						itm.SubItems[3].Text = GetIniFileString(langfile, "restore", "Extract", "Extract");
					}
					else
					{
						itm.SubItems[3].Text = "Extract";
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.Error || cRest.Status == (int)RBReport.eRestoreStatus.ErrorProcessed)
				{
					itm.SubItems[3].Text = "Error in process";
					UpdateErrorProgressItem(cRest);
				}

				if (cRest.Status == (int)RBReport.eRestoreStatus.Initializing)
				{
					iTotalProcessed = 0;
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownload)
				{
					if ((cRest.PrepSize + cRest.bPrepSize) > 0)
					{
						iTotalProcessed = System.Convert.ToInt32((cRest.TotalDownload / (cRest.PrepSize + cRest.bPrepSize) * 100));
					}
					else if (cRest.TotalDownload <= 0)
					{
						iTotalProcessed = 100;
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.ArchiveExtract)
				{
					if ((cRest.OrigSize + cRest.bOrigSize) > 0)
					{
						iTotalProcessed = System.Convert.ToInt32(cRest.TotalExtract / (cRest.PrepSize + cRest.bPrepSize + cRest.OrigSize + cRest.bOrigSize) * 100);
					}
					else if (cRest.TotalExtract <= 0)
					{
						iTotalProcessed = 100;
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted ||
					cRest.Status == (int)RBReport.eRestoreStatus.RestoreCompleted ||
					cRest.Status == (int)RBReport.eRestoreStatus.Error)
				{
					iTotalProcessed = 100;
				}
				if (iTotalProcessed > 100)
				{
					iPercentage = 100;
				}
				else if (iTotalProcessed < 0)
				{
					iPercentage = 0;
				}
				else
				{
					iPercentage = iTotalProcessed;
				}

				if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownload ||
					cRest.Status == (int)RBReport.eRestoreStatus.ArchiveExtract)
				{
					itm.SubItems[4].Text = "(" + iPercentage + "%) " + cRest.SubStatus;
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted ||
					cRest.Status == (int)RBReport.eRestoreStatus.RestoreCompleted)
				{
					if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted)
					{
						if (bLoadCustom)
						{
							itm.SubItems[4].Text = GetIniFileString(langfile, "restore", "DownloadCompleted", "Download Completed");
						}
						else
						{
							itm.SubItems[4].Text = "Download Completed.";
						}
					}
					else
					{
						if (bLoadCustom)
						{
							itm.SubItems[4].Text = GetIniFileString(langfile, "restore", "RestoreCompleted", "Restore Completed");
						}
						else
						{
							itm.SubItems[4].Text = "Restore Completed.";
						}
					}

				}

				else
				{
					itm.SubItems[4].Text = cRest.SubStatus;
				}
			}
		}

		/// <summary>
		/// Keeps EProgressGLList, the error list, in step with a failing cRestore, using the same
		/// find-or-add by Tag. It is called from both UpdateProgressItem overloads for Error and
		/// ErrorProcessed.
		/// </summary>
		private void UpdateErrorProgressItem(cRestore cRest)
		{
			if (!bSilentInterface)
			{
				bool bFound = false;

				GLItem itm = null;
				foreach (GLItem item in EProgressGLList.Items)
				{
					cRestore ctmp = (cRestore)item.Tag;
					if (ctmp == cRest)
					{
						itm = item;
						bFound = true;
						break;
					}
				}
				if (!bFound)
				{
					itm = EProgressGLList.Items.Add(FileNameOnly(cRest.FileName));
					itm.SubItems[1].Text = FilePath(cRest.FileName);
					itm.Tag = cRest;
				}

				itm.SubItems[2].Text = Manager.FileSize(cRest.OrigSize);

				// Unlike the main list, column 3 gets "Error in process" only for ErrorProcessed.
				// For Error, the column keeps whatever text it already had.
				if (cRest.Status == (int)RBReport.eRestoreStatus.Initializing)
				{
					if (bLoadCustom)
					{
						itm.SubItems[3].Text = GetIniFileString(langfile, "restore", "Initializing", "Initializing");
					}
					else
					{
						itm.SubItems[3].Text = "Initializing";
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownload || cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted)
				{
					if (bLoadCustom)
					{
						itm.SubItems[3].Text = GetIniFileString(langfile, "restore", "Download", "Download");
					}
					else
					{
						itm.SubItems[3].Text = "Download";
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.ArchiveExtract || cRest.Status == (int)RBReport.eRestoreStatus.RestoreCompleted)
				{
					if (bLoadCustom)
					{
						itm.SubItems[3].Text = GetIniFileString(langfile, "restore", "Extract", "Extract");
					}
					else
					{
						itm.SubItems[3].Text = "Extract";
					}
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.ErrorProcessed)
				{
					itm.SubItems[3].Text = "Error in process";
				}

				// No percentage is computed here. Active phases and error states show SubStatus
				// alone, and only the completed states get fixed messages.
				if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownload ||
					cRest.Status == (int)RBReport.eRestoreStatus.ArchiveExtract)
				{
					itm.SubItems[4].Text = cRest.SubStatus;
				}
				else if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted ||
					cRest.Status == (int)RBReport.eRestoreStatus.RestoreCompleted)
				{
					if (cRest.Status == (int)RBReport.eRestoreStatus.FTPDownloadCompleted)
					{
						if (bLoadCustom)
						{
							itm.SubItems[4].Text = GetIniFileString(langfile, "restore", "DownloadCompleted", "Download Completed");
						}
						else
						{
							itm.SubItems[4].Text = "Download Completed.";
						}
					}
					else
					{
						if (bLoadCustom)
						{
							itm.SubItems[4].Text = GetIniFileString(langfile, "restore", "RestoreCompleted", "Restore Completed");
						}
						else
						{
							itm.SubItems[4].Text = "Restore Completed.";
						}
					}

				}

				else
				{
					itm.SubItems[4].Text = cRest.SubStatus;
				}
			}
		}

		/// <summary>
		/// Stores the credentials and account on cRestoreList, keeps the server and port for
		/// DoLogin, and copies the reference paths to this control, cRestoreList and Manager. The
		/// bLocalTransfer argument is always replaced by the registry's LocalTransfer flag before
		/// use. sLocalTransferPath is replaced unless opening the registry key throws.
		/// </summary>
		public void FTPParameters(string sUser, string sPass, string sURL, string sPort, string sAccount, string sRefpath, string sPatchRefPath, bool bLocalTransfer, string sLocalTransferPath)
		{
			cRestoreList.FTPUser = sUser;
			cRestoreList.FTPPass = sPass;
			cRestoreList.FTPAccount = sAccount;
			strFTPURL = sURL;
			strFTPPort = sPort;
			strRefpath = sRefpath;
			strPatchRefPath = sPatchRefPath;
			cRestoreList.RefPath = sRefpath;
			cRestoreList.PatchRefPath = sPatchRefPath;
			bool fLocal = false;
			string fLocPath = "";

			bLocalTransfer = GetLocalBackupPath(ref sLocalTransferPath, "LocalTransfer");
			// The "CS" and "CSPath" values fill Manager.CSBackup and Manager.CSBackupDir in the
			// same way.
			fLocal = GetLocalBackupPath(ref fLocPath, "CS");

			cRestoreList.LocalBackup = bLocalTransfer;
			cRestoreList.LocalBackupDir = sLocalTransferPath;

			Manager.RefPath = sRefpath;
			Manager.PatchRefPath = sPatchRefPath;

			Manager.CSBackup = fLocal;
			Manager.CSBackupDir = fLocPath;
		}

		/// <summary>
		/// Reads strKey from the Settings key under HKEY_LOCAL_MACHINE; a case-insensitive "true"
		/// enables the option, and the value named strKey + "Path" supplies strPath. For strKey
		/// "CS", the values read are "CS" and "CSPath". Any failure in the inner block, such as a
		/// missing key (rk null) or a missing value, returns false with an empty path, even if the
		/// flag itself read as true. If OpenSubKey itself throws, strPath keeps the value passed
		/// in.
		/// </summary>
		private bool GetLocalBackupPath(ref string strPath, string strKey)
		{
			bool fLocalBackup = false;
			string strLocal = null;
			try
			{
				RegistryKey hkml = Registry.LocalMachine;
				RegistryKey rk = hkml.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
				try
				{
					strLocal = rk.GetValue(strKey).ToString();
					if (strLocal.ToLower() == "true")
					{
						fLocalBackup = true;
					}
					else
					{
						fLocalBackup = false;
					}

					strPath = rk.GetValue(strKey + "Path").ToString();
				}
				catch
				{
					fLocalBackup = false;
					strPath = "";
				}
			}
			catch
			{
			}
			return fLocalBackup;
		}

		/// <summary>
		/// Returns the strKey value as text. It returns "0" when the value is missing or empty or
		/// the subkey is absent, and null only when opening the key throws.
		/// </summary>
		private string GetRestoreOverrideStatus(string strKey)
		{
			string strStatus = null;
			try
			{
				RegistryKey hkml = Registry.LocalMachine;
				RegistryKey rk = hkml.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
				try
				{
					strStatus = rk.GetValue(strKey).ToString();
					if (strStatus == "")
					{
						strStatus = "0";
					}

				}
				catch
				{
					strStatus = "0";
				}
			}
			catch
			{
			}
			return strStatus;
		}

		/// <summary>
		/// Updates only the reference paths, in the same three places FTPParameters sets them.
		/// Credentials, server and local-backup settings stay as they were.
		/// </summary>
		public void setTempPathParams(string sRefpath, string sPatchRefPath)
		{
			cRestoreList.RefPath = sRefpath;
			cRestoreList.PatchRefPath = sPatchRefPath;

			strRefpath = sRefpath;
			strPatchRefPath = sPatchRefPath;
			Manager.RefPath = sRefpath;
			Manager.PatchRefPath = sPatchRefPath;
		}

		/// <summary>
		/// Returns the next server address from strFTPURL, a semicolon-separated list, using
		/// miFailsafeIX as a cursor shared with DoLogin. A first call (index 0, bFailsafe false)
		/// splits the list and returns entry 0. bFailsafe true advances to the next entry, and any
		/// other call returns the current entry again. With "a;b;c", the first call gives a, and
		/// failsafe calls then give b, c and null; the null also sets the cursor back to 1. A null
		/// or empty strFTPURL returns null.
		/// </summary>
		private string CurrentServer(bool bFailsafe)
		{

			string strServer = null;

			if (strFTPURL != null && strFTPURL != "")
			{
				if (miFailsafeIX == 0 && bFailsafe == false)
				{
					mIPArray = strFTPURL.Split(';');
					miFailsafeCount = mIPArray.Length;
					// A single entry, or a list that starts with ';', is returned as the whole
					// strFTPURL.
					if (strFTPURL.IndexOf(";") > 0)
					{
						strServer = mIPArray.GetValue(miFailsafeIX).ToString();
					}
					else
					{
						strServer = strFTPURL;
					}

				}
				else if (bFailsafe == true)
				{
					miFailsafeIX = miFailsafeIX + 1;
					if (miFailsafeIX >= miFailsafeCount)
					{
						miFailsafeIX = 1;
						strServer = null;
					}
					else
					{
						strServer = mIPArray.GetValue(miFailsafeIX).ToString();
					}
				}
				else
				{
					strServer = mIPArray.GetValue(miFailsafeIX).ToString();
				}
			}
			return strServer;
		}

		/// <summary>
		/// Connects cRestoreList to the first server that accepts the connection and returns
		/// whether it succeeded. With bPrompt false, no dialogs appear: each failure is written
		/// with AddStatus, and the next server is tried automatically until the list runs out.
		/// </summary>
		public bool DoLogin(bool bPrompt)
		{
			bool fLoginSuccess = false;
			string[] serverArray;
			string servAddress = null;
			string servPort = null;
			string passMessage = null;
			string curServer = null;

			// Setting the cursor to 0 makes CurrentServer re-split strFTPURL and start again from
			// the first entry.
			miFailsafeIX = 0;

			cRestoreList.SetFtpProperties();

			AddStatus("Connecting to server...");
			curServer = CurrentServer(false);

			// Without a prompt the loop stops on a successful connection, a 530 reply or once every
			// configured server has failed. With a prompt, Cancel or No also stop it.
			while (!fLoginSuccess)
			{
				if (curServer != null && curServer != "")
				{
					// An entry of the form host:port overrides strFTPPort. For example,
					// "host:2121" gives address host and port 2121, while a plain "host" uses
					// strFTPPort.
					if (curServer.IndexOf(":") > 0)
					{
						serverArray = curServer.Split(':');
						if (serverArray.Length > 0)
						{
							servAddress = serverArray.GetValue(0).ToString();
							servPort = serverArray.GetValue(1).ToString();
						}
					}
					else
					{
						servAddress = curServer;
						servPort = strFTPPort;
					}
				}
				else
				{

					servAddress = curServer;
					servPort = strFTPPort;
				}
				AddStatus("Connecting to server..." + servAddress);
				Manager.WriteLog("Connecting to Server, Address: " + servAddress + " ,Port: " + servPort, 0);
				// servPort goes through Convert.ToInt32, so a non-numeric port makes the
				// conversion throw out of DoLogin.
				fLoginSuccess = cRestoreList.ConnectToServer(servAddress, System.Convert.ToInt32(servPort));
				Manager.WriteLog("Connected to server, Result: " + fLoginSuccess, 0);
				if (fLoginSuccess == false)
				{
					// The failover cursor advances on every failed attempt, before the reply code
					// is checked.
					string failover = CurrentServer(true);
					// An FTP reply of 530 (not logged in) stops the attempts at once, and no other
					// server is tried.
					if (cRestoreList.FtpError.Substring(0, 3) == "530")
					{
						if (bPrompt)
						{
							MessageBox.Show(cRestoreList.FtpError, "Connection Failed");
						}
						else
						{
							AddStatus(cRestoreList.FtpError);
						}
						break;
					}
					// When servers remain, the prompt offers Yes (move to the failover server), No
					// (retry curServer) or Cancel (stop). Silent mode moves to the failover
					// server.
					if (failover != null)
					{
						passMessage = "Failed to establish connection to the server, Error: " + cRestoreList.FtpError + "\n";
						passMessage = passMessage + "Would you like to connect to the next configured server? \n\n";
						passMessage = passMessage + "Select Yes to connect to the next configured server, \n";
						passMessage = passMessage + "Select No to try the connection again to the current server\n";
						passMessage = passMessage + "Select Cancel to stop connecting to the server";

						if (bPrompt)
						{
							DialogResult dlgRes = MessageBox.Show(passMessage, "Connection Failed", MessageBoxButtons.YesNoCancel);
							if (dlgRes == DialogResult.Yes)
							{
								curServer = failover;
							}
							else if (dlgRes == DialogResult.Cancel)
							{
								break;
							}
						}
						else
						{
							AddStatus(cRestoreList.FtpError);
							curServer = failover;
						}
					}
					else
					{
						// When the list is used up, the prompt only asks whether to retry the
						// current server, and silent mode gives up.
						if (bLoadCustom)
						{
							passMessage = GetIniFileString(langfile, "restore", "Msg0", "Failed to establish connection to the server, Error: ") + cRestoreList.FtpError + "\n";
							passMessage = passMessage + GetIniFileString(langfile, "restore", "Msg1", "Would you like to try the connection again? \n");
						}
						else
						{
							passMessage = "Failed to establish connection to the server, Error: " + cRestoreList.FtpError + "\n";
							passMessage = passMessage + "Would you like to try the connection again? \n";
						}

						if (bPrompt)
						{
							if (MessageBox.Show(passMessage, "Connection Failed", MessageBoxButtons.YesNo) == DialogResult.No)
							{
								break;
							}
						}
						else
						{
							AddStatus(cRestoreList.FtpError);
							break;
						}
					}
				}
			}

			// The final status line reports the outcome whichever way the loop ended.
			if (fLoginSuccess)
			{
				AddStatus("Connected to server");
			}
			else
			{
				AddStatus("Failed to connect to server");
			}

			return fLoginSuccess;
		}


		/// <summary>
		/// Runs one pass of the restore process, guarded by bOperationinProgress so a tick arriving
		/// mid-pass does nothing. Each pass handles cancellation first. It then starts at most one
		/// download when none is running, logs out when nothing is left to download, and starts an
		/// extraction when downloads are ahead of restores. Once every download has a restore
		/// outcome, it runs the Exchange restore or finishes. Exceptions are logged, and the guard
		/// is cleared so the next tick can run.
		/// </summary>
		private void tmrRestore_Tick_old(object sender, EventArgs e)
		{
			Manager.WriteLog("tmrRestore_Tick_old()...", 0);
			if (!this.bOperationinProgress)
			{
				this.bOperationinProgress = true;
				try
				{
					// Cancellation logs out, lets the caller close, releases the FTP component and
					// raises Cancelled.
					if (Manager.ProcessCancelled)
					{
						cRestoreList.Logout();
						Manager.CanClose = true;
						cRestoreList.ReleaseFTPComponent();
						OnCancelled(e);
					}
					else if (cRestoreList.Count > 0)
					{
						// Download work remains while the done-plus-failed count of regular or
						// base files is below its total. The DownloadinProgress check keeps
						// transfers to one at a time.
						if (((cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount) < cRestoreList.Count ||
							(cRestoreList.BaseDownloadDoneCount + cRestoreList.BaseDownloadErrorCount) < cRestoreList.BaseCount) &&
							!cRestoreList.DownloadinProgress)
						{
							cRestItem = cRestoreList.getNextFile();
							if (cRestItem != null)
							{
								// getNextFile only feeds the FileInfoRequested event; the item
								// actually downloaded is picked again below.
								fArgs = new FileEventArgs(cRestItem);
								OnFileInfoRequested(fArgs);
							}
							if (!cRestoreList.FTPConnected())
							{
								DoLogin(false);
							}
							if (cRestoreList.FTPConnected())
							{
								if (this.bLoadCustom)
								{
									AddStatus(GetIniFileString(langfile, "restore", "Msg2", "Restore in Progress..."));
								}
								else
								{
									AddStatus("Restore in Progress...");
								}
								// Base downloads all go before regular ones.
								if ((cRestoreList.BaseDownloadDoneCount + cRestoreList.BaseDownloadErrorCount) < cRestoreList.BaseCount)
								{
									cRestItem = cRestoreList.getNextBaseDownload();
									if (cRestItem != null)
									{
										// RestoreClass is assigned before queuing because the
										// queued call receives only state, not the item.
										// DownloadinProgress blocks the next tick from starting a
										// second transfer.
										cRestoreList.DownloadinProgress = true;
										cRestoreList.RestoreClass = cRestItem;
										ThreadPool.QueueUserWorkItem(new WaitCallback(cRestoreList.RestoreBaseFTP), state);
										UpdateProgressItem(cRestItem);
									}
								}
								else
								{
									cRestItem = cRestoreList.getNextDownload();
									if (cRestItem != null)
									{
										cRestoreList.DownloadinProgress = true;
										cRestoreList.RestoreClass = cRestItem;
										ThreadPool.QueueUserWorkItem(new WaitCallback(cRestoreList.RestoreFTP), state);
										UpdateProgressItem(cRestItem);
									}
								}
							}
						}
						else if ((cRestoreList.FTPConnected()) && (!cRestoreList.DownloadinProgress))
						{
							// Once nothing remains to download and no transfer is running, the FTP
							// session is closed while extraction may still continue.
							cRestoreList.Logout();
						}

						// Starts an extraction while restored-plus-failed is below
						// downloaded-plus-failed, unless Manager.bBlockingDecryption is set. For
						// example, with 3 downloads accounted for and 1 restore, StartRestore is
						// called this pass. Its exceptions are swallowed so the pass carries on.
						if ((cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount) < (cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount))
						{
							try
							{
								if (!Manager.bBlockingDecryption)
								{
									cRestoreList.IncrementExtractCount();
									StartRestore();
								}
							}
							catch (Exception) { }
						}
						else if (((cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount) > 0)
							&& (cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount == cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount)
							&& ((cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount) >= cRestoreList.Count))
						{
							// Reached only when at least one restore is accounted for, restores
							// match downloads, and downloads reach Count. Exchange items are then
							// started once before the final report.
							if ((cRestoreList.ExchRestoreCount() > 0) && (!bExchRestoreinProgress))
							{
								bExchRestoreinProgress = true;
								ExchangeRestore();
							}
							else if (cRestoreList.ExchRestoreCount() == 0 && (!bExchRestoreinProgress) &&
								(cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount) >= cRestoreList.Count)
							{
								// The final report refreshes the rows, shows the progress tab,
								// raises RestoreFinished, and reports success or errors, counting
								// Exchange errors too. It then stops the timer and re-enables the
								// buttons.
								UpdateAllItems();
								if (!bSilentInterface)
								{
									tabRestoreProgress.Show();
								}

								OnRestoreFinished();
								if (cRestoreList.RestoreErrorCount > 0 || hasExchangeRestoreErrors == true)
								{
									if (this.bLoadCustom)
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
									if (this.bLoadCustom)
									{
										AddStatus(GetIniFileString(langfile, "restore", "RestoreCompleted", "Restore Complete."));
									}
									else
									{
										AddStatus("Restore Complete.");
									}
								}
								tmrRestore.Enabled = false;
								if (!bSilentInterface)
								{
									btnList.Enabled = true;
									btnRestore.Enabled = true;
								}

								// The restart notice is shown, or logged when silent, and the flag
								// is cleared so a later job does not repeat it.
								if (Manager.bSysStateRestoreCompleted)
								{
									if (bSilentInterface)
									{
										Manager.WriteLog("The Machine has to be restarted for the System State Restore to take effect.", 0);
									}
									else
									{
										System.Windows.Forms.MessageBox.Show("The Machine has to be restarted for the System State Restore to take effect.", "System State Restore",
													System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
									}
									Manager.bSysStateRestoreCompleted = false;
								}
							}
						}
						// UpdateAllItems runs at the end of each pass, twice when Count is above
						// zero.
						UpdateAllItems();
					}
					UpdateAllItems();
				}
				catch (Exception tex)
				{
					Manager.WriteLog("Error in Timer_Event, Error: " + tex.Message, 0);
				}
				bOperationinProgress = false;
			}
		}

		/// <summary>
		/// Runs the same passes as the timer handler in a blocking loop, with outcomes written to
		/// the log instead of status text and dialogs. It returns on cancellation or completion.
		/// Any exception is logged and ends the whole loop, not just one pass.
		/// </summary>
		private void Restore_Tick_old()
		{
			Manager.WriteLog("Restore_Tick_old()", 0);
			bool completed = false;
			System.EventArgs e = new System.EventArgs();
			try
			{
				while (!completed)
				{
					if (Manager.ProcessCancelled)
					{
						cRestoreList.Logout();
						Manager.CanClose = true;
						cRestoreList.ReleaseFTPComponent();
						OnCancelled(e);
						completed = true;
					}
					else
					{
							if (cRestoreList.Count > 0)
							{
								if (((cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount) < cRestoreList.Count ||
									(cRestoreList.BaseDownloadDoneCount + cRestoreList.BaseDownloadErrorCount) < cRestoreList.BaseCount) &&
									!cRestoreList.DownloadinProgress)
								{
									cRestItem = cRestoreList.getNextFile();
									if (cRestItem != null)
									{
										fArgs = new FileEventArgs(cRestItem);
										OnFileInfoRequested(fArgs);
									}
									if (!cRestoreList.FTPConnected())
									{
										DoLogin(false);
									}
									if (cRestoreList.FTPConnected())
									{
										if ((cRestoreList.BaseDownloadDoneCount + cRestoreList.BaseDownloadErrorCount) < cRestoreList.BaseCount)
										{
											cRestItem = cRestoreList.getNextBaseDownload();
											if (cRestItem != null)
											{
												cRestoreList.DownloadinProgress = true;
												cRestoreList.RestoreClass = cRestItem;
												ThreadPool.QueueUserWorkItem(new WaitCallback(cRestoreList.RestoreBaseFTP), state);
											}
										}
										else
										{
											cRestItem = cRestoreList.getNextDownload();
											if (cRestItem != null)
											{
												cRestoreList.DownloadinProgress = true;
												cRestoreList.RestoreClass = cRestItem;
												ThreadPool.QueueUserWorkItem(new WaitCallback(cRestoreList.RestoreFTP), state);
											}
										}
									}
								}
								else if ((cRestoreList.FTPConnected()) && (!cRestoreList.DownloadinProgress))
								{
									cRestoreList.Logout();
								}

								// As in the timer version, failed downloads count on the download
								// side, since each one also counts as a restore error.
								if ((cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount) < (cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount))
								{
									try
									{
										if (!Manager.bBlockingDecryption)
										{
											cRestoreList.IncrementExtractCount();
											StartRestore();
										}
									}
									catch (Exception) { }
								}
								else if (((cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount) > 0)
									&& (cRestoreList.RestoreDoneCount + cRestoreList.RestoreErrorCount == cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount)
									&& ((cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount) >= cRestoreList.Count))
								{
									if ((cRestoreList.ExchRestoreCount() > 0) && (!bExchRestoreinProgress))
									{
										bExchRestoreinProgress = true;
										ExchangeRestore();
									}
									else if (cRestoreList.ExchRestoreCount() == 0 && (!bExchRestoreinProgress) &&
										(cRestoreList.DownloadDoneCount + cRestoreList.DownloadErrorCount) >= cRestoreList.Count)
									{
										OnRestoreFinished();

										if (cRestoreList.RestoreErrorCount > 0 || hasExchangeRestoreErrors == true)
										{
											Manager.WriteLog("Restore Completed With Errors.", 0);
										}
										else
										{
											Manager.WriteLog("Restore Complete.", 0);
										}
										completed = true;

										if (Manager.bSysStateRestoreCompleted)
										{
											Manager.WriteLog("The Machine has to be restarted for the System State Restore to take effect.", 0);
											Manager.bSysStateRestoreCompleted = false;
										}
									}
								}
							}

						}
					// Sleeps only when not finished, so completion and cancellation return at
					// once.
					if (!completed)
					{
						System.Threading.Thread.Sleep(100);
					}
				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Error in Restore_Tick, Error: " + ex.Message, 0);
			}
		}

		/// <summary>
		/// Takes the next item ready for extraction and runs it on a thread-pool worker. The worker
		/// uses a new Manager that shares cRestoreList and writes to strRedirect. Status and
		/// ExtractinProgress are set before queuing, so the row refreshed right after shows the
		/// Extract phase. Nothing happens when getNextExtract returns null.
		/// </summary>
		private void StartRestore()
		{
			object state = null;
			cRestore currrest = cRestoreList.getNextExtract();
			if (currrest != null)
			{
				Manager cExtract = new Manager();
				cExtract.cRestoreList = this.cRestoreList;
				cExtract.CRestoreClass = currrest;
				cExtract.DestPath = strRedirect;
				currrest.Status = (int)RBReport.eRestoreStatus.ArchiveExtract;
				currrest.ExtractinProgress = true;
				ThreadPool.QueueUserWorkItem(new WaitCallback(cExtract.ProcessRestore), state);
				UpdateProgressItem(currrest);
			}
		}

		/// <summary>
		/// The flag is set before queuing so later passes do not start a second Exchange restore
		/// while RestoreExch runs on a worker.
		/// </summary>
		private void ExchangeRestore()
		{
			object state = null;
			bExchRestoreinProgress = true;
			ThreadPool.QueueUserWorkItem(new WaitCallback(RestoreExch), state);
		}

		/// <summary>
		/// Chooses how to run the Exchange restore from the plugin registry key. A non-empty
		/// "exch2010" value wins; otherwise a case-insensitive "true" in "64Bit" selects
		/// RemoteExchClient, and anything else selects ExchangeBackup.Session. If reading "64Bit"
		/// fails, "exch2010" is never read and the Session route is used. Exceptions from the
		/// restore are logged and not rethrown.
		/// </summary>
		private void RestoreExch(object state)
		{
			bool isX64 = false;
			bool exch2010 = false;
			if (cRestoreList.ExchRestoreCount() > 0)
			{
				try
				{
					// Registry failures are swallowed, so missing values simply leave the default
					// route chosen.
					try
					{
						RegistryKey hkml = Registry.LocalMachine;
						RegistryKey rk = hkml.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Plugins\\Exchange Server");
						string strBit = rk.GetValue("64Bit").ToString();
						if (strBit.ToLower() == "true")
						{
							isX64 = true;
						}

						string strExch2010 = rk.GetValue("exch2010").ToString();
						// Any non-empty value counts here, not only "true".
						if (strExch2010 != "")
						{
							exch2010 = true;
						}
					}
					catch
					{
					}

					if (exch2010)
					{
						Manager.WriteLog("Exchange 2010 detected", 0);
						
						RestoreExch2010();
					}
					else if (isX64)
					{
						Manager.WriteLog("Exchange 2007 detected", 0);
						RemoteExchClient.ExchangeClient expClient = new RemoteExchClient.ExchangeClient();
						RestoreExchange(expClient);
					}
					else
					{
						ExchangeBackup.Session exr = new ExchangeBackup.Session();
						RestoreExchange(exr);
					}
				}
				catch (Exception ex)
				{
					Manager.WriteLog("Error in Exchange Restore: " + ex.Message, 0);
				}
			}
		}
	}
}
