/*
 * Keeps a queue of restore entries and fetches their backup files, from local or cloud folders on
 * disk or over FTP. Entries go on a main list or a separate base list, the getNext methods pick
 * the next entry by its Status and flags, and the caller sets RestoreClass to that entry before
 * RestoreFTP or RestoreBaseFTP update its status and the shared counters. Before any transfer,
 * SetFtpProperties applies registry settings and ConnectToServer logs in. UpdateLocations or
 * GetOverrideVaues decide whether local and cloud copies are checked first, using a per-file
 * location string from the catalog database or an optional INI file. The FTP client, current
 * entry, counters and location flags are instance state shared by these calls, while bSChecked is
 * static and shared by every instance.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Runtime.Remoting;
using RBSysLibNet82;

namespace Restore.UIControls
{
	public class colRestore
	{	

		/// <summary>
		/// Main list of cRestore entries. Add keeps store names unique in it, and the file count
		/// and restore size follow each Add, Remove and Clear.
		/// </summary>
		private ArrayList mColRestore;
        /// <summary>
        /// Base download list. AddBaseDownload fills it without any duplicate check,
        /// getNextBaseDownload and BaseCount read it, and Clear leaves it as it is.
        /// </summary>
        private ArrayList mBaseColRestore;
        
		/// <summary>
		/// Static, so one value is seen by every instance; SChecked reads and writes it.
		/// </summary>
		public static bool bSChecked;
        #region Private variables
        /// <summary>
        /// Sum of OrigSize over the entries counted into the main list, raised by Add and lowered
        /// by Remove.
        /// </summary>
        private double	dblRestoreSize;
        private double	dblRestoredSize;
        /// <summary>
        /// Bytes of entries given up on, added by RestoreFTP when an entry reaches the retry limit.
        /// </summary>
        private double	dblNotRestoredSize;
        private long	lngRestoreFile;
		#endregion

		#region FTP protocol support


		public string strBackupLoc="";
		public string strBackupLocLog="";

		public string strLocalTransferPath="";
		public string strCSPath="";
        private string strC2DPath = "";

        public string path;
		public string sOverrideLocalPath="";
		public string sOverrideCloudPath="";
		public string sOverrideBackupLoc="";	

		public bool bServer;
		public bool bLocal;
		public bool bCloud;
		public bool bC2D;
		private long lngDownloadSize;

		[DllImport ("kernel32", CharSet=CharSet.None, ExactSpelling=false)]
		static extern int GetPrivateProfileString(String section,  
			String key, String def, StringBuilder retVal,
			int size, String filePath);

		private DartFtp.FtpClass ftp;
		/// <summary>
		/// Client used for every FTP call here. It is created and wired in the constructor, and
		/// ReleaseFTPComponent disposes it.
		/// </summary>
		private Dart.PowerTCP.Ftp.Ftp ftpClient;
        /// <summary>
        /// Last error text. The FTP methods set it, FtpError reads it, and DownloadFile empties it
        /// at the start of each pass.
        /// </summary>
        private string sFtpError;

		private bool		gbSecuredLogin;
		/// <summary>
		/// Timeout in seconds from the registry; SetFtpProperties raises it to at least 30 before
		/// converting it to milliseconds.
		/// </summary>
		private int			gFTPTimeout;

		private int			gintFirewall;
		private string		gstrFWHost;
		private string		gstrFWLogin;
		private string		gstrFWPass;
		private int			glngFWPort;

		/// <summary>
		/// Remote base directory for downloads. ConnectToServer sets it to the root, and
		/// DownloadFile puts it in front of every remote path.
		/// </summary>
		private string		sFTPDirectory;
		private string		sUsername;
		private string		sPassword;
		private string		sAccount;
		private string		sPatchRefpath;
		private string		sRefPath;
		/// <summary>
		/// These defaults stand until LoadRegValues runs. After that only UseAccount and
		/// SendVersion stay true when their registry value is missing; the others read as false.
		/// </summary>
		private bool		gbForcePassive	= true;
		private bool		gbUseAccount	= true;
		private bool		gbUsePassive	= true;
		private bool		mbLoginSendVersion	= true;
		/// <summary>
		/// Last 220 greeting text, stored by ConnectToServer or ftp_Progress and searched for the
		/// key marker during login.
		/// </summary>
		private	string      welcomMess;

		private string		mFTPReplyCode;
		private string		mFTPReplyString;

		#endregion

		/// <summary>
		/// Catalog connection. GetBackupLoc replaces it with a new object on each call, and
		/// InitiateConnection replaces it again with an opened one.
		/// </summary>
		private OleDbConnection oleDB;
		/// <summary>
		/// Built once by InitiateConnection while still null, then reused; setting ConnectionString
		/// beforehand skips the build.
		/// </summary>
		private string _ConnString = null;
		private int intDBType = 0;
		private string sDBDatabase;
		private string sDBServer;
		private string sDBUser;
		private string sDBPass;
        public string _DBPath = null;

        private long lngLongPathID = 0;
		/// <summary>
		/// Set by GetOverrideVaues when an override path was applied; UpdateLocations then takes
		/// the override folders in place of the registry ones.
		/// </summary>
		public bool bflagOverride = false;
		/// <summary>
		/// 2 after a local override and 3 after a cloud one; when both apply 3 wins, so only the
		/// cloud path is logged.
		/// </summary>
		public int iflagOverride = 0;
		public bool bOverrideLocal = false;
		public bool bOverrideCloud = false;

        public static bool SChecked
        {
            get
            {
                return bSChecked;
            }
            set
            {
                bSChecked = value;
            }
        }

        /// <summary>
        /// Creates both empty lists and the FTP client and hooks its events. The ConnectedChanged
        /// and Trace handlers do nothing, EndGet appends finished asynchronous data, and Progress
        /// feeds the current entry's DownloadCompleted.
        /// </summary>
        public colRestore()
        {
            mColRestore = new ArrayList();
            mBaseColRestore = new ArrayList();
            ftpClient = new Dart.PowerTCP.Ftp.Ftp();
            ftpClient.ConnectedChanged += new EventHandler(ftpClient_ConnectedChanged);
            ftpClient.EndGet += new Dart.PowerTCP.Ftp.FileEventHandler(ftpClient_EndGet);
            ftpClient.Progress += new Dart.PowerTCP.Ftp.FtpProgressEventHandler(ftpClient_Progress);
            ftpClient.Trace += new Dart.PowerTCP.Ftp.SegmentEventHandler(ftpClient_Trace);
        }
        #region Collection support

        /// <summary>
        /// EntryByStoreName returns the last entry, not null, when no name matches, so the name is
        /// compared again here and an entry is skipped only when its store name is already present.
        /// Example: with A and B held, adding C finds B, the names differ and C is added and
        /// counted; adding B again finds B and does nothing. An empty list gives null and the entry
        /// is added directly.
        /// </summary>
        public void Add(cRestore cRest) 
        {
            cRestore cRestTemp;
            cRestTemp = EntryByStoreName(cRest.StoreName);
            if (cRestTemp != null)
            {
                if (cRestTemp.StoreName != cRest.StoreName)
                {
                    mColRestore.Add(cRest);
                    lngRestoreFile++;
                    dblRestoreSize += cRest.OrigSize;
                }
            }
            else 
            {
                mColRestore.Add(cRest);
                lngRestoreFile++;
                dblRestoreSize += cRest.OrigSize;
            }
        }

        public void AddRestoredBytes(double dblBytes) 
        {
            dblRestoredSize += dblBytes;
        }

        public void AddNotRestoredBytes(double dblBytes) 
        {
            dblNotRestoredSize += dblBytes;
        }

        /// <summary>
        /// Queues an entry on the base list and bumps lngBaseDownloadCount; the same entry can be
        /// queued twice.
        /// </summary>
        public void AddBaseDownload(cRestore cRest) 
        {
            mBaseColRestore.Add(cRest);
            lngBaseDownloadCount++;
        }

        public int Count 
        {
            get 
            {
                return mColRestore.Count;
            }
        }

        public int BaseCount
        {
            get
            {
                return mBaseColRestore.Count;
            }
        }

        /// <summary>
        /// Matches on FileName and DateStamp, then removes cRest itself through ArrayList.Remove,
        /// which compares with Equals, and adjusts the counters by cRest's OrigSize. Breaking right
        /// after the removal stops the enumerator from moving on over the changed list, which
        /// ArrayList would reject with an exception.
        /// </summary>
        public void Remove(cRestore cRest)
        {
            cRestore cRestTemp = null;
            IEnumerator RestI = mColRestore.GetEnumerator();
            while (RestI.MoveNext())
            {
                cRestTemp = (cRestore)RestI.Current;
                if (cRestTemp.FileName == cRest.FileName && cRestTemp.DateStamp == cRest.DateStamp)
                {
                    lngRestoreFile--;
                    dblRestoreSize -= cRest.OrigSize;
                    mColRestore.Remove(cRest);
                    break;
                }
            }
        }

        /// <summary>
        /// The range enumerator covers the one item at Index. ArrayList throws
        /// ArgumentOutOfRangeException when Index is negative or not below Count.
        /// </summary>
        public cRestore EntryByIndex(int Index) 
        {
            cRestore cRestore = null;
            IEnumerator RestI = mColRestore.GetEnumerator(Index, 1);
            if (RestI.MoveNext()) 
            {
                cRestore = (cRestore) RestI.Current;
            }
            return cRestore;
        }

        /// <summary>
        /// Returns the first entry whose FileName equals strFile. With no match it returns the last
        /// entry scanned, and it returns null only when the list is empty. The first MoveNext only
        /// tests for emptiness, and Reset rewinds so the loop also sees the first item.
        /// </summary>
        public cRestore EntryByOrigName(string strFile) 
        {
            cRestore cRest = null;
            IEnumerator RestI = mColRestore.GetEnumerator();
            if (RestI.MoveNext()) 
            {
                RestI.Reset();
                while (RestI.MoveNext())
			    {
                    cRest = (cRestore)RestI.Current;
                    if (cRest.FileName == strFile)
                        break;

			    }
            }
            return cRest;
        }

        /// <summary>
        /// Same scan on StoreName. Add depends on this returning the last entry, not null, when
        /// nothing matches.
        /// </summary>
        public cRestore EntryByStoreName(string strName) 
        {
            cRestore cRest = null;
            IEnumerator RestI = mColRestore.GetEnumerator();
            if (RestI.MoveNext()) 
            {
                RestI.Reset();
                while (RestI.MoveNext())
                {
                    cRest = (cRestore)RestI.Current;
                    if (cRest.StoreName == strName)
                        break;

                }
            }
            return cRest;
        }

        /// <summary>
        /// Empties the main list and zeroes every counter and byte total, including the base
        /// download ones. mBaseColRestore and ExchList keep their items.
        /// </summary>
        public void Clear() 
        {
            mColRestore.Clear();
            lngRestoreFile = 0;
            dblRestoreSize = 0;
            lngRestoreDoneCount = 0;
            lngRErrorCount = 0;
            lngFileInfoCount = 0;
            lngFileInfoDoneCount = 0;
            lngFileInfoErrorCount = 0;
            lngExtractCount = 0;
            dblRestoredSize = 0;
            dblNotRestoredSize = 0;
            lngDownloadDoneCount = 0;
            lngDErrorCount = 0;
            lngBaseDownloadCount = 0;
            lngBaseDownloadDoneCount = 0;
            lngBaseDownloadErrorCount = 0;
        }

        /// <summary>
        /// Picks the first entry whose HasFullInformation is 0, or null when no entry qualifies or
        /// the list is empty.
        /// </summary>
        public cRestore getNextFile()
        {
            cRestore cRest = null;
            cRestore cRestTemp = null;
            cRestore cRestFile = null;
           
            IEnumerator RestI = mColRestore.GetEnumerator();
            if (RestI.MoveNext()) 
            {
                RestI.Reset();
                while (RestI.MoveNext())
			    {
                    cRest = (cRestore)RestI.Current;
                    if (cRest.HasFullInformation == 0)
                    {
                        cRestFile = cRest;
                        break;
                    }
 			    }
            }
            if (cRestFile == null && cRestTemp != null) 
            {
                cRestFile = cRestTemp;
            }
            return cRestFile;
        }

        /// <summary>
        /// First entry with Status 0 and HasFullInformation above 0. RestoreFTP sets Status to 1
        /// while working, 2 on success, back to 0 for a retry and 5 after the last failure, so a
        /// retried entry comes back here and a failed one does not.
        /// </summary>
        public cRestore getNextDownload() 
        {
            cRestore cRest = null;
            cRestore cRestTemp = null;
            cRestore cRestFile = null;

            IEnumerator RestI = mColRestore.GetEnumerator();
            if (RestI.MoveNext())
            {
                RestI.Reset();
                while (RestI.MoveNext())
                {
                    cRest = (cRestore)RestI.Current;
                    if (cRest.Status == 0 && cRest.HasFullInformation > 0)
                    {
                        cRestFile = cRest;
                        break;
                    }
                }
            }
            if (cRestFile == null && cRestTemp != null)
            {
                cRestFile = cRestTemp;
            }
            return cRestFile;
        }

        /// <summary>
        /// Base-list counterpart, except that it also returns entries with Status 1, so an entry
        /// whose fetch started and did not finish can be picked again.
        /// </summary>
        public cRestore getNextBaseDownload() 
        {
            cRestore cRest = null;
            cRestore cRestTemp = null;

            IEnumerator RestI = mBaseColRestore.GetEnumerator();
            if (RestI.MoveNext()) 
            {
                RestI.Reset();
                while (RestI.MoveNext()) 
                {
                    cRest = (cRestore)RestI.Current;
                    if (cRest.Status == 0 || cRest.Status == 1)
                    {
                        cRestTemp = cRest;
                        break;
                    }
                }
            }
            return cRestTemp;
        }

        /// <summary>
        /// First entry in Status 2, the state RestoreFTP sets after a successful download, whose
        /// ExtractinProgress is false.
        /// </summary>
        public cRestore getNextExtract() 
        {
            cRestore cRest = null;
            cRestore cRestTemp = null;
            cRestore cRestFile = null;

            IEnumerator RestI = mColRestore.GetEnumerator();
            if (RestI.MoveNext())
            {
                RestI.Reset();
                while (RestI.MoveNext())
                {
                    cRest = (cRestore)RestI.Current;
                    if (cRest.Status == 2 && cRest.ExtractinProgress == false)
                    {
                        cRestFile = cRest;
                        break;
                    }
                }
            }
            if (cRestFile == null && cRestTemp != null)
            {
                cRestFile = cRestTemp;
            }
            return cRestFile;
        }
        /// <summary>
        /// Update the status of the exchange item which has been downloaded or extracted.
        /// </summary>
        public void UpdateExchItems(string strExchItem, string sStatus, int intStatus) 
        {
            // Every entry with that exchange item gets the new status and sub-status, not just the
            // first one found.
            cRestore cRest = null;

            IEnumerator RestI = mColRestore.GetEnumerator();
            if (RestI.MoveNext())
            {
                RestI.Reset();
                while (RestI.MoveNext())
                {
                    cRest = (cRestore)RestI.Current;
                    if (cRest.ExchangeItem == strExchItem)
                    {   
                        cRest.SubStatus = sStatus;
                        cRest.Status = intStatus;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same change for each name in ExchList, so entries whose exchange item is not
        /// on that list are left alone.
        /// </summary>
        public void UpdateAllExchItems(string sStatus, int intStatus)
        {
            foreach (string strExchItem in ExchList)
            {
                foreach (cRestore cRest in mColRestore)
                {
                    if (cRest.ExchangeItem == strExchItem)
                    {
                        cRest.SubStatus = sStatus;
                        cRest.Status = intStatus;
                    }
                }
            }
        }

        /// <summary>
        /// Get the file name of the entry denoted by the exchange item
        /// </summary>
        public string ExchStoreName(string strExchItem)
        {
            // Returns the FileName of the first matching entry, not its StoreName, or an empty
            // string when no entry matches.
            string strStoreName = "";                   
            foreach (cRestore cRest in mColRestore)
            {
                if (cRest.ExchangeItem == strExchItem)
                {
                    strStoreName = cRest.FileName;
                    break;
                }
            }
            return strStoreName;
        }


        /// <summary>
        /// Folders searched before FTP. UpdateLocations and GetOverrideVaues fill them, and
        /// RestoreFTP joins them with the entry's sub-folder.
        /// </summary>
        private string sLocalBackupDir;
        private bool bLocalBackup;
        private string sCSBackupDir;
        private bool bCSBackup;
        #endregion
        /// <summary>
        /// The entry that RestoreFTP, RestoreBaseFTP, DownloadFile and the progress handlers all
        /// work on; it must be set through RestoreClass before those run.
        /// </summary>
        private cRestore cCurrRestore;

        public cRestore RestoreClass
        {
            set
            {
                cCurrRestore = value;
            }
            get
            {
                return cCurrRestore;
            }
        }

        /// <summary>
        /// Sets the limit shared by all entries, 5 by default, that each entry's own
        /// DownloadRetryCount is compared with.
        /// </summary>
        public int DownloadRetryCount 
        {
            set 
            {
                this.intDownloadRetryCount = value;
            }
            get
            {
                return intDownloadRetryCount;
            }
        }

        public double RestoreSize 
        {
            get 
            {
                return dblRestoreSize;
            }
        }

        public double RestoredSize
        {
            get
            {
                return dblRestoredSize;
            }
        }

        public double NotRestoredSize
        {
            get
            {
                return dblNotRestoredSize;
            }
        }

        public long FileCount 
        {
            get 
            {
                return lngRestoreFile;
            }
        }

        public long DownloadDoneCount 
        {
            set 
            {
                lngDownloadDoneCount = value;
            }
            get
            {
                return lngDownloadDoneCount;
            }
        }
        public void IncrementDownloadCount() 
        {
            lngDownloadDoneCount++;
        }
        
        public long BaseDownloadDoneCount
        {
            set
            {
                lngBaseDownloadDoneCount = value;
            }
            get
            {
                return lngBaseDownloadDoneCount;
            }
        }
        public void IncrementBaseDownloadCount()
        {
            lngBaseDownloadDoneCount++;
        }

        public long RestoreDoneCount
        {
            set
            {
                lngRestoreDoneCount = value;
            }
            get
            {
                return lngRestoreDoneCount;
            }
        }
        public void IncrementRestoreCount()
        {
            lngRestoreDoneCount++;
        }

        public long RestoreErrorCount
        {
            set
            {
                lngRErrorCount = value;
            }
            get
            {
                return lngRErrorCount;
            }
        }
        public void IncrementRestoreErrorCount()
        {
            lngRErrorCount++;
        }

        public long DownloadErrorCount 
        {
            set 
            {
                lngDErrorCount = value;
            }
            get 
            {
                return lngDErrorCount;
            }
        }

        public string LocalBackupDir
        {
            set
            {
                sLocalBackupDir = value;
            }
            get
            {
                return sLocalBackupDir;
            }
        }

        public bool LocalBackup
        {
            set
            {
                bLocalBackup = value;
            }
            get
            {
                return bLocalBackup;
            }
        }

        public string CSBackupDir
        {
            set
            {
                sCSBackupDir = value;
            }
            get
            {
                return sCSBackupDir;
            }
        }
        
        public bool CSBackup
        {
            set
            {
                bCSBackup = value;

            }
            get
            {
                return bCSBackup;
            }
        }

        public void IncrementDownloadErrorCount() 
        {
            lngDErrorCount++;
        }

        public long BaseDownloadErrorCount
        {
            set
            {
                lngBaseDownloadErrorCount = value;
            }
            get
            {
                return lngBaseDownloadErrorCount;
            }
        }
        public void IncrementBaseDownloadErrorCount()
        {
            lngBaseDownloadErrorCount++;
        }
        
        /// <summary>
        /// RestoreFTP and RestoreBaseFTP both clear this flag when they end; setting it to true is
        /// left to the caller.
        /// </summary>
        public bool DownloadinProgress 
        {
            set 
            {
                bDownloadProgress = value;
            }
            get 
            {
                return bDownloadProgress;
            }
        }
        
        /// <summary>
        /// Counts the names on the exchange list, not the entries that carry them.
        /// </summary>
        public long ExchRestoreCount() 
        {
            return this.ExchList.Count;
        }

        public void IncrementExtractCount() 
        {
            lngExtractCount++;
        }

        /// <summary>
        /// Stops at zero, so extra decrements do not drive the count negative.
        /// </summary>
        public void DecrementExtractCount() 
        {
            if (lngExtractCount > 0) 
            {
                lngExtractCount--;
            }
        }

        public long ExtractCount 
        {
            set 
            {
                lngExtractCount = value;
            }
            get 
            {
                return lngExtractCount;
            }
        }

        private byte[] bData;
        private byte[] bNewData;

		private System.IO.FileStream	fDownloadStream;
        private string      strFileDownloadName;

		private int				intBufferSize			= 8192;			

		/// <summary>
		/// Names of exchange items queued for processing; AddExchangeItem keeps them unique.
		/// </summary>
		private ArrayList		ExchList				= new ArrayList();
		private System.Exception		exBase;
		private System.Collections.IDictionary	iData;
		private System.Exception		exInner;


		#region To Add Exchangeitem to Download Procedure
        /// <summary>
        /// Adds the name only if it is not already present; the Count check just skips Contains on
        /// an empty list.
        /// </summary>
        public void AddExchangeItem(string strExchItem)
        {
            if (ExchList.Count > 0)
            {
                if (ExchList.Contains(strExchItem) == true)
                    return;
            }
            ExchList.Add(strExchItem);
        }


        /// <summary>
        /// Returns the first queued name without removing it, or null when the list is empty.
        /// </summary>
        public string getExchangeItem()
        {
            if (this.ExchList.Count > 0)
            {
                IEnumerator exchI = this.ExchList.GetEnumerator();
                exchI.MoveNext();
                return (string)exchI.Current;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// ArrayList.Remove drops only the first equal name and does nothing when the name is
        /// absent.
        /// </summary>
        public void RemoveExchangeItem(string strExchItem)
        {
            try
            {
                if (this.ExchList.Count > 0)
                {
                    this.ExchList.Remove(strExchItem);
                }
            }
            catch (System.Exception)
            {
            }
        }


        /// <summary>
        /// Replaces the list instead of clearing it, so a reference taken earlier through
        /// ExchangeList keeps its items.
        /// </summary>
        public void RemoveAllExchangeItems()
        {
            try
            {
                this.ExchList = new ArrayList();
            }
            catch (System.Exception)
            {
            }
        }


		/// <summary>
		/// The setter shares the caller's list, so later changes on either side are seen by both.
		/// </summary>
		public ArrayList ExchangeList
		{
			set
			{
				this.ExchList = value ;
			}
			get
			{
				return this.ExchList;
			}
		}
		#endregion

        /// <summary>
        /// Reports the client's Connected flag. If reading it throws, the message goes into
        /// FtpError and false is returned.
        /// </summary>
        public bool FTPConnected()
        {
            bool bSetting = false;
            try
            {
                bSetting = ftpClient.Connected;
            }
            catch (System.Exception ex)
            {
                this.sFtpError = ex.Message; 
            }
            return bSetting;
        }


        public string FtpError
        {
            get
            {
                return this.sFtpError;
            }
        }
		/// <summary>
		/// Reads the FTP settings from the settings key under HKEY_LOCAL_MACHINE into the fields
		/// above. Values are read only when that key has at least one subkey; otherwise every
		/// default stays. A missing value converts to false, 0 or an empty string through Convert,
		/// except UseAccount and SendVersion, which default to true.
		/// </summary>
		public void LoadRegValues()
		{

			Int32			lngSettingVal;
			string			strSettingVal;
			bool			blnSettingVal;

			Object			obSettingVal;
					
			// A missing settings key leaves SettingKey null, and the next line then throws.
			RegistryKey remoteKey=Registry.LocalMachine;
			RegistryKey SettingKey=remoteKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
			
			if(SettingKey.SubKeyCount>0)
			{

				obSettingVal	= SettingKey.GetValue("ForcePassive");
				blnSettingVal	= Convert.ToBoolean(obSettingVal);

				gbForcePassive	= blnSettingVal;

				obSettingVal	= SettingKey.GetValue("UseAccount");
			    if (obSettingVal == null)
    			{
    				gbUseAccount = true;
                }
                else
                {
				    blnSettingVal	= Convert.ToBoolean(obSettingVal);
				    gbUseAccount	= blnSettingVal;
                }
				
				obSettingVal	= SettingKey.GetValue("SecuredLogin");
				blnSettingVal	= Convert.ToBoolean(obSettingVal);

				gbSecuredLogin	= blnSettingVal;

				// Timeout is in seconds; SetFtpProperties applies the 30-second floor.
				obSettingVal	= SettingKey.GetValue("Timeout");
				lngSettingVal	= Convert.ToInt32(obSettingVal);

				gFTPTimeout		= lngSettingVal;

				obSettingVal	= SettingKey.GetValue("UsePassive");
				blnSettingVal	= Convert.ToBoolean(obSettingVal);

				gbUsePassive	= blnSettingVal;

				obSettingVal	= SettingKey.GetValue("Firewall");
				lngSettingVal	= Convert.ToInt32(obSettingVal);

				gintFirewall	= lngSettingVal;

                obSettingVal	= SettingKey.GetValue("SendVersion");
			    if (obSettingVal == null)
    			{
				    //set default to on
				    mbLoginSendVersion	= true;
                }
                else
                {
				    blnSettingVal	= Convert.ToBoolean(obSettingVal);
				    mbLoginSendVersion	= blnSettingVal;
				}

				obSettingVal	= SettingKey.GetValue("FWHost");
				strSettingVal	= Convert.ToString(obSettingVal);

				gstrFWHost		= strSettingVal;

				obSettingVal	= SettingKey.GetValue("FWLogin");
				strSettingVal	= Convert.ToString(obSettingVal);

				gstrFWLogin		= strSettingVal;

				obSettingVal	= SettingKey.GetValue("FWPass");
				strSettingVal	= Convert.ToString(obSettingVal);

				gstrFWPass		= strSettingVal;

				obSettingVal	= SettingKey.GetValue("FWPort");
				lngSettingVal	= Convert.ToInt32(obSettingVal);

				glngFWPort		= lngSettingVal;

			}
		}

        /// <summary>
        /// Loads the registry settings, then applies the timeout and passive mode to the client.
        /// Example: a registry Timeout of 10 is raised to 30, giving 30000 ms; 120 gives 120000 ms.
        /// </summary>
        public void SetFtpProperties()
		{
			Dart.PowerTCP.Ftp.FtpProxy ftp_proxy = new Dart.PowerTCP.Ftp.FtpProxy();
			
			LoadRegValues();

			if(this.gFTPTimeout<30)
				this.gFTPTimeout=30;
			
			ftpClient.Timeout=this.gFTPTimeout*1000;

			ftpClient.Passive=this.gbUsePassive;
			
			if(gintFirewall==0){
				ftp_proxy.Type=Dart.PowerTCP.Ftp.FtpProxyType.None;
				ftp_proxy.Server="";
				ftp_proxy.ServerPort=0;
				ftp_proxy.Username="";
				ftp_proxy.Password="";
			}
			else
			{
				ftp_proxy.Type=Dart.PowerTCP.Ftp.FtpProxyType.FtpOpen;
				ftp_proxy.Server=gstrFWHost;
				ftp_proxy.ServerPort=glngFWPort;
				ftp_proxy.Username=gstrFWLogin;
				ftp_proxy.Password=gstrFWPass;
			}

		}

		/// <summary>
		/// Abort drops the connection at once instead of closing it in order. The method returns
		/// true in every case.
		/// </summary>
		public bool Disconnect() 
		{
            if (ftpClient.Connected == true)
            {
                  ftpClient.Abort();
            }
			return true;

		}

        /// <summary>
        /// Closes and disposes the client. The constructor is the only place the client is created,
        /// so this ends this instance's FTP use; a failure is kept in FtpError.
        /// </summary>
        public void ReleaseFTPComponent()
        {
            try
            {
                ftpClient.Close();
                ftpClient.Dispose();
            }
            catch (System.Exception e)
            {
                sFtpError = e.Message;
            }
        }

		/// <summary>
		/// Closes only when connected, and returns true then or when already disconnected. A Close
		/// failure is logged and returns false.
		/// </summary>
		public bool Logout() 
		{
			bool bSetting=false;
			try
			{
                if (ftpClient.Connected == true)
                {
                    ftpClient.Close();
                }
                bSetting = true;
			}
			catch (System.Exception e)
			{
				sFtpError	= e.Message;
                Manager.WriteLog("Error in logout, Error: " + sFtpError, 0);
				bSetting	=  false;
			}

			return bSetting;
		}

        /// <summary>
        /// Logs in to strURL on intPort by one of three paths. With UseAccount and SendVersion on,
        /// the user name gets a version suffix, the greeting is read, and the credentials sent
        /// depend on a marker in it. With UseAccount on and SendVersion off, the plain credentials
        /// go through the four-argument Login. With UseAccount off, the client is closed first and
        /// the same plain login runs. Login failures throw into the catch, which records and logs
        /// them and returns false; otherwise the result is true.
        /// </summary>
        public bool ConnectToServer(string strURL, int intPort)
        {

            string sUsername;
            string sPassword;

            bool bSetting = false;
            Dart.PowerTCP.Ftp.Response resp = null;
            string sWelcomMesgetags = null;
            string sMessage = null;
            string sFTPUser = null;
            string sFTPPass = null;
            int iStart;
            Int64 lngSecond;
            Int64 lngFirst;
            cCryptoSys cCrypto = new cCryptoSys();

            // Only Major, Minor and Build are used, so the user name suffix becomes "$V.10.0.3".
            System.Version oVer = new System.Version(10, 0, 3, 0);

            try
            {
                if (this.gbUseAccount == true)
                {
                    if (mbLoginSendVersion)
			        {	
                        sUsername = this.sUsername + "$V." + oVer.Major + "." + oVer.Minor + "." + oVer.Build;
                        if (this.gbSecuredLogin)
                            sPassword = this.sPassword;
                        else
                            sPassword = this.sPassword;

                        // Two characters of value 255 form the marker searched for in the
                        // greeting; a single such character is the fallback marker.
                        char cSpecialChar = (char)255;

                        sWelcomMesgetags = cSpecialChar.ToString();
                        sWelcomMesgetags = sWelcomMesgetags + (char)255;
                        // The greeting is kept only when its code is 220; otherwise welcomMess
                        // keeps whatever it held before.
                        resp = ftpClient.RawConnect(strURL, intPort);
                        if(this.gbForcePassive == true)
                        {
                            ftpClient.Passive = true;                         
                        }
                        if (resp.Code == 220)
                        {
                            welcomMess = resp.Text;
                        }



                        if (welcomMess != null)
                        {
                            iStart = welcomMess.LastIndexOf(sWelcomMesgetags);
                            if (iStart >= 0)
                            {
                                // Takes the text after the two-character marker and drops the
                                // final character. Example: a marker at index 10 in a 20-character
                                // greeting gives Substring(12, 7), characters 12 to 18. That text
                                // must parse as a 64-bit number, or Convert throws into the outer
                                // catch.
                                sMessage = welcomMess.Substring(iStart + 2, welcomMess.Length - iStart - 3);

                                lngFirst = Convert.ToInt64(sMessage);
                                lngSecond = lngFirst / 13;
                                // The number is divided by 13 with integer division and the
                                // quotient becomes the key. The user name is encrypted with it and
                                // gets a trailing "x", and the password is encrypted with the same
                                // key.
                                sFTPUser = cCrypto.stringEncrypt(sUsername, Convert.ToString(lngSecond)) + "x";
                                sFTPPass = cCrypto.stringEncrypt(sPassword, Convert.ToString(lngSecond));
                                Login(strURL, intPort, sFTPUser, sFTPPass, sAccount);
                            }
                            else
                            {
                                // With only one marker character, the text starts just after it
                                // and still drops the last character. Example: a marker at index
                                // 10 in 20 characters gives Substring(11, 8). The credentials then
                                // go through DxxDecrypt with the key instead.
                                iStart = welcomMess.LastIndexOf(cSpecialChar);
                                if (iStart >= 0)
                                {
                                    sMessage = welcomMess.Substring(iStart + 1, welcomMess.Length - iStart - 3);

                                    lngFirst = Convert.ToInt64(sMessage);
                                    lngSecond = lngFirst / 13;
                                    sUsername = cCrypto.DxxDecrypt(sUsername, Convert.ToString(lngSecond));
                                    sPassword = cCrypto.DxxDecrypt(sPassword, Convert.ToString(lngSecond));
                                    Login(strURL, intPort, sUsername, sPassword, sAccount);
                                }
                                else if (iStart < 0)
                                {
                                    // No marker at all: the versioned name and the plain password
                                    // are sent.
                                    Login(strURL, intPort, sUsername, sPassword, sAccount);
                                }                              
                            }
  

                        }
                        else
                        {
                            // No 220 greeting was seen, so the versioned name and plain password
                            // are sent.
                            Login(strURL, intPort, sUsername, sPassword, sAccount);
                        }
                    }
                    else
                    {
                        if (this.gbSecuredLogin)
                        {
                            sUsername = this.sUsername;
                            sPassword = this.sPassword;								
                        }
                        else
                        {
                            sUsername = this.sUsername;
                            sPassword = this.sPassword;
                        }

                        if(this.gbForcePassive == true)
                        {
                            ftpClient.Passive = true;
                        }
                        Login(strURL, intPort, sUsername, sPassword);
                    }
                }
                else
                {
                    if (this.gbSecuredLogin)
                    {
                        sUsername = this.sUsername;
                        sPassword = this.sPassword;
                    }
                    else
                    {
                        sUsername = this.sUsername;
                        sPassword = this.sPassword;
                    }
                    if (this.gbForcePassive == true)
                    {
                            ftpClient.Passive = true;
                    }
                        ftpClient.Close();
                        Login(strURL, intPort, sUsername, sPassword);
                }
 

            	// Any path that reaches here without throwing counts as connected, and the remote
            	// directory used by DownloadFile is reset to the root.
            	this.sFTPDirectory = "/";
			    if (this.sFTPDirectory != "")
				    bSetting = true;
                
            }
            catch (System.Exception e)
            {
                sFtpError = e.Message;
                Manager.WriteLog("Error in connecting to server," + e.Message, 0);
            }
            return bSetting;
        }

		/// <summary>
		/// Returns the server's reply text, or null if the command throws. getFtpCode turns null
		/// into a null code, which fails every comparison in Login.
		/// </summary>
		private string SendCommandToServer(string strCommand)
		{
			string		strRply=null;

			try
			{
				strRply	= ftpClient.SendCommand(strCommand);
			}
			catch(System.Exception)
			{
				strRply	= null;
			}

			return strRply;
		}

 		/// <summary>
 		/// Sends REIN, USER, PASS and ACCT in order, requiring 220, 331, 332 and 230 respectively.
 		/// Any other code throws with the reply text, and a 530 after ACCT gets a credentials
 		/// message. After success PWD and SYST are sent, and their failures are swallowed because
 		/// blSetting is already true. Earlier exceptions are rethrown with the same message, so the
 		/// method either returns true or throws.
 		/// </summary>
 		private bool Login(string strURL, int intPort, string sUser, string sPass, string sAcct)
		{
		

			string strRply		= null;
			string strFTPCode	= null;
			bool	blSetting	= false;


			try
			{
				this.ftpClient.Server	= strURL;
				this.ftpClient.ServerPort= intPort;
				this.ftpClient.Username	= sUser;
				this.ftpClient.Password	= sPass;
                this.ftpClient.Account  = sAcct;

                // REIN must answer 220, so a control connection has to be open already.
                strRply = SendCommandToServer("REIN");
                strFTPCode = getFtpCode(strRply);

				if (strFTPCode != "220")
					throw new System.Exception("Server did not respond Properly, Response: " + strRply);

				strRply				= SendCommandToServer("USER " + sUser);
				strFTPCode			= getFtpCode(strRply);

				if (strFTPCode != "331")
					throw new System.Exception("Server did not respond Properly, Response: " + strRply);
				strRply				= SendCommandToServer("PASS " + sPass);
				strFTPCode			= getFtpCode(strRply);

                if (strFTPCode != "332")
					throw new System.Exception("Server did not respond Properly, Response: " + strRply);
				strRply				= SendCommandToServer("ACCT " + sAcct);
				strFTPCode			= getFtpCode(strRply);

				if (strFTPCode != "230")
				{
					if (strFTPCode == "530")
						throw new System.Exception("Please Check the Username, Password and Account Group. Response: " + strRply);
					else
						throw new System.Exception("Server did not respond Properly, Response: " + strRply);
				}
				blSetting = true;
				
				strRply = ftpClient.SendCommand("PWD");
				strRply = ftpClient.SendCommand("SYST");
			}
			catch (Exception ex)
			{
				if (!blSetting) 
				{
					throw new System.Exception(ex.Message);
				}
			}
			
			return blSetting;

		}


		/// <summary>
		/// Same sequence without ACCT: PASS must answer 230 directly. It either returns true or
		/// throws, in the same way.
		/// </summary>
		private bool Login(string strURL,int intPort, string sUser, string sPass)
		{
			string strRply		= null;
			string strFTPCode	= null;
			bool blSetting		= false;

			try
			{
				this.ftpClient.Server	= strURL;
				this.ftpClient.ServerPort= intPort;
				this.ftpClient.Username	= sUser;
				this.ftpClient.Password	= sPass;

                strRply = SendCommandToServer("REIN");
                strFTPCode = getFtpCode(strRply);

                if (strFTPCode != "220")
					throw new System.Exception("Server did not respond Properly, Response: " + strRply);
				strRply				= SendCommandToServer("USER " + sUser);
				strFTPCode			= getFtpCode(strRply);

				
				if (strFTPCode != "331")
					throw new System.Exception("Server did not respond Properly, Response: " + strRply);
				strRply				= SendCommandToServer("PASS " + sPass);
				strFTPCode			= getFtpCode(strRply);

                if (strFTPCode != "230")
					throw new System.Exception("Server did not respond Properly, Response: " + strRply);
				blSetting			= true;

			
				strRply = ftpClient.SendCommand("PWD");
				strRply = ftpClient.SendCommand("SYST");
			}
			catch (Exception ex)
			{
				if (!blSetting) 
				{
					throw new System.Exception(ex.Message);
				}
			}
			
			return blSetting;
		}



		/// <summary>
		/// Reads the three-digit code at the start of a reply, skipping the first three characters
		/// when the reply starts with a carriage return. Example: "331 Password required" gives
		/// "331". A null reply gives null, and a reply too short for the read throws inside, is
		/// logged and also gives null.
		/// </summary>
		private string getFtpCode(string sReply)
		{
            string sFTPCode = null;
			try
			{
				if (sReply != null)
				{
					if (sReply.StartsWith("\r")) 
					{   
						sFTPCode	= sReply.Substring(3,3); 
					}
					else
					{
						sFTPCode = sReply.Substring(0,3);
					}
				}
			}
			catch(System.Exception e)
			{
				Manager.WriteLog("Error in reading FTP reply string, Reply: " + sReply + ", Error:" + e.Message, 0);
				sFTPCode		= null;
			}

			return sFTPCode;
		}

        /// <summary>
        /// Fetches the files for cCurrRestore and sets its Status: 1 while running, 2 on success, 0
        /// to retry, and 5 once the retry limit is reached. For each needed file it looks in the
        /// local folder and then the cloud folder when those are enabled, and otherwise uses
        /// DownloadFile into the Cache folder under RefPath. It ends by clearing the
        /// download-in-progress flag.
        /// </summary>
        public void RestoreFTP(object obj)
        {
            string sHostFile = null;
            string strDownload, sStoreName, sCSStoreName, sCSDownload, sTempDownload = null;
            bool bSetStatus = false;
            bool bBaseDownStatus = false;
            bool bError = false;

            string objPath = null;

            string sFilename = "";
            // Downloads land in the Cache folder under RefPath as the store name plus ".zqx".
            string sCache = Manager.AppendBS(sRefPath) + "Cache";
            Manager.WriteLog("calling RestoreFTP()..", 3);
            Manager.WriteLog("Cloud status : " + bCloud.ToString(), 3);
            Manager.WriteLog("Cloud path : " + sCSBackupDir, 3);
            Manager.WriteLog("Local status : " + bLocal.ToString(), 3);
            Manager.WriteLog("Loal path : " + sLocalBackupDir, 3);
            // Status 1 takes the entry out of getNextDownload's reach until it is set back to 0.
            this.cCurrRestore.Status = 1;
            this.cCurrRestore.SubStatus = "Downloading file from server";
            // PatchType 1 with the base present: sHostFile becomes the base patch name and
            // bSetStatus is set, so the main store-file block below is skipped and only a missing
            // dependent base file is fetched here.
            if (this.cCurrRestore.PatchType == 1)
            {
                if (this.cCurrRestore.bBaseExists == true)
                {
                    sHostFile = this.cCurrRestore.BasePatchName;
                    bSetStatus = true;
                    if (this.cCurrRestore.HasDependentFile == true)
                    {
                        if (this.cCurrRestore.DependentFileExists == false)
                        {
                            // The dependent base is checked in the local and cloud folders under
                            // its own sub-folder. FTP is used only when neither location is
                            // enabled, so an enabled location that lacks the file leaves
                            // bBaseDownStatus false and marks the run as an error.
                            if(this.cCurrRestore.bStoreName != "" && this.cCurrRestore.bStoreName != null)
                            {
                                sCSStoreName = this.cCurrRestore.bStoreName;
                                sCSDownload = sCSStoreName + ".zqx";
                                sTempDownload = Manager.AppendBS(sCache) + sCSDownload;
                                this.cCurrRestore.SubStatus = "Downloading base file from server";
                                sFilename = this.cCurrRestore.FileName;
                                // Keeps only the text after the last backslash, for logs and for
                                // DownloadFile. A name without a backslash stays whole, since
                                // LastIndexOf gives -1 and the substring starts at 0.
                                sFilename = sFilename.Substring(sFilename.LastIndexOf(@"\") + 1);

                                if (this.bLocal)
                                {
                                    if (File.Exists(Path.Combine(Path.Combine(this.sLocalBackupDir, Manager.ReverseFS(this.cCurrRestore.bSubFolder)), sCSStoreName)))
                                    {
                                        bBaseDownStatus = true;
                                        this.cCurrRestore.BaseLocalFile = true;
                                        this.cCurrRestore.LocalPath = sLocalBackupDir;
                                        Manager.WriteLog("File restored - " + sFilename, 0);
                                    }
                                    else
                                    {
                                        Manager.WriteLog("File not exist in the local path - " + sFilename, 0);
                                    }
                                }
                                if (this.bCloud)
                                {
                                    if (File.Exists(Path.Combine(Path.Combine(this.sCSBackupDir, Manager.ReverseFS(this.cCurrRestore.bSubFolder)), sCSStoreName)))
                                    {
                                        this.cCurrRestore.BaseCSFile = true;
                                        bBaseDownStatus = true;
                                        this.cCurrRestore.CloudPath = sCSBackupDir;
                                        Manager.WriteLog("File restored - " + sFilename, 0);
                                    }
									else
                                    {
                                        Manager.WriteLog("File not exist in the cloud path - " + sFilename, 0);
                                    }
                                }
                                if (!this.bLocal && !this.bCloud)
                                {
                                    bBaseDownStatus = DownloadFile(sTempDownload, sCSStoreName, this.cCurrRestore.bSubFolder, this.cCurrRestore.bPrepSize, sFilename);
                                }
                                if (bBaseDownStatus == false)
                                {
                                    bError = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        bBaseDownStatus = true;
                    }
                }
            }
            else if (this.cCurrRestore.PatchType == 2)
            {
                // PatchType 2 uses PatchName, or BasePatchName when the base exists; only the
                // latter sets bSetStatus and skips the main block. With only PatchName, the block
                // below replaces sHostFile with the cache path.
                if (this.cCurrRestore.bPatchExists == true)
                {
                    sHostFile = this.cCurrRestore.PatchName;
                    if (this.cCurrRestore.bBaseExists == true)
                    {
                        sHostFile = this.cCurrRestore.BasePatchName;
                        bSetStatus = true;
                    }
                }
            }
            // Main block, which fetches the entry's own store file. Unlike the base fetch, FTP is
            // also tried when an enabled local or cloud folder lacks the file.
            if (bSetStatus == false)
            {
                sStoreName = this.cCurrRestore.StoreName;
                strDownload = sStoreName + ".zqx";
                sHostFile = Manager.AppendBS(sCache) + strDownload;
                sFilename = this.cCurrRestore.FileName;
                sFilename = sFilename.Substring(sFilename.LastIndexOf(@"\") + 1);
                if (this.bLocal == true)
                {
                    // The path joins the local folder, the entry's sub-folder after
                    // Manager.ReverseFS, and the store name. A hit records LocalFile and LocalPath
                    // on the entry.
                    if (File.Exists(Path.Combine(Manager.AppendBS(sLocalBackupDir) + Manager.ReverseFS(this.cCurrRestore.SubFolder), this.cCurrRestore.StoreName)))
                    {
                        bSetStatus = true;
                        this.cCurrRestore.LocalFile = true;
                        this.cCurrRestore.LocalPath = sLocalBackupDir;
                        Manager.WriteLog("File restored - " + sFilename, 0);
                    }
                    else
                    {
                        Manager.WriteLog("File not exist in the local path - " + sFilename, 0);
                    }
                }
                // Cloud is checked even after a local hit, so a file found in both places sets
                // both sets of flags.
                if (this.bCloud == true)
                {
                    if (File.Exists(Path.Combine(Manager.AppendBS(sCSBackupDir) + Manager.ReverseFS(this.cCurrRestore.SubFolder), this.cCurrRestore.StoreName)))
                    {
                        bSetStatus = true;
                        this.cCurrRestore.CSFile = true;
                        this.cCurrRestore.CloudPath = sCSBackupDir;
                        Manager.WriteLog("File restored - " + sFilename, 0);
                    }
                    else
                    {
                        Manager.WriteLog("File not exist in the cloud path - " + sFilename, 0);
                    }
                }
                if (this.bLocal == true || this.bCloud == true)
                {
                    if (bSetStatus == false)
                    {
                        bSetStatus = DownloadFile(sHostFile, sStoreName, this.cCurrRestore.SubFolder, this.cCurrRestore.PrepSize, sFilename);
                    }
                }
                else
                {
                    bSetStatus = DownloadFile(sHostFile, sStoreName, this.cCurrRestore.SubFolder, this.cCurrRestore.PrepSize, sFilename);
                }
                // Patch entries and entries with a dependent file also need their base unless it
                // already exists. A missing bStoreName sets bBaseDownStatus false without raising
                // bError, so success then rests on bSetStatus alone.
                if (this.cCurrRestore.PatchType == 2 || this.cCurrRestore.HasDependentFile == true)
                {
                    if (this.cCurrRestore.bBaseExists == false)
                    {
                        //Now let's download the base file
                        if (this.cCurrRestore.bStoreName != "" && this.cCurrRestore.bStoreName != null)
                        {

                            sCSStoreName = this.cCurrRestore.bStoreName;
                            sCSDownload = sCSStoreName + ".zqx";
                            sTempDownload = Manager.AppendBS(sCache) + sCSDownload;
                            this.cCurrRestore.SubStatus = "Downloading base file from server";
                            if (this.bLocal == true)
                            {
                                if (File.Exists(Path.Combine(Manager.AppendBS(sLocalBackupDir) + Manager.ReverseFS(this.cCurrRestore.bSubFolder), sCSStoreName)))
                                {
                                    bBaseDownStatus = true;
                                    this.cCurrRestore.BaseLocalFile = true;
                                    this.cCurrRestore.LocalPath = sLocalBackupDir;
                                    Manager.WriteLog("File restored - " + sFilename, 0);
                                }
                                else
                                {
                                    Manager.WriteLog("File not exist in the local path - " + sFilename, 0);
                                }
                            }
                            if (this.bCloud == true)
                            {
                                if (File.Exists(Path.Combine(Manager.AppendBS(sCSBackupDir) + Manager.ReverseFS(this.cCurrRestore.bSubFolder), sCSStoreName)))
                                {
                                    bBaseDownStatus = true;
                                    this.cCurrRestore.BaseCSFile = true;
                                    this.cCurrRestore.CloudPath = sCSBackupDir;
                                    Manager.WriteLog("File restored - " + this.cCurrRestore.FileName, 0);
                                }
                                else
                                {
                                    Manager.WriteLog("File not exist in the cloud path - " + sFilename, 0);
                                }
                            }
                            if (this.bLocal == false && this.bCloud == false)
                            {
                                bBaseDownStatus = DownloadFile(sTempDownload, sCSStoreName, this.cCurrRestore.bSubFolder, this.cCurrRestore.bPrepSize, sFilename);
                            }
                            if (bBaseDownStatus == false)
                            {
                                bError = true;
                            }
                        }
                        else
                        {
                            bBaseDownStatus = false;
                        }
                    }
                }
            }

            // Success needs the main file and no base-file error. Example: a store file found
            // locally with a dependent base missing from every place gives bSetStatus true and
            // bError true, so the entry goes to the retry path.
            if (bSetStatus == true && bError == false)
            {
                this.IncrementDownloadCount();
                this.cCurrRestore.SubStatus = "File downloaded from server.";
                this.cCurrRestore.Status = 2;
            }
            else
            {
                // The file checked is the base cache file for patch or dependent entries and the
                // main cache path otherwise. Both branches add one to the entry's retry count.
                // With the default limit of 5, the fifth failure sets Status 5, adds OrigSize to
                // the not-restored total and counts one download error and one restore error;
                // earlier failures set Status 0.
                if (this.cCurrRestore.PatchType == 2 || this.cCurrRestore.HasDependentFile == true)
                {
                    objPath = sTempDownload;
                }
                else
                {
                    objPath = sHostFile;
                }
                if (File.Exists(objPath))
                {
                    this.cCurrRestore.DownloadRetryCount = this.cCurrRestore.DownloadRetryCount + 1;
                    if (this.cCurrRestore.DownloadRetryCount >= this.intDownloadRetryCount)
                    {
                        this.IncrementDownloadErrorCount();
                        this.IncrementRestoreErrorCount();
                        this.AddNotRestoredBytes(this.cCurrRestore.OrigSize);
                        this.cCurrRestore.SubStatus = "Error in downloading file from server.";
                        this.cCurrRestore.Status = 5;
                    }
                    else
                    {
                        this.cCurrRestore.Status = 0;
                    }
                }
                else
                {
                    this.cCurrRestore.DownloadRetryCount = this.cCurrRestore.DownloadRetryCount + 1;
                    // With no partial file on disk, a StopDownload flag set by a 550 reply in
                    // DownloadFile fails the entry at once, without waiting for the limit.
                    if (this.cCurrRestore.DownloadRetryCount >= this.intDownloadRetryCount || this.cCurrRestore.StopDownload == true)
                    {
                        this.IncrementDownloadErrorCount();
                        this.IncrementRestoreErrorCount();
                        this.AddNotRestoredBytes(this.cCurrRestore.OrigSize);
                        this.cCurrRestore.SubStatus = "Error in downloading file from server.";
                        this.cCurrRestore.Status = 5;
                    }
                    else
                    {
                        this.cCurrRestore.Status = 0;
                    }
                }
            }
            this.bDownloadProgress = false;
        }

        /// <summary>
        /// Same idea as RestoreFTP, but for an entry on the base download list. Each failed call
        /// counts one retry, and the entry fails (Status 5) once the retry limit is reached.
        /// </summary>
        public void RestoreBaseFTP(object obj)
        {
            
            string sStoreName = null;
            string sHostFile = null;
            string sDownload = null;
            bool bSetStatus = false;
            string sFilename = "";
            string sCache = Manager.AppendBS(sRefPath) + "Cache";
            Manager.WriteLog("calling RestoreBaseFTP()..", 3);
            Manager.WriteLog("Cloud status : " + bCloud.ToString(), 3);
            Manager.WriteLog("Cloud path : " + sCSBackupDir, 3);
            Manager.WriteLog("Local status : " + bLocal.ToString(), 3);
            Manager.WriteLog("Loal path : " + sLocalBackupDir, 3);
            // Works on the entry's base store name, sub-folder and prepared size, not on its own.
            sStoreName = this.cCurrRestore.bStoreName;
            sHostFile = sStoreName + ".zqx";
            sDownload = Manager.AppendBS(sCache) + sHostFile;

            this.cCurrRestore.SubStatus = "Downloading base file from server";
            sFilename = this.cCurrRestore.FileName;
            sFilename = sFilename.Substring(sFilename.LastIndexOf(@"\") + 1);
            Manager.WriteLog("calling RestoreBaseFTP()..",0);
            // Local and then cloud are checked. Unlike RestoreFTP's main block, FTP is used only
            // when neither location is enabled, so an enabled location missing the file fails this
            // attempt.
            if (this.bLocal && (bSetStatus == false))
            {
                if (File.Exists(Path.Combine(Manager.AppendBS(sLocalBackupDir) + Manager.ReverseFS(this.cCurrRestore.bSubFolder), sStoreName)))
                {
                    bSetStatus = true;
                    this.cCurrRestore.BaseLocalFile = true;
                    this.cCurrRestore.LocalPath = sLocalBackupDir;
                    Manager.WriteLog("File restored - " + sFilename, 0);
                }
                else
                {
                    Manager.WriteLog("File not found - " + sFilename, 0);
                }
            }
            if (this.bCloud == true)
            {
                if (File.Exists(Path.Combine(Manager.AppendBS(sCSBackupDir) + Manager.ReverseFS(this.cCurrRestore.bSubFolder), sStoreName)))
                {
                    bSetStatus = true;
                    this.cCurrRestore.BaseCSFile = true;
                    this.cCurrRestore.CloudPath = sCSBackupDir;
                    Manager.WriteLog("File restored - " + sFilename, 0);
                }
                else
                {
                    Manager.WriteLog("File not found - " + sFilename, 0);
                }
            }
            if (this.bLocal == false && this.bCloud == false && (bSetStatus == false))
            {
                bSetStatus = DownloadFile(sDownload, sStoreName, this.cCurrRestore.bSubFolder, this.cCurrRestore.bPrepSize, sFilename);
            }
            // Success counts a base download and sets Status 2. Failure touches only the base
            // error counter and the entry's retry count, not the restore error totals or the
            // not-restored bytes.
            if (bSetStatus == true)
            {
                this.IncrementBaseDownloadCount();
                this.cCurrRestore.Status = 2;
            }
            else
            {
                if (File.Exists(sDownload))
                {
                    this.cCurrRestore.DownloadRetryCount = this.cCurrRestore.DownloadRetryCount + 1;
                    if (this.cCurrRestore.DownloadRetryCount >= this.intDownloadRetryCount)
                    {
                        this.IncrementBaseDownloadErrorCount();
                        this.cCurrRestore.Status = 5;
                    }
                    else
                    {
                        this.cCurrRestore.Status = 0;
                    }
                }
                else
                {
                    this.cCurrRestore.DownloadRetryCount = this.cCurrRestore.DownloadRetryCount + 1;
                    if (this.cCurrRestore.DownloadRetryCount >= this.intDownloadRetryCount)
                    {
                        this.IncrementBaseDownloadErrorCount();
                        this.cCurrRestore.Status = 5;
                    }
                    else
                    {
                        this.cCurrRestore.Status = 0;
                    }
                }
            }
            this.bDownloadProgress = false;
        }

        /// <summary>
        /// Downloads the remote file, the FTP directory plus sub-folder plus sHostFile, to
        /// sDownload in binary mode with Restart set, so an existing partial file is resumed. The
        /// loop repeats while the bytes held stay below dblCompSize and each Get still brings
        /// bytes. Any exception ends with false after logging, with a Logout for a protocol error
        /// without a 550 reply and for most other errors. After the loop, true is returned only if
        /// the local file exists.
        /// </summary>
        private bool DownloadFile(string sDownload, string sHostFile, string sSubFolder, double dblCompSize, string sOriFileName)
		{
			string			strError		= null;
			long			lngFileLength	= 0;
            string objPath = null;
            Dart.PowerTCP.Ftp.FtpFile ftpresult = null;

			while(true)
			{
                sFtpError ="";
				Manager.WriteLog("calling DownloadFile()..", 3);
                try
                {
                    // Bytes already on disk; a failure to read the length counts as zero.
                    if (File.Exists(sDownload)) 
                    {
                        System.IO.FileInfo objInfo = new System.IO.FileInfo(sDownload);
                        lngFileLength = objInfo.Length;
				    }			
                }
                catch (Exception)
                {
                    lngFileLength = 0;
                }
                try
                {
                    ftpClient.FileType = Dart.PowerTCP.Ftp.FileType.Binary;
                    sFtpError = "";
                    ftpClient.Restart = true;
                    if (sSubFolder == "")
                    {
                        objPath = Manager.AppendFS(this.sFTPDirectory, sSubFolder) + sHostFile;
                    }
                    else
                    {
                        if (sHostFile.StartsWith("/"))
                        {
                            objPath = Manager.AppendFS(this.sFTPDirectory, sSubFolder) + sHostFile;
                        }
                        else
                        {
                            objPath = Convert.ToString(Manager.AppendFS(this.sFTPDirectory, sSubFolder) + sHostFile);
                        }
                    }
                    ftpresult = ftpClient.Get(objPath, sDownload);
                    // Example: 400 bytes on disk and a Get that brings 300 give 700; with
                    // dblCompSize 1000 the loop runs again, and the next pass measures the length
                    // afresh from the file.
                    lngFileLength = lngFileLength + ftpresult.Count;
                    Manager.WriteLog("File transferred - " + sOriFileName + ", CompSize: " + dblCompSize.ToString() + " ,Length: " + lngFileLength.ToString(), 0);
                    // A short transfer loops straight back without logging out, as long as the Get
                    // brought new bytes; one that brings none ends the loop.
                    if (lngFileLength < Convert.ToInt64(dblCompSize) && ftpresult.Count > 0)
                    {
                        Manager.WriteLog("File transferred - " + sOriFileName + ", CompSize: " + dblCompSize.ToString() + " ,Length" + lngFileLength.ToString(), 0);
                        continue;
                    }
                }
                catch (Dart.PowerTCP.Ftp.ProtocolException fe)
                {

                    if (ftpresult != null)
                    {
                        Manager.WriteLog("File transferred, CompSize: " + dblCompSize.ToString() + " ,Length" + ftpresult.Length.ToString() + " ,Count:" + ftpresult.Count.ToString(), 0);
                    }

                    if (sFtpError == "")
                    {
                        sFtpError = fe.Message + ", Source: " + fe.Source;
                    }
                    // The error text is scanned line by line. A line "Response: 550..." sets
                    // StopDownload, which makes RestoreFTP fail the entry at once; in that case
                    // the error goes into SubStatus and the client is not logged out.
                    StringReader err_desc = new StringReader(sFtpError);
                    strError = err_desc.ReadLine();
                    while (strError != null)
                    {
                        if (strError.StartsWith("Response: "))
                        {
                            strError = strError.Replace("Response: ", "");
                            if (strError.StartsWith("550"))
                            {
                                cCurrRestore.StopDownload = true;
                            }
                        }

                        strError = err_desc.ReadLine();
                    }

                    if (cCurrRestore.StopDownload == false)
                    {
                        Manager.WriteLog("Error in downloading file from server(Protocol Exception), File: " + cCurrRestore.FileName + " Error=" + sFtpError + " Retrying...", 0);
                        this.Logout();
                    }
                    else
                    {
                        cCurrRestore.SubStatus = this.sFtpError;
                    }

                    return false;
                }
                catch (IOException ie)
                {
                    if (ftpresult != null)
                    {
                        Manager.WriteLog("File transferred, CompSize: " + dblCompSize.ToString() + " ,Length" + ftpresult.Length.ToString() + " ,Count:" + ftpresult.Count.ToString(), 0);
                    }
                    Manager.WriteLog("IOException: "+ie.Message, 0);
                    if (sFtpError == "")
                    {
                        sFtpError = ie.Message + ", Source: " + ie.Source;
                    }
                    Manager.WriteLog("Error in downloading file from server(IO Exception), File: " + cCurrRestore.FileName + " Error=" + sFtpError, 0);
                    return false;
                }
				catch (System.Exception e)
				{
                    if (ftpresult != null)
                    {
                        Manager.WriteLog("File transferred, CompSize: " + dblCompSize.ToString() + " ,Length" + ftpresult.Length.ToString() + " ,Count:" + ftpresult.Count.ToString(), 0);
                    }
                    if (sFtpError == "")
                    {
                        sFtpError = e.Message + ", Source: " + e.Source;
                    }
                    Manager.WriteLog("Error in downloading file from server, File: " + cCurrRestore.FileName + " Error=" + sFtpError + " Retrying...", 0);
					strError = sFtpError;
					StringReader err_desc = new StringReader(strError);
					// A first line that starts with the forcibly-closed message returns without a
					// Logout; any other error logs out first.
					if((strError=err_desc.ReadLine()).StartsWith("An existing connection was forcibly closed"))
					{
						return false;	
					}

                    this.Logout();
					return false;
				}

				break;
            }
            if (File.Exists(sDownload))
            {
                return true;
            }
            else
            {
                return false;
            }
		}

		/// <summary>
		/// Lists sListSpec. On failure it returns null and stores the reason in FtpError.
		/// </summary>
		private Dart.PowerTCP.Ftp.Listing DoFTPListing(string sListSpec)
		{
			Dart.PowerTCP.Ftp.Listing myListing = null;

			try 
			{
				myListing = this.ftpClient.List(sListSpec,false);
                
			}
			catch (Exception er)
			{
				myListing = null;
				this.sFtpError = "Error in listing directory, Error Information: " + er.Message;
			}
			return myListing;
		}

        /// <summary>
        /// ConnectToServer reads these credentials and either sends them as they are or transforms
        /// them with the greeting key.
        /// </summary>
        public string FTPUser
		{
			set
			{
				this.sUsername		= value;
			}
			get
			{
				return this.sUsername;
			}
		}

		public string FTPPass
		{
			set
			{
				this.sPassword		= value;
			}
			get
			{
				return this.sPassword;
			}
		}

		public string FTPAccount
		{
			set
			{
				this.sAccount		= value;
			}
			get
			{
				return this.sAccount;
			}
		}

		public string PatchRefPath
		{
			set
			{
				this.sPatchRefpath		= value;
			}
			get
			{
				return this.sPatchRefpath;
			}
		}

		/// <summary>
		/// Base of the Cache folder that RestoreFTP and RestoreBaseFTP download into.
		/// </summary>
		public string RefPath
		{
			set
			{
				this.sRefPath		= value;
			}
			get
			{
				return this.sRefPath;
			}
		}


		/// <summary>
		/// Progress counters, kept by the Increment methods and properties above and zeroed
		/// together by Clear.
		/// </summary>
		private long lngDownloadDoneCount;
        private long lngRestoreDoneCount;
        private long lngRErrorCount;
        private long lngDErrorCount;
        private long lngBaseDownloadCount;
        private long lngBaseDownloadDoneCount;
        private long lngBaseDownloadErrorCount;
        private long lngFileInfoCount;
        private long lngFileInfoDoneCount;
        private long lngFileInfoErrorCount;
        private long lngExtractCount;
        private bool bDownloadProgress;
        /// <summary>
        /// Default retry limit; the DownloadRetryCount setter replaces it.
        /// </summary>
        private int intDownloadRetryCount = 5;
        #region FTP protocol Error and Progress Support
		/// <summary>
		/// Turns the client's socket error codes into readable FtpError text. A blocking-call error
		/// clears it to null, and codes not listed store the code followed by the description.
		/// </summary>
		public void ftp_Error(DartFtp.ErrorConstants errConst,string Description)
		{

			if(errConst == DartFtp.ErrorConstants.ftsWSATIMEDOUT)
			{
				this.sFtpError = "Connection to Server Timed-Out";
				return;
			}
			
			if(errConst == DartFtp.ErrorConstants.ftsWSABLOCKINGCALL)
			{
				this.sFtpError = null;
				return;
			}

			if(errConst == DartFtp.ErrorConstants.ftsWSAEHOSTUNREACH)
			{
   				this.sFtpError = "Connection to Server Timed-Out";
				return;
			}
			if(errConst == DartFtp.ErrorConstants.ftsWSAHOST_NOT_FOUND)
			{
				this.sFtpError = "Host Name could not be resolved, often Temporary";
				return;

			}
			if(errConst == DartFtp.ErrorConstants.ftsWSAECONNRESET)
			{
				this.sFtpError = "Connection was dropped externally.";
				return;
			}

			if(errConst == DartFtp.ErrorConstants.ftsWSAECONNREFUSED)
			{
				this.sFtpError = "Connection to the Host was refused. ";
				return;
			}

			if(errConst == DartFtp.ErrorConstants.ftsWSAECONNABORTED)
			{
				this.sFtpError = "Connection aborted due to Timeout or other failure. ";
				return;
			}



			if(errConst == DartFtp.ErrorConstants.ftsWSANO_DATA)
			{
				this.sFtpError = "Connection was dropped externally.";
				return;
			}

			this.sFtpError = errConst + " " + Description;
			return;

		}

		/// <summary>
		/// Splits a reply into code and text, skipping three leading characters when it starts with
		/// a carriage return. It keeps a 220 greeting in welcomMess and copies the byte count of a
		/// file receive to the current entry. A non-null reply needs at least three characters for
		/// the code read.
		/// </summary>
		public void ftp_Progress(DartFtp.CommandConstants Ftpcmd, DartFtp.StatusConstants Status, string Reply, int Count, int Size)
		{

			if(Reply != null)
			{
				if (Reply.StartsWith("\r")) 
				{   
					this.mFTPReplyCode = Reply.Substring(3,3); 
					this.mFTPReplyString = Reply.Substring(3,Reply.Length-3); 
				}
				else
				{
					this.mFTPReplyCode = Reply.Substring(0,3);
					this.mFTPReplyString = Reply;
				}

				if(this.mFTPReplyCode == "220")
				{
					this.welcomMess = this.mFTPReplyString ;
				}
			}
			

			if( Ftpcmd == DartFtp.CommandConstants.ftRECEIVEFILE)
			{
				this.cCurrRestore.DownloadCompleted =Convert.ToDouble(Count);
			}

		}
        /// <summary>
        /// Appends the data from a finished asynchronous Get to the file named in the request
        /// state, through bData.
        /// </summary>
        private void ftpClient_EndGet(object sender, Dart.PowerTCP.Ftp.FileEventArgs e)
        {
            

            // Only successful transfers are written, and e.State must hold the target file name.
            // The whole result stream is read into bData in one Read call and appended to that
            // file.
            if (e.Exception == null)
            {
                try
                {
                    strFileDownloadName = (string)e.State;
                    if (OpenStreamExistingInputFile(ref fDownloadStream, ref this.strFileDownloadName))
                    {
                        bData = new byte[Convert.ToInt32(e.Stream.Length)];
                        e.Stream.Read(bData, 0, Convert.ToInt32(e.Stream.Length));
                        fDownloadStream.Write(bData, 0, Convert.ToInt32(e.Stream.Length));
                        fDownloadStream.Close();
                    }
                }
                catch (Exception)
                {
                    Manager.WriteLog("Error in writing to file", 0);
                }
            }
            else
            {
                Manager.WriteLog("Error in downloading file, File: " + strFileDownloadName + ", Error: " + e.Exception.Message, 0);
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. A failure is logged and returns false,
        /// leaving CurrentFile unchanged.
        /// </summary>
        private bool OpenStreamInputFile(ref System.IO.FileStream CurrentFile, ref string FileName)
        {
            bool bSetting = false;
            try
            {
                CurrentFile = new System.IO.FileStream(FileName, FileMode.Create, FileAccess.Write);
                bSetting = true;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Error in creating local file, File: " + FileName + ", Error: " + ex.Message,0);
                bSetting = false;
            }
            return bSetting;
        }

        /// <summary>
        /// FileMode.Append creates the file when it is missing and writes at its end.
        /// </summary>
        private bool OpenStreamExistingInputFile(ref System.IO.FileStream CurrentFile, ref string FileName)
        {
            bool bSetting = false;
            try
            {
                CurrentFile = new System.IO.FileStream(FileName, FileMode.Append, FileAccess.Write);
                bSetting = true;
            }
            catch(Exception ex)
            {
                Manager.WriteLog("Error in opening local file, File: " + FileName + ", Error: " + ex.Message, 0);
                bSetting = false;
            }
            return bSetting;
        }

        /// <summary>
        /// Copies the running byte count to the current entry when a transfer starts or updates;
        /// nothing happens when no entry is set.
        /// </summary>
        private void ftpClient_Progress(object sender, Dart.PowerTCP.Ftp.FtpProgressEventArgs e)
        {
            if (e.Status == Dart.PowerTCP.Ftp.FtpFileStatus.FileStarted || e.Status == Dart.PowerTCP.Ftp.FtpFileStatus.Updated)
            {
                if (this.cCurrRestore != null)
                {
                    this.cCurrRestore.DownloadCompleted = Convert.ToDouble(e.Count);
                }
            }
        }
        

        private void ftpClient_ConnectedChanged(object sender, EventArgs e)
        {
        }

        private void ftpClient_Trace(object sender, Dart.PowerTCP.Ftp.SegmentEventArgs e)
        {
        }
		#endregion

        /// <summary>
        /// Decides where the store file sHostFile may be found. The catalog location string is
        /// fetched first. The registry paths are loaded into the folder fields, but both flags are
        /// then cleared, so only override paths or the catalog string turn them on. An override,
        /// meaning bflagOverride with a non-empty path, sets the folder and flag. When the catalog
        /// gave a string and no override location was recorded, its characters set the flags:
        /// position 0 server, 1 local, 2 cloud.
        /// </summary>
        public void UpdateLocations(string sSubFolder, string sHostFile)
        {
            strBackupLoc = "";
            strBackupLoc = GetBackupLoc(sSubFolder, sHostFile);
            bLocal = GetLocalBackupPath(ref sLocalBackupDir, "LocalTransfer");
            bCloud = GetLocalBackupPath(ref sCSBackupDir, "CS");
            bLocal = false;
            bCloud = false;

            if (this.sOverrideLocalPath != "" && bflagOverride == true)
            {
                sLocalBackupDir = this.sOverrideLocalPath;
                bLocal = true;
            }
            if (this.sOverrideCloudPath != "" && bflagOverride == true)
            {
                sCSBackupDir = this.sOverrideCloudPath;
                bCloud = true;
            }
            // BackupLocLogEntry fills strBackupLocLog, so later calls skip this logging until it
            // comes back empty.
            if (strBackupLocLog == "")
            {
                Manager.WriteLog("DB Backup Location: " + BackupLocLogEntry(strBackupLoc), 0);
                if (bLocal == true && bflagOverride == false)
                {
                    Manager.WriteLog("Local Path : " + this.sLocalBackupDir, 0);
                }
                if (bCloud == true && bflagOverride == false)
                {
                    Manager.WriteLog("Cloud Path : " + this.sCSBackupDir, 0);
                }
            }

            if (strBackupLoc != "" && this.sOverrideBackupLoc == "")
            {
                bServer = false;
                bLocal = false;
                bCloud = false;
                LocalBackup = false;
                CSBackup = false;
                // Example: "0110" leaves bServer false and turns local and cloud on. The string
                // needs at least three characters; GetBackupLoc's error result "1000" means server
                // only.
                if (strBackupLoc.Substring(0, 1).ToString() == "1")
                {
                    bServer = true;
                }
                if (strBackupLoc.Substring(1, 1).ToString() == "1")
                {
                    LocalBackup = true;
                    bLocal = true;
                }
                if (strBackupLoc.Substring(2, 1).ToString() == "1")
                {
                    CSBackup = true;
                    bCloud = true;
                }
            }

        }

        /// <summary>
        /// Reads BackupLocation from the catalog row whose StoreName equals sHostFile, through a
        /// positional "?" parameter, since OLE DB matches parameters by order. With several rows
        /// the last one read wins, and no row gives an empty string. Any failure, including a
        /// connection that did not open, is logged and gives "1000".
        /// </summary>
        public string GetBackupLoc(string sSubFolder, string sHostFile)
        {

            string sBackupLocation = "";
            string strSQL = "";
            oleDB = new OleDbConnection();
            OleDbDataReader rstCatalog = null;
            OleDbCommand oleDbCmd = new OleDbCommand();

            try
            {
                lngLongPathID = 0;
                // oleDB was just recreated and is not open, so InitiateConnection opens a new one
                // here.
                if (oleDB.State != ConnectionState.Open)
                    this.InitiateConnection();


                oleDbCmd.Connection = oleDB;
                strSQL = "SELECT BackupLocation " + "FROM [Catalog] " + "WHERE [StoreName] = ?";

                oleDbCmd = new OleDbCommand(strSQL, oleDB);
                oleDbCmd.Parameters.AddWithValue("@StoreName", sHostFile);
                rstCatalog = oleDbCmd.ExecuteReader();


                if (rstCatalog != null)
                {
                    if (rstCatalog.HasRows)
                    {
                        while (rstCatalog.Read())
                        {
                            sBackupLocation = rstCatalog.GetString(rstCatalog.GetOrdinal("BackupLocation"));
                        }
                    }
                }
                rstCatalog.Close();
                oleDB.Close();

            }
            catch (System.Exception e)
            {
                Manager.WriteLog("Error in GetBackupLoc :" + e.Message.ToString(), 0);
                oleDB.Close();
                sBackupLocation = "1000";
            }
            return sBackupLocation;
        }

		/// <summary>
		/// Reads the ClientDB folder from the settings key, points _DBPath at backup.mdb in it,
		/// builds the connection string if none is set, and opens oleDB. Each failure, including a
		/// missing key or value, is swallowed, and the caller finds the connection not opened by
		/// this call.
		/// </summary>
		public void InitiateConnection()
        {
            try
            {
                RegistryKey remoteKey = Registry.LocalMachine;
                RegistryKey SettingKey = remoteKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                String DBLoc = SettingKey.GetValue("ClientDB").ToString();
                this._DBPath = Path.Combine(DBLoc, "backup.mdb");
                if (this._ConnString == null)
                {
                    //DB Path unknown, assume its the default
                    if (_DBPath == null)
                        _DBPath = @"C:\Program Files\Remote Backup\backup.mdb";
                    // intDBType 0 selects the Access database at _DBPath. 1 selects SQL Server,
                    // using sign-in with the given name and password when sDBUser is set, and
                    // Windows authentication otherwise.
                    if (this.intDBType == 0)
                        _ConnString = @"Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + _DBPath;
                    else if (this.intDBType == 1)
                    {
                        if (sDBUser != null && sDBUser != "")
                            this._ConnString = "Provider=SQLOLEDB;Data Source=" + sDBServer + ";Initial Catalog=" + this.sDBDatabase + ";UserId=" + this.sDBUser + ";Password=" + sDBPass + ";";
                        else
                            this._ConnString = "Provider=SQLOLEDB;Data Source=" + sDBServer + ";Initial Catalog=" + this.sDBDatabase + ";Integrated Security=SSPI;";
                    }
                }

                this.oleDB = new OleDbConnection(_ConnString);
                this.oleDB.Open();
            }
            catch (Exception)
            {
            }
        }


		#region Accessor Methods
		public String DBPath
		{
			get 
			{
				return _DBPath;
			}
			set 
			{
				_DBPath = value;
			}
		}
		/// <summary>
		/// Setting this before the first InitiateConnection makes it use the given string instead
		/// of building one.
		/// </summary>
		public String ConnectionString
		{
			get 
			{
				return _ConnString;
			}
			set 
			{
				_ConnString = value;
			}
		}
        /// <summary>
        /// Resets all override and location flags, then reads Local, LocalPath, Cloud and CloudPath
        /// from the Restore section of the file at filepath plus filename, when that file exists.
        /// Each location applies only when its flag is true and its path is non-empty. Example:
        /// Local=True with LocalPath set and Cloud=False gives sOverrideBackupLoc "Local" and
        /// iflagOverride 2; with both on it gives "Local &amp; Cloud" and 3.
        /// </summary>
        public void GetOverrideVaues(string filepath, string filename)
        {
            bflagOverride = false;
            sOverrideBackupLoc = "";
            sOverrideLocalPath = "";
            sOverrideCloudPath = "";
            bServer = false;
            bLocal = false;
            bCloud = false;
            LocalBackup = false;
            CSBackup = false;

            Manager.WriteLog("calling GetOverrideVaues()..", 3);
            Manager.WriteLog("Override INI path:" + filepath, 3);
            filepath = Manager.AppendBS(filepath) + filename;
            if (File.Exists(filepath))
            {
                IniFile MyIni = new IniFile(filepath);
                // An empty value reads as False; text other than true or false, in any case, makes
                // Convert.ToBoolean throw.
                bOverrideLocal = Convert.ToBoolean((MyIni.IniReadValue("Restore", "Local") == "") ? "False" : MyIni.IniReadValue("Restore", "Local"));
                sOverrideLocalPath = (MyIni.IniReadValue("Restore", "LocalPath") == "") ? "" : MyIni.IniReadValue("Restore", "LocalPath");
                bOverrideCloud = Convert.ToBoolean((MyIni.IniReadValue("Restore", "Cloud") == "") ? "False" : MyIni.IniReadValue("Restore", "Cloud"));
                sOverrideCloudPath = (MyIni.IniReadValue("Restore", "CloudPath") == "") ? "" : MyIni.IniReadValue("Restore", "CloudPath");

                if (bOverrideLocal == true && sOverrideLocalPath != "")
                {
                    LocalBackup = true;
                    bLocal = true;
                    if (sOverrideLocalPath != "")
                    {
                        sLocalBackupDir = sOverrideLocalPath;
                        LocalBackupDir = sLocalBackupDir;
                        iflagOverride = 2;
                        bflagOverride = true;
                        sOverrideBackupLoc = "Local";
                    }
                }

                if (bOverrideCloud == true && sOverrideCloudPath != "")
                {
                    CSBackup = true;
                    bCloud = true;
                    if (sOverrideCloudPath != "")
                    {
                        sCSBackupDir = sOverrideCloudPath;
                        CSBackupDir = sCSBackupDir;
                        iflagOverride = 3;
                        bflagOverride = true;
                        if (sOverrideBackupLoc == "")
                        {
                            sOverrideBackupLoc = "Cloud";
                        }
                        else
                        {
                            sOverrideBackupLoc = sOverrideBackupLoc + " & Cloud";
                        }
                    }
                }

                if (sOverrideBackupLoc != "")
                {
                    Manager.WriteLog("Override Backup Location : " + sOverrideBackupLoc, 0);
                }
                if (iflagOverride == 2)
                {
                    Manager.WriteLog("Override Local Path : " + sOverrideLocalPath, 0);
                }
                if (iflagOverride == 3)
                {
                    Manager.WriteLog("Override Cloud Path : " + sOverrideCloudPath, 0);
                }
            }
        }
        /// <summary>
        /// Builds a readable list from the four flag characters, in the order server, local, cloud,
        /// copy-to-disk, joined with " &amp; ". Example: "1010" gives "Sever &amp; Cloud". Empty
        /// input is treated as "1000", and any other input needs at least four characters. The
        /// result is also kept in strBackupLocLog.
        /// </summary>
        public string BackupLocLogEntry(string strBackupLocation)
        {
            strBackupLocLog = "";

            if (strBackupLocation == "")
                strBackupLocation = "1000";

            if (strBackupLocation.Substring(0, 1).ToString() == "1")
            {
                strBackupLocLog = "Sever";
            }
            if (strBackupLocation.Substring(1, 1).ToString() == "1")
            {
                if (strBackupLocLog == "")
                    strBackupLocLog = strBackupLocLog + "Local";
                else
                    strBackupLocLog = strBackupLocLog + " & Local";
            }
            if (strBackupLocation.Substring(2, 1).ToString() == "1")
            {
                if (strBackupLocLog == "")
                    strBackupLocLog = strBackupLocLog + "Cloud";
                else
                    strBackupLocLog = strBackupLocLog + " & Cloud";
            }
            if (strBackupLocation.Substring(3, 1).ToString() == "1")
            {
                if (strBackupLocLog == "")
                    strBackupLocLog = strBackupLocLog + "Copy-to-Disk";
                else
                    strBackupLocLog = strBackupLocLog + " & Copy-to-Disk";
            }
            return strBackupLocLog;
        }

        /// <summary>
        /// Reads strKey as true/false text and strKey plus "Path" as the folder. A missing key or a
        /// missing value sends control to the inner catch, which returns false with strPath emptied
        /// even if the flag had already been set.
        /// </summary>
        public static bool GetLocalBackupPath(ref String strPath, string strKey)
        {
            bool Set = false;
            String value = null;
            try
            {
                RegistryKey remoteKey = Registry.LocalMachine;
                RegistryKey SettingKey = remoteKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                try
                {
                    value = SettingKey.GetValue(strKey).ToString();
                    if (value.ToLower() == "true")
                        Set = true;
                    else
                        Set = false;
                    strPath = SettingKey.GetValue(strKey + "Path").ToString();
                }
                catch (Exception)
                {
                    Set = false;
                    strPath = "";
                }
            }
            catch (Exception)
            {
            }

            return Set;
        }
	


        #endregion
    }
}
