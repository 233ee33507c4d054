/*
 * Restores one backed-up file per call to ProcessRestore. It chooses a destination folder and
 * locates the stored copy in a local, cloud or cache folder. RestoreFile decrypts and unzips it,
 * and a delta is rebuilt against its base with ApplyPatch. Plugin data goes to the matching
 * routine: PluginRestore, VssRestore, SQLRestore or SharePointRestore. Reference paths, log
 * settings, backup folders, SharePoint options and a decryption lock live in static fields behind
 * static properties, so every instance shares them. Each instance works on the cRestore item and
 * colRestore list assigned to it, and reports through the item's Status and SubStatus and the
 * list's byte and file counters.
 */
#region Namespaces

using System;
using System.IO;
using System.Text;
using System.Data;
using System.Runtime.InteropServices;
using System.Data.OleDb;
using System.Security.Principal;
using System.Threading;
using Xceed.FileSystem;
using Xceed.Zip;
using Microsoft.Win32;
using RBSysLibNet82;
using RBExch2010;
using ADODB;
using SQLBackupAgent;
using VssLibrary;
using System.Diagnostics;
using System.Collections;

#endregion

namespace Restore.UIControls
{
	public class Manager
	{
		#region Definitions

		/// <summary>
		/// Passed to LogonUserA by impersonateValidUser as the logon type and logon provider; 2 and
		/// 0 are the Win32 values for an interactive logon and the default provider.
		/// </summary>
		public const int LOGON32_LOGON_INTERACTIVE = 2;
		public const int LOGON32_PROVIDER_DEFAULT = 0;

		/// <summary>
		/// ANSI LogonUser: returns nonzero on success and writes a token handle into phToken, which
		/// impersonateValidUser closes with CloseHandle on every path.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "LogonUserA")]
		public static extern int LogonUserA
			(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
		/// <summary>
		/// impersonateValidUser calls this with impersonation level 2, which is
		/// SecurityImpersonation in the Win32 SECURITY_IMPERSONATION_LEVEL enumeration. The copy
		/// becomes the WindowsIdentity that is impersonated.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "DuplicateToken", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int DuplicateToken
			(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);
		/// <summary>
		/// Called before each logon so the thread drops any earlier impersonation and the new logon
		/// starts from the process identity.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "RevertToSelf", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool RevertToSelf();

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto)]
		public static extern bool CloseHandle(IntPtr handle);

		[DllImport("stamin32.dll", EntryPoint = "DxXCrypted")]
		public static extern string DxXCrypted(string Txt, string Key, long Offset);

		[DllImport("stamin32.dll", EntryPoint = "DxECode")]
		public static extern int DxECode();

		[DllImport("stamin32.dll", EntryPoint = "DxSystemErrorText")]
		public static extern string DxSystemErrorText(int ErrorNum);

		/// <summary>
		/// Root of the working folders: the Cache folder, the decrypted work files and the
		/// per-plugin folders that DestFileName and the plugin restores build under it.
		/// </summary>
		private static string strRefPath = null;
		/// <summary>
		/// Root for base and patch files; delta files go in its Restore subfolder and rebuilt bases
		/// go directly under it.
		/// </summary>
		private static string strPatchRefPath = null;
		/// <summary>
		/// Log file path and highest level written; WriteLog does nothing while strLog is null.
		/// </summary>
		private static string strLog = null;
		private static int intLogLevel = 0;

		/// <summary>
		/// Item being restored by this instance. RestoreFile, the zip event handlers, ApplyPatch
		/// and every plugin restore read it and write its SubStatus, so it must be set before
		/// ProcessRestore runs.
		/// </summary>
		private cRestore cCurrRestore;
		private colRestore cRestList;
		/// <summary>
		/// Alternate restore root; when null or empty, files return to their original folders.
		/// </summary>
		private string _sDestpath;
		/// <summary>
		/// Full path of the last extracted output. RestoreFile and the zip progress handlers set
		/// it, and RestoreFile's final existence check reads it.
		/// </summary>
		private string sUnZipFile;
		/// <summary>
		/// Ten-character name compared with characters 1 to 10 of a catalog file name; a match
		/// selects the backup-database naming in RestoreFile.
		/// </summary>
		private const string RBS_DB_ONHOST = "backup!mdb";
		/// <summary>
		/// Exposed through ProcessCancelled and CanClose for callers; nothing in this class reads
		/// them.
		/// </summary>
		private static bool bProcessCancelled = false;
		private static bool bCanClose = false;

		/// <summary>
		/// Full path of stsadm.exe, filled by isSharePointInstalled and run by SharePointRestore.
		/// </summary>
		private static string sStsAdmTool = null;
		/// <summary>
		/// Local and cloud copies of backup stores. RestoreFile reassigns both from the current
		/// item on every call, so they hold the values of the last file processed by any instance.
		/// </summary>
		private static string sLocalBackupDir;
		private static bool bLocalBackup;
		private static string sCSBackupDir;
		private static bool bCSBackup;

		/// <summary>
		/// Set by isSharePointInstalled when the tool it finds belongs to the 6.0/60 Web Server
		/// Extensions.
		/// </summary>
		private static bool bWss2 = false;
		/// <summary>
		/// Options for SharePointRestore: a new-database item restore, the target SQL server and
		/// login, and a fixed site URL for site collection restores.
		/// </summary>
		private static bool bSPNewRestore = false;
		private static string sSPSqlInstance = null;
		private static string sSPSqlUsername = null;
		private static string sSPSqlPassword= null;
		private static string sSPRestoreSite=null;

		/// <summary>
		/// Context returned by impersonateValidUser; undoImpersonation ends it after stsadm exits.
		/// </summary>
		WindowsImpersonationContext impersonationContext;
		private static bool bResumeRestore = false;

		/// <summary>
		/// Shared crypto object used by StringDecrypt. RestoreFile and RestoreFile_Old create a
		/// local object with the same name, which hides this one inside them.
		/// </summary>
		public static RBSysLibNet82.cCryptoSys diCrypt = new RBSysLibNet82.cCryptoSys();

		/// <summary>
		/// Lock flag for encryption method 0: a thread waits in 100 ms steps while it is true, sets
		/// it, and clears it after DecryptFile returns or throws.
		/// </summary>
		public static bool bBlockingDecryption = false;

		/// <summary>
		/// Set by PluginRestore after a successful System State restore; read by callers.
		/// </summary>
		public static bool bSysStateRestoreCompleted = false;

		#endregion

		#region Miscellaneous Methods...

		/// <summary>
		/// Licenses both Xceed assemblies, so the ZipArchive and DiskFile objects used later by
		/// RestoreFile, PluginRestore, SharePointRestore and VssRestore can open archives.
		/// </summary>
		public Manager()
  {
			Xceed.FileSystem.Licenser.LicenseKey = "<XCEED-LICENSE-KEY>";
			Xceed.Zip.Licenser.LicenseKey = "<XCEED-LICENSE-KEY>";
  }

		/// <summary>
		/// Adds one trailing backslash only when it is missing: "C:\Data" becomes "C:\Data\", and
		/// "C:\Data\" is returned unchanged.
		/// </summary>
		public static string AppendBS(string strA)
		{
			if (strA.EndsWith(@"\"))
			{
				return strA;
			}
			else
			{
				return strA + @"\";
			}
		}

		/// <summary>
		/// Removes at most one trailing backslash, so "C:\Data\\" keeps one.
		/// </summary>
		public static string UnAppendBS(string strA)
		{
			if (strA.EndsWith(@"\"))
			{
				return strA.Substring(0, strA.Length - 1);
			}
			else
			{
				return strA;
			}
		}

		/// <summary>
		/// Returns the last path segment, not the parent path. "C:\SP\Site Collections\" loses its
		/// trailing backslash, the last separator sits at 5, and "Site Collections" is returned.
		/// When no separator is found after index 0, the input comes back unchanged.
		/// </summary>
		public static string GetUpOneFolderLevel(string strInput)
		{
			string strT = UnAppendBS(strInput);
			string strRet = null;
			int i = strT.LastIndexOfAny(new char[] { '\\', Path.DirectorySeparatorChar });
			if (i > 0)
			{
				strRet = strT.Substring(i + 1, strT.Length - i - 1);
			}
			else
			{
				strRet = strInput;
			}
			return strRet;

		}

		/// <summary>
		/// Thin static accessors: a value set through any instance or the class is seen by every
		/// Manager.
		/// </summary>
		public static bool ResumeRestore
		{
			get { return bResumeRestore; }
			set { bResumeRestore = value; }
		}

		public static string LocalBackupDir
		{
			get { return sLocalBackupDir; }
			set { sLocalBackupDir = value; }
		}
		public static bool LocalBackup
		{
			get { return bLocalBackup; }
			set { bLocalBackup = value; }
		}
		public static string CSBackupDir
		{
			get { return sCSBackupDir; }
			set { sCSBackupDir = value; }
		}
		public static bool CSBackup
		{
			get { return bCSBackup; }
			set { bCSBackup = value; }
		}
		public static bool ProcessCancelled
		{
			get { return bProcessCancelled; }
			set { bProcessCancelled = value; }
		}

		public static bool CanClose
		{
			get { return bCanClose; }
			set { bCanClose = value; }
		}

		public static string StsAdmTool
		{
			get { return sStsAdmTool; }
			set { sStsAdmTool = value; }
		}
		public static bool Wss2
		{
			get { return bWss2; }
			set { bWss2 = value; }
		}

		public static bool SPNewRestore
		{
			get { return bSPNewRestore; }
			set { bSPNewRestore = value; }
		}
		public static string SPSQLInstance
		{
			get { return sSPSqlInstance; }
			set { sSPSqlInstance = value; }
		}
		public static string SPSQLUsername
		{
			get { return sSPSqlUsername; }
			set { sSPSqlUsername = value; }
		}
		public static string SPSQLPassword
		{
			get { return sSPSqlPassword; }
			set { sSPSqlPassword = value; }
		}
		public static string SPRestoreSite
		{
			get { return sSPRestoreSite; }
			set { sSPRestoreSite = value; }
		}

		/// <summary>
		/// Joins with forward slashes and always ends the result in one: ("a", "/b") gives "a/b/",
		/// ("a/", "b/") gives "a/b/", and an empty sSub gives "a/".
		/// </summary>
		public static string AppendFS(string strA, string sSub)
		{
			string s = "";
			if (strA.EndsWith(@"/"))
			{
				s = strA;
			}
			else
			{
				s = strA + @"/";
			}
			if (sSub != "")
			{
				if (sSub.StartsWith(@"/"))
				{
					s += sSub.Substring(1, sSub.Length - 1);
				}
				else
				{
					s += sSub;
				}
				if (!sSub.EndsWith(@"/"))
				{
					s += @"/";
				}
			}
			return s;
		}

		public static string ReverseFS(string strA)
		{
			return strA.Replace(@"/", @"\");
		}

		/// <summary>
		/// Searches for backslashes from index 1 and keeps x one past the last one found. For
		/// "C:\a\b.txt" the search finds 2, then 4, so x is 5 and "b.txt" is returned. A backslash
		/// at index 0 alone is ignored, and a name with no backslash is returned whole.
		/// </summary>
		public static string FileNameOnly(string sIn)
		{
			int lS = 0;
			int x = 0;
			string str = "";
			lS = 1;
			if (sIn.Length > 0)
			{
				while (lS > 0)
				{
					lS = sIn.IndexOf(@"\", lS);
					if (lS > 0)
					{
						lS++;
						x = lS;
					}

				}
			}
			if (x > 0)
			{
				str = sIn.Substring(x, sIn.Length - x);
			}
			else
			{
				str = sIn;
			}

			return str;
		}

		/// <summary>
		/// Same scan as FileNameOnly with forward slashes; ProcessRestore uses it to take the base
		/// store name out of a zip comment.
		/// </summary>
		public static string FileNameOnlyFS(string sIn)
		{
			int lS = 0;
			int x = 0;
			string str = "";
			lS = 1;
			if (sIn.Length > 0)
			{
				while (lS > 0)
				{
					lS = sIn.IndexOf(@"/", lS);
					if (lS > 0)
					{
						lS++;
						x = lS;
					}

				}
			}
			if (x > 0)
			{
				str = sIn.Substring(x, sIn.Length - x);
			}
			else
			{
				str = sIn;
			}

			return str;
		}

		/// <summary>
		/// Keeps everything through the last backslash found from index 1: "C:\a\b.txt" gives
		/// "C:\a\", and a string without one is returned whole.
		/// </summary>
		public static string FilePath(string sIn)
		{
			string sRet = "";
			int lS = 0;
			int x = 0;
			string str = "";
			lS = 1;
			while (lS > 0)
			{
				lS = sIn.IndexOf(@"\", lS);
				if (lS > 0)
				{
					lS++;
					x = lS;
				}

			}
			if (x > 0)
			{
				str = sIn.Substring(0, x);
			}
			else
			{
				str = sIn;
			}

			sRet = str;
			return sRet;
		}

		/// <summary>
		/// Cuts at the last dot found from the end down to index 1: "Sales.bak" gives "Sales"; a
		/// name with no dot, or with a dot only at index 0, is unchanged. SQLRestore takes database
		/// names this way.
		/// </summary>
		public static string OnlyFileName(string sIn)
		{
			int x;
			string s = "";
			s = sIn;
			string sPath = s;
			for (x = sPath.Length - 1; x >= 1; x--)
			{
				if (sPath.Substring(x, 1) == ".")
				{
					s = sPath.Substring(0, x);
					break;
				}
			}
			return s;
		}

		/// <summary>
		/// Finds the last slash after index 0 and returns the text from index 1 up to it, so
		/// "/folder/file" gives "folder". With no such slash the result is "".
		/// </summary>
		public static string GetFilePathFS(string strIn)
		{
			string strRet = "";
			int x;
			for (x = strIn.Length - 1; x > 0; x--)
			{
				if (strIn.Substring(x, 1) == @"/")
				{
					strRet = strIn.Substring(1, x - 1);
					break;
				}
			}
			return strRet;
		}

		/// <summary>
		/// Returns the three characters just before the last dot, or "" for a null, empty or
		/// dotless name.
		/// </summary>
		public static string extFromNewFileName(string sIn)
		{
			int i;
			string ext = "";
			if (sIn != "" && sIn != null)
			{
				i = sIn.LastIndexOf('.');
				if (i >= 0)
				{
					ext = sIn.Substring(i - 3, 3);
				}
			}

			return ext;
		}

		/// <summary>
		/// Reads twelve characters before the last dot as year(4), month(2), day(2), hour(2),
		/// minute(2), and rebuilds them as "MM/dd/yyyy HH:mm" for Convert.ToDateTime under the
		/// current culture. No dot, a short name or a parse error all give the fixed default date
		/// built on the first line.
		/// </summary>
		public static DateTime timeStampfromFilename(string sIn)
		{
			int i;
			string d = "";
			string t = "";
			DateTime dtReturn = Convert.ToDateTime("1/1/2000 1:00:00 PM");
			try
			{
				if (sIn != "" && sIn != null)
				{
					i = sIn.LastIndexOf('.');
					if (i >= 0)
					{
						d = sIn.Substring(i - 8, 2) + "/" + sIn.Substring(i - 6, 2) + "/" + sIn.Substring(i - 12, 4);
						t = sIn.Substring(i - 4, 2) + ":" + sIn.Substring(i - 2, 2);
						dtReturn = Convert.ToDateTime(d + " " + t);
					}
				}
			}
			catch (Exception e)
			{
				dtReturn = Convert.ToDateTime("1/1/2000 1:00:00 PM");
			}
			return dtReturn;
		}

		/// <summary>
		/// Divides by 1024 while the quotient, rounded by Convert.ToInt64, stays above zero, at
		/// most four times. For 1536, 1.5 rounds to 2 and 0.0015 rounds to 0, giving "1.50 KB". For
		/// 500, 0.49 rounds to 0, giving "500.00 Bytes". For 600, 0.59 rounds to 1, giving "0.59
		/// KB". Values past the fourth step still print as TB.
		/// </summary>
		public static string FileSize(double dblSize)
		{
			double div = 1024.0;
			int mc = 0;
			double dRet = dblSize;
			double dret = dblSize;
			long iDRemainder = 0;
			// Returned only when an exception is caught before a unit string is chosen.
			string strRet = dblSize.ToString() + "Bytes";
			try
			{
				dret = dblSize / div;
				iDRemainder = Convert.ToInt64(dret);
				while (iDRemainder > 0)
				{
					dRet = dret;
					mc++;
					if (mc == 4)
					{
						break;
					}
					dret = dRet / div;
					iDRemainder = Convert.ToInt64(dret);
				}

				if (mc == 0)
				{
					strRet = dblSize.ToString("N2") + " Bytes";
				}
				else if (mc == 1)
				{
					strRet = dRet.ToString("N2") + " KB";
				}
				else if (mc == 2)
				{
					strRet = dRet.ToString("N2") + " MB";
				}
				else if (mc == 3)
				{
					strRet = dRet.ToString("N2") + " GB";
				}
				else if (mc == 4)
				{
					strRet = dRet.ToString("N2") + " TB";
				}
				else
				{
					strRet = dret.ToString("N2") + " Bytes";
				}
			}
			catch (Exception er)
			{
				WriteLog("Error in converting bytes to appropriate unit, Error: " + er.Message, 1);
			}
			return strRet;
		}

		public static string LogFile
		{
			get { return strLog; }
			set { strLog = value; }
		}
		public static int LogLevel
		{
			get { return intLogLevel; }
			set { intLogLevel = value; }
		}

		public static string RefPath
		{
			get { return strRefPath; }
			set { strRefPath = value; }
		}

		public static string PatchRefPath
		{
			get { return strPatchRefPath; }
			set { strPatchRefPath = value; }
		}

		/// <summary>
		/// Both the current item and the list must be assigned before ProcessRestore, which
		/// dereferences them without null checks.
		/// </summary>
		public cRestore CRestoreClass
		{
			get { return cCurrRestore; }
			set { cCurrRestore = value; }
		}
		public colRestore cRestoreList
		{
			get { return cRestList; }
			set { cRestList = value; }
		}

		public string DestPath
		{
			get { return _sDestpath; }
			set { _sDestpath = value; }
		}
		#endregion


		#region Restore Methods

		/// <summary>
		/// Restores cCurrRestore and always leaves it with Status 4 (restored) or 5 (failed),
		/// unless an Exchange item returns early. Byte and count totals are added to cRestList
		/// once. A base or delta missing on disk is restored from the store first, and a base whose
		/// store name is unknown is queued for download while this thread waits.
		/// </summary>
		public void ProcessRestore(object obj)
		{
			string sBPath;
			string sDelta = null;
			string sBase = null;
			bool rslt = false;
			bool bError = false;
			bool nVer = false;
			string sDestPath = "";
			string sTDestPath = "";
			string sUnPackagedFileName = "";
			string sUnPackagedBaseName = "";
			bool bres = false;
			bool bb = false;
			string FullBasePath = null;
			ArrayList alPatchModes = new ArrayList();
			double dblFullBaseSize = 0;

            try
            {

                WriteLog("Extracting File, " + cCurrRestore.FileName, 2);
                // Destination choice. With no DestPath, the file goes back to its own folder and
                // FullBasePath is its drive root, such as "C:\". With a DestPath, the first three
                // characters (the drive root) are dropped and the rest is re-rooted:
                // "C:\Data\a.txt" with "D:\R" gives "Data\a.txt", FilePath gives "Data\", and
                // sBPath is "D:\R\Data\". A file at the drive root goes straight to "D:\R".
                if (_sDestpath == null || _sDestpath == "")
                {
                    sBPath = FilePath(cCurrRestore.FileName);
                    FullBasePath = cCurrRestore.FileName.Substring(0, 3);
                }
                else
                {
                    string sDPath = cCurrRestore.FileName.Substring(3, (cCurrRestore.FileName.Length - 3));
                    if (sDPath.IndexOf(@"\") >= 0)
                    {
                        sBPath = Path.Combine(_sDestpath, FilePath(sDPath));
                    }
                    else
                    {
                        sBPath = _sDestpath;
                    }
                    FullBasePath = _sDestpath;
                }
                // Status 3 marks the item as extracting; the catch block at the end finishes any
                // item still below 4.
                cCurrRestore.Status = 3;

                //Create the destination directory if it doesn't exist
                try
                {
                    DirectoryInfo myInfo = new DirectoryInfo(sBPath);
                    myInfo.Create();
                }
                catch (Exception e)
                {
                    // Only logged; later steps create their own folders or fail on their own.
                    WriteLog("Error in Creating Destination Directory, " + sBPath + " Software might be able to overcome this error.1", 0);
                }
                // if file already exists, don't download. Just apply current changes
                if (cCurrRestore.PatchType == 1)
                {
                    // A base already on disk is copied to the destination instead of downloading.
                    // Plugin items go to the folder DestFileName picks for patch type 1 without
                    // the base flag. rslt is set even when the copy throws, so no store restore
                    // follows.
                    if (cCurrRestore.bBaseExists)
                    {
                        WriteLog("Base File available in local directory, " + cCurrRestore.BasePatchName, 2);
                        //Copy the base patch file to the destination location
                        try
                        {
                            FileInfo fi = new FileInfo(cCurrRestore.BasePatchName);
                            string strDPath = null;
                            if (cCurrRestore.PlugIn != null && cCurrRestore.PlugIn != "")
                            {
                                strDPath = DestFileName(cCurrRestore.PatchType, cCurrRestore.PlugIn, cCurrRestore.File, AppendBS(sBPath) + FileNameOnly(cCurrRestore.FileName), false, cCurrRestore.DependentFolder);
                            }
                            else
                            {
                                strDPath = sBPath;
                            }
                            //Create the destination directory if it doesn't exist
                            try
                            {
                                DirectoryInfo myInfo2 = new DirectoryInfo(strDPath);
                                myInfo2.Create();
                            }
                            catch (Exception e)
                            {
                                WriteLog("Error in Creating Destination Directory, " + strDPath + " Software might be able to overcome this error.2", 0);
                            }
                            fi.CopyTo(AppendBS(strDPath) + FileNameOnly(cCurrRestore.FileName), true);
                        }
                        catch (Exception e)
                        {
                            WriteLog("Error in moving base file, " + e.Message, 0);
                        }
                        rslt = true;
                    }
                }
                else if (cCurrRestore.PatchType == 2 && cCurrRestore.bPatchExists)
                {
                    WriteLog("Patch File available in local directory, " + cCurrRestore.FileName, 2);
                    rslt = true;
                    sDelta = cCurrRestore.PatchName;
                }
                // bres carries success forward. RestoreFile decrypts and unzips from the store and
                // returns, through its ref arguments, the unpacked path and the zip comment, which
                // names the base when the entry is a delta.
                bres = rslt;
                if (!rslt)
                {
                    // Restore the file from the zip store
                    try
                    {
                        bres = RestoreFile(cCurrRestore, cCurrRestore.FileName, cCurrRestore.Attrib, cCurrRestore.StoreName, cCurrRestore.EncryptMethod, cCurrRestore.PatchType, cCurrRestore.PlugIn, "zqx", sBPath, false, ref sUnPackagedFileName, ref sUnPackagedBaseName, FullBasePath, cCurrRestore.LocalFile, cCurrRestore.CSFile, cCurrRestore.SubFolder);
                    }
                    catch (Exception er)
                    {
                        WriteLog("Error in restoring file, " + er.Message, 0);
                    }
                }
                if (bres)
                {
                    // Rebuild section for deltas and for items with a dependent file. A type 1
                    // item that has a dependent file is treated as the delta under
                    // PatchRefPath\Restore, and its dependent file, when present, is used as the
                    // base.
                    if (cCurrRestore.PatchType == 2 || cCurrRestore.HasDependentFile)
                    {
                        if (cCurrRestore.PatchType == 1)
                        {
                            sDelta = AppendBS(AppendBS(strPatchRefPath) + "Restore") + FileNameOnly(cCurrRestore.FileName);
                            cCurrRestore.bPatchExists = true;

                            if (cCurrRestore.DependentFileExists)
                            {
                                cCurrRestore.bBaseExists = true;
                                cCurrRestore.BasePatchName = cCurrRestore.DependentFilename;
                            }
                            else
                            {
                                cCurrRestore.bBaseExists = false;
                                cCurrRestore.BasePatchName = null;
                            }
                        }
                        // A delta that was not already local sits under PatchRefPath\Restore with
                        // the unpacked file's name.
                        if (!cCurrRestore.bPatchExists)
                        {
                            sDelta = AppendBS(strPatchRefPath) + "Restore\\" + FileNameOnly(sUnPackagedFileName);
                        }
                        // Missing base. If its store name is unknown, it is parsed from the zip
                        // comment and queued for download, and RestoreFile runs again with the
                        // base flag. If the name is known, the base is restored straight from its
                        // own store entry with patch type 1.
                        if (!cCurrRestore.bBaseExists)
                        {
                            if (cCurrRestore.bStoreName == "" || cCurrRestore.bStoreName == null)
                            {
                                // With an empty zip comment nothing is queued and sBase stays
                                // null, so the existence check below fails the item.
                                if (sUnPackagedBaseName != "" && sUnPackagedBaseName != null)
                                {
                                    // Base details come from the comment: store name and
                                    // subfolder, the ext slice, and a timestamp parsed from the
                                    // name. Store and encryption method and attributes are copied
                                    // from the delta because the comment carries none of them.
                                    cCurrRestore.bStoreName = FileNameOnlyFS(sUnPackagedBaseName);
                                    cCurrRestore.bSubFolder = GetFilePathFS(sUnPackagedBaseName);
                                    cCurrRestore.bExt = extFromNewFileName(sUnPackagedBaseName);
                                    cCurrRestore.bDateStamp = timeStampfromFilename(cCurrRestore.bStoreName);
                                    cCurrRestore.bStoreMethod = cCurrRestore.StoreMethod;
                                    cCurrRestore.bEncryptMethod = cCurrRestore.EncryptMethod;
                                    cCurrRestore.bAttrib = cCurrRestore.Attrib;
                                    cCurrRestore.Status = 1;
                                    cCurrRestore.SubStatus = "Collecting Information to download Base File";
                                    cRestList.AddBaseDownload(cCurrRestore);
                                    // Blocks this worker while the base download waits (0) or runs
                                    // (1), until RestoreBaseFTP sets 2 (fetched) or 5 (failed after
                                    // its retries). The loop checks once a second, with no timeout.
                                    while (cCurrRestore.Status == 1 || cCurrRestore.Status == 0)
                                    {
                                        Thread.Sleep(1000);
                                    }

                                    // Restore the file from the zip store
                                    bres = RestoreFile(cCurrRestore, cCurrRestore.FileName, cCurrRestore.bAttrib, cCurrRestore.bStoreName, cCurrRestore.EncryptMethod, 1, cCurrRestore.PlugIn, "zqx", sBPath, true, ref sUnPackagedFileName, ref sUnPackagedBaseName, FullBasePath, cCurrRestore.LocalFile, cCurrRestore.CSFile, cCurrRestore.bSubFolder);
                                    // With the base flag set, DestFileName puts the base directly
                                    // under PatchRefPath, so its path is recorded there for
                                    // ApplyPatch.
                                    if (bres)
                                    {
                                        cCurrRestore.BasePatchName = AppendBS(strPatchRefPath) + FileNameOnly(sUnPackagedFileName);
                                        sBase = cCurrRestore.BasePatchName;
                                    }
                                    else
                                    {
                                        bb = false;
                                        bError = true;
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    // Restore the file from the zip store
                                    bres = RestoreFile(cCurrRestore, cCurrRestore.bFileName, cCurrRestore.bAttrib, cCurrRestore.bStoreName, cCurrRestore.bEncryptMethod, 1, cCurrRestore.PlugIn, "zqx", sBPath, true, ref sUnPackagedFileName, ref sUnPackagedBaseName, FullBasePath, cCurrRestore.BaseLocalFile, cCurrRestore.BaseCSFile, cCurrRestore.bSubFolder);
                                }
                                catch (Exception er)
                                {
                                    WriteLog("Error in restoring file, " + er.Message, 0);
                                }
                                if (bres)
                                {
                                    sBase = AppendBS(strPatchRefPath) + FileNameOnly(sUnPackagedFileName);
                                }
                            }
                        }
                        else
                        {
                            // The base is already on disk at BasePatchName.
                            sBase = cCurrRestore.BasePatchName;
                        }

                        // Both inputs must exist on disk before anything is applied or queued;
                        // otherwise the item fails with a message that depends on whether it has a
                        // dependent file.
                        if (System.IO.File.Exists(sBase) && System.IO.File.Exists(sDelta))
                        {
                            // A plain delta is rebuilt here with ApplyPatch. Items with a
                            // dependent file are not patched; their base and delta paths are
                            // collected in alPatchModes for the plugin restore below.
                            if (!cCurrRestore.HasDependentFile)
                            {
                                if (sUnPackagedFileName != "" && sUnPackagedFileName != null)
                                {
                                    // The rebuilt file takes the unpacked name when there is one,
                                    // otherwise the catalog file name.
                                    sTDestPath = FileNameOnly(sUnPackagedFileName);
                                }
                                else
                                {
                                    sTDestPath = FileNameOnly(cCurrRestore.FileName);
                                }
                                sDestPath = DestFileName(0, cCurrRestore.PlugIn, cCurrRestore.File, sBPath, false, cCurrRestore.DependentFolder);

                                //Create the destination directory if it doesn't exist
                                try
                                {
                                    DirectoryInfo myInfo = new DirectoryInfo(sDestPath);
                                    myInfo.Create();
                                }
                                catch (Exception e)
                                {
                                    WriteLog("Error in Creating Destination Directory, " + sDestPath + " Software might be able to overcome this error.3", 0);
                                }

                                sDestPath = AppendBS(sDestPath) + sTDestPath;
                                try
                                {
                                    // Only a type 2 delta passes the base's original size.
                                    // ApplyPatch accepts an empty output when either size is zero,
                                    // so a zero here relaxes that check for other types.
                                    if (cCurrRestore.PatchType == 2)
                                    {
                                        dblFullBaseSize = cCurrRestore.bOrigSize;
                                    }
                                    else
                                    {
                                        dblFullBaseSize = 0;
                                    }
                                    // Apply the patch to the base file to rebuild the original
                                    nVer = ApplyPatch(sBase, sDelta, sDestPath, cCurrRestore.OrigSize, dblFullBaseSize);
                                }
                                catch (Exception er)
                                {
                                    WriteLog("Error in applying patch, " + er.Message, 0);
                                }
                                // Temporary delta and base files are removed unless they were
                                // already local before this restore began.
                                if (!cCurrRestore.bPatchExists && System.IO.File.Exists(sDelta))
                                {
                                    System.IO.File.Delete(sDelta);
                                }
                                if (!cCurrRestore.bBaseExists && System.IO.File.Exists(sBase))
                                {
                                    try
                                    {
                                        System.IO.File.Delete(sBase);
                                    }
                                    catch (Exception er) { }
                                }
                                if (nVer)
                                {
                                    cCurrRestore.SubStatus = "BitBackup update finished successfully.";
                                }
                                else
                                {
                                    bb = false;
                                    bError = true;
                                }
                            }
                            else
                            {
                                // Order matters. SQL Server gets the base path then the delta, and
                                // SQLRestore places them in slots 1 and 2. VSS plugins get a Full
                                // item then a Differential item, and VssRestore unpacks them into
                                // folders numbered 1 and 2 in that order.
                                if (cCurrRestore.PlugIn == "SQL Server")
                                {
                                    alPatchModes.Add(sBase);
                                    alPatchModes.Add(sDelta);
                                }
                                else if (cCurrRestore.PlugIn == "Active Directory(VSS)" || cCurrRestore.PlugIn == "Exchange Server(VSS)" || cCurrRestore.PlugIn == "Exchange Server-Database Level")
                                {
                                    PluginItem objPI = new PluginItem(sBase, "Full", true, false);
                                    alPatchModes.Add(objPI);
                                    objPI = new PluginItem(sDelta, "Differential", false, false);
                                    alPatchModes.Add(objPI);

                                }
                            }

                        }
                        else
                        {
                            if (!cCurrRestore.HasDependentFile)
                            {
                                cCurrRestore.SubStatus = "Error: Could not locate a Full or Differential Plugin file, try again";
                            }
                            else
                            {
                                cCurrRestore.SubStatus = "Error on Applying patch: Either BasePatch or the PatchFile doesn't exist, try again";
                            }
                            bb = false;
                            bError = true;
                        }
                    }

                    // Recomputed with patch type 0: plugin items map to their plugin folders, and
                    // other files map to sBPath unless DependentFolder redirects them into the
                    // patch folders.
                    sDestPath = DestFileName(0, cCurrRestore.PlugIn, cCurrRestore.File, sBPath, false, cCurrRestore.DependentFolder);

                    // Dispatch on the plugin name; each branch sets bb, and exceptions are logged
                    // with bb left false.
                    if (cCurrRestore.PlugIn == "System State")
                    {
                        try
                        {
                            bb = PluginRestore(cCurrRestore.PlugIn, "SysState", AppendBS(sDestPath) + FileNameOnly(cCurrRestore.FileName));
                        }
                        catch (Exception er)
                        {
                            WriteLog("Error in System State Restore, " + er.Message, 0);
                        }
                    }
                    else if (cCurrRestore.PlugIn == "Active Directory")
                    {
                        try
                        {
                            bb = PluginRestore(cCurrRestore.PlugIn, "ActDir", AppendBS(sDestPath) + FileNameOnly(cCurrRestore.FileName));
                        }
                        catch (Exception er)
                        {
                            WriteLog("Error in Active Directory Restore, " + er.Message, 0);
                        }

                    }
                    else if (cCurrRestore.PlugIn == "Active Directory(VSS)" || cCurrRestore.PlugIn == "Exchange Server(VSS)" || cCurrRestore.PlugIn == "Exchange Server-Database Level")
                    {
                        try
                        {
                            // Only Active Directory(VSS) passes false as the third PluginItem
                            // argument when a single archive is restored.
                            bool bFullBackup = true;
                            if (cCurrRestore.PlugIn == "Active Directory(VSS)")
                            {
                                bFullBackup = false;
                            }
                            // When no base and delta pair was collected, the one extracted archive
                            // is restored alone as a Full item.
                            if (alPatchModes.Count <= 0)
                            {
                                PluginItem objPI = new PluginItem(AppendBS(sDestPath) + FileNameOnly(cCurrRestore.FileName), "Full", bFullBackup, false);
                                alPatchModes.Add(objPI);
                            }
                            // Database-level Exchange restores use the Exchange Server(VSS) folder
                            // and registry key.
                            if (cCurrRestore.PlugIn == "Exchange Server-Database Level")
                            {
                                bb = VssRestore(cCurrRestore.PlugIn, "Exchange Server(VSS)", alPatchModes);
                            }
                            else
                            {
                                bb = VssRestore(cCurrRestore.PlugIn, cCurrRestore.PlugIn, alPatchModes);
                            }
                        }
                        catch (Exception er)
                        {
                            WriteLog("Error in VSS Restore, " + er.Message, 0);
                        }
                    }
                    else if (cCurrRestore.PlugIn == "SQL Server")
                    {
                        try
                        {
                            bb = SQLRestore(alPatchModes);
                        }
                        catch (Exception er)
                        {
                            WriteLog("Error in SQL Restore, " + er.Message, 0);
                        }
                    }
                    else if (cCurrRestore.PlugIn == "SharePoint")
                    {
                        // The name of the folder above the backed-up file selects the mode: "Site
                        // Collections" runs a site restore from the file, and anything else
                        // unpacks it and runs an item restore.
                        string sSPFilename = AppendBS(sDestPath) + FileNameOnly(cCurrRestore.FileName);
                        string sDirName = System.IO.Path.GetDirectoryName(cCurrRestore.FileName);
                        string sUpOneLevel = GetUpOneFolderLevel(sDirName);
                        if (sUpOneLevel == "Site Collections")
                        {
                            bb = SharePointRestore(sSPFilename, "Site Collections");
                        }
                        else
                        {
                            bb = SharePointRestore(sSPFilename, "Backup Items");
                        }
                    }
                    else if (cCurrRestore.PlugIn == "Exchange Server")
                    {
                        // Exchange items are not restored here. The item is handed to the list,
                        // counted as restored, and the method returns before the Status update at
                        // the end, so Status stays 3.
                        cCurrRestore.SubStatus = "Waiting for Exchange Data to be Restored...";
                        cCurrRestore.ExchangeItem = cCurrRestore.File;
                        cRestList.AddExchangeItem(cCurrRestore.File);
                        cCurrRestore.ExtractinProgress = false;
                        cRestList.IncrementRestoreCount();
                        cRestList.AddRestoredBytes(cCurrRestore.OrigSize);
                        bb = true;
                        return;
                    }
                    else if (cCurrRestore.PlugIn.Length >= 14)
                    {
                        // Other plugin names beginning with "Exchange Server" take the same
                        // hand-off, recording the plugin name instead of the file.
                        if (cCurrRestore.PlugIn.Substring(0, 15) == "Exchange Server")
                        {
                            cCurrRestore.SubStatus = "Waiting for Exchange Data to be Restored...";
                            cCurrRestore.ExchangeItem = cCurrRestore.PlugIn;
                            cRestList.AddExchangeItem(cCurrRestore.PlugIn);
                            cCurrRestore.ExtractinProgress = false;
                            cRestList.IncrementRestoreCount();
                            cRestList.AddRestoredBytes(cCurrRestore.OrigSize);
                            bb = true;
                            return;
                        }
                    }
                    else if (!bError)
                    {
                        // A plain file counts as restored only when it exists at the destination
                        // and no earlier step set bError.
                        if (System.IO.File.Exists(AppendBS(sDestPath) + FileNameOnly(cCurrRestore.FileName)))
                        {
                            bb = true;
                        }
                    }
                }
                else
                {
                    bb = false;
                }

                if (bb)
                {
                    // Final accounting: 4 adds the bytes to the restored totals, 5 adds them to
                    // the not-restored totals and the error count.
                    cCurrRestore.Status = 4;
                    cRestList.AddRestoredBytes(cCurrRestore.OrigSize);
                    cRestList.IncrementRestoreCount();
                }
                else
                {
                    cCurrRestore.Status = 5;
                    cRestList.AddNotRestoredBytes(cCurrRestore.OrigSize);
                    cRestList.IncrementRestoreErrorCount();
                }
                cCurrRestore.ExtractinProgress = false;
            }
            catch (Exception e)
            {
                // Any item still below 4 is finished here using bb, so totals are added exactly
                // once even after a late exception.
                cCurrRestore.ExtractinProgress = false;
                WriteLog("Error in ProcessRestore - Error Routine. Error: " + e.Message + " File Restore Status: " + cCurrRestore.Status.ToString(), 0);
                if (cCurrRestore.Status < 4)
                {
                    if (bb)
                    {
                        cCurrRestore.Status = 4;
                        cRestList.AddRestoredBytes(cCurrRestore.OrigSize);
                        cRestList.IncrementRestoreCount();
                    }
                    else
                    {
                        cCurrRestore.Status = 5;
                        cRestList.AddNotRestoredBytes(cCurrRestore.OrigSize);
                        cRestList.IncrementRestoreErrorCount();
                    }
                }
                WriteLog("Error in ProcessRestore - Error Routine End", 0);
            }
        }

		/// <summary>
		/// Finds the catalog row for a store name in the local Access database, reads the full path
		/// from LongPaths when the row has a LongPathID, and moves strFName to that path when the
		/// names differ. Errors are passed to the caller.
		/// </summary>
		private void GetCatalogueAndLongPaths(string strStoreName, string strFName)
		{
			DataTable dt = new DataTable();
			DataTable dt1 = new DataTable();
			string strRBSDBPath = null;
			string strRBSDBConnect = null;
			// The database folder comes from the ClientDB value under the product's Settings key
			// in HKLM; if that key or value is missing, the path falls back to the fixed Program
			// Files location.
			RegistryKey RegKey = Registry.LocalMachine;
			RegistryKey Key = RegKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Settings");
			string strLocationRBS;
			try
			{
				strLocationRBS = Key.GetValue("ClientDB").ToString();
				strRBSDBPath = System.IO.Path.Combine(strLocationRBS, "backup.mdb");
			}
			catch (Exception er)
			{
			}
			// strRBSDBConnect is still null at this point on every path, so the Jet OLE DB
			// connection string is always built from strRBSDBPath.
			if (strRBSDBConnect == null)
			{
				if (strRBSDBPath == null)
				{
					strRBSDBPath = @"C:\Program Files\Remote Backup\backup.mdb";
				}
				strRBSDBConnect = "Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + strRBSDBPath;
			}
			string strConnect = strRBSDBConnect;
			OleDbConnection oCn = new OleDbConnection(strConnect);
			OleDbCommand oCmd = new OleDbCommand();
			OleDbDataAdapter da = new OleDbDataAdapter();
			string strCommand = "";
			try
			{
				string strFilename = "";
				oCn.Open();
				// OleDb binds parameters by position at each "?", so the name given to
				// AddWithValue is not matched; a null store name is sent as "".
				strCommand = "Select [Filename], [StoreName], [LongPathID] from [Catalog] Where [StoreName] = ?";
				oCmd = new OleDbCommand(strCommand, oCn);
				oCmd.Parameters.AddWithValue("@StoreName", strStoreName ?? "");
				da.SelectCommand = oCmd;
				da.Fill(dt);
				if (dt != null && dt.Rows.Count > 0)
				{
					// A null LongPathID means the Filename column already holds the full name;
					// otherwise the first matching LongPaths row supplies it.
					if (dt.Rows[0].ItemArray[2] == System.DBNull.Value)
					{
						strFilename = dt.Rows[0].ItemArray[0].ToString();
					}
					else
					{
						strCommand = "Select [PathID], [LongPath] from [LongPaths] Where PathID = ?";
						oCmd = new OleDbCommand(strCommand, oCn);
						oCmd.Parameters.AddWithValue("@PathID", dt.Rows[0].ItemArray[2]);
						da.SelectCommand = oCmd;
						da.Fill(dt1);
						strFilename = dt1.Rows[0].ItemArray[1].ToString();
					}
				}
				//Rename File
				if (strFilename != strFName)
				{
					// Any file already at the catalog path is deleted first, because
					// FileInfo.MoveTo throws when the target exists.
					if (System.IO.File.Exists(strFilename))
					{
						System.IO.File.Delete(strFilename);
					}
					string strAct = strFName;
					System.IO.FileInfo oAct = new System.IO.FileInfo(strAct);
					oAct.MoveTo(strFilename);
					if (System.IO.File.Exists(strFName))
					{
						System.IO.File.Delete(strFName);
					}
				}
			}
			catch (Exception er)
			{
				throw er;
			}
			finally
			{
				// The connection is disposed whether the lookup succeeds or throws.
				oCn.Dispose();
				oCn = null;
			}
		}

		/// <summary>
		/// Returns true only when the final output file, sUnZipFile, exists. Its steps run in
		/// order: pick the stored file, decrypt it to a work file under RefPath, then unzip it into
		/// the folder DestFileName chooses. SubStatus and the extract counters on cRest track each
		/// stage, and strUnZipFileName and sFullBasePath return the output path and the zip
		/// comment.
		/// </summary>
		private bool RestoreFile(cRestore cRest, string sFileName, string Key, string StoreName, int iEncryptMethod, long lngPatchType, string sPlugin, string sExt, string DestPath, bool bBase, ref string strUnZipFileName, ref string sFullBasePath, string strNewDestPath, bool bLocalFile, bool bCSFile, string sSubFolder)
		{
			// A local crypto object, separate from the static diCrypt.
			cCryptoSys diCrypt = new cCryptoSys();

			ZipArchive zArch;
			Xceed.FileSystem.FileSystemEvents zEvents = new FileSystemEvents();

			string strKey, strFN;
			string strSN = "";
			string strEFName = "";
			string strDT = "";
			string strUFN = "";
			string strDestPath;
			bool bRet = false;
			int iMode;
			int iDecrypt;
			short iType = 0;
			string strPassword = "";
			bool bOK = true;
			object objData;
			string strErrMessage = null;
			string zipErrMsg=null;
			string sTxt = null;
			string strZipName = null;
			char cCHK = Convert.ToChar(219);

			strFN = sFileName;
			strKey = Key;
			strSN = StoreName;
			strDestPath = DestPath;

			// Folders come from the current item, not cRest, and are stored in the shared static
			// fields.
			sLocalBackupDir = cCurrRestore.LocalPath;
			sCSBackupDir = cCurrRestore.CloudPath;

            if (bBase)
            {
                cRest.SubStatus = "Decrypting Base File...";
            }
			else
			{
				cRest.SubStatus = "Decrypting File...";
			}

			WriteLog("Decrypting File..." + sFileName, 2);
			

			// Source choice, in order: the local backup folder when bLocalFile is set and the
			// folder is non-empty, then the cloud folder under bCSFile, then
			// RefPath\Cache\<store>.<sExt>. The decrypted work file is RefPath\<store>. Entries
			// whose characters 1 to 10 match RBS_DB_ONHOST use the item's Ext for the cache name
			// and a fixed work file name.
			if (strFN.Length > 10)
			{
				if (strFN.Substring(1, 10) == RBS_DB_ONHOST)
				{
					if (bLocalFile && sLocalBackupDir !="")
					{
						strEFName = AppendBS(sLocalBackupDir) +System.IO.Path.Combine(sSubFolder, strSN);

					}
					else if (bCSFile && sCSBackupDir!="")
					{
						strEFName = AppendBS(sCSBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
					}
					else
					{
						strEFName = AppendBS(strRefPath) + "Cache\\backup!mdb." + cRest.Ext;
					}
					strUFN = AppendBS(strRefPath) + RBS_DB_ONHOST;
				}
				else
				{
					if (bLocalFile && sLocalBackupDir != "")
					{
						strEFName = AppendBS(sLocalBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
					}
					else if (bCSFile && sCSBackupDir != "")
					{
						strEFName = AppendBS(sCSBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
					}
					else
					{
						strEFName = AppendBS(strRefPath) + "Cache\\" + strSN + "." + sExt;
					}
					strUFN = AppendBS(strRefPath) + strSN;
				}
			}
			else
			{
				if (bLocalFile && sLocalBackupDir != "")
				{
					strEFName = AppendBS(sLocalBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
				}
				else if (bCSFile && sCSBackupDir != "")
				{
					strEFName = AppendBS(sCSBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
				}
				else
				{
					strEFName = AppendBS(strRefPath) + "Cache\\" + strSN + "." + sExt;
				}
				strUFN = AppendBS(strRefPath) + strSN;
			}
			FileInfo fEncrpt = new FileInfo(strEFName);
			// A missing source stops the restore; the message is written at levels 0 and 2, and
			// the folder settings at level 2.
			if (!fEncrpt.Exists)
			{
				WriteLog("Unable to restore " + cCurrRestore.FileName + " due to file error(s).", 0);
				WriteLog("Unable to restore " + cCurrRestore.FileName + " due to file error(s).", 2);
				if (bLocalFile)
				{
					WriteLog("bLocalFile : " + bLocalFile.ToString(), 2);
					WriteLog("sLocalBackupDir : " + sLocalBackupDir, 2);
				}
				if (bCSFile)
				{
					WriteLog("bCSFile : " + bCSFile.ToString(), 2);
					WriteLog("sCSBackupDir : " + sCSBackupDir, 2);
				}
				cRest.SubStatus = "Downloaded File doesn't Exist";
				return false;
			}


			// A zero-length store file is copied straight to the destination under its original
			// name, over any file there, without decrypting or unzipping. sUnZipFile is set here
			// so the existence check at the end can confirm the copy.
			if (fEncrpt.Length == 0)
			{
				strDT = AppendBS(strDestPath) + FileNameOnly(strFN);
				sUnZipFile = strDT;
				try
				{
					fEncrpt.CopyTo(strDT, true);
				}
				catch (Exception er)
				{
				}
				if (File.Exists(strDT))
				{
					// The source copy is deleted only when the item is flagged as both local and
					// cloud.
					if (bLocalFile && bCSFile)
					{
						File.Delete(strEFName);
					}
				}
				else
				{
					WriteLog("*** Unable to copy zero-size file, FILE: " + strEFName, 0);
					cRest.SubStatus = "Unable to copy zero-size file";
				}
			}
			else
			{
				iMode = iEncryptMethod;
				// Encryption method 0 uses DecryptFile with an integer result, 0 meaning success.
				// Method 1 means the store holds the zip unencrypted and is only copied. Any
				// higher value selects cipher type iEncryptMethod minus 2 with a hex-encoded key,
				// so method 3 gives type 1.
				switch (iMode)
				{
					case 0:
						// Only one method-0 decryption runs at a time across all instances; the
						// flag is cleared after the call and in the catch, so a throwing call does
						// not leave other threads waiting.
						while (bBlockingDecryption == true)
						{
							Thread.Sleep(100);
						}
						bBlockingDecryption = true;
						try
						{
							iDecrypt = diCrypt.DecryptFile(strEFName, strUFN, strKey, ref strErrMessage);
							bBlockingDecryption = false;

							if (iDecrypt == 0)
							{
								if (bLocalFile && bCSFile)
								{
									// After decryption the encrypted source is deleted only when
									// both flags are set and its path contains ".zqx".
									if (fEncrpt.Exists && fEncrpt.ToString().Contains(".zqx"))
									{
										fEncrpt.Delete();
									}
								}

								if (bBase)
								{
									// Progress is set to the encrypted file's size; base files
									// update bExtractCompleted so delta and base progress stay
									// separate.
									cRest.bExtractCompleted = fEncrpt.Length;
									cRest.SubStatus = "Base File Decryption Completed.";
								}
								else
								{
									cRest.ExtractCompleted = fEncrpt.Length;
									cRest.SubStatus = "Decryption Completed.";
								}
							}
							else
							{
								WriteLog("*** Decryption of " + strDT + " failed - Error Code: " + iDecrypt + " Error: " + strErrMessage, 0);
								if (bBase)
								{
									cRest.SubStatus = "Error in Decrypting Base File.";
									return false;
								}
								else
								{
									cRest.SubStatus = "Error in Decrypting File.";
									return false;
								}
							}
						}
						catch (Exception er)
						{
							bBlockingDecryption = false;
							WriteLog("Error in Decrypting file, File:" + cCurrRestore.FileName + " Error=" + er.Message, 0);
						}
						break;
					case 1:
						try
						{
							// CopyTo without overwrite throws if the work file already exists; the
							// error is only logged and the existence check below decides.
							fEncrpt.CopyTo(strUFN);
						}
						catch (Exception er)
						{
							WriteLog("Error in decrypting file, File:" + cCurrRestore.FileName + " Error=" + er.Message, 0);
						}
						cRest.ExtractCompleted = fEncrpt.Length;
						break;
					default:
						iType = Convert.ToInt16(iEncryptMethod - 2);
						strPassword = diCrypt.StringToHex(ref strKey);
						try
						{
							// In this branch a false result is the success path and true is
							// reported as a failure.
							bRet = diCrypt.DecryptFile(ref iType, ref strEFName, ref strUFN, ref bOK, ref strPassword, ref bOK);

							if (!bRet)
							{
								if (bLocalFile && bCSFile)
								{
									if (fEncrpt.Exists && fEncrpt.ToString().Contains(".zqx"))
									{
										fEncrpt.Delete();
									}
								}
								if (bBase)
								{
									cRest.bExtractCompleted = fEncrpt.Length;
									cRest.SubStatus = "Base File Decryption Completed.";
								}
								else
								{
									cRest.ExtractCompleted = fEncrpt.Length;
									cRest.SubStatus = "Decryption Completed.";
								}
							}
							else
							{
								WriteLog("*** Decryption of " + strDT + " failed - Error Code: " + bRet, 0);
								if (bBase)
								{
									cRest.SubStatus = "Error in Decrypting Base File.";
									return false;
								}
								else
								{
									cRest.SubStatus = "Error in Decrypting File.";
									return false;
								}
							}
						}
						catch (Exception er)
						{
							WriteLog("Error in Decrypting file, File:" + cCurrRestore.FileName + " Error= " + er.Message, 0);
						}
						break;
				}
				// Every decryption branch must leave the work file behind; exceptions above are
				// only logged, so this check is what ends a failed decryption.
				if (!File.Exists(strUFN))
				{
					cRest.SubStatus = "Error in Decrypting File.";
					WriteLog("Error in Decrypting file, Decrypted File doesn't Exist", 0);

					return false;
				}
				if (lngPatchType == 1)
				{
					cRest.SubStatus = "Decompressing Base file...";
				}
				else
				{
					cRest.SubStatus = "Decompressing file...";
				}
				sTxt = cCHK.ToString();
				// The cCryptoSys unzip is used when the key ends in the character cCHK, contains
				// any character above code 125, or the original size exceeds 4294967296 bytes (4
				// GiB). Everything else goes through Xceed below.
				if (strKey.EndsWith(sTxt) || HasUnicodeChar(strKey) || cRest.OrigSize > 4294967296)
				{
					try
					{
						strDT = DestFileName(lngPatchType, sPlugin, cRest.File, strNewDestPath, bBase, cCurrRestore.DependentFolder);
						// Plugin entries and patch types above 1 are extracted without stored
						// paths and named after the catalog file. Plain files keep their stored
						// path and take the archive's entry name from strZipName.
						if ((sPlugin != null && sPlugin != "") || cRest.PatchType > 1)
						{
							bRet = diCrypt.Unzip_Nopath(strUFN, strDT, strKey, ref strZipName, ref sFullBasePath, ref zipErrMsg);
							sUnZipFile = Path.Combine(strDT, FileNameOnly(cRest.FileName));
							strUnZipFileName = sUnZipFile;
						}
						else
						{
							bRet = diCrypt.Unzip(strUFN, strDT, strKey, ref strZipName, ref sFullBasePath, ref zipErrMsg);
							sUnZipFile = Path.Combine(strDT, strZipName);
							strUnZipFileName = sUnZipFile;
						}
						if (!bRet)
						{
							cRest.SubStatus = "Error in decompressing file, Error: " + zipErrMsg;
							WriteLog("Error in decompressing file, File: " + cCurrRestore.FileName + " Error: " + zipErrMsg, 0);
							return false;
						}
					}
					catch (Exception er)
					{
						// If the cCryptoSys unzip throws, Xceed extraction into the DestPath-based
						// folder is tried instead, and a failure reports both errors.
						strDT = DestFileName(lngPatchType, sPlugin, cRest.File, DestPath, bBase, cCurrRestore.DependentFolder);
						zEvents.ByteProgression += new ByteProgressionEventHandler(zEvents_ByteProgression);
						zEvents.ItemProgression += new ItemProgressionEventHandler(zEvents_ItemProgression);
						zEvents.ItemException += new ItemExceptionEventHandler(zEvents_ItemException);
						objData = bBase;

						//Extract Files to Final Destination
						try
						{
							// Every archive entry is copied onto one target file named after
							// sFileName, overwriting it. The zip comment, then each entry's
							// comment, is returned as sFullBasePath, so the last entry's comment
							// wins. sUnZipFile is set only by the progress handlers, which receive
							// bBase as user data.
							zArch = new ZipArchive(new Xceed.FileSystem.DiskFile(strUFN));
							zArch.DefaultDecryptionPassword = strKey;
							new DiskFolder(strDT);
							sFullBasePath = zArch.Comment;
							DiskFile objDFile = new DiskFile(AppendBS(strDT) + FileNameOnly(sFileName));
							foreach (Xceed.FileSystem.AbstractFile file in zArch.GetFiles(true))
							{
								ZippedFile currentFile = (ZippedFile)file;
								currentFile.CopyTo(zEvents, objData, objDFile, true);
								strUnZipFileName = sUnZipFile;
								sFullBasePath = currentFile.Comment;
							}
							bRet = true;
						}
						catch (Exception err)
						{
							bRet = false;
						}
						if (!bRet)
						{
							cRest.SubStatus = "Error in decompressing file, Error: " + zipErrMsg + ": " + er.Message;
							WriteLog("Error in decompressing file,  Filename: " + cCurrRestore.FileName + " ErrorMessage: " + zipErrMsg + ": " + er.Message, 0);
							return false;
						}
					}
				}
				else
				{
					strDT = DestFileName(lngPatchType, sPlugin, cRest.File, DestPath, bBase, cCurrRestore.DependentFolder);
					zEvents.ByteProgression += new ByteProgressionEventHandler(zEvents_ByteProgression);
					zEvents.ItemProgression += new ItemProgressionEventHandler(zEvents_ItemProgression);
					zEvents.ItemException += new ItemExceptionEventHandler(zEvents_ItemException);
					objData = bBase;

					//Extract Files to Final Destination
					try
					{
						zArch = new ZipArchive(new Xceed.FileSystem.DiskFile(strUFN));
						zArch.DefaultDecryptionPassword = strKey;
						new DiskFolder(strDT);
						sFullBasePath = zArch.Comment;
						DiskFile objDFile = new DiskFile(AppendBS(strDT) + FileNameOnly(sFileName));
						foreach (Xceed.FileSystem.AbstractFile file in zArch.GetFiles(true))
						{
							ZippedFile currentFile = (ZippedFile)file;
							currentFile.CopyTo(zEvents, objData, objDFile, true);
							strUnZipFileName = sUnZipFile;
							sFullBasePath = currentFile.Comment;
						}
					}
					catch (Exception er)
					{
						cRest.SubStatus = "Error in decompressing file, Error: " + er.Message;
						WriteLog("Error in decompressing file,  File: " + cCurrRestore.FileName + " Error: " + er.Message, 0);
						return false;
					}
				}
			}
			// This check also decides the zero-length case. The decrypted work file is deleted
			// only when the item is flagged both local and cloud.
			if (File.Exists(sUnZipFile))
			{
				if (File.Exists(strUFN))
				{
					if (bLocalFile && bCSFile)
					{
						File.Delete(strUFN);
					}
				}
				if (bBase)
				{
					cRest.SubStatus = "Base File Decompression Completed.";
				}
				else
				{
					cRest.SubStatus = "Decompression Completed.";
				}
				WriteLog("File Successfully Deompressed, " + sUnZipFile, 2);


				return true;
			}
			else
			{
				if (bBase)
				{
					cRest.SubStatus = "Error in Decompressing Base File.";
				}
				else
				{
					cRest.SubStatus = "Error in Decompressing File.";
				}
				WriteLog("Error in Decompressing file , " + sUnZipFile, 0);
				return false;
			}
		}

        //Old Restore File Call
        private bool RestoreFile_Old(cRestore cRest, string sFileName, string Key, string StoreName, int iEncryptMethod, long lngPatchType, string sPlugin, string sExt, string DestPath, bool bBase, ref string strUnZipFileName, ref string sFullBasePath, string strNewDestPath, bool bLocalFile, bool bCSFile, string sSubFolder)
        {
            // Runs the same steps as RestoreFile, with three differences: the cloud folder is
            // chosen by the static CSBackup flag instead of the bCSFile argument, a zero-length
            // file is copied without overwrite, and extra path details are written at log level 0.
            cCryptoSys diCrypt = new cCryptoSys();

            ZipArchive zArch;
            Xceed.FileSystem.FileSystemEvents zEvents = new FileSystemEvents();

            string strKey, strFN;
            string strSN = "";
            string strEFName = "";
            string strDT = "";
            string strUFN = "";
            string strDestPath;
            bool bRet = false;
            int iMode;
            int iDecrypt;
            short iType = 0;
            string strPassword = "";
            bool bOK = true;
            object objData;
            string strErrMessage = null;
            string zipErrMsg = null;
            string sTxt = null;
            string strZipName = null;
            char cCHK = Convert.ToChar(219);

            strFN = sFileName;
            strKey = Key;
            strSN = StoreName;
            strDestPath = DestPath;

            sLocalBackupDir = cCurrRestore.LocalPath;
            sCSBackupDir = cCurrRestore.CloudPath;

            if (bBase)
            {
                cRest.SubStatus = "Decrypting Base File...";
            }
            else
            {
                cRest.SubStatus = "Decrypting File...";
            }

            WriteLog("Decrypting File, " + sFileName, 2);

            if (strFN.Length > 10)
            {
                if (strFN.Substring(1, 10) == RBS_DB_ONHOST)
                {
                    if (bLocalFile && sLocalBackupDir != "")
                    {
                        strEFName = AppendBS(sLocalBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
                    }
                    else if (bCSBackup && sCSBackupDir != "")
                    {
                        strEFName = AppendBS(sCSBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
                    }
                    else
                    {
                        strEFName = AppendBS(strRefPath) + "Cache\\backup!mdb." + cRest.Ext;
                    }
                    strUFN = AppendBS(strRefPath) + RBS_DB_ONHOST;
                }
                else
                {
                    if (bLocalFile && sLocalBackupDir != "")
                    {
                        strEFName = AppendBS(sLocalBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
                    }
                    else if (bCSBackup && sCSBackupDir != "")
                    {
                        strEFName = AppendBS(sCSBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
                    }
                    else
                    {
                        strEFName = AppendBS(strRefPath) + "Cache\\" + strSN + "." + sExt;
                    }
                    strUFN = AppendBS(strRefPath) + strSN;
                }
            }
            else
            {
                if (bLocalFile && sLocalBackupDir != "")
                {
                    strEFName = AppendBS(sLocalBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
                }
                else if (bCSBackup && sCSBackupDir != "")
                {
                    strEFName = AppendBS(sCSBackupDir) + System.IO.Path.Combine(sSubFolder, strSN);
                }
                else
                {
                    strEFName = AppendBS(strRefPath) + "Cache\\" + strSN + "." + sExt;
                }
                strUFN = AppendBS(strRefPath) + strSN;
            }
            FileInfo fEncrpt = new FileInfo(strEFName);
            if (!fEncrpt.Exists)
            {
                WriteLog("Unable to restore " + cCurrRestore.FileName + " due to file error(s).", 0);
                if (bLocalFile)
                {
                    WriteLog("bLocalFile : " + bLocalFile.ToString(), 2);
                    WriteLog("sLocalBackupDir : " + sLocalBackupDir, 2);
                }
                if (bCSBackup)
                {
                    WriteLog("bCSBackup : " + bCSBackup.ToString(), 2);
                    WriteLog("sCSBackupDir : " + sCSBackupDir, 2);
                }
                cRest.SubStatus = "Downloaded File doesn't Exist";
                return false;
            }

            if (fEncrpt.Length == 0)
            {
                strDT = AppendBS(strDestPath) + FileNameOnly(strFN);
                sUnZipFile = strDT;
                try
                {
                    // Without overwrite, an existing destination file makes the copy throw; the
                    // existence check that follows then sees the old file.
                    fEncrpt.CopyTo(strDT);
                }
                catch (Exception er)
                {
                }
                WriteLog("DestFN.., " + strDT, 0);
                WriteLog("bLocalFile : " + bLocalFile.ToString(), 0);
                WriteLog("sLocalBackupDir : " + sLocalBackupDir, 0);
                WriteLog("bCSBackup : " + bCSBackup.ToString(), 0);
                WriteLog("sCSBackupDir : " + sCSBackupDir, 0);
                if (File.Exists(strDT))
                {
                    // Deletion here also depends on the static CSBackup flag rather than a
                    // parameter.
                    if (bLocalFile && bCSBackup)
                    {
                        WriteLog("EncryptFN : " + strEFName, 0);
                        File.Delete(strEFName);
                    }
                }
                else
                {
                    WriteLog("*** Unable to copy zero-size file, FILE: " + strEFName, 0);
                    cRest.SubStatus = "Unable to copy zero-size file";
                }
            }
            else
            {
                iMode = iEncryptMethod;
                switch (iMode)
                {
                    case 0:
                        while (bBlockingDecryption == true)
                        {
                            Thread.Sleep(100);
                        }
                        bBlockingDecryption = true;
                        try
                        {
                            iDecrypt = diCrypt.DecryptFile(strEFName, strUFN, strKey, ref strErrMessage);
                            bBlockingDecryption = false;

                            if (iDecrypt == 0)
                            {
                                WriteLog("fEncrypt 1 : " + fEncrpt, 0);
                                if (bLocalFile && bCSBackup)
                                {
                                    if (fEncrpt.Exists && fEncrpt.ToString().Contains(".zqx"))
                                    {
                                        fEncrpt.Delete();
                                    }
                                }

                                if (bBase)
                                {
                                    cRest.bExtractCompleted = fEncrpt.Length;
                                    cRest.SubStatus = "Base File Decryption Completed.";
                                }
                                else
                                {
                                    cRest.ExtractCompleted = fEncrpt.Length;
                                    cRest.SubStatus = "Decryption Completed.";
                                }
                            }
                            else
                            {
                                WriteLog("*** Decryption of " + strDT + " failed - Error Code: " + iDecrypt + " Error: " + strErrMessage, 0);
                                if (bBase)
                                {
                                    cRest.SubStatus = "Error in Decrypting Base File.";
                                    return false;
                                }
                                else
                                {
                                    cRest.SubStatus = "Error in Decrypting File.";
                                    return false;
                                }
                            }
                        }
                        catch (Exception er)
                        {
                            bBlockingDecryption = false;
                            WriteLog("Error in Decrypting file, File:" + cCurrRestore.FileName + " Error=" + er.Message, 0);
                        }
                        break;
                    case 1:
                        try
                        {
                            fEncrpt.CopyTo(strUFN);
                        }
                        catch (Exception er)
                        {
                            WriteLog("Error in decrypting file, File:" + cCurrRestore.FileName + " Error=" + er.Message, 0);
                        }
                        cRest.ExtractCompleted = fEncrpt.Length;
                        break;
                    default:
                        iType = Convert.ToInt16(iEncryptMethod - 2);
                        strPassword = diCrypt.StringToHex(ref strKey);
                        try
                        {
                            bRet = diCrypt.DecryptFile(ref iType, ref strEFName, ref strUFN, ref bOK, ref strPassword, ref bOK);

                            if (!bRet)
                            {
                                WriteLog("fEncrypt 2 : " + fEncrpt, 0);
                                if (bLocalFile && bCSBackup)
                                {
                                    if (fEncrpt.Exists && fEncrpt.Exists && fEncrpt.ToString().Contains(".zqx"))
                                    {
                                        fEncrpt.Delete();
                                    }
                                }
                                if (bBase)
                                {
                                    cRest.bExtractCompleted = fEncrpt.Length;
                                    cRest.SubStatus = "Base File Decryption Completed.";
                                }
                                else
                                {
                                    cRest.ExtractCompleted = fEncrpt.Length;
                                    cRest.SubStatus = "Decryption Completed.";
                                }
                            }
                            else
                            {
                                WriteLog("*** Decryption of " + strDT + " failed - Error Code: " + bRet, 0);
                                if (bBase)
                                {
                                    cRest.SubStatus = "Error in Decrypting Base File.";
                                    return false;
                                }
                                else
                                {
                                    cRest.SubStatus = "Error in Decrypting File.";
                                    return false;
                                }
                            }
                        }
                        catch (Exception er)
                        {
                            WriteLog("Error in Decrypting file, File:" + cCurrRestore.FileName + " Error= " + er.Message, 0);
                        }
                        break;
                }
                if (!File.Exists(strUFN))
                {
                    cRest.SubStatus = "Error in Decrypting File.";
                    WriteLog("Error in Decrypting file, Decrypted File doesn't Exist", 0);
                    return false;
                }
                if (lngPatchType == 1)
                {
                    cRest.SubStatus = "Decompressing Base file...";
                }
                else
                {
                    cRest.SubStatus = "Decompressing file...";
                }
                sTxt = cCHK.ToString();
                if (strKey.EndsWith(sTxt) || HasUnicodeChar(strKey) || cRest.OrigSize > 4294967296)
                {
                    try
                    {
                        strDT = DestFileName(lngPatchType, sPlugin, cRest.File, strNewDestPath, bBase, cCurrRestore.DependentFolder);
                        if ((sPlugin != null && sPlugin != "") || cRest.PatchType > 1)
                        {
                            bRet = diCrypt.Unzip_Nopath(strUFN, strDT, strKey, ref strZipName, ref sFullBasePath, ref zipErrMsg);
                            sUnZipFile = Path.Combine(strDT, FileNameOnly(cRest.FileName));
                            strUnZipFileName = sUnZipFile;
                        }
                        else
                        {
                            bRet = diCrypt.Unzip(strUFN, strDT, strKey, ref strZipName, ref sFullBasePath, ref zipErrMsg);
                            sUnZipFile = Path.Combine(strDT, strZipName);
                            strUnZipFileName = sUnZipFile;
                        }
                        if (!bRet)
                        {
                            cRest.SubStatus = "Error in decompressing file, Error: " + zipErrMsg;
                            WriteLog("Error in decompressing file, File: " + cCurrRestore.FileName + " Error: " + zipErrMsg, 0);
                            return false;
                        }
                    }
                    catch (Exception er)
                    {
                        strDT = DestFileName(lngPatchType, sPlugin, cRest.File, DestPath, bBase, cCurrRestore.DependentFolder);
                        zEvents.ByteProgression += new ByteProgressionEventHandler(zEvents_ByteProgression);
                        zEvents.ItemProgression += new ItemProgressionEventHandler(zEvents_ItemProgression);
                        zEvents.ItemException += new ItemExceptionEventHandler(zEvents_ItemException);
                        objData = bBase;

                        //Extract Files to Final Destination
                        try
                        {
                            zArch = new ZipArchive(new Xceed.FileSystem.DiskFile(strUFN));
                            zArch.DefaultDecryptionPassword = strKey;
                            new DiskFolder(strDT);
                            sFullBasePath = zArch.Comment;
                            DiskFile objDFile = new DiskFile(AppendBS(strDT) + FileNameOnly(sFileName));
                            foreach (Xceed.FileSystem.AbstractFile file in zArch.GetFiles(true))
                            {
                                ZippedFile currentFile = (ZippedFile)file;
                                currentFile.CopyTo(zEvents, objData, objDFile, true);
                                strUnZipFileName = sUnZipFile;
                                sFullBasePath = currentFile.Comment;
                            }
                            bRet = true;
                        }
                        catch (Exception err)
                        {
                            bRet = false;
                        }
                        if (!bRet)
                        {
                            cRest.SubStatus = "Error in decompressing file, Error: " + zipErrMsg + ": " + er.Message;
                            WriteLog("Error in decompressing file,  Filename: " + cCurrRestore.FileName + " ErrorMessage: " + zipErrMsg + ": " + er.Message, 0);
                            return false;
                        }
                    }
                }
                else
                {
                    strDT = DestFileName(lngPatchType, sPlugin, cRest.File, DestPath, bBase, cCurrRestore.DependentFolder);
                    zEvents.ByteProgression += new ByteProgressionEventHandler(zEvents_ByteProgression);
                    zEvents.ItemProgression += new ItemProgressionEventHandler(zEvents_ItemProgression);
                    zEvents.ItemException += new ItemExceptionEventHandler(zEvents_ItemException);
                    objData = bBase;

                    //Extract Files to Final Destination
                    try
                    {
                        zArch = new ZipArchive(new Xceed.FileSystem.DiskFile(strUFN));
                        zArch.DefaultDecryptionPassword = strKey;
                        new DiskFolder(strDT);
                        sFullBasePath = zArch.Comment;
                        DiskFile objDFile = new DiskFile(AppendBS(strDT) + FileNameOnly(sFileName));
                        foreach (Xceed.FileSystem.AbstractFile file in zArch.GetFiles(true))
                        {
                            ZippedFile currentFile = (ZippedFile)file;
                            currentFile.CopyTo(zEvents, objData, objDFile, true);
                            strUnZipFileName = sUnZipFile;
                            sFullBasePath = currentFile.Comment;
                        }
                    }
                    catch (Exception er)
                    {
                        cRest.SubStatus = "Error in decompressing file, Error: " + er.Message;
                        WriteLog("Error in decompressing file,  File: " + cCurrRestore.FileName + " Error: " + er.Message, 0);
                        return false;
                    }
                }
            }
            if (File.Exists(sUnZipFile))
            {
                WriteLog("CompressedFN 1 : " + strUFN, 0);
                if (File.Exists(strUFN))
                {
                    if (bLocalFile && bCSBackup)
                    {
                        File.Delete(strUFN);
                    }
                }
                if (bBase)
                {
                    cRest.SubStatus = "Base File Decompression Completed.";
                }
                else
                {
                    cRest.SubStatus = "Decompression Completed.";
                }
                WriteLog("File Successfully Deompressed, " + sUnZipFile, 2);
                return true;
            }
            else
            {
                if (bBase)
                {
                    cRest.SubStatus = "Error in Decompressing Base File.";
                }
                else
                {
                    cRest.SubStatus = "Error in Decompressing File.";
                }
                WriteLog("Error in Decompressing file , " + sUnZipFile, 0);
                return false;
            }
        }
        #endregion


        #region Helper Methods
        /// <summary>
        /// When strRDest is null the result is the drive root of strDest, its first three
        /// characters. Otherwise patch type 1 or 2 selects the patch folders, known plugin names
        /// select folders under RefPath, and anything else returns strRDest.
        /// </summary>
        private string UnzipPath(long lngPatchType, string sPlugin, string cExchFile, string strDest, string strRDest)
        {
            string strDPath = strDest.Substring(0, 3);
            if (strRDest != null)
            {
                if (lngPatchType == 1)
                {
                    strDPath = AppendBS(strPatchRefPath);
                }
                else if (lngPatchType == 2)
                {
                    strDPath = AppendBS(strPatchRefPath) + @"Restore\";
                }
                else if (sPlugin == "System State")
                {
                    strDPath = AppendBS(strRefPath) + @"System State\";
                }
                else if (sPlugin == "Active Directory")
                {
                    strDPath = AppendBS(strRefPath) + @"Active Directory\";
                }
                else if (sPlugin == "SQL Server")
                {
                    strDPath = AppendBS(strRefPath) + @"SQL Server\";
                }
                else if (sPlugin == "Exchange Server")
                {
                    strDPath = AppendBS(strRefPath) + @"Exchange Server\" + cExchFile;
                }
                else if (sPlugin.Length >= 14)
                {
                    if (sPlugin.Substring(0, 15) == "Exchange Server")
                    {
                        strDPath = AppendBS(strRefPath) + @"Exchange Server\";
                    }
                }
                else
                {
                    strDPath = strRDest;

                }
            }

            return strDPath;
        }

        /// <summary>
        /// First match wins. A type 1 base restore, or a "Full" dependent folder, goes under
        /// PatchRefPath. Type 2, or any other non-empty dependent folder, goes to
        /// PatchRefPath\Restore. Known plugin names go to their folders under RefPath, and anything
        /// else keeps strDest. For example, SQL Server with type 0 and no dependent folder gives
        /// RefPath\SQL Server\.
        /// </summary>
        private string DestFileName(long lngPatchType, string sPlugin, string cExchFile, string strDest, bool bBaseRestore, string strDepFolder)
        {
            string strRDest = strDest;
            if ((lngPatchType == 1 && bBaseRestore != false) || strDepFolder == "Full")
            {
                strRDest = AppendBS(strPatchRefPath);
            }
            else if (lngPatchType == 2 || (strDepFolder != "Full" && strDepFolder != "" && strDepFolder != null))
            {
                strRDest = AppendBS(strPatchRefPath) + @"Restore\";
            }
            else if (sPlugin == "System State")
            {
                strRDest = AppendBS(strRefPath) + @"System State\SysState\";
            }
            else if (sPlugin == "Active Directory")
            {
                strRDest = AppendBS(strRefPath) + @"Active Directory\ActDir\";
            }
            else if (sPlugin == "Active Directory(VSS)")
            {
                strRDest = AppendBS(strRefPath) + @"Active Directory(VSS)\";
            }
            else if (sPlugin == "Exchange Server(VSS)")
            {
                strRDest = AppendBS(strRefPath) + @"Exchange Server(VSS)\";
            }
            else if (sPlugin == "Exchange Server-Database Level")
            {
                strRDest = AppendBS(strRefPath) + @"Exchange Server(VSS)\";
            }
            else if (sPlugin == "SQL Server")
            {
                strRDest = AppendBS(strRefPath) + @"SQL Server\";
            }
            else if (sPlugin == "SharePoint")
            {
                strRDest = AppendBS(strRefPath) + @"SharePoint\";
            }
            else if (sPlugin == "Exchange Server")
            {
                // cExchFile is appended with no trailing backslash, so the result is a path inside
                // the Exchange folder rather than a folder ending in a separator.
                strRDest = AppendBS(strRefPath) + @"Exchange Server\" + cExchFile;
            }
            else if (sPlugin.Length >= 14)
            {
                if (sPlugin.Substring(0, 15) == "Exchange Server")
                {
                    strRDest = AppendBS(strRefPath) + @"Exchange Server\" + cExchFile;
                }
            }
            return strRDest;
        }

		/// <summary>
		/// Swaps URL characters for filename-safe tokens and back: ':' becomes %1, '/' %2, '\' %3
		/// and '?' %4, so "a:b/c" encodes to "a%1b%2c" and decodes back. SharePointRestore decodes
		/// file names this way to get the site URL.
		/// </summary>
		public static string ConvertSPWebsite(string strInput, bool bConverttoWebSite)
		{
			string strRet = strInput;
			try
			{
				if (bConverttoWebSite)
				{
					strRet = strInput.Replace("%1", ":");
					strRet = strRet.Replace("%2", "/");
					strRet = strRet.Replace("%3", @"\");
					strRet = strRet.Replace("%4", "?");
				}
				else
				{
					strRet = strInput.Replace(":", "%1");
					strRet = strRet.Replace("/", "%2");
					strRet = strRet.Replace(@"\", "%3");
					strRet = strRet.Replace("?", "%4");
				}
			}
			catch (Exception er)
			{
				WriteLog("Error in ConvertSpWebsite, Error: " + er.Message, 0);
			}
			return strRet;
		}
		/// <summary>
		/// True when any character code is above 125, so '~' (126) counts too. A null key throws
		/// inside the try and gives false.
		/// </summary>
		public static bool HasUnicodeChar(string strKey)
		{
			bool bRet = false;
			try
			{
				int iAsccCode;
				char[] arValueChar = strKey.ToCharArray();
				foreach (char c in arValueChar)
				{
					iAsccCode = (int)c;
					if (iAsccCode > 125)    //non-ascii characters
					{
						return true;
					}
				}
			}
			catch (Exception er)
			{
			}
			return bRet;
		}

		/// <summary>
		/// Escapes a value for a double-quoted command-line argument. Backslashes before a quote
		/// are doubled and the quote gets one more, and trailing backslashes are doubled because
		/// the caller adds a closing quote. "C:\dir\" becomes "C:\dir\\" and a"b becomes a\"b;
		/// other backslashes are kept as they are. Null gives "".
		/// </summary>
		private static string EscapeArg(string sArg)
		{
			if (sArg == null)
			{
				return "";
			}
			StringBuilder sb = new StringBuilder();
			int iSlashes = 0;
			foreach (char ch in sArg)
			{
				if (ch == '\\')
				{
					iSlashes++;
					continue;
				}
				if (ch == '"')
				{
					sb.Append('\\', iSlashes * 2 + 1);
				}
				else
				{
					sb.Append('\\', iSlashes);
				}
				iSlashes = 0;
				sb.Append(ch);
			}
			sb.Append('\\', iSlashes * 2);
			return sb.ToString();
		}

		#endregion

		#region Extraction Event Handling

		/// <summary>
		/// Handles Xceed byte progress. The target path is stored in sUnZipFile for RestoreFile's
		/// final check, and the processed bytes go to the base or file counter depending on the
		/// boxed bBase passed as user data.
		/// </summary>
		private void zEvents_ByteProgression(object source, Xceed.FileSystem.ByteProgressionEventArgs e)
		{
			bool bPatch;
			sUnZipFile = e.TargetItem.FullName;
			if (e.UserData.ToString() != "" && e.UserData.ToString() != null)
			{
				bPatch = (bool)e.UserData;
				if (bPatch)
				{
					cCurrRestore.bExtractCompleted += e.CurrentFileBytes.Processed;
				}
				else
				{
					cCurrRestore.ExtractCompleted += e.CurrentFileBytes.Processed;
				}
			}
		}

		private void zEvents_ItemProgression(object source, Xceed.FileSystem.ItemProgressionEventArgs e)
		{
			bool bPatch = (bool)e.UserData;
			sUnZipFile = e.TargetItem.FullName;
		}

		/// <summary>
		/// A read-only target has its attribute cleared and the copy is retried; every item
		/// exception is logged at level 0.
		/// </summary>
		private void zEvents_ItemException(object source, Xceed.FileSystem.ItemExceptionEventArgs e)
		{
			bool bPatch = (bool)e.UserData;
			sUnZipFile = e.TargetItem.FullName;
			if (e.Exception is Xceed.FileSystem.ItemIsReadOnlyException)
			{
				e.TargetItem.Attributes &= ~System.IO.FileAttributes.ReadOnly;
				e.Action = Xceed.FileSystem.ItemExceptionAction.Retry;
			}
			WriteLog("Error in decompress - ItemException, Exception: " + e.Exception.ToString() + ", Error: " + e.UserData.ToString(),0);
		}


		#endregion

		#region Patch, Plugin, Restore
		/// <summary>
		/// Rebuilds strDest from a base and a delta through the RestoreUIControl patch calls and
		/// reports the outcome through the current item's SubStatus. Success also deletes the patch
		/// and base inputs unless they were local before the restore.
		/// </summary>
		private bool ApplyPatch(string strSource, string strPatch, string strDest, double dblOrigSize, double dblBaseOrigSize)
		{
			long hRes;
			bool boolExecuted = false;
			RegistryKey RegKey = Registry.LocalMachine;
			RegistryKey Key = RegKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Settings");
			object result = Key.GetValue("Priority", "0");
            int intPriority = Convert.ToInt32(result);

            try
            {
                // Thread mode is set before the patch starts; the result is read only through
                // PwaGetRunningStatus below.
                RestoreUIControl.PwaEnableThreadMode(1);
                RestoreUIControl.PwaApplyPatch(strPatch, strSource, strDest);

                // A short pause before the first status read.
                Thread.Sleep(100);
                hRes = RestoreUIControl.PwaGetRunningStatus();
                // PwaGetRunningStatus: a negative value means failure, 65535 or more means
                // finished, and anything else means still running (checked again every second).
                // A finished patch must have left the output file, non-empty unless one of the
                // expected sizes is zero; otherwise the patch failed.
                while (!boolExecuted)
                {
                    if (hRes < 0)
                    {
                        cCurrRestore.SubStatus = "Error on Applying Patch: couldn't apply patch, ERROR CODE: " + hRes + " Filename: " + cCurrRestore.FileName;
                        return false;
                    }
                    else if (hRes >= 65535)
                    {
                        FileInfo fDest = new FileInfo(strDest);
                        if (fDest.Exists && (fDest.Length > 0 || dblOrigSize == 0 || dblBaseOrigSize == 0))
                        {
                            // Waits one more second after a confirmed output before returning.
                            Thread.Sleep(1000);
                            boolExecuted = true;
                            if (!cCurrRestore.bPatchExists)
                            {
                                try
                                {
                                    File.Delete(strPatch);
                                }
                                catch (Exception er)
                                {
                                }
                            }
                            if (!cCurrRestore.bBaseExists)
                            {
                                try
                                {
                                    File.Delete(strSource);
                                }
                                catch (Exception er)
                                {
                                }
                            }
                        }
                        else
                        {
                            cCurrRestore.SubStatus = "Error on Applying Patch: couldn't apply patch, ERROR CODE: " + hRes + " Filename: " + cCurrRestore.FileName;
                            return false;
                        }
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        hRes = RestoreUIControl.PwaGetRunningStatus();
                    }
                }
            }
            catch (Exception er)
            {

                cCurrRestore.SubStatus = "Error in applying Patch to the Base File, File: " + cCurrRestore.FileName + " Error: " + er.Message;
                return false;
            }
            return boolExecuted;
        }

        /// <summary>
        /// Unpacks the plugin archive into RefPath\&lt;plugin&gt;\&lt;sPluginS&gt;, deletes the
        /// archive, then runs the System State or Active Directory restore on that folder. Any
        /// other plugin name returns false after unpacking.
        /// </summary>
        private bool PluginRestore(string sPlugin, string sPluginS, string sFileName)
        {
            string sDestPath = AppendBS(strRefPath) + sPlugin + "\\" + sPluginS;
            cCurrRestore.SubStatus = "UnPacking " + sPlugin + " Files...";
            bool bRet = false;
            string sHostName = "";

            try
            {
                if (!Directory.Exists(sDestPath))
                {
                    Directory.CreateDirectory(sDestPath);
                }
                // CopyFilesTo copies recursively and replaces existing files; the archive is
                // deleted only after the copy succeeds.
                ZipArchive zArch = new ZipArchive(new Xceed.FileSystem.DiskFile(sFileName));
                DiskFolder zDFolder = new Xceed.FileSystem.DiskFolder(sDestPath);
                zArch.CopyFilesTo(zDFolder, true, true, null);
                File.Delete(sFileName);
            }
            catch (Exception er)
            {
                cCurrRestore.SubStatus = "Error in unpacking " + sPlugin + " Files, Error: " + er.Message;
                return false;
            }
            // The unpacked folder is removed only after a successful restore, and for System State
            // a failed delete is ignored.
            if (sPlugin == "System State")
            {
                cCurrRestore.SubStatus = "Restoring System State..";
                bRet = RestoreUIControl.Restore(sDestPath);
                if (bRet)
                {
                    cCurrRestore.SubStatus = "System State Restore Completed. Restart the machine for the changes to take effect.";
                    bSysStateRestoreCompleted = true;
                    try
                    {
                        Directory.Delete(sDestPath, true);
                    }
                    catch (Exception er) { }
                }
                else
                {
                    cCurrRestore.SubStatus = "System State Restore Failed. Check the SysStateOutput.log in the installation folder for more information.";
                }
            }
            else if (sPlugin == "Active Directory")
            {
                cCurrRestore.SubStatus = "Restoring Active Directory..";
                sHostName = System.Environment.MachineName;
                // Active Directory restore targets the local machine by name.
                bRet = RestoreUIControl.ADRestore(sHostName, sDestPath);
                if (bRet)
                {
                    cCurrRestore.SubStatus = "Reboot the Computer in Normal Mode for the Active Directory to take effect.";
                    Directory.Delete(sDestPath, true);
                }
                else
                {
                    cCurrRestore.SubStatus = "Active Directory Restore Failed. Check the ActiveDirOutput.Log in the installation folder for more information.";
                }
            }
            return bRet;
        }

        /// <summary>
        /// Restores one SQL Server database named after the backup file ("Sales.bak" gives
        /// "Sales"). It connects to the item's instance, finds a folder for the data files, and
        /// passes one backup file, or a base and a delta, to SQLBackup.RestoreBackupSet.
        /// </summary>
        private bool SQLRestore(ArrayList arrFiles)
        {
            ADODB.Connection m_objCon = new ADODB.Connection();
            SQLBackupAgent.SQLBackup m_SQLBackup = new SQLBackup();
            bool sRetVal = false;
            string strCon = null;
            string strDatabaseName = OnlyFileName(FileNameOnly(cCurrRestore.FileName));
            string strDefaultLocation = "";
            Array strArray;
            object oRegVal = null;
            bool bRedirect = false;
            int iTimeout;

            string strRestore = null;
            // With a dependent file the first collected path (the base) is the main backup;
            // otherwise the file sits in RefPath\SQL Server.
            if (cCurrRestore.HasDependentFile)
            {
                strRestore = arrFiles[0].ToString();
            }
            else
            {
                strRestore = AppendBS(strRefPath) + AppendBS("SQL Server") + FileNameOnly(cCurrRestore.FileName);
            }

            cCurrRestore.SubStatus = "Restoring SQL Database: " + strDatabaseName;
            try
            {
                // The connection was just created and is closed, so the provider is set on this
                // path.
                if (Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen) == m_objCon.State)
                    m_objCon.Close();
                else
                    m_objCon.Provider = "SQLOLEDB.1";

                // Windows authentication is used only when both SQL user and password are empty;
                // any other combination sends them as a SQL login.
                if (cCurrRestore.SQLUser == null || cCurrRestore.SQLUser == "")
                {
                    if (cCurrRestore.SQLPass == null || cCurrRestore.SQLPass == "")
                    {
                        m_objCon.ConnectionString = "Server=" + cCurrRestore.SQLInstance + ";Trusted_Connection=yes;";
                        strCon = "Server=" + cCurrRestore.SQLInstance + ";Trusted_Connection=yes;";
                    }
                    else
                    {
                        m_objCon.ConnectionString = "Server=" + cCurrRestore.SQLInstance + "; Uid =" + cCurrRestore.SQLUser + "; Pwd =" + cCurrRestore.SQLPass + ";";
                        strCon = "Server=" + cCurrRestore.SQLInstance + "; Uid =" + cCurrRestore.SQLUser + "; Pwd =" + cCurrRestore.SQLPass + ";";
                    }
                }
                else
                {
                    m_objCon.ConnectionString = "Server=" + cCurrRestore.SQLInstance + "; Uid =" + cCurrRestore.SQLUser + "; Pwd =" + cCurrRestore.SQLPass + ";";
                    strCon = "Server=" + cCurrRestore.SQLInstance + "; Uid =" + cCurrRestore.SQLUser + "; Pwd =" + cCurrRestore.SQLPass + ";";
                }
                m_objCon.CursorLocation = ADODB.CursorLocationEnum.adUseClient;


                RegistryKey RegKey = Registry.LocalMachine;

                // Timeout comes from the SQL Server plugin key and falls back to 0 when the key or
                // value is missing or not numeric.
                RegistryKey KeyPlugin = RegKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\SQL Server");

                try
                {
                    oRegVal = KeyPlugin.GetValue("Timeout");
                    iTimeout = Convert.ToInt32(oRegVal);
                }
                catch (Exception er)
                {
                    iTimeout = 0;
                }

                m_objCon.CommandTimeout = iTimeout;

                m_objCon.Open(strCon, cCurrRestore.SQLUser, cCurrRestore.SQLPass, 0);
                if (Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen) == m_objCon.State)
                {
                    m_SQLBackup.ADO_SQLConnection = m_objCon;
                    // The server's default data location is used when its first three characters
                    // name an existing drive root.
                    strDefaultLocation = m_SQLBackup.GetDbDefaultLocation(strRestore);

                    string sDefDrive = null;
                    if (strDefaultLocation.Length > 3)
                    {
                        sDefDrive = strDefaultLocation.Substring(0, 3);
                    }
                    if (sDefDrive == null || !Directory.Exists(sDefDrive))
                    {
                        // Fallback chain: the RedirectSQLLocation value, then the instance's Setup
                        // SQLPath, then the MSSQLServer Setup SQLPath. A candidate whose drive
                        // root does not exist is replaced by the next one, and the last is cleared
                        // if its drive is missing too. A missing key throws and clears the
                        // location.
                        bRedirect = false;
                        try
                        {
                            oRegVal = KeyPlugin.GetValue("RedirectSQLLocation");
                            strDefaultLocation = Convert.ToString(oRegVal);
                        }
                        catch (Exception er)
                        {
                            strDefaultLocation = "";
                        }

                        try
                        {
                            if (strDefaultLocation != "")
                            {
                                bRedirect = true;
                            }

                            if (bRedirect)
                            {
                                if (!Directory.Exists(strDefaultLocation.Substring(0, 3)))
                                {
                                    KeyPlugin = RegKey.OpenSubKey(@"Software\Microsoft\Microsoft SQL Server\" + cCurrRestore.SQLInstance + @"\Setup");
                                    oRegVal = KeyPlugin.GetValue("SQLPath");
                                    strDefaultLocation = Convert.ToString(oRegVal);
                                }
                            }
                            else
                            {
                                KeyPlugin = RegKey.OpenSubKey(@"Software\Microsoft\Microsoft SQL Server\" + cCurrRestore.SQLInstance + @"\Setup");
                                oRegVal = KeyPlugin.GetValue("SQLPath");
                                strDefaultLocation = Convert.ToString(oRegVal);
                            }
                        }
                        catch (Exception er)
                        {
                            strDefaultLocation = "";
                        }

                        // Second pass over whatever the first pass left.
                        bRedirect = false;
                        try
                        {
                            if (strDefaultLocation != "")
                            {
                                bRedirect = true;
                            }

                            if (bRedirect)
                            {
                                if (!Directory.Exists(strDefaultLocation.Substring(0, 3)))
                                {
                                    KeyPlugin = RegKey.OpenSubKey(@"Software\Microsoft\MSSQLServer\Setup");
                                    oRegVal = KeyPlugin.GetValue("SQLPath");
                                    strDefaultLocation = Convert.ToString(oRegVal);
                                    if (!Directory.Exists(strDefaultLocation.Substring(0, 3)))
                                    {
                                        strDefaultLocation = "";
                                    }
                                }
                            }
                            else
                            {
                                KeyPlugin = RegKey.OpenSubKey(@"Software\Microsoft\MSSQLServer\Setup");
                                oRegVal = KeyPlugin.GetValue("SQLPath");
                                strDefaultLocation = Convert.ToString(oRegVal);
                                if (!Directory.Exists(strDefaultLocation.Substring(0, 3)))
                                {
                                    strDefaultLocation = "";
                                }
                            }
                        }
                        catch (Exception er)
                        {
                            strDefaultLocation = "";
                        }
                    }
                    // An empty location fails the restore with a message naming the registry value
                    // to create.
                    if (strDefaultLocation != "")
                    {
                        if (cCurrRestore.HasDependentFile)
                        {
                            // File slots start at index 1 and index 0 stays empty: a pair fills
                            // slots 1 and 2 of three, and a single file fills slot 1 of two.
                            strArray = new string[3];
                            for (int x = 0; x < arrFiles.Count; x++)
                            {
                                strArray.SetValue(arrFiles[x].ToString(), x + 1);
                            }
                        }
                        else
                        {
                            strArray = new string[2];
                            strArray.SetValue(strRestore, 1);
                        }

                        // On success the backup file is deleted and ForceFull is written to the
                        // SQL Server plugin key, opened writable; RegistryKey.SetValue stores a
                        // bool as the string "True".
                        sRetVal = m_SQLBackup.RestoreBackupSet(strDatabaseName, strDefaultLocation, ref strArray);
                        if (sRetVal)
                        {
                            cCurrRestore.SubStatus = "SQL Server Restore Successful. Database: " + strDatabaseName;
                            if (File.Exists(strRestore)) { File.Delete(strRestore); }

                            try
                            {
                                RegKey = Registry.LocalMachine;

                                KeyPlugin = RegKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\SQL Server", true);

                                if (KeyPlugin != null)
                                {
                                    KeyPlugin.SetValue("ForceFull", true);
                                }
                            }
                            catch (Exception er) { }
                        }
                        else
                        {
                            cCurrRestore.SubStatus = "SQL Server Restore Failed. Database: " + strDatabaseName + " Check SessionLog for more information.";
                            WriteLog("SQL Server Restore Failed. Database: " + strDatabaseName + " Check SessionLog for more information.", 0);
                        }
                    }
                    else
                    {
                        cCurrRestore.SubStatus = "SQL Server Restore Failed. Database: " + strDatabaseName + " Data File Location is null, Please create a Registry Key RedirectSQLLocation in Software\\FennoVik, Inc.\\Remote Backup\\Plugins\\SQL Server and set this key to a valid path.";
                        WriteLog("SQL Server Restore Failed. Database: " + strDatabaseName + " Data File Location is null, Please create a Registry Key RedirectSQLLocation in Software\\FennoVik, Inc.\\Remote Backup\\Plugins\\SQL Server and set this key to a valid path.", 0);
                    }
                }
                else
                {
                    cCurrRestore.SubStatus = "SQL Server Connection not established, make sure SQL Server is Running.";
                    WriteLog("SQL Server Connection not established, make sure SQL Server is Running.", 0);
                }
            }
            catch (Exception er)
            {
                cCurrRestore.SubStatus = "Error in restoring SQL Databases, File: " + cCurrRestore.FileName + " , Error: " + er.Message;
                WriteLog("Error in restoring SQL Databases, File: " + cCurrRestore.FileName + " , Error: " + er.Message, 0);
                return false;
            }
            return sRetVal;
        }


        /// <summary>
        /// Runs stsadm.exe to restore SharePoint. A site collection is restored from the file to a
        /// URL. Backup items are unpacked into RefPath\SharePoint-Temp and restored by item name.
        /// Every path after unpacking returns true; the tool's exit code is not read.
        /// </summary>
        private bool SharePointRestore(string strFile, string strType)
        {
            string sDestPath = AppendBS(strRefPath) + "SharePoint-Temp";
            bool bShowWindow = false;

            ZipArchive zArch;
            DiskFolder zDFolder;
            Process oProcess = new Process();
            string strArg = null;
            char cQ = '"';
            char cC = '-';

            if (strType == "Site Collections")
            {
				// A configured restore site wins; otherwise the URL is decoded from the backup
				// file name with ConvertSPWebsite.
				if (sSPRestoreSite != null && sSPRestoreSite != "")
				{
					strArg = cC + "o restore " + cC + "url " + cQ + EscapeArg(sSPRestoreSite) + cQ + " " + cC + "filename " + cQ + EscapeArg(strFile) + cQ + " " + cC + "hostheaderwebapplicationurl" + cQ + EscapeArg(SPRestoreSite) + cQ + " " + cC + "overwrite";
				}
				else
				{
					string strRFile = System.IO.Path.GetFileNameWithoutExtension(strFile);
					string strNWeb = ConvertSPWebsite(strRFile, true);
					strArg = cC + "o restore " + cC + "url " + cQ + EscapeArg(strNWeb) + cQ + " " + cC + "filename " + cQ + EscapeArg(strFile) + cQ + " " + cC + "overwrite";
				}

            }
            else if (strType == "Backup Items")
            {
                // The temp folder is emptied and recreated first, so items from an earlier restore
                // are not picked up.
                cCurrRestore.SubStatus = "UnPacking SharePoint Files...";

                try
                {

                    if (Directory.Exists(sDestPath))
                    {
                        Directory.Delete(sDestPath, true);
                    }
                    Directory.CreateDirectory(sDestPath);
                    zArch = new ZipArchive(new Xceed.FileSystem.DiskFile(strFile));
                    zDFolder = new Xceed.FileSystem.DiskFolder(sDestPath);
                    zArch.CopyFilesTo(zDFolder, true, true, null);
                    File.Delete(strFile);
                }
                catch (Exception er)
                {
                    cCurrRestore.SubStatus = "Error in unpacking SharePoint Files, Error: " + er.Message;
                    return false;
                }

                string strRFile = System.IO.Path.GetFileNameWithoutExtension(strFile);

                // The item name is the archive file name without its extension.
                strArg = cC + "o restore " + cC + "directory " + cQ + EscapeArg(UnAppendBS(sDestPath)) + cQ + " " + cC + "item " + cQ + EscapeArg(strRFile) + cQ;
                // A new-database restore shows the tool's window and targets the configured SQL
                // server, with a SQL login when a user name is set; otherwise the item is restored
                // over the existing data.
                if (SPNewRestore)
                {
                    bShowWindow = true;
                    if (sSPSqlUsername != null && sSPSqlUsername != "")
                    {
                        strArg = strArg + " " + cC + "restoremethod new " + cC + "suppressprompt " + cC + "username " + cQ + EscapeArg(sSPSqlUsername) + cQ + " " + cC + "password " + cQ + EscapeArg(sSPSqlPassword) + cQ + " " + cC + "newdatabaseserver " + cQ + EscapeArg(sSPSqlInstance) + cQ;
                    }
                    else
                    {
                        strArg = strArg + " " + cC + "restoremethod new " + cC + "suppressprompt " + cC + "newdatabaseserver " + cQ + EscapeArg(sSPSqlInstance) + cQ;
                    }
                }
                else
                {
                    strArg = strArg + " " + cC + "restoremethod overwrite " + cC + "suppressprompt";
                }
            }
            cCurrRestore.SubStatus = "Restoring SharePoint...";

            // Run-as credentials are read from the SharePoint plugin key and decrypted; missing
            // values come back as "".
            string strUsername = StringDecrypt(getRegistryKey("Local Machine", @"SOFTWARE\FennoVik, Inc.\Remote Backup\Plugins\SharePoint", "Username", ""));
            string strPassword = StringDecrypt(getRegistryKey("Local Machine", @"SOFTWARE\FennoVik, Inc.\Remote Backup\Plugins\SharePoint", "Password", ""));
            string strDomain = StringDecrypt(getRegistryKey("Local Machine", @"SOFTWARE\FennoVik, Inc.\Remote Backup\Plugins\SharePoint", "Domain", ""));

            string strLogArg = strArg;
            // The logged command replaces the quoted, escaped SQL password with asterisks; only
            // that exact quoted form is masked.
            if (strArg != null && sSPSqlPassword != null && sSPSqlPassword != "")
            {
                strLogArg = strArg.Replace(cQ + EscapeArg(sSPSqlPassword) + cQ, cQ + "******" + cQ);
            }
            WriteLog("SharePoint Restore Command Log " + sStsAdmTool + " " + strLogArg, 0);

            // sStsAdmTool must already be set, normally by isSharePointInstalled.
            oProcess.StartInfo.FileName = sStsAdmTool;
            oProcess.StartInfo.Arguments = strArg;
            if (!bShowWindow)
            {
                oProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                oProcess.StartInfo.CreateNoWindow = true;
            }
            // With both user name and password, the tool runs under impersonation and the thread
            // reverts after it exits; if the logon fails the tool is not started and only a log
            // line records it.
            if (strUsername != "" && strPassword != "")
            {
                if (impersonateValidUser(strUsername, strDomain, strPassword))
                {
                    oProcess.Start();
                    oProcess.WaitForExit();
                    undoImpersonation();
                }
                else
                {
                    WriteLog("User Impersonation Failed, Please enter valid username, password", 0);
                }
            }
            else
            {
                oProcess.Start();
                oProcess.WaitForExit();
            }
            // The backup file may remain after a site collection restore, so it is deleted if
            // still present.
            try
            {
                if (File.Exists(strFile)) { File.Delete(strFile); }
            }
            catch (Exception er) { }

            cCurrRestore.SubStatus = "Restore Finished.";
            return true;
        }

        /// <summary>
        /// Restores VSS-based plugin data. Each PluginItem archive is unpacked into its own
        /// numbered folder, then the folders are passed in list order to the restore session,
        /// together with the writer id and incremental component patterns from the plugin's
        /// registry key.
        /// </summary>
        private bool VssRestore(string sPlugin, string sPluginFolder, ArrayList sFiles)
        {
            string sDestPath = null;
            bool bRet = false;
            ZipArchive zArch;
            DiskFolder zDFolder;
            int iCount = 0;
            string[] arrIncrMode;
            string sWriterID = null;
            bool bx64 = false;

            VssLibrary.Session vssSession = new VssLibrary.Session();

            cCurrRestore.SubStatus = "UnPacking " + sPlugin + " Files...";

            try
            {
                foreach (PluginItem objPInfo in sFiles)
                {
                    iCount++;
                    // Folders are numbered from 1 in list order: the second Exchange Server(VSS)
                    // item goes to RefPath\Exchange Server(VSS)\Exchange Server(VSS)2.
                    sDestPath = AppendBS(strRefPath) + sPluginFolder + "\\" + AppendBS(sPluginFolder) + iCount.ToString();
                    if (!Directory.Exists(sDestPath))
                    {
                        Directory.CreateDirectory(sDestPath);
                    }
                    zArch = new ZipArchive(new Xceed.FileSystem.DiskFile(objPInfo.Filename));
                    zDFolder = new Xceed.FileSystem.DiskFolder(sDestPath);
                    zArch.CopyFilesTo(zDFolder, true, true, null);
                    objPInfo.Folder = sDestPath;
                    File.Delete(objPInfo.Filename);
                }
            }
            catch (Exception er)
            {
                cCurrRestore.SubStatus = "Error in unpacking " + sPlugin + " Files, Error: " + er.Message;
                return false;
            }


            cCurrRestore.SubStatus = "Restoring " + sPlugin + "..";
            try
            {
                // The 64Bit value under the Exchange Server plugin key, compared
                // case-insensitively with "true", chooses the RemoteExchClient client over the
                // in-process VssLibrary session.
                RegistryKey RegKey = Registry.LocalMachine;
                RegistryKey Key = RegKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server");
                string strs64 = Key.GetValue("64Bit").ToString();
                if (strs64.ToLower() == "true")
                {
                    bx64 = true;
                }
            }
            catch (Exception er)
            {
                //make a justified assumption that it is x86.
            }
            // WriterId and the semicolon-separated ExIncrComponent list come from the key named by
            // sPluginFolder. Without a list, both Exchange variants default to "*.chk" and others
            // to "".
            try
            {
                RegistryKey RegKey = Registry.LocalMachine;
                RegistryKey Key = RegKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\" + sPluginFolder);
                sWriterID = Key.GetValue("WriterId", "").ToString();
                string strIMode;
                strIMode = Key.GetValue("ExIncrComponent", "").ToString();
                if (strIMode != null && strIMode != "")
                {
                    arrIncrMode = strIMode.Split(';');
                }
                else
                {
                    arrIncrMode = new string[1];
                    if (sPlugin == "Exchange Server(VSS)")
                    {
                        arrIncrMode[0] = "*.chk";
                    }
                    else if (sPlugin == "Exchange Server-Database Level")
                    {
                        arrIncrMode[0] = "*.chk";
                    }
                    else
                    {
                        arrIncrMode[0] = "";
                    }
                }
            }
            catch (Exception er)
            {
                arrIncrMode = new string[1];
                if (sPlugin == "Exchange Server(VSS)")
                {
                    arrIncrMode[0] = "*.chk";
                }
                else if (sPlugin == "Exchange Server-Database Level")
                {
                    arrIncrMode[0] = "*.chk";
                }
                else
                {
                    arrIncrMode[0] = "";
                }
            }
            // Both paths fill the restore list the same way and run PerformRestore with the same
            // writer id and patterns.
            if (bx64)
            {
                RemoteExchClient.VssClient exClient = new RemoteExchClient.VssClient();
                foreach (PluginItem objPInfo in sFiles)
                {
                    exClient.AddtoRestoreList(objPInfo.Folder, objPInfo.BackupType, objPInfo.HasMoreRestore, objPInfo.ComponentMode);
                }
                bRet = exClient.PerformRestore(sWriterID, arrIncrMode);
            }
            else
            {
                foreach (PluginItem objPInfo in sFiles)
                {
                    vssSession.AddtoRestoreList(objPInfo.Folder, objPInfo.BackupType, objPInfo.HasMoreRestore, objPInfo.ComponentMode);
                }
                bRet = vssSession.PerformRestore(sWriterID, arrIncrMode);
            }

            // On success ForceFull is written to the Exchange Server(VSS) key, trying the
            // Wow6432Node path when the native one is missing, and the unpacked folders are
            // deleted; errors in either step are ignored.
            if (bRet)
            {
                cCurrRestore.SubStatus = sPlugin + " restore finished successfully.";
                try
                {
                    RegistryKey RegKey = Registry.LocalMachine;

                    RegistryKey KeyPlugin = RegKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server(VSS)", true);
                    if (KeyPlugin == null)
                    {
                        KeyPlugin = RegKey.OpenSubKey(@"Software\Wow6432Node\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server(VSS)", true);
                    }
                    if (KeyPlugin != null)
                    {
                        KeyPlugin.SetValue("ForceFull", true);
                    }
                }
                catch (Exception er) { }
                try
                {
                    foreach (PluginItem objPInfo in sFiles)
                    {
                        Directory.Delete(objPInfo.Folder, true);
                    }
                }
                catch (Exception er) { }
            }
            else
            {
                cCurrRestore.SubStatus = sPlugin + " restore failed. Error: " + vssSession.GetSessionError() + ".Check the EventLog for more information.";
            }
            return bRet;

        }
        #endregion

        #region SharePoint/RegHelper

        /// <summary>
        /// Finds stsadm.exe and stores its path in StsAdmTool. It checks, in order: the 6.0 and
        /// 12.0 Web Server Extensions registry entries, the fixed Program Files folders 60 and 12,
        /// then the stsadm folder under the product's SharePoint plugin key. True means the last
        /// path assigned exists.
        /// </summary>
        public static bool isSharePointInstalled()
        {
            //Code to detect if SharePoint 2003/2007 is installed.
            bool bRet = false;
            string sSharePointInstalled = null;
            string sSharePointPath = null;
            try
            {
                // getRegistryKey returns "" for missing entries here, so ToLower does not see
                // null.
                sSharePointInstalled = getRegistryKey("Local Machine", @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\6.0", "SharePoint", "");
                if (sSharePointInstalled.ToLower() == "installed")
                {
                    sSharePointPath = getRegistryKey("Local Machine", @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\6.0", "Location", "");
                    sStsAdmTool = AppendBS(sSharePointPath) + AppendBS("BIN") + "stsadm.exe";
                    if (File.Exists(sStsAdmTool))
                    {
                        bRet = true;
                    }

                    // Wss2 is set whenever the 6.0 entry reports installed, even if the tool is
                    // not found there.
                    bWss2 = true;
                }
                if (!bRet)
                {
                    sSharePointInstalled = getRegistryKey("Local Machine", @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0", "SharePoint", "");
                    if (sSharePointInstalled.ToLower() == "installed")
                    {
                        sSharePointPath = getRegistryKey("Local Machine", @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0", "Location", "");
                        sStsAdmTool = AppendBS(sSharePointPath) + AppendBS("BIN") + "stsadm.exe";
                        if (File.Exists(sStsAdmTool))
                        {
                            bRet = true;
                        }
                    }
                }
                if (!bRet)
                {
                    //32-Bit OS
                    if (File.Exists(AppendBS(@"C:\Program Files\Common Files\Microsoft Shared\Web Server Extensions\60\bin") + @"stsadm.exe"))
                    {
                        sStsAdmTool = AppendBS(@"C:\Program Files\Common Files\Microsoft Shared\Web Server Extensions\60\bin") + @"stsadm.exe";
                        bRet = true;
                        bWss2 = true;
                    }
                    if (!bRet)
                    {
                        if (File.Exists(AppendBS(@"C:\Program Files\Common Files\Microsoft Shared\Web Server Extensions\12\bin") + @"stsadm.exe"))
                        {
                            sStsAdmTool = AppendBS(@"C:\Program Files\Common Files\Microsoft Shared\Web Server Extensions\12\bin") + @"stsadm.exe";
                            bRet = true;
                        }
                    }
                }

                if (!bRet)
                {
                    //Getting RBS Reg Path
                    sSharePointPath = getRegistryKey("Local Machine", @"SOFTWARE\FennoVik, Inc.\Remote Backup\Plugins\SharePoint", "stsadm", "");
                    if (File.Exists(AppendBS(sSharePointPath) + @"stsadm.exe"))
                    {
                        sStsAdmTool = AppendBS(sSharePointPath) + @"stsadm.exe";
                        bRet = true;
                        // A configured folder containing "\60\" also counts as the 6.0 version.
                        if (StsAdmTool.IndexOf("\\60\\") > 0)
                        {
                            bWss2 = true;
                        }
                    }
                }
            }
            catch (Exception er)
            {
                WriteLog("Error in detecting SharePoint, Error: " + er.Message, 0);

            }

            return bRet;
        }

		/// <summary>
		/// Reads a value from HKLM and returns it as a string. Only strType "Local Machine" is
		/// supported; any other type throws inside the try and returns the default. A missing key
		/// also returns the default, but a missing value under an existing key returns "", because
		/// Convert.ToString of a null object is "".
		/// </summary>
		public static string getRegistryKey(string strType, string strRegPath, string strKey, string strDefaultValue)
		{
			RegistryKey RegKey = null;
			object result = null;
			string strRet = null;
			try
			{
				if (strType == "Local Machine")
				{
					RegKey = Registry.LocalMachine;
				}
				RegistryKey Key = RegKey.OpenSubKey(strRegPath);
				if (Key != null)
				{
					result = Key.GetValue(strKey, null);
					strRet = Convert.ToString(result);
				}
			}
			catch (Exception er)
			{
				strRet = null;
			}
			if (strRet == null)
			{
				strRet = strDefaultValue;
			}

			return strRet;
		}
        
		/// <summary>
		/// Writes one line, prefixed with the local time, when iLevel is at most LogLevel and
		/// LogFile is set. With LogLevel 1, levels 0 and 1 are written and 2 is dropped. The file
		/// is opened and closed on each call, and every error is swallowed, so logging never
		/// throws.
		/// </summary>
		public static void WriteLog(string strMessage, int iLevel) {
            if (iLevel <= intLogLevel) {
                try {
                    if (strLog != null) {
						strMessage = DateTime.Now.ToString() + " " + strMessage;
                        StreamWriter sw = new StreamWriter(strLog, true);
                        sw.WriteLine(strMessage);
                        sw.Close();
                    }
                } catch (Exception e) { 
                }
            }
        }

        /// <summary>
        /// Names for the integer levels passed to WriteLog; callers in this class pass the raw
        /// numbers 0, 1 and 2.
        /// </summary>
        public enum Log_Level : int {
            Log_Standard = 0,
            Log_Detailed = 1,
            Log_Verbose = 2,
            Log_Trace = 3
        }

		/// <summary>
		/// Logs on with the given credentials, duplicates the token at impersonation level 2 and
		/// impersonates it on the current thread. It returns true only when a context is obtained,
		/// and closes any handles it opened on both success and failure.
		/// </summary>
		private bool impersonateValidUser(String userName, String domain, String password)
		{
			WindowsIdentity tempWindowsIdentity;
			IntPtr token = IntPtr.Zero;
			IntPtr tokenDuplicate = IntPtr.Zero;

			if (RevertToSelf())
			{
				if (LogonUserA(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token) != 0)
				{
					if (DuplicateToken(token, 2, ref tokenDuplicate) != 0)
					{
						tempWindowsIdentity = new WindowsIdentity(tokenDuplicate);
						impersonationContext = tempWindowsIdentity.Impersonate();
						if (impersonationContext != null)
						{
							CloseHandle(token);
							CloseHandle(tokenDuplicate);
							return true;
						}
					}
				}
			}
			if (token != IntPtr.Zero)
			{
				CloseHandle(token);
			}
			if (tokenDuplicate != IntPtr.Zero)
			{
				CloseHandle(tokenDuplicate);
			}
			return false;
		}

		/// <summary>
		/// Ends the impersonation started by impersonateValidUser; call it only after that returned
		/// true, since the context is otherwise unset.
		/// </summary>
		private void undoImpersonation()
		{
			impersonationContext.Undo();
		}

		/// <summary>
		/// Empty input returns "" without calling the crypto object; anything else is decrypted
		/// with the shared diCrypt. An exception is logged and gives "".
		/// </summary>
		public static string StringDecrypt(string sIn)
		{
			string strRet = "";
			try
			{
				if (sIn == "")
				{
					strRet = "";
				}
				else
				{
					strRet = diCrypt.stringDecrypt(sIn, "");
				}
			}
			catch (Exception er)
			{
				if (strRet == null || strRet == "")
				{
					WriteLog("Error in decryption, Error Information: " + er.Message.ToString(), 0);
				}
			}
			return strRet;
		}

		/// <summary>
		/// Shows the modal dialog with the given prompt, caption and default, and returns its
		/// response after the user closes it.
		/// </summary>
		public static string InputBox(string prompt, string title, string defaultValue)
		{
			InputBoxDialog diaInputBox = new InputBoxDialog();
			diaInputBox.FormPrompt = prompt;
			diaInputBox.FormCaption = title;
			diaInputBox.DefaultValue = defaultValue;
			diaInputBox.ShowDialog();
			String returnValue = diaInputBox.InputResponse;
			diaInputBox.Close();
			return returnValue;
		}

		/// <summary>
		/// Reads two values from the Settings key: strKey as a flag (true only for "true",
		/// case-insensitive) and strKey + "Path" as the folder. Passing "X" reads X and XPath. Any
		/// missing key or value returns false with an empty path.
		/// </summary>
		public static bool GetLocalBackupPath(ref string strPath, string strKey)
		{
			bool bRet = false;
			string strB;
			try
			{
				RegistryKey RegKey = Registry.LocalMachine;
				RegistryKey Key = RegKey.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Settings");
				try
				{
					strB = Key.GetValue(strKey).ToString();
					if (strB.ToLower() == "true")
					{
						bRet = true;
					}
					else
					{
						bRet = false;
					}
					strPath = Key.GetValue(strKey + "Path").ToString();
				}
				catch (Exception er)
				{
					bRet = false;
					strPath = "";
				}
			}
			catch (Exception er)
			{

			}

			return bRet;

		}
		#endregion

	}
}
