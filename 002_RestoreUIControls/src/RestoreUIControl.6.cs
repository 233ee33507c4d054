/*
 * Defines the FTP client and restore timer that RestoreUIControl creates in its setup code, along
 * with the delegate and EventArgs types its events use. SelectInfoEventArgs takes all its search
 * criteria in the constructor and exposes them read-only. FileEventArgs and FileIDEventArgs are
 * mutable and can be filled either through their properties or through SetSelection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Threading;
using System.Security.Cryptography;
using Microsoft.Win32;


using Restore;
using Dart.PowerTCP.Ftp;

namespace Restore.UIControls
{
	/// <summary>
	/// Summary description for RestoreUIControl.
	/// </summary>
	public partial class RestoreUIControl : System.Windows.Forms.UserControl
	{
        #region Delegates

        /// <summary>
        /// These delegates are nested inside RestoreUIControl, so outside code refers to them as
        /// RestoreUIControl.AddItemDelegate and so on; each one only fixes a signature, carrying a
        /// cRestore record, status text or a file ID.
        /// </summary>
        public delegate void      AddItemDelegate(string strRootNode, string strNode, cRestore cRest);
        public delegate void      UpdateFileInfo(cRestore cRest);
        public delegate void      DelSearchFinished();
        public delegate void      UpdateStatus(string strMessage);
        public delegate void      IdleDelegate();
        public delegate void      FileFinishRestore(long lngFileID);

        #endregion

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeControls()
        {
            this.ftp1 = new Dart.PowerTCP.Ftp.Ftp();
            // A Windows Forms timer starts disabled with a 100 ms interval, so tmrRestore_Tick
            // runs only after something enables the timer, and its ticks arrive on the UI thread.
            this.tmrRestore = new System.Windows.Forms.Timer();
            // 
            // ftp1
            // 
            this.ftp1.ClientDataPort = "";
            this.ftp1.Connection.DoEvents = false;
            this.ftp1.Editor = this.ftp1;
            this.ftp1.Password = "";
            this.ftp1.Server = "";
            this.ftp1.Username = "";
            // 
            // tmrRestore
            // 
            this.tmrRestore.Tick += new System.EventHandler(this.tmrRestore_Tick);
        }
	}

    #region Custom EventArgs Classes

    /// <summary>
    /// RestoreEventHandler and RestoreDoneEventHandler have the same shape as EventHandler, while
    /// CheckEventHandler and FileRestoreDoneEventHandler both carry a FileIDEventArgs.
    /// </summary>
    public delegate void CheckEventHandler(object sender, FileIDEventArgs e);
    public delegate void SearchEventHandler(object sender, SelectInfoEventArgs e);
    public delegate void RestoreEventHandler(object sender, EventArgs e);
    public delegate void FileInfoEventHandler(object sender, FileEventArgs e);
    public delegate void FileRestoreDoneEventHandler(object sender, FileIDEventArgs e);
    public delegate void RestoreDoneEventHandler(object sender, EventArgs e);

    public class SelectInfoEventArgs : System.EventArgs
    {
        private string  sSearch;
        private string  sBackupset;
        private string  sDate;
        private DateTime dtFrom;
        private DateTime dtTo;
        private bool    bLatest;

        private bool    bAllDate;

        public SelectInfoEventArgs(string search, string backupset, string dtSearch, DateTime from, DateTime to, bool bLatOnly) : base()
        {
            sSearch    = search;
            sBackupset = backupset;
            sDate = dtSearch;
            dtFrom = from;
            dtTo   = to;
            bLatest = bLatOnly;
            // The comparison is exact and case-sensitive, so "All" sets AllDate but "all", " All"
            // or null leave it false; DateFrom and DateTo are stored either way, so readers decide
            // whether to ignore them when AllDate is true.
            if (sDate == "All") bAllDate = true;
        }

        public string SearchString
        {
            get { return sSearch; }
        }

        public string BackupSet
        {
            get { return sBackupset; }
        }

        public string SearchDate
        {
            get { return sDate; }
        }

        public DateTime DateFrom
        {
            get { return dtFrom; }
        }

        public DateTime DateTo
        {
            get { return dtTo; }
        }

        public bool Latest
        {
            get { return bLatest; }
        }

        public bool AllDate
        {
            get { return bAllDate; }
        }
    }

    public class FileEventArgs : EventArgs
    {
        private cRestore  cRestList;
        private bool      bChecked;

        /// <summary>
        /// Leaves RestoreList null and Checked false until the properties or SetSelection fill
        /// them.
        /// </summary>
        public FileEventArgs() : base()
        {
        }

        public FileEventArgs(cRestore cRest) : base()
        {
            cRestList = cRest;
        }

        public cRestore RestoreList
        {
            get { return cRestList; }
            set { cRestList = value; }
        }

        public bool Checked
        {
            get { return bChecked; }
            set { bChecked = value;}
        }

        /// <summary>
        /// Sets the record and the check state in one call; either can still be changed later
        /// through its own property.
        /// </summary>
        public void SetSelection(cRestore cRest, bool bCheck)
        {
            bChecked = bCheck;
            cRestList = cRest;
        }
    }

    public class FileIDEventArgs : EventArgs
    {
        private long      lngFileID;
        private bool      bChecked;

        /// <summary>
        /// FileID starts at 0 and Checked starts at false until they are set.
        /// </summary>
        public FileIDEventArgs() : base()
        {
        }

        public long FileID
        {
            get { return lngFileID; }
            set { lngFileID = value; }
        }

        public bool Checked
        {
            get { return bChecked; }
            set { bChecked = value;}
        }

        public void SetSelection(long lngID, bool bCheck)
        {
            lngFileID = lngID;
            bChecked = bCheck;
        }
    }

    #endregion
}
