using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using System.Data;
using System.Text;
using System.Security;
using System.Security.Principal;


///----------------------
using Restore.UIControls;


namespace RBDeleteControl
{
    /// <summary>
    /// The form owns the catalog connection and translates between the catalog tables and
    /// RBrestoreUI. Control events arrive through the RBrestoreUI_ handlers, and results go back
    /// through the control's Add, Update, Status and parameter methods. Registry settings are read
    /// once in the constructors and kept in fields, which the connection and query methods read
    /// later.
    /// </summary>
    public class rbDeleteControl : System.Windows.Forms.Form
    {
        #region private const variables for setting the message box buttons text
        // Message box button constants.
        private const long WH_CBT = 5;
        /// <summary>
        /// HCBT_ACTIVATE is the CBT hook code sent when a window is about to be activated, and
        /// DialogHookProc relabels buttons only on that code. The hook type WH_CBT above has the
        /// same value, 5.
        /// </summary>
        private const long HCBT_ACTIVATE = 5;
        /// <summary>
        /// These are the standard dialog control IDs (IDOK 1 through IDNO 7) that a system message
        /// box gives its buttons, which lets SetDlgItemText find each button by number.
        /// </summary>
        private const int ID_BUT_OK = 1;
        private const int ID_BUT_CANCEL = 2;
        private const int ID_BUT_ABORT = 3;
        private const int ID_BUT_RETRY = 4;
        private const int ID_BUT_IGNORE = 5;
        private const int ID_BUT_YES = 6;
        private const int ID_BUT_NO = 7;
        #endregion
        /// <summary>
        /// Shared connection behind the queries in this form. GetLongPaths and the commands in
        /// PopulateRestore(OleDbDataReader) open connections of their own instead.
        /// InitiateConnection puts a fresh object here each time it runs, and several handlers
        /// close it when they finish.
        /// </summary>
        private OleDbConnection oleDB;
        /// <summary>
        /// Full path of the Jet database file, the ClientDB folder joined with backup.mdb. It is
        /// read only while the connection string is still unbuilt, so changing it after _ConnString
        /// exists has no effect on the connection.
        /// </summary>
        public string _DBPath;
        /// <summary>
        /// Cached connection string. It is built on the first connect from intDBType and the
        /// database fields, unless ConnectionString supplied it beforehand, in which case it is
        /// used unchanged by both InitiateConnection and getConnection.
        /// </summary>
        private String _ConnString;
        /// <summary>
        /// Cache for getPatchRefPath, filled on first use and kept for the life of the form.
        /// </summary>
        private string _sPatchRefPath;
        private string _sRefPath;
        /// <summary>
        /// bSilentInterface routes errors to the log instead of message boxes and picks the direct
        /// UpdateFileInformation call. bResumeRestore records whether flagged rows existed at load.
        /// bRestoreFinished is set once the control reports that its operation is complete.
        /// </summary>
        private bool bResumeRestore, bSilentInterface, bRestoreFinished;

        /// <summary>
        /// 0 selects the Jet provider with _DBPath, and 1 selects the SQL OLE DB provider with the
        /// sDB fields. RestoreQuery also switches its SQL dialect on this value: PROC versus VIEW,
        /// #-delimited versus quoted date literals, and First versus Min. A non-numeric registry
        /// value falls back to 0.
        /// </summary>
        private int intDBType;
        /// <summary>
        /// Catalog name, server, user and password for DBType 1. An empty user switches the
        /// connection string to integrated security.
        /// </summary>
        private string sDBDatabase;
        private string sDBServer;
        private string sDBUser;
        private string sDBPass;
        /// <summary>
        /// Scratch text for message box bodies, titles and status lines, overwritten by each
        /// handler before use.
        /// </summary>
        private string sMsg1, sMsg2 = "";
        /// <summary>
        /// True when a language file for the configured culture exists. Caption lookups then read
        /// langfile, and otherwise the built-in English text is used.
        /// </summary>
        private bool bLoadCustom;
        /// <summary>
        /// Culture display name from the registry. The value English US skips the language-file
        /// search.
        /// </summary>
        private string gCulture;
        /// <summary>
        /// Path returned by GetLangFilePath. A null value or a missing file leaves bLoadCustom
        /// false.
        /// </summary>
        private string langfile;
        /// <summary>
        /// Button captions applied by DialogHookProc to the matching button IDs. Only BUT_YES and
        /// BUT_NO are assigned, in the Load handler, and the others keep their empty initial text.
        /// </summary>
        private string BUT_OK = "";
        private string BUT_CANCEL = "";
        private string BUT_ABORT = "";
        private string BUT_RETRY = "";
        private string BUT_IGNORE = "";
        private string BUT_YES = "";
        private string BUT_NO = "";
        /// <summary>
        /// Chooses between the delete and restore variants of queries, captions and INI sections.
        /// True selects the [Delete] column and the delete section. It is set to true in both
        /// constructors and in the Load handler.
        /// </summary>
        private bool bSwitchDelete;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;


        #region private declarations for setting the message box buttons text

        /// <summary>
        /// Sets the text of a child control found by its dialog ID. The hook calls it on the
        /// message box window handle passed in wParam.
        /// </summary>
        [DllImport("user32.dll")]
      private static extern bool SetDlgItemText(IntPtr hWnd, int
         nIDDlgItem, string lpString);
        /// <summary>
        /// Passes the event on to the next hook in the chain. DialogHookProc calls it on both of
        /// its return paths, so other hooks on the thread keep receiving events.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
      private static extern int CallNextHookEx(int idHook,
         int nCode, IntPtr wParam, IntPtr lParam);
        
        /// <summary>
        /// Thread ID used to install the hook on the current UI thread only, so message boxes shown
        /// from other threads are not affected.
        /// </summary>
        [DllImport("kernel32.dll")]
      private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Managed signature for the hook callback. SetWindowsHookEx receives an instance of it as
        /// a native function pointer.
        /// </summary>
        private delegate Int32 HookProc(Int32 nCode, IntPtr wParam, IntPtr
         lParam);
        /// <summary>
        /// Removes the hook installed around the resume prompt in the Load handler.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool UnhookWindowsHookEx(Int32 idHook);
        /// <summary>
        /// Installs the hook. With a zero module handle and the current thread ID it is a
        /// thread-local hook, and the returned handle is kept in _hook.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern Int32 SetWindowsHookEx(Int32 idHook,
         HookProc lpfn, IntPtr hInstance, Int32 threadId);

        /// <summary>
        /// Holds the delegate passed to SetWindowsHookEx. Native code keeps only a function
        /// pointer, so without this reference the garbage collector could reclaim the delegate
        /// while the hook is still installed.
        /// </summary>
        static private HookProc dlgHookProc;
        #endregion

     /// <summary>
     /// Handle of the installed hook, needed by CallNextHookEx and UnhookWindowsHookEx. It is
     /// static, so its value is shared by every instance of the form.
     /// </summary>
     private static int _hook = 0;


       
      /// <summary>
      /// Runs for each CBT event on the UI thread while the hook is installed. A negative nCode is
      /// handed straight on without processing, as the hook contract requires. On HCBT_ACTIVATE,
      /// wParam is the handle of the window about to be activated, which here is the message box,
      /// and each standard button ID gets its caption from the BUT_ fields. IDs that the box does
      /// not contain are simply not found, so a Yes/No box only takes the Yes and No texts.
      /// </summary>
      public int DialogHookProc(int nCode, IntPtr wParam, IntPtr lParam)
      {
         if (nCode < 0)
            return CallNextHookEx(_hook, nCode, wParam, lParam);
         if (nCode == HCBT_ACTIVATE)
         {
            SetDlgItemText(wParam, ID_BUT_OK, BUT_OK);
            SetDlgItemText(wParam, ID_BUT_CANCEL, BUT_CANCEL);
            SetDlgItemText(wParam, ID_BUT_ABORT, BUT_ABORT);
            SetDlgItemText(wParam, ID_BUT_RETRY, BUT_RETRY);
            SetDlgItemText(wParam, ID_BUT_IGNORE, BUT_IGNORE);
            SetDlgItemText(wParam, ID_BUT_YES, BUT_YES);
            SetDlgItemText(wParam, ID_BUT_NO, BUT_NO);
         }
         return CallNextHookEx(_hook, nCode, wParam, lParam);
      }

        /// <summary>
        /// Reads a key from an INI file into a caller-supplied buffer, returning the default when
        /// the file, section or key is missing. GetIniFileString wraps it.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetPrivateProfileString(String lpAppName, String lpKeyName, String lpDefault, StringBuilder lpReturnString, int nSize, String lpFilename);

        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int WritePrivateProfileString(String lpAppName, String lpKeyName, String lpString, String lpFilename);


        /// <summary>
        /// Builds the designer layout first, so RBrestoreUI exists before anything else touches it,
        /// then reads the registry settings. A failure inside the try, such as a missing Settings
        /// key or ClientDB value, leaves the later fields at their defaults without any message,
        /// and the caption is still set afterwards. Unlike the two-argument constructor, it neither
        /// connects nor applies the language file's title; connecting is left to the control's Load
        /// event.
        /// </summary>
        public rbDeleteControl()
        {
            this.InitializeComponent();

            // Every registry value below is read from the product Settings key.
            Microsoft.Win32.RegistryKey RemoteLocalM = Microsoft.Win32.Registry.LocalMachine;
            // OpenSubKey returns null when the key does not exist. The first GetValue call then
            // throws, and the catch below skips every setting that follows it.
            Microsoft.Win32.RegistryKey regKey = RemoteLocalM.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
            //---------------------------------------------------
            //Get catalog and reference paths to open database
            try
            {
                // Set before any registry read, so the caption chosen after the try reflects
                // delete mode even when a read fails.
                bSwitchDelete = true;
                    
                // ToString on a missing ClientDB value throws, which ends the try before the
                // database path, DBType and culture are read.
                string sClientDB = regKey.GetValue("ClientDB").ToString();
                _DBPath = Path.Combine(sClientDB, "backup.mdb"); 
                // The icon is optional and is loaded only when rbicon.ico sits in the ClientDB
                // folder.
                if (File.Exists(Path.Combine(sClientDB,"rbicon.ico")))
                {
                    System.Drawing.Icon objIcon = new System.Drawing.Icon(Path.Combine(sClientDB,"rbicon.ico"));
                    this.Icon = objIcon;
                }

                // DBType has its own try, so a non-numeric value falls back to 0, the Jet database
                // file, without aborting the remaining reads. A missing value also converts to 0.
                try
                {
                    intDBType = Convert.ToInt32(regKey.GetValue("DBType"));
                }
                catch (Exception)
                {
                    intDBType = 0;
                }

                // Convert.ToString turns a missing value into an empty string rather than
                // throwing, so these reads cannot end the try.
                sDBDatabase = System.Convert.ToString(regKey.GetValue("DBName"));
                sDBServer = System.Convert.ToString(regKey.GetValue("DBServer"));
                sDBUser = System.Convert.ToString(regKey.GetValue("DBUser"));
                sDBPass = System.Convert.ToString(regKey.GetValue("DBPass"));
                //
                gCulture = System.Convert.ToString(regKey.GetValue("Culture"));
                // Any culture other than English US looks for a language file. GetCultureCode maps
                // the display name to a code, and GetLangFilePath turns that code into a file
                // path.
                if(gCulture != null && gCulture !=  "English US")
                {
                    langfile = GetLangFilePath(GetCultureCode(gCulture));
                    // GetLangFilePath returns null for an unknown code and an empty string on
                    // error. File.Exists is false for both, so either case keeps the built-in
                    // English text.
                    if (langfile != null && File.Exists(langfile) == true)
                    {
                        bLoadCustom = true;
                    }
                    else
                    {
                        bLoadCustom = false;
                    }
                }
            }
            catch (Exception)
            {
            }
            if (bSwitchDelete)
            {
                this.Text = "Select Files to Delete";
            }
            else
            {
                this.Text = "Select Files to Restore";
            }
        }

        /// <summary>
        /// Used for both interactive and silent runs. In silent mode the control is created through
        /// InitializeControls with strRedirectPath and no designer layout, the catalog is opened,
        /// and the flagged rows are loaded into the control straight away. In interactive mode the
        /// designer layout is built, and loading waits for the control's Load event. Errors
        /// anywhere are written to the log instead of being shown.
        /// </summary>
        public rbDeleteControl(bool bSilent, string strRedirectPath)
        {
            string strClientDB = null;
            try
            {
                bSwitchDelete = true;
                // Recorded before anything can fail, because InitiateConnection and later handlers
                // read it to choose between logging and message boxes.
                bSilentInterface = bSilent;
                //This is for setting the culture based on the Server and client machines culture
                if (bSilent)
                    InitializeControls(bSilent, strRedirectPath);
                else
                    this.InitializeComponent();

                Microsoft.Win32.RegistryKey RemoteLocalM = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey regKey = RemoteLocalM.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                //---------------------------------------------------
                //Get catalog and reference paths to open database
                try
                {
                    // A missing ClientDB throws here and skips the culture, DBType and server
                    // reads, leaving strClientDB null.
                    strClientDB = regKey.GetValue("ClientDB").ToString();
                    _DBPath = Path.Combine(strClientDB, "backup.mdb"); 
                    try
                    {
                        // Culture sits in a nested try, so a missing Culture value only skips the
                        // language file, and the DBType and server reads still run.
                        gCulture = regKey.GetValue("Culture").ToString();
                        if (gCulture != null && gCulture != "English US")
                        {
                            langfile = GetLangFilePath(GetCultureCode(gCulture));
                            if (langfile != null && File.Exists(langfile) == true)
                            {
                                bLoadCustom = true;
                            }
                            else
                            {
                                bLoadCustom = false;
                            }
                        }
                        if (bLoadCustom == true)
                            LoadCustomizedText();
                    }
                    catch (Exception)
                    {
                    }
                    
                    try
                    {
                        // Same fallback as the default constructor: a non-numeric DBType means the
                        // Jet file.
                        intDBType = Convert.ToInt32(regKey.GetValue("DBType"));
                    }
                    catch (Exception)
                    {
                        intDBType = 0;
                    }
                    // Unlike the default constructor, these reads use ToString, so a missing value
                    // throws and leaves that field and the ones after it null. For DBType 0 they
                    // are not needed.
                    sDBDatabase = regKey.GetValue("DBName").ToString();
                    sDBServer = regKey.GetValue("DBServer").ToString();
                    sDBUser = regKey.GetValue("DBUser").ToString();
                    sDBPass = regKey.GetValue("DBPass").ToString();

                }
                catch (Exception)
                {
                }

                // Silent runs connect and load the flagged rows here, while the icon is set only
                // on the interactive path. When ClientDB could not be read, strClientDB is null,
                // Path.Combine throws on the interactive path, and the outer catch logs it.
                if (bSilent)
                {
                    // Establish connection to Database
                    InitiateConnection();

                    // Add the list of files marked to Restore
                    AddMarkedFilestoRestore();
                }
            else if (File.Exists(Path.Combine(strClientDB, "rbicon.ico")))
            {
                System.Drawing.Icon objIcon = new System.Drawing.Icon(Path.Combine(strClientDB, "rbicon.ico"));
                this.Icon = objIcon;
            }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Error in rbDeleteControl in rbDeleteControl(), Error: " + ex.Message, 0); 
            }
            if (bSwitchDelete)
            {
                this.Text = "Select Files to Delete";
            }
            else
            {
                this.Text = "Select Files to Restore";
            }
        }

        /// <summary>
        /// Opens the shared oleDB connection. The string is built only once: DBType 0 uses the Jet
        /// provider with _DBPath, or a fixed default path if none was read. DBType 1 uses the SQL
        /// OLE DB provider with a user ID and password when sDBUser is set, and SSPI integrated
        /// security when it is empty. Each call puts a new OleDbConnection in oleDB. A failure is
        /// reported through the log or a message box, depending on bSilentInterface, and is not
        /// rethrown.
        /// </summary>
        private  void InitiateConnection()
        {
            try
            {
                if (_ConnString == null)
                {
                    if (_DBPath == null)
                        _DBPath = @"C:\Program Files\Remote Backup\backup.mdb";
                    // Example: with ClientDB set to D:\Data, _DBPath is D:\Data\backup.mdb and the
                    // Jet string ends with Data Source=D:\Data\backup.mdb. A DBType other than 0
                    // or 1 builds no string, so the open below fails into the catch.
                    if (intDBType == 0)
                        _ConnString = "Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + _DBPath;
                    else if (intDBType == 1)
                    {
                        // An empty or null user selects Integrated Security=SSPI, so the
                        // connection runs as the current Windows account.
                        if (sDBUser != null && sDBUser != "")
                            _ConnString = "Provider=SQLOLEDB;Data Source=" + sDBServer +";Initial Catalog=" +
                                sDBDatabase +";UserId="+sDBUser + ";Password="+ sDBPass +";";
                        else
                            _ConnString = "Provider=SQLOLEDB;Data Source=" + sDBServer + ";Initial Catalog=" +
                                sDBDatabase + ";Integrated Security=SSPI;";
                    }
                }

                oleDB = new OleDbConnection(_ConnString);

                oleDB.Open();
            }
            catch (Exception eInitiateDB)
            {
                if (bSilentInterface)
                    Manager.WriteLog("Error in establishing connection to the database " + eInitiateDB.Message, 0); 
                else
                    MessageBox.Show("Error in establishing connection to the database " + eInitiateDB.Message);
            }
        }

        /// <summary>
        /// Builds the same connection string as InitiateConnection and shares its _ConnString
        /// cache, but returns a separate, newly opened connection and leaves oleDB alone. On
        /// failure it reports the error and returns null, so the caller's command ends up without a
        /// connection. PopulateRestore(OleDbDataReader) gives its command this connection.
        /// </summary>
        private OleDbConnection getConnection()
        {
            OleDbConnection SQLConnect=null;
            try
            {
                if (_ConnString == null)
                {
                    if (_DBPath == null)
                        _DBPath = @"C:\Program Files\Remote Backup\backup.mdb";
                    if (intDBType == 0)
                        _ConnString = "Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + _DBPath;
                    else if (intDBType == 1)
                    {
                        if (sDBUser != null && sDBUser != "")
                            _ConnString = "Provider=SQLOLEDB;Data Source=" + sDBServer + ";Initial Catalog=" +
                                sDBDatabase + ";UserId=" + sDBUser + ";Password=" + sDBPass + ";";
                        else
                            _ConnString = "Provider=SQLOLEDB;Data Source=" + sDBServer + ";Initial Catalog=" +
                                sDBDatabase + ";Integrated Security=SSPI;";
                    }
                }

                SQLConnect = new OleDbConnection(_ConnString);

                SQLConnect.Open();

            }
            catch (Exception eInitiateDB)
            {
                if (bSilentInterface)
                    Manager.WriteLog("Error in establishing connection to the database " + eInitiateDB.Message, 0);
                else
                    MessageBox.Show("Error in establishing connection to the database " + eInitiateDB.Message);
                SQLConnect = null;
            }
            return SQLConnect;
        }

        #region getter setters

        /// <summary>
        /// Exposes _DBPath. A value set before the first connection replaces the registry path, and
        /// later values are ignored because _ConnString is already cached. In the silent
        /// constructor the connection is built before a caller could set it.
        /// </summary>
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
        /// Setting this before the first connection bypasses the registry-based construction, and
        /// the string is then used for both oleDB and getConnection.
        /// </summary>
        public String ConnectionString
        {
            get
            {
                return this._ConnString;
            }
            set
            {
                _ConnString = value;
            }
        }

        #endregion getter setters

        #region  delete queries

        /// <summary>
        /// Loads every FullCatalog row flagged for the current mode into a DataSet table named
        /// Catalog. Flags are stored as -1, the Jet value of True, in [Delete] or in Restore. Fill
        /// opens oleDB itself if it is closed and closes it again afterwards, but oleDB must
        /// already hold a connection object.
        /// </summary>
        public DataSet DeleteQuery()
        {
            OleDbCommand cmd = new OleDbCommand();
            DataSet dsX = new DataSet();
            string sSQL = "";
            if (bSwitchDelete)
                sSQL = "SELECT * FROM FullCatalog WHERE [Delete]=-1";
            else
                sSQL = "SELECT * FROM FullCatalog WHERE Restore=-1";
            cmd = new OleDbCommand(sSQL, oleDB);
            OleDbDataAdapter oAdapt = new OleDbDataAdapter(cmd);
            oAdapt.Fill(dsX, "Catalog");
            return dsX;
        }

        #endregion delete queries

        /// <summary>
        /// The control raises this with a partly filled cRestore. PopulateRestore(cRestore) adds
        /// patch, base-file and dependent-folder details plus the set's instance, user and password
        /// from the catalog, and the result goes back to the control. Silent mode calls
        /// UpdateFileInformation directly, and the interactive path goes through
        /// UpdateFileDelegate. A null RestoreList is ignored and nothing is sent back.
        /// </summary>
        private void RBrestoreUI_FileInfoRequested(object sender, FileEventArgs e)
        {
           //  get the ID and retrieve the restore object form it..
            Restore.UIControls.cRestore cRest = null;

            Restore.UIControls.cRestore tempRest = e.RestoreList;
            if (tempRest != null)
            {
                cRest = PopulateRestore(tempRest);
                if (bSilentInterface)
                {
                    RBrestoreUI.UpdateFileInformation(cRest);
                }
                else
                {
                    this.RBrestoreUI.UpdateFileDelegate(cRest);
                }
            }
        }

        /// <summary>
        /// Forwards to the control's Restore_Start and does nothing else. The rows it acts on must
        /// already be in the control, as put there by the silent constructor's
        /// AddMarkedFilestoRestore or by a search.
        /// </summary>
        public void Start_Restore()
        {
            RBrestoreUI.Restore_Start();
        }

        /// <summary>
        /// Runs on the control's Load event and prepares the search form. It opens oleDB, fills the
        /// backup-set list with All followed by the SetNames names, and seeds the date pickers from
        /// the BackupAudit range. If the catalog already holds flagged rows from an earlier
        /// session, it asks whether to reload them, with the Yes/No captions relabelled from the
        /// language file through the CBT hook. Yes searches with the "-1" mask, and No clears every
        /// flag.
        /// </summary>
        private void RBrestoreUI_Load(object sender, System.EventArgs e)
        {
            ArrayList arrayBackupSets = new ArrayList();
            DateTime dtTempMin = new DateTime();
            DateTime dtTempMax = new DateTime();
            bSwitchDelete = true;
            int i;
            // All is listed first, ahead of the names read from SetNames.
            RBrestoreUI.AddBackupset("All");
            // Opened unconditionally here, because the set list, the audit dates and
            // MarkedForRestore all run on oleDB.
            InitiateConnection();
            arrayBackupSets = getBackupsets();
            for (i = 0; i < arrayBackupSets.Count; i++)
            {
                RBrestoreUI.AddBackupset(arrayBackupSets[i].ToString());
            }

            // With an empty BackupAudit table or any query error, getBackupDate returns
            // DateTime.Now, so both bounds can become the current time.
            dtTempMin = getBackupDate(true);
            dtTempMax = getBackupDate(false);

            // FromDate and ToDate each receive the earliest audit date with true and the latest
            // with false.
            RBrestoreUI.FromDate(dtTempMin, true);
            RBrestoreUI.FromDate(dtTempMax, false);
            RBrestoreUI.ToDate(dtTempMin, true);
            RBrestoreUI.ToDate(dtTempMax, false);
            // In delete mode MarkedForRestore checks the [Delete] flag. A query error, such as the
            // column not existing yet, counts as nothing marked and skips the prompt.
            bResumeRestore = MarkedForRestore();
            if (bResumeRestore == true)
            {
                Microsoft.Win32.RegistryKey RemoteLocalM = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey regKey = RemoteLocalM.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                gCulture = regKey.GetValue("Culture").ToString();
                if (gCulture != null && gCulture != "English US")
                {
                    langfile = GetLangFilePath(GetCultureCode(gCulture));
                    if (langfile != null && File.Exists(langfile) == true)
                    {
                        bLoadCustom = true;
                    }
                    else
                    {
                        bLoadCustom = false;
                    }
                }
                // Captions come from the delete or restore section of langfile, with the English
                // text as the default when a key is missing. The Yes/No captions come from the
                // progress section.
                if (bLoadCustom == true)
                {
                    if (bSwitchDelete)
                    {
                        sMsg1 = GetIniFileString(langfile, "delete", "Msg4", "You have some files marked for Delete, Do you want to load those files?");
                        sMsg2 =  GetIniFileString(langfile, "delete", "Msg5", "Resume Delete");
                    }
                    else
                    {
                        sMsg1 = GetIniFileString(langfile, "restore", "Msg4", "You have some files marked for Restore, Do you want to load those files?");
                        sMsg2 =  GetIniFileString(langfile, "restore", "Msg5", "Resume Restore");
                    }
                    BUT_YES = GetIniFileString(langfile, "progress", "btnYes", "Yes");
                    BUT_NO = GetIniFileString(langfile, "progress", "btnNo", "No");
                     
                }
                else
                {
                    if (bSwitchDelete)
                    {
                        sMsg1 = "You have some files marked for Delete, Do you want to load those files?";
                        sMsg2 = "Resume Delete";
                    }
                    else
                    {
                        sMsg1 = "You have some files marked for Restore, Do you want to load those files?";
                        sMsg2 = "Resume Restore";
                    }
                    BUT_YES = "Yes";
                    BUT_NO = "No";
                }
                
                // Installed on this thread just before MessageBox.Show, so DialogHookProc sees the
                // box's HCBT_ACTIVATE and relabels its Yes and No buttons with BUT_YES and BUT_NO.
                dlgHookProc = new HookProc(DialogHookProc);
                _hook = SetWindowsHookEx((int)WH_CBT, dlgHookProc, (IntPtr)0,
                 (int)GetCurrentThreadId());
                DialogResult result = MessageBox.Show(sMsg1, sMsg2, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);
                // Unhooking right after the dialog keeps later message boxes in this process, such
                // as a search error below, from being relabelled.
                UnhookWindowsHookEx(_hook);
                // Yes raises colRestore.SChecked while SearchFiles runs with the mask "-1", the
                // value that RestoreQuery treats as a request for the flagged rows rather than a
                // name pattern. No clears every flag, so MarkedForRestore finds nothing and the
                // prompt does not return at the next load.
                if (result == DialogResult.Yes)
                {
                    colRestore.SChecked = true;
                    RBrestoreUI.SearchFiles("-1", 0);
                }
                else
                {
                    ResetMarkedFiles();
                }
                // Reset on both paths once the reload decision has been handled.
                colRestore.SChecked = false;
            }
            if (bSwitchDelete)
            {
                this.Text = "Select Files to Delete";
            }
            else
            {
                this.Text = "Select Files to Restore";
            }        
        }

        /// <summary>
        /// Closes the form when the control is cancelled. Flags already written stay in the
        /// catalog, which is what the resume prompt finds at the next load.
        /// </summary>
        private void RBrestoreUI_Cancel(object sender, System.EventArgs e)
        {
            Close();            
        }

        /// <summary>
        /// Returns an open reader over the catalog rows that match a search, or null after showing
        /// an error. The mask "-1" reads the flagged rows directly. Any other mask first rebuilds
        /// saved queries (Jet PROCs) or views (DBType 1): FullCatalogBySet joins set names and long
        /// paths, qryGetLatestBySet and qryGetLatest keep the newest ID per OrigName, and a
        /// latest-only search builds FullCatalogLatest or FullCatalogLatestBySet on top of them.
        /// The final SELECT reads from the object that sQrySQL names. The reader stays attached to
        /// oleDB, so the caller must close it.
        /// </summary>
        private OleDbDataReader RestoreQuery(Int64 lngSetID, Boolean bLatestOnly, String sMask, DateTime dtFrom, DateTime dtTo, Boolean bAllSets, Boolean bAllDate, String sDateSearch)
        {
            int i;
            string sSQL = null, sExt = null, sJoin = null, sWhere = null, sSetName = null, sOrder = null;
            string sLongPath = null;
            string sQrySQL = null;
            OleDbCommand cmd = new OleDbCommand();
            OleDbDataReader dr = null;
            string sXSQL = null;
            string sXSQL2 = null;
            string sBeg = " WHERE";
            string sSearchStr = null;
            // Dates are written with en-US formatting, in month/day/year order with a 12-hour
            // time, which is the order in which Jet reads #-delimited date literals.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
            
            // -1 is the mask used by the resume prompt. It ignores every filter argument and
            // returns only flagged rows, from an inline join in delete mode or from FullCatalog in
            // restore mode.
            if (sMask == "-1")
            {
                try
                {
                    cmd.Connection = oleDB;
                    if (bSwitchDelete)
                        cmd.CommandText = "SELECT [Catalog].ID, [Catalog].DateStamp, [Catalog].SetNameID, [Catalog].Extension, [Catalog].File, [Catalog].Restore, [Catalog].Status, [Catalog].Attributes, [Catalog].Filename, [Catalog].StoreMethod, [Catalog].StoreName, [Catalog].LongPathID, [Catalog].OrigSize, [Catalog].PrepSize, [Catalog].TrfResult, [Catalog].PrepResult, [Catalog].Patch, [Catalog].FullPFolder, LongPaths.LongPath, IIf(IsNull([LongPath]),[Filename],[LongPath]) AS OrigName, SetNames.Name AS SetName, [Catalog].SubFolder, [Catalog].EncryptMethod, [Catalog].Plugin, [Catalog].ModifiedDate, [Catalog].PatchName, [Catalog].DependentFolder FROM SetNames INNER JOIN (LongPaths RIGHT JOIN [Catalog] ON LongPaths.PathID = [Catalog].LongPathID) ON SetNames.ID = [Catalog].SetNameID Where [Catalog].Delete=-1";
                    else
                        cmd.CommandText = "SELECT * FROM FullCatalog WHERE Restore=-1";
                    dr = cmd.ExecuteReader();
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error in Delete File Selection , Error:" + e.Message + " in RestoreQuery(Mask:-1)");
                }
            } 
            else
            {
                //delete existing preexisting queries
                try
                {
                    // The dependent queries are dropped before FullCatalogBySet so that they can
                    // be recreated below. A missing object is ignored inside DeleteQuery.
                    DeleteQuery("qryGetLatestBySet");
                    DeleteQuery("qryGetLatest");
                }
                catch (Exception)
                {
                }
                try
                {
                    cmd.Connection = oleDB;
                    // FullCatalogBySet is recreated unfiltered here. If the CREATE fails, the
                    // error is ignored, and whatever FullCatalogBySet exists is used by the
                    // queries that follow.
                    sQrySQL = "FullCatalogBySet";
                    DeleteQuery(sQrySQL);
                    try
                    {
                        // The two dialects differ only in how OrigName is derived: Jet uses
                        // IIF(IsNull(...)), and DBType 1 uses the two-argument IsNull cast to
                        // nvarchar. OrigName is the long path when the row has a LongPaths entry
                        // and the short Filename otherwise.
                        if (intDBType == 0)
                            sSQL = "SELECT FullCatalog.ID, FullCatalog.DateStamp, FullCatalog.SetNameID, FullCatalog.Extension, FullCatalog.[File], FullCatalog.[Restore], FullCatalog.Status, FullCatalog.Attributes, FullCatalog.Filename, FullCatalog.StoreMethod, FullCatalog.StoreName, FullCatalog.LongPathID, FullCatalog.OrigSize, FullCatalog.PrepSize, FullCatalog.TrfResult, FullCatalog.PrepResult, FullCatalog.Patch, FullCatalog.FullPFolder, LongPaths.LongPath, IIF(IsNull(LongPaths.[LongPath]),FullCatalog.[Filename],LongPaths.[LongPath]) AS OrigName, SetNames.Name AS SetName, FullCatalog.SubFolder, FullCatalog.EncryptMethod, FullCatalog.Plugin, FullCatalog.ModifiedDate, FullCatalog.PatchName, FullCatalog.DependentFolder ";
                        else if (intDBType == 1)
                            sSQL = "SELECT FullCatalog.ID, FullCatalog.DateStamp, FullCatalog.SetNameID, FullCatalog.Extension, FullCatalog.[File], FullCatalog.[Restore], FullCatalog.Status, FullCatalog.Attributes, FullCatalog.Filename, FullCatalog.StoreMethod, FullCatalog.StoreName, FullCatalog.LongPathID, FullCatalog.OrigSize, FullCatalog.PrepSize, FullCatalog.TrfResult, FullCatalog.PrepResult, FullCatalog.Patch, FullCatalog.FullPFolder, LongPaths.LongPath, CAST(IsNull(LongPaths.[LongPath],FullCatalog.[Filename])  AS nvarchar) AS OrigName, SetNames.Name AS SetName, FullCatalog.SubFolder, FullCatalog.EncryptMethod, FullCatalog.Plugin, FullCatalog.ModifiedDate, FullCatalog.PatchName, FullCatalog.DependentFolder ";
                        sSQL += "FROM SetNames INNER JOIN (LongPaths RIGHT JOIN [FullCatalog] ON LongPaths.PathID = FullCatalog.LongPathID) ON SetNames.ID = FullCatalog.SetNameID";
                        // Jet accepts CREATE PROC for a stored select query, while DBType 1 uses
                        // CREATE VIEW. The same pattern repeats for each object below.
                        if (intDBType == 0)
                            cmd.CommandText = "CREATE PROC FullCatalogBySet AS " + sSQL;
                        else if (intDBType == 1)
                            cmd.CommandText = "CREATE VIEW  FullCatalogBySet AS " + sSQL;
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                    }
                    // qryGetLatestBySet keeps one row per OrigName, carrying its greatest
                    // DateStamp and greatest ID. It reads FullCatalogBySet by name, so it sees
                    // whichever definition of that object exists when the final query runs.
                    if (intDBType == 0)
                        cmd.CommandText = "CREATE PROC qryGetLatestBySet AS SELECT FullCatalogBySet.OrigName AS OrigName, Max(FullCatalogBySet.DateStamp) AS DateStamp, Max(FullCatalogBySet.ID) AS ID From FullCatalogBySet GROUP BY FullCatalogBySet.OrigName;";
                    else if (intDBType == 1)
                        cmd.CommandText = "CREATE VIEW qryGetLatestBySet AS SELECT FullCatalogBySet.OrigName AS OrigName, Max(FullCatalogBySet.DateStamp) AS DateStamp, Max(FullCatalogBySet.[ID]) AS [ID] From FullCatalogBySet GROUP BY FullCatalogBySet.OrigName";

                    // Unlike the CREATE above, a failure here is not caught locally. It lands in
                    // the outer catch, which shows an error and returns null.
                    cmd.ExecuteNonQuery();
                    // qryGetLatest spans all sets, with the date filter placed before GROUP BY.
                    // sBeg supplies WHERE for the first condition and AND for the ones after it.
                    if (intDBType == 0)
                        sXSQL = "CREATE PROC qryGetLatest AS SELECT FullCatalog.OrigName AS OrigName, Max(FullCatalog.DateStamp) AS DateStamp, Max(FullCatalog.ID) AS ID FROM FullCatalog ";
                    else if  (intDBType == 1)
                        sXSQL = "CREATE VIEW qryGetLatest AS SELECT FullCatalog.OrigName AS OrigName, Max(FullCatalog.DateStamp) AS DateStamp, Max(FullCatalog.ID) AS ID FROM FullCatalog ";
                    // Date cases: Before Date keeps rows up to dtFrom. Otherwise rows from dtFrom
                    // on are kept, capped by dtTo for Between Dates or by dtFrom plus one day for
                    // On Date, and any other sDateSearch keeps only the lower bound. Example:
                    // Between Dates on Jet appends WHERE FullCatalog.DateStamp >= #from# AND
                    // FullCatalog.DateStamp <= #to#.
                    if (!bAllDate)
                    {
                        if (sDateSearch == "Before Date")
                        {
                            if (intDBType == 0)
                                sXSQL = sXSQL + sBeg + " FullCatalog.DateStamp <= #" + dtFrom.ToString(culture) + "# ";
                            else if (intDBType == 1)
                                sXSQL = sXSQL + sBeg + " FullCatalog.DateStamp <= '" + dtFrom.ToString(culture) + "' ";
                            sBeg = " AND";
                        }
                        else
                        {
                            if (dtFrom.ToString() != null)
                            {
                                if (intDBType == 0)
                                    sXSQL = sXSQL + sBeg + " FullCatalog.DateStamp >= #" + dtFrom.ToString(culture) + "# ";
                                else if (intDBType == 1)
                                    sXSQL = sXSQL + sBeg + " FullCatalog.DateStamp >= '" + dtFrom.ToString(culture) + "' ";
                                sBeg = " AND";
                            }
                            if (sDateSearch == "Between Dates")
                            {
                                if (dtTo.ToString() != null)
                                {
                                    if (intDBType == 0)
                                        sXSQL = sXSQL + sBeg + " FullCatalog.DateStamp <= #" + dtTo.ToString(culture) + "# ";
                                    else if (intDBType == 1)
                                        sXSQL = sXSQL + sBeg + " FullCatalog.DateStamp <= '" + dtTo.ToString(culture) + "' ";
                                }
                            }
                            else if (sDateSearch == "On Date")
                            {
                                // On Date covers the 24 hours from dtFrom. A dtFrom at midnight
                                // therefore selects that calendar day, plus any row stamped
                                // exactly at the next midnight, because the bound is inclusive.
                                dtTo = dtFrom.AddDays(1);
                                if (intDBType == 0)
                                    sXSQL = sXSQL + sBeg + " FullCatalog.DateStamp <= #" + dtTo.ToString(culture) + "# ";
                                else if (intDBType == 1)
                                    sXSQL = sXSQL + sBeg + " FullCatalog.DateStamp <= '" + dtTo.ToString(culture) + "' ";
                                sBeg = " AND";
                            }
                        }
                    }
                    // The GROUP BY follows the date WHERE, so the newest row per name is chosen
                    // only among rows inside the range.
                    sXSQL += " GROUP BY FullCatalog.OrigName";
                    cmd.CommandText = sXSQL;
                    cmd.ExecuteNonQuery();

                    // Latest-only searches build one more grouped query and select from it. Other
                    // searches read FullCatalog directly, with the date conditions kept in sJoin.
                    if (bLatestOnly)
                    {
                        // Set ID 0 means all sets. FullCatalogLatest joins FullCatalog to
                        // qryGetLatest on ID, keeps rows with Status 2, and groups again by
                        // OrigName.
                        if (lngSetID == 0)
                        {
                          sQrySQL = "FullCatalogLatest";
                          DeleteQuery(sQrySQL);
                          // Jet picks column values with First(). DBType 1 uses Min() instead and
                          // makes Restore a GROUP BY column rather than an aggregate.
                          if (intDBType == 0)
                          {
                            sSQL = "SELECT FullCatalog.OrigName AS OrigName, Max(FullCatalog.DateStamp) AS DateStamp, ";
                            sSQL += "First(FullCatalog.ID) AS ID, First(FullCatalog.SetNameID) AS SetNameID, First(FullCatalog.Extension) AS Extension, ";
                            sSQL += "First(FullCatalog.File) AS File, First(FullCatalog.Restore) AS Restore, First(FullCatalog.OrigSize) AS OrigSize, First(FullCatalog.Status) AS Status, ";
                            sSQL += "First(FullCatalog.PrepSize) AS PrepSize, First(FullCatalog.Attributes) AS Attributes, First(FullCatalog.Filename) AS Filename, ";
                            sSQL += "First(FullCatalog.StoreMethod) AS StoreMethod, First(FullCatalog.StoreName) AS StoreName, ";
                            sSQL += "First(FullCatalog.LongPathID) AS LongPathID, First(FullCatalog.SetName) AS SetName, First(FullCatalog.SubFolder) AS SubFolder, First(FullCatalog.FullPFolder) AS FullPFolder, ";
                            sSQL += "First(FullCatalog.Plugin) AS Plugin, First(FullCatalog.PatchName) AS PatchName, First(FullCatalog.DependentFolder) as DependentFolder, First(FullCatalog.Patch) AS Patch, First(FullCatalog.EncryptMethod) AS EncryptMethod FROM FullCatalog INNER JOIN qryGetLatest ON ";
                            sSQL += "qryGetLatest.ID = FullCatalog.ID WHERE FullCatalog.Status = 2 ";
                          }
                          else if (intDBType == 1)
                          {
                              sSQL = "SELECT FullCatalog.OrigName AS OrigName, Max(FullCatalog.DateStamp) AS DateStamp, ";
                              sSQL += "Min(FullCatalog.ID) AS ID, Min(FullCatalog.SetNameID) AS SetNameID, Min(FullCatalog.Extension) AS Extension, ";
                              sSQL += "Min(FullCatalog.[File]) AS [File], FullCatalog.[Restore] AS [Restore], Min(FullCatalog.OrigSize) AS OrigSize, Min(FullCatalog.Status) AS Status, ";
                              sSQL += "Min(FullCatalog.PrepSize) AS PrepSize, Min(FullCatalog.Attributes) AS Attributes, Min(FullCatalog.Filename) AS Filename, ";
                              sSQL += "Min(FullCatalog.StoreMethod) AS StoreMethod, Min(FullCatalog.StoreName) AS StoreName, ";
                              sSQL += "Min(FullCatalog.LongPathID) AS LongPathID, Min(FullCatalog.SetName) AS SetName, Min(FullCatalog.SubFolder) AS SubFolder, Min(FullCatalog.FullPFolder) AS FullPFolder, ";
                              sSQL += "Min(FullCatalog.Plugin) AS Plugin, Min(FullCatalog.PatchName) AS PatchName, Min(FullCatalog.DependentFolder) as DependentFolder, Min(FullCatalog.Patch) AS Patch, Min(FullCatalog.EncryptMethod) AS EncryptMethod FROM FullCatalog INNER JOIN qryGetLatest ON ";
                              sSQL += "qryGetLatest.ID = FullCatalog.ID WHERE FullCatalog.Status = 2 ";

                          }
                          // These are the same date conditions as in qryGetLatest, but here each
                          // starts with AND, because the WHERE on Status already exists.
                          if (!bAllDate)
                          {
                              if (sDateSearch == "Before Date")
                              {
                                  if (intDBType == 0)
                                      sSQL = sSQL + "AND FullCatalog.DateStamp <= #" + dtFrom.ToString(culture) + "# ";
                                  else if (intDBType == 1)
                                      sSQL = sSQL + "AND FullCatalog.DateStamp <= '" + dtFrom.ToString(culture) + "' ";
                              }
                              else
                              {
                                  if (dtFrom.ToString() != null)
                                  {
                                      if (intDBType == 0)
                                          sSQL = sSQL + "AND FullCatalog.DateStamp >= #" + dtFrom.ToString(culture) + "# ";
                                      else if (intDBType == 1)
                                          sSQL = sSQL + "AND FullCatalog.DateStamp >= '" + dtFrom.ToString(culture) + "' ";
                                  }
                                  if (sDateSearch == "Between Dates")
                                  {
                                      if (dtTo.ToString() != null)
                                      {
                                          if (intDBType == 0)
                                              sSQL = sSQL + "AND FullCatalog.DateStamp <= #" + dtTo.ToString(culture) + "# ";
                                          else if (intDBType == 1)
                                              sSQL = sSQL + "AND FullCatalog.DateStamp <= '" + dtTo.ToString(culture) + "' ";
                                      }
                                  }
                                  else if (sDateSearch == "On Date")
                                  {
                                      dtTo = dtFrom.AddDays(1);
                                      if (intDBType == 0)
                                          sSQL = sSQL + "AND FullCatalog.DateStamp <= #" + dtTo.ToString(culture) + "# ";
                                      else if (intDBType == 1)
                                          sSQL = sSQL + "AND FullCatalog.DateStamp <= '" + dtTo.ToString(culture) + "' ";
                                  }
                              }
                          }
                          // Only the Jet query carries ORDER BY, newest first. The DBType 1 view
                          // groups by Restore as well.
                          if (intDBType == 0)
                            sSQL += "GROUP BY FullCatalog.OrigName ORDER BY First(FullCatalog.DateStamp) DESC, First(FullCatalog.ID) DESC;";
                          else if (intDBType == 1)
                              sSQL += "GROUP BY FullCatalog.OrigName, FullCatalog.[Restore]";
                          if (intDBType == 0)
                            cmd.CommandText = "CREATE PROC " + sQrySQL + " AS " + sSQL;
                          else if (intDBType == 1)
                            cmd.CommandText = "CREATE VIEW " + sQrySQL + " AS " + sSQL;
                          cmd.ExecuteNonQuery();
                        }
                       else
                        {
                            // For a specific set, FullCatalogBySet is rebuilt with a SetNameID
                            // filter and the date conditions. qryGetLatestBySet reads it by name,
                            // so it now groups only that set's rows.
                            sQrySQL = "FullCatalogBySet";
                            DeleteQuery(sQrySQL);
                            if (intDBType == 0)
                                sSQL = "SELECT FullCatalog.ID, FullCatalog.DateStamp, FullCatalog.SetNameID, FullCatalog.Extension, FullCatalog.[File], FullCatalog.[Restore], FullCatalog.Status, FullCatalog.Attributes, FullCatalog.Filename, FullCatalog.StoreMethod, FullCatalog.StoreName, FullCatalog.LongPathID, FullCatalog.OrigSize, FullCatalog.PrepSize, FullCatalog.TrfResult, FullCatalog.PrepResult, FullCatalog.Patch, FullCatalog.FullPFolder, LongPaths.LongPath, IIF(IsNull([LongPaths.LongPath]),[FullCatalog.Filename],[LongPaths.LongPath]) AS OrigName, SetNames.Name AS SetName, FullCatalog.SubFolder, FullCatalog.EncryptMethod, FullCatalog.Plugin, FullCatalog.ModifiedDate, FullCatalog.PatchName, FullCatalog.DependentFolder ";
                            else if (intDBType == 1)
                                sSQL = "SELECT FullCatalog.ID, FullCatalog.DateStamp, FullCatalog.SetNameID, FullCatalog.Extension, FullCatalog.[File], FullCatalog.[Restore], FullCatalog.Status, FullCatalog.Attributes, FullCatalog.Filename, FullCatalog.StoreMethod, FullCatalog.StoreName, FullCatalog.LongPathID, FullCatalog.OrigSize, FullCatalog.PrepSize, FullCatalog.TrfResult, FullCatalog.PrepResult, FullCatalog.Patch, FullCatalog.FullPFolder, LongPaths.LongPath, CAST(IsNull(LongPaths.[LongPath],FullCatalog.[Filename])  AS nvarchar) AS OrigName, SetNames.Name AS SetName, FullCatalog.SubFolder, FullCatalog.EncryptMethod, FullCatalog.Plugin, FullCatalog.ModifiedDate, FullCatalog.PatchName, FullCatalog.DependentFolder ";
                            sSQL += "FROM SetNames INNER JOIN (LongPaths RIGHT JOIN [FullCatalog] ON LongPaths.PathID = FullCatalog.LongPathID) ON SetNames.ID = FullCatalog.SetNameID;";
                            // The semicolon ending the FROM clause is cut off here so that the
                            // WHERE clause can be appended after it.
                            i = sSQL.IndexOf(';');
                            if (i == 0)
                                i = sSQL.Length;
                            // For set 7, the statement gains WHERE FullCatalog.SetNameID = 7,
                            // followed by the AND date conditions below.
                            if (sExt != null)
                                sSQL = sSQL.Substring(0, i) + " WHERE FullCatalog.Extension " + sExt;
                            else
                                sSQL = sSQL.Substring(0, i) + " WHERE FullCatalog.SetNameID = " + lngSetID;
                            if (!bAllDate)
                            {
                                if (sDateSearch == "Before Date")
                                {
                                    if (intDBType == 0)
                                        sSQL = sSQL + " AND FullCatalog.DateStamp <= #" + dtFrom.ToString(culture) + "# ";
                                    else if (intDBType == 1)
                                        sSQL = sSQL + " AND FullCatalog.DateStamp <= '" + dtFrom.ToString(culture) + "' ";
                                }
                                else
                                {
                                    if (dtFrom.ToString() != null)
                                    {
                                        if (intDBType == 0)
                                            sSQL = sSQL + " AND FullCatalog.DateStamp >= #" + dtFrom.ToString(culture) + "# ";
                                        else if (intDBType == 1)
                                            sSQL = sSQL + " AND FullCatalog.DateStamp >= '" + dtFrom.ToString(culture) + "' ";
                                    }
                                    if (sDateSearch == "Between Dates")
                                    {
                                        if (dtTo.ToString() != null)
                                        {
                                            if (intDBType == 0)
                                                sSQL = sSQL + " AND FullCatalog.DateStamp <= #" + dtTo.ToString(culture) + "# ";
                                            else if (intDBType == 1)
                                                sSQL = sSQL + " AND FullCatalog.DateStamp <= '" + dtTo.ToString(culture) + "' ";
                                        }
                                    }
                                    else if (sDateSearch == "On Date")
                                    {
                                        dtTo = dtFrom.AddDays(1);
                                        if (intDBType == 0)
                                            sSQL = sSQL + " AND FullCatalog.DateStamp <= #" + dtTo.ToString(culture) + "# ";
                                        else if (intDBType == 1)
                                            sSQL = sSQL + " AND FullCatalog.DateStamp <= '" + dtTo.ToString(culture) + "' ";
                                    }
                                }
                            }
                            if (intDBType == 0)
                                cmd.CommandText = "CREATE PROC " + sQrySQL + " AS " + sSQL;
                            else if (intDBType == 1)
                                cmd.CommandText = "CREATE VIEW " + sQrySQL + " AS " + sSQL;
                            cmd.ExecuteNonQuery();

                           // FullCatalogLatestBySet is the latest-per-name query over the filtered
                           // set. It is joined to qryGetLatestBySet on ID and restricted to Status
                           // 2. Jet again uses First() with ORDER BY, and DBType 1 uses Min() with
                           // Restore grouped.
                           sQrySQL = "FullCatalogLatestBySet";
                           if (intDBType == 0)
                           {
                               sSQL = "SELECT FullCatalogBySet.OrigName AS OrigName, Max(FullCatalogBySet.DateStamp) AS DateStamp, ";
                               sSQL += "First(FullCatalogBySet.ID) AS ID, First(FullCatalogBySet.SetNameID) AS SetNameID, ";
                               sSQL += "First(FullCatalogBySet.Extension) AS Extension, First(FullCatalogBySet.OrigSize) AS OrigSize, First(FullCatalogBySet.File) AS File, ";
                               sSQL += "First(FullCatalogBySet.PrepSize) AS PrepSize, First(FullCatalogBySet.Restore) AS Restore, First(FullCatalogBySet.Status) AS Status, ";
                               sSQL += "First(FullCatalogBySet.Attributes) AS Attributes, First(FullCatalogBySet.Filename) AS Filename, ";
                               sSQL += "First(FullCatalogBySet.StoreMethod) AS StoreMethod, First(FullCatalogBySet.StoreName) AS StoreName, ";
                               sSQL += "First(FullCatalogBySet.LongPathID) AS LongPathID, First(FullCatalogBySet.SetName) AS SetName, First(FullCatalogBySet.FullPFolder) AS FullPFolder, ";
                               sSQL += "First(FullCatalogBySet.Plugin) AS Plugin, First(FullCatalogBySet.PatchName) AS PatchName, First(FullCatalogBySet.DependentFolder) as DependentFolder, First(FullCatalogBySet.Patch) AS Patch, First(FullCatalogBySet.SubFolder) AS SubFolder, First(FullCatalogBySet.EncryptMethod) AS EncryptMethod ";
                               sSQL += "From FullCatalogBySet INNER JOIN qryGetLatestBySet ON FullCatalogBySet.ID = qryGetLatestBySet.ID WHERE FullCatalogBySet.Status = 2 ";
                           }
                           else if (intDBType == 1)
                           {
                               sSQL = "SELECT FullCatalogBySet.OrigName AS OrigName, Max(FullCatalogBySet.DateStamp) AS DateStamp, ";
                               sSQL += "Min(FullCatalogBySet.ID) AS ID, Min(FullCatalogBySet.SetNameID) AS SetNameID, ";
                               sSQL += "Min(FullCatalogBySet.Extension) AS Extension, Min(FullCatalogBySet.OrigSize) AS OrigSize, Min(FullCatalogBySet.[File]) AS [File], ";
                               sSQL += "Min(FullCatalogBySet.PrepSize) AS PrepSize, FullCatalogBySet.[Restore] AS [Restore], Min(FullCatalogBySet.Status) AS Status, ";
                               sSQL += "Min(FullCatalogBySet.Attributes) AS Attributes, Min(FullCatalogBySet.Filename) AS Filename, ";
                               sSQL += "Min(FullCatalogBySet.StoreMethod) AS StoreMethod, Min(FullCatalogBySet.StoreName) AS StoreName, ";
                               sSQL += "Min(FullCatalogBySet.LongPathID) AS LongPathID, Min(FullCatalogBySet.SetName) AS SetName, Min(FullCatalogBySet.FullPFolder) AS FullPFolder, ";
                               sSQL += "Min(FullCatalogBySet.Plugin) AS Plugin, Min(FullCatalogBySet.PatchName) AS PatchName, Min(FullCatalogBySet.DependentFolder) as DependentFolder, Min(FullCatalogBySet.Patch) AS Patch, Min(FullCatalogBySet.SubFolder) AS SubFolder, Min(FullCatalogBySet.EncryptMethod) AS EncryptMethod ";
                               sSQL += "From FullCatalogBySet INNER JOIN qryGetLatestBySet ON FullCatalogBySet.ID = qryGetLatestBySet.ID WHERE FullCatalogBySet.Status = 2 ";
                           }
                           if (intDBType == 0)
                               sSQL += "GROUP BY FullCatalogBySet.OrigName ORDER BY First(FullCatalogBySet.DateStamp) DESC;";
                           else if (intDBType == 1)
                               sSQL += "GROUP BY FullCatalogBySet.OrigName, FullCatalogBySet.[Restore]";
                            // Dropped just before it is created, since sQrySQL already holds its
                            // name.
                            DeleteQuery(sQrySQL);
                            if (intDBType == 0)
                                cmd.CommandText = "CREATE PROC " + sQrySQL + " AS " + sSQL;
                            else if (intDBType == 1)
                                cmd.CommandText = "CREATE VIEW " + sQrySQL + " AS " + sSQL;
                            cmd.ExecuteNonQuery();
                            sQrySQL = "FullCatalogLatestBySet";
                        }
                    }
                    else
                    {
                        // Without latest-only, the final SELECT reads every matching FullCatalog
                        // row, including older versions of the same file. sJoin collects the date
                        // conditions, each starting with AND, to be appended after the WHERE.
                        sQrySQL = "FullCatalog";
                        if (!bAllDate)
                        {
                            if (sDateSearch == "Before Date")
                            {
                                if (intDBType == 0)
                                    sJoin = " AND FullCatalog.DateStamp <= #" + dtFrom.ToString(culture) + "# ";
                                else if (intDBType == 1)
                                    sJoin = " AND FullCatalog.DateStamp <= '" + dtFrom.ToString(culture) + "' ";
                            }
                            else
                            {
                                if (dtFrom.ToString() != null)
                                {
                                    if (intDBType == 0)
                                        sJoin = " AND FullCatalog.DateStamp >= #" + dtFrom.ToString(culture) + "# ";
                                    else if (intDBType == 1)
                                        sJoin = " AND FullCatalog.DateStamp >= '" + dtFrom.ToString(culture) + "' ";

                               }
                                if (sDateSearch == "Between Dates")
                                {
                                    if (dtTo.ToString() != null)
                                    {
                                        if (intDBType == 0)
                                            sJoin = sJoin + " AND FullCatalog.DateStamp <= #" + dtTo.ToString(culture) + "# ";
                                        else if (intDBType == 1)
                                            sJoin =  sJoin + " AND FullCatalog.DateStamp <= '" + dtTo.ToString(culture) + "' ";

                                    }
                                }
                                else if (sDateSearch == "On Date")
                                {
                                    dtTo = dtFrom.AddDays(1);
                                    if (intDBType == 0)
                                        sJoin = sJoin + " AND FullCatalog.DateStamp <= #" + dtTo.ToString(culture) + "# ";
                                    else if (intDBType == 1)
                                        sJoin = sJoin + " AND FullCatalog.DateStamp <= '" + dtTo.ToString(culture) + "' ";
                                }
                            }
                        }
                    }
                    // A nonzero set ID adds a SetNameID condition on whichever object sQrySQL
                    // names.
                    if (lngSetID != 0)
                        sSetName = "(" + sQrySQL + ".SetNameID = " + lngSetID + ")";
                    else
                        sSetName = null;
                    if (sExt != null)
                    {
                       
                        sOrder = "(" + sQrySQL + ".Extension " + sExt + ")";
                    }                           

                    // The mask holds ';'-separated name terms. Each term has its single quotes
                    // doubled so it stays inside the SQL literal, and blank, *.* and * terms are
                    // skipped because they match everything. Asterisks are removed, and the rest
                    // must appear anywhere in OrigName. Example: the mask *.doc;report over
                    // FullCatalog gives ((FullCatalog.OrigName Like '%.doc%') OR
                    // (FullCatalog.OrigName Like '%report%')).
                    String[] arrFiles = sMask.Split(';');                           
                    
                    foreach (String str in arrFiles)
                    {

                        sSearchStr = str;
                        sSearchStr = sSearchStr.Replace("'", "''");                        
                        if(sSearchStr != "" && sSearchStr != "*.*" && sSearchStr != "*"){
						    if (sSearchStr.IndexOf('*') >= 0) 
						    {
							    sXSQL2 = sSearchStr.Replace("*", "");

                                if (sLongPath != null)
                                    sLongPath = sLongPath + " OR ";
							    sLongPath = sLongPath + "(" + sQrySQL + ".OrigName" + " Like " + "'%" + sXSQL2 + "%')";

						    }
						    else
						    {
                                if (sLongPath != null)
                                    sLongPath = sLongPath + " OR ";
							    sLongPath = sLongPath + "(" + sQrySQL + ".OrigName" + " Like " + "'%" + sSearchStr + "%')";

						    }
					    }
					}
					if(sLongPath != null)
                        sLongPath = "(" + sLongPath + ")";

                    // Status 2 is required by both final SELECT shapes below, and the latest-only
                    // queries also apply it inside their own definitions.
                    sWhere = "(" + sQrySQL + ".Status = 2) ";

                    // For all sets, a mask of blank, *.* or * uses only the Status condition, and
                    // any other mask also requires a name match. Example: the mask report over
                    // FullCatalog gives SELECT FullCatalog.* from FullCatalog WHERE
                    // (((FullCatalog.OrigName Like '%report%')) AND (FullCatalog.Status = 2) ),
                    // with sJoin appended after it.
                    if (lngSetID == 0)
                    {
                        sSQL = "SELECT " + sQrySQL + ".* from " + sQrySQL;
                        if (sMask == "" || sMask == "*.*" || sMask == "*")
                        {
                            sSQL = sSQL + " WHERE " + sWhere;
                        }
                        else
                        {
                            sSQL = sSQL + " WHERE (" + sLongPath + " AND " + sWhere + ")"; 

                        }

                        if (sJoin != null)
                        {
                            sSQL = sSQL + sJoin;
                        }
                    }                            
                    else
                    {
                   
                        // For a specific set, all conditions sit inside one pair of parentheses:
                        // the set first, then any name terms, then Status and the date conditions.
                        // For example, set 7 with no name terms gives WHERE ((X.SetNameID = 7) AND
                        // (X.Status = 2) ).
                        sSQL = "SELECT " + sQrySQL + ".* from " + sQrySQL + " WHERE (";
                        if (sSetName != null)
                            sSQL = sSQL + sSetName;
                        if (sExt != null)
                        {
                            sSQL = sSQL + " AND " + sOrder;
                        }
                        if (sLongPath != null)
                        {
                            sSQL = sSQL + " AND " + sLongPath;
                        }
                        sSQL = sSQL + " AND " + sWhere;
                        if (sJoin != null)
                        {
                            sSQL = sSQL + sJoin;
                        }
                      
                        sSQL = sSQL + ") ";

                    }
                    cmd.CommandText = sSQL;
                    // The reader is returned open, and RBrestoreUI_SearchStarted closes it after
                    // reading the rows.
                    dr = cmd.ExecuteReader();
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error in executing delete query " + e.Message);
                }
            }
            return dr;
        }

        /// <summary>
        /// Called by the silent constructor to load every Catalog row whose flag is -1 into the
        /// control as cRestore items. Null columns fall back to 0 or an empty string, and
        /// attributes are decrypted through the control. A patch file name is resolved under the
        /// patch reference folder, together with a flag saying whether it exists on disk. The
        /// reader and oleDB are closed at the end, and any failure is logged.
        /// </summary>
        private void AddMarkedFilestoRestore()
        {
            OleDbDataReader dr;
            OleDbCommand cmd = new OleDbCommand();
            long iRecs = 0;
            Restore.UIControls.cRestore cRestCopy;
            string strFile = null;
            string strX;
            long lngID, lngSNID;
            DateTime dtStamp;
            string sAttrib;
            int intStore;
            string sSaveName;
            int intEncrypt;
            string sTSubPath, sPlugIn;
            double dblRawSize, dblPrepSize;
            Boolean bPathID = false;
            string strOrigPath = null;
            string sFile = null;
            string sDPath = null;
            ArrayList sIDList = new ArrayList();
            ArrayList sIDLongList = new ArrayList();
            Int64 lngPatch;
            String sPatchFN = null;
            Boolean bPatchExists = false;            

            try
            {

                // Runs before the State check, so it relies on the constructor's
                // InitiateConnection. If that query fails, getRefPath returns its fixed fallback
                // folder.
                RBrestoreUI.setTempPathParams(getRefPath(), "");
                if (oleDB.State != ConnectionState.Open)
                {
                    InitiateConnection();
                }
                cmd.Connection = oleDB;
                if (bSwitchDelete)
                    cmd.CommandText = "SELECT * From [Catalog] Where [Delete]=-1";
                else
                    cmd.CommandText = "SELECT * From [Catalog] Where Restore=-1";
                dr = cmd.ExecuteReader();
                if (dr != null && dr.HasRows)
                {
                    while (dr.Read())
                    {
                        lngID = dr.GetInt32(dr.GetOrdinal("ID"));
                        // A null LongPathID means the name fits in Filename. Otherwise the path ID
                        // is kept, so that the long name can be looked up in LongPaths.
                        if (dr.GetValue(dr.GetOrdinal("LongPathID")) == System.DBNull.Value)
                        {
                            bPathID = false;
                        }
                        else
                        {
                            bPathID = true;
                            strOrigPath = dr.GetInt32(dr.GetOrdinal("LongPathID")).ToString();
                        }
                        strFile = dr.GetString(dr.GetOrdinal("Filename"));
                        // File falls back to Filename when it is null.
                        if (dr.GetValue(dr.GetOrdinal("File")) == System.DBNull.Value)
                        {
                            sFile = strFile;
                        }
                        else
                        {
                            sFile = dr.GetString(dr.GetOrdinal("File"));
                        }
                        strX = dr.GetString(dr.GetOrdinal("Extension"));
                        lngSNID = dr.GetInt32(dr.GetOrdinal("SetNameID"));
                        dtStamp = dr.GetDateTime(dr.GetOrdinal("DateStamp"));
                        // Attributes are stored encrypted and decoded by the control's
                        // DecryptString.
                        sAttrib = RBrestoreUI.DecryptString(dr.GetString(dr.GetOrdinal("Attributes")));

                        if (dr.GetValue(dr.GetOrdinal("StoreMethod")) == System.DBNull.Value)
                        {
                            intStore = 0;
                        }
                        else
                        {
                            intStore = dr.GetInt32(dr.GetOrdinal("StoreMethod"));
                        }
                        // StoreMethod 0 means the stored copy is named after the file: Filename
                        // report with Extension doc gives report.doc. Any other method uses the
                        // StoreName column.
                        if (intStore == 0)
                        {
                            sSaveName = dr.GetString(dr.GetOrdinal("Filename")) + "." + strX;
                        }
                        else sSaveName = dr.GetString(dr.GetOrdinal("StoreName"));
                        if (dr.GetValue(dr.GetOrdinal("EncryptMethod")) == System.DBNull.Value)
                        {
                            intEncrypt = 0;
                        }
                        else
                        {
                            intEncrypt = dr.GetInt32(dr.GetOrdinal("EncryptMethod"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("SubFolder")) == System.DBNull.Value)
                        {
                            sTSubPath = "";
                        }
                        else
                        {
                            sTSubPath = dr.GetString(dr.GetOrdinal("SubFolder"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("OrigSize")) == System.DBNull.Value)
                        {
                            dblRawSize = 0;
                        }
                        else
                        {
                            dblRawSize = dr.GetDouble(dr.GetOrdinal("OrigSize"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("PrepSize")) == System.DBNull.Value)
                        {
                            dblPrepSize = 0;
                        }
                        else
                        {
                            dblPrepSize = dr.GetDouble(dr.GetOrdinal("PrepSize"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("Patch")) == System.DBNull.Value)
                        {
                            lngPatch = 0;
                        }
                        else
                        {
                            lngPatch = dr.GetInt32(dr.GetOrdinal("Patch"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("Plugin")) == System.DBNull.Value)
                        {
                            sPlugIn = "";
                        }
                        else
                        {
                            sPlugIn = dr.GetString(dr.GetOrdinal("Plugin"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("FullPFolder")) == System.DBNull.Value)
                        {
                            sDPath = "";
                        }
                        else
                        {
                            sDPath = dr.GetString(dr.GetOrdinal("FullPFolder"));
                        }
                        // A null PatchName leaves sPatchFN null. Otherwise sPatchFN becomes the
                        // patch reference folder, passed through AppendBS, followed by the stored
                        // name.
                        if (dr.GetValue(dr.GetOrdinal("PatchName")) == System.DBNull.Value)
                        {
                            sPatchFN = null;
                        }
                        else
                        {

                            String sTempPatch = dr.GetString(dr.GetOrdinal("PatchName"));
                            if (sTempPatch != null || sTempPatch != "" || sTempPatch != " ")
                            {
                                sPatchFN = RBrestoreUI.AppendBS(getPatchRefPath()) + sTempPatch;
                            }
                        }

                        // bPatchExists tells the control whether the patch file is present on disk
                        // now, not just recorded in the catalog.
                        if (sPatchFN != null && File.Exists(sPatchFN))
                        {
                            bPatchExists = true;
                        }
                        else
                            bPatchExists = false;

                        // The patch path, base flag and patch reference arguments are passed as
                        // empty and false. The properties set next supply the long path ID,
                        // FullPFolder and patch details.
                        cRestCopy = new Restore.UIControls.cRestore (lngID, strFile, strX, sTSubPath, lngSNID, dtStamp, sAttrib, strFile, intStore, sSaveName, intEncrypt, sPlugIn, sFile, dblRawSize, dblPrepSize, lngPatch, "", false, "");
                        cRestCopy.bPathID = bPathID;
                        // LongPathID is set only when the row has one, leaving the object's own
                        // value otherwise.
                        if (bPathID)
                            cRestCopy.LongPathID = Convert.ToInt64(strOrigPath);
                        cRestCopy.FullPFolder = sDPath;
                        cRestCopy.PatchName = sPatchFN;
                        cRestCopy.bPatchExists = bPatchExists;
                        strFile = cRestCopy.FileName;
                        dtStamp = cRestCopy.DateStamp;
                        sPlugIn = cRestCopy.PlugIn;
                        RBrestoreUI.AddItemToRestore(cRestCopy);
                        iRecs++;
                    }
                    dr.Close();
                }
                // The shared connection is closed here, so later handlers reopen it through their
                // State checks.
                oleDB.Close();
            }
            catch (Exception e)
            {
                Manager.WriteLog("Error in AddMarkedFilestoRestore, Error: " + e.Message, 0); 
            }
        }


        /// <summary>
        /// Loads the long path table of the catalog into memory.
        /// </summary>
        private void GetLongPaths()
        {
            // These locals shadow the _ConnString field and the DBPath property. This method
            // therefore always builds its own Jet string from the registry, whatever intDBType
            // says, and never touches the form's connection settings.
            string _ConnString = null;
            string DBPath = null;
            Microsoft.Win32.RegistryKey RemoteLocalM = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey regKey = RemoteLocalM.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
            try
            {
                string sCDB = regKey.GetValue("ClientDB").ToString();
                DBPath = Path.Combine(sCDB, "backup.mdb"); 
            }
            catch (Exception )
            {

            }
            if (_ConnString == null)
            {
                if (DBPath == null)
                    DBPath = @"C:\Program Files\Remote Backup\backup.mdb";
                _ConnString = "Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + DBPath;
            }
            string connString = _ConnString;
            // Create a connection object
            OleDbConnection connect = new OleDbConnection(connString);
            OleDbCommand cmd = new OleDbCommand();
            OleDbDataAdapter adapt = new OleDbDataAdapter();
            String SQLCust="";
            try
            {
                // A fresh table replaces the static dsLongPaths before the fill, so a failed open
                // leaves it empty rather than holding an older load.
                dsLongPaths = new DataTable();
                connect.Open();
                SQLCust = "Select [PathID], [LongPath] from [LongPaths]";
                cmd = new OleDbCommand(SQLCust, connect);
                adapt.SelectCommand = cmd;
                adapt.Fill(dsLongPaths);
            }
            catch (Exception ex)
            {
                // Rethrown after the finally disposes the connection. RBrestoreUI_SearchStarted
                // does not catch it, so a failure ends that handler before its query runs.
                throw ex;
            }
            finally
            {
                connect.Dispose();
                connect = null;
            }
        }

        /// <summary>
        /// Runs a search requested by the control and streams each result row to it. It resolves
        /// the selected set name to an ID, with an empty name meaning all sets, loads LongPaths
        /// into memory, and asks RestoreQuery for a reader. Each row becomes a cRestore whose tree
        /// node and display text depend on its plugin: plugin rows are grouped under a plugin node,
        /// and plain files go under their drive root. A running count is posted to the status line,
        /// and the handler ends by posting the total and closing oleDB.
        /// </summary>
        private void RBrestoreUI_SearchStarted(object sender, SelectInfoEventArgs e)
        {
            OleDbDataReader dr;
            Boolean bAllSets = false;
            Int64 lngSNID = 0;
            string strPlugIn = "";
            string sNode = "";
            string strFile = "";
            Int64 iRecords = 0;
            Restore.UIControls.cRestore cRestCopy;
            string FNL = null;
            string sTFN;
            string strX;
            Int64 lngId, lngSetID;
            DateTime strStamp;
            string strSubFolder;
            string strAttrib;
            string sSaveName;
            int intStore, intEncrypt;
            double dblRawSize, dblPrepSize;            
            Boolean bPathID = false;
            ArrayList sIDList = new ArrayList();
            ArrayList sIDLongList = new ArrayList();
            Int64 lngOrigPathID = 0;
            Int64 lngPatch;
            String sDPath = null;
            String sPatchFN = null;
            Boolean bPatchExists = false;
            String sDepFolder = null;
            //Get Language details
            Microsoft.Win32.RegistryKey RemoteLocalM = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey regKey = RemoteLocalM.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
            // The language file is resolved again on each search from the stored culture, so a
            // file added or removed between searches is noticed.
            if (gCulture != null && gCulture != "English US")
            {
                langfile = GetLangFilePath(GetCultureCode(gCulture));
                if (langfile != null && File.Exists(langfile) == true)
                {
                    bLoadCustom = true;
                }
                else
                {
                    bLoadCustom = false;
                }
            }
            if (bLoadCustom == true)
            {
                sMsg1= GetIniFileString(langfile, "restore", "MsgLoading", "Loading Please Wait ...");
            }
            else
            {
                sMsg1 = "Loading Please Wait ...";
            }
            RBrestoreUI.AddStatus(sMsg1);
            // The temp path is read before the State check, so it uses oleDB as the previous
            // handler left it. When that query fails, getRefPath falls back to its fixed folder.
            RBrestoreUI.setTempPathParams(getRefPath(), "");
            if (oleDB.State != ConnectionState.Open)
            {
                InitiateConnection();
            }
            // An empty set name leaves lngSNID at 0, which RestoreQuery takes as every set. A name
            // that matches no row also yields 0 from getBackupSetID.
            if (e.BackupSet != "")
            {
                lngSNID = getBackupSetID(e.BackupSet);
            }
            else
            {
                bAllSets = true;
            }
            // The in-memory LongPaths table is refreshed before the query, so the long names of
            // newly cataloged files resolve.
            GetLongPaths();
            dr = RestoreQuery(lngSNID, e.Latest, e.SearchString, e.DateFrom, e.DateTo, bAllSets,e.AllDate, e.SearchDate);
            // A null reader means RestoreQuery has already reported an error, and the status line
            // still ends with a count of 0.
            if (dr != null)
            {
                while (dr.Read())
                {
                    lngId = dr.GetInt32(dr.GetOrdinal("ID"));
                    if (dr.GetValue(dr.GetOrdinal("LongPathID")) == System.DBNull.Value)
                    {
                        bPathID = false;
                    }
                    else
                    {
                        // LongPathID is the ID in paths table
                        bPathID = true;
                        lngOrigPathID = dr.GetInt32(dr.GetOrdinal("LongPathID"));
                    }
                    // Rows without a LongPathID use OrigName. Otherwise the long path comes from
                    // scanning dsLongPaths for a PathID equal to LongPathID; the scan does not
                    // stop at a hit, so the last matching row wins. An empty table or an empty
                    // long path falls back to OrigName.
                    if(!bPathID)
                        FNL = dr.GetString(dr.GetOrdinal("OrigName"));
                    else
                    {
                        // There can be long filenames.
                        int iRow = 0;
                        if(dsLongPaths != null && dsLongPaths.Rows.Count >0)
                        {
                            for (iRow=0; iRow < dsLongPaths.Rows.Count;iRow++)
                            {
                                if (lngOrigPathID == Convert.ToInt32(dsLongPaths.Rows[iRow].ItemArray[0]))
                                {
                                    FNL = dsLongPaths.Rows[iRow].ItemArray[1].ToString();    
                                }
                            }
                        }
                        else
                            FNL = dr.GetString(dr.GetOrdinal("OrigName"));
                    }
                    if (FNL == string.Empty)
                        FNL = dr.GetString(dr.GetOrdinal("OrigName")); 

                    // File falls back to the resolved name when its column is null.
                    if (dr.GetValue(dr.GetOrdinal("File")) == System.DBNull.Value)
                    {
                        strFile = FNL;
                    }
                    else
                    {
                        strFile = dr.GetString(dr.GetOrdinal("File"));
                    }
                    strX = dr.GetString(dr.GetOrdinal("Extension"));
                    lngSetID = dr.GetInt32(dr.GetOrdinal("SetNameID"));
                    strStamp = dr.GetDateTime(dr.GetOrdinal("DateStamp"));
                    strAttrib = RBrestoreUI.DecryptString(dr.GetString(dr.GetOrdinal("Attributes")));
                    if (dr.GetValue(dr.GetOrdinal("StoreMethod")) == System.DBNull.Value)
                    {
                        intStore = 0;
                    }
                    else
                    {
                        intStore = dr.GetInt32(dr.GetOrdinal("StoreMethod"));
                    }
                    // Same save-name rule as in AddMarkedFilestoRestore: StoreMethod 0 gives
                    // Filename plus Extension, and any other method gives StoreName.
                    if (intStore == 0)
                    {
                        sSaveName = dr.GetString(dr.GetOrdinal("Filename")) + "." + strX;
                    }
                    else
                        sSaveName = dr.GetString(dr.GetOrdinal("StoreName"));
                    if (dr.GetValue(dr.GetOrdinal("EncryptMethod")) == System.DBNull.Value)
                    {
                        intEncrypt = 0;
                    }
                    else
                    {
                        intEncrypt = dr.GetInt32(dr.GetOrdinal("EncryptMethod"));
                    }
                    if (dr.GetValue(dr.GetOrdinal("SubFolder")) == System.DBNull.Value)
                    {
                        strSubFolder = "";
                    }
                    else
                    {
                        strSubFolder = dr.GetString(dr.GetOrdinal("SubFolder"));
                    }
                    if (dr.GetValue(dr.GetOrdinal("OrigSize")) == System.DBNull.Value)
                    {
                        dblRawSize = 0;
                    }
                    else
                    {
                        dblRawSize = dr.GetDouble(dr.GetOrdinal("OrigSize"));
                    }
                    if (dr.GetValue(dr.GetOrdinal("PrepSize")) == System.DBNull.Value)
                    {
                        dblPrepSize = 0;
                    }
                    else 
                    {
                        dblPrepSize = dr.GetDouble(dr.GetOrdinal("PrepSize"));
                    }
                    if (dr.GetValue(dr.GetOrdinal("Patch")) == System.DBNull.Value)
                    {
                        lngPatch = 0;
                    }
                    else
                    {
                        lngPatch = dr.GetInt32(dr.GetOrdinal("Patch"));
                    }
                    if (dr.GetValue(dr.GetOrdinal("Plugin")) == System.DBNull.Value)
                    {
                        strPlugIn = "";
                    }
                    else
                    {
                        strPlugIn = dr.GetString(dr.GetOrdinal("Plugin"));
                    }
                    if (dr.GetValue(dr.GetOrdinal("DependentFolder")) == System.DBNull.Value)
                    {
                        sDepFolder = "";
                    }
                    else
                    {
                        sDepFolder = dr.GetString(dr.GetOrdinal("DependentFolder"));
                    }
                    // A DependentFolder value of Full is treated as no dependency, the same as a
                    // null column.
                    if (sDepFolder == "Full")
                        sDepFolder = "";

                    if (dr.GetValue(dr.GetOrdinal("FullPFolder")) == System.DBNull.Value)
                    {
                        sDPath = "";
                    }
                    else
                    {
                        sDPath = dr.GetString(dr.GetOrdinal("FullPFolder"));
                    }
                    // Patch name resolution and the on-disk check follow AddMarkedFilestoRestore.
                    if (dr.GetValue(dr.GetOrdinal("PatchName")) == System.DBNull.Value)
                    {
                        sPatchFN = null;
                    }
                    else
                    {

                        String sTempPatch = dr.GetString(dr.GetOrdinal("PatchName"));
                        if (sTempPatch != null || sTempPatch != "" || sTempPatch != " ")
                        {
                            sPatchFN = RBrestoreUI.AppendBS(getPatchRefPath()) + sTempPatch;
                        }
                    }

                    if (sPatchFN != null && File.Exists(sPatchFN))
                    {
                        bPatchExists = true;
                    }
                    else
                        bPatchExists = false;
                    // The resolved name FNL is passed both as the file name and as the original
                    // name, and strFile is passed as the File value.
                    cRestCopy = new Restore.UIControls.cRestore (lngId, FNL, strX, strSubFolder, lngSetID, strStamp, strAttrib, FNL, intStore, sSaveName, intEncrypt, strPlugIn, strFile, dblRawSize, dblPrepSize, lngPatch, "", false, "");
                    cRestCopy.bPathID = bPathID;
                    cRestCopy.LongPathID = lngOrigPathID;
                    cRestCopy.FullPFolder = sDPath;
                    cRestCopy.PatchName = sPatchFN;
                    cRestCopy.bPatchExists = bPatchExists;
                    cRestCopy.DependentFolder = sDepFolder;
                    // sTFN is the display path and sNode the top-level tree node it goes under.
                    // Both start from the cRestore's file name and are rewritten below according
                    // to the plugin.
                    sTFN = cRestCopy.FileName;
                    strStamp = cRestCopy.DateStamp;
                    strPlugIn = cRestCopy.PlugIn;
                    if (strPlugIn != "")
                    {
                        // The plugins listed here each show as a single entry named after the
                        // plugin, and the file path is ignored.
                        if (strPlugIn == "System State" || strPlugIn == "Active Directory" ||  strPlugIn == "Exchange Server(VSS)" || strPlugIn == "Exchange Server-Database Level" || strPlugIn == "Active Directory(VSS)" )
                        {
                            sNode = strPlugIn;
                            sTFN = strPlugIn;
                        }
                        else if (strPlugIn == "SQL Server")
                        {
                            // This plugin keeps its path for now. After the chain it is reduced to
                            // the node plus the file name.
                            sNode = strPlugIn;
                        }
                        else if (strPlugIn == "SharePoint")
                        {
                            // When Manager.GetUpOneFolderLevel of the file's folder returns Site
                            // Collections, the entry becomes node\site name, built by
                            // Manager.ConvertSPWebsite from the file name without its extension.
                            // Any other path becomes a single "(Full)" entry under the node.
                            sNode = strPlugIn;
                            string scolName = Path.GetDirectoryName(sTFN);
                            scolName = Manager.GetUpOneFolderLevel(scolName);
                            if (scolName == "Site Collections")
                            {
                                string sWebName = Path.GetFileNameWithoutExtension(sTFN);
                                sTFN = sNode + "\\" + Manager.ConvertSPWebsite(sWebName, true);
                            }
                            else
                            {
                                sTFN = sNode + "\\" + strPlugIn + " (Full)";
                            }
                        }
                        else if (strPlugIn == "Exchange Server")
                        {
                            // Entries on this branch display the raw File column rather than the
                            // catalog name. Longer plugin names that begin with the same 15
                            // characters are handled the same way below, except the names listed
                            // in the first branch, because the first match wins.
                            sNode = "Exchange Server";
                            sTFN = dr.GetString(dr.GetOrdinal("File"));
                        }
                        else if (strPlugIn.Length > 15)
                        {
                            if (strPlugIn.Substring(0, 15) == "Exchange Server")
                            {
                                sNode = "Exchange Server";
                                sTFN = dr.GetString(dr.GetOrdinal("File"));
                            }
                            else
                            {
                                // Any other long plugin name is shown as one entry named after
                                // itself.
                                sNode = strPlugIn;
                                sTFN = strPlugIn;
                            }
                        }
                        else
                        {
                            // Short plugin names that match nothing above are also shown as one
                            // entry named after themselves.
                            sNode = strPlugIn;
                            sTFN = strPlugIn;
                        }
						
						// After the chain, the entry for this plugin becomes node\file name, built
						// with the control's OnlyFileName and FileNameOnly. The single-entry
						// plugins display as plugin\plugin.
						if (sNode == "SQL Server")
                        {
                            sTFN = Path.Combine(sNode, RBrestoreUI.OnlyFileName(RBrestoreUI.FileNameOnly(sTFN)));
                        }
                        else if (strPlugIn == "System State" || strPlugIn == "Active Directory" || strPlugIn == "Exchange Server(VSS)" || strPlugIn == "Exchange Server-Database Level" || strPlugIn == "Active Directory(VSS)" )
                        {
                            strPlugIn = sNode;
                            sTFN = sNode + "\\" + strPlugIn;
                        }
                    }
                    else
                    {
                        // Without a plugin, the first three characters of the path are the node,
                        // so C:\Data\a.txt goes under C:\.
                        sNode = sTFN.Substring(0, 3);
                    }
                    
                    // Entries under the node set on the File-column branch keep the bare File
                    // value. Every other entry appends its DateStamp, as in C:\Data\a.txt -
                    // <stamp>, which tells several versions of one file apart.
                    if(sNode == "Exchange Server")
                        RBrestoreUI.DelegateAddItem(sNode, sTFN, cRestCopy);
                    else
                    {
                        string sDateT = sTFN + " - " + strStamp.ToString();
                        RBrestoreUI.DelegateAddItem(sNode, sDateT, cRestCopy);    
                    }

                    iRecords++;
                    
                    if (bLoadCustom == true)
                    {
                        sMsg1 = GetIniFileString(langfile, "restore", "MsgLoading", "Loading Please Wait ...");
                    }
                    else
                    {
                        sMsg1 = "Loading Please Wait ...";
                    }
                    // The running count is appended to the loading text, for example Loading
                    // Please Wait ... (42).
                    RBrestoreUI.AddStatus(sMsg1 + " (" + iRecords + ")");
                }
                dr.Close();
            }
            // The final status reads like Select files to delete (42 Files), where the closing
            // text comes from sMsg2 or the Msg7 key.
            if (bLoadCustom == true)
            {
                if (bSwitchDelete)
                {
                    sMsg1 = GetIniFileString(langfile, "delete", "MsgDelete", "Select files to delete");
                    sMsg2 = " " + GetIniFileString(langfile, "delete", "Msg7", " Files)");

                }
                else
                {
                    sMsg1 = GetIniFileString(langfile, "restore", "MsgRestore", "Select files to restore");
                    sMsg2 = " " + GetIniFileString(langfile, "restore", "Msg7", " Files)");
                }
                
            }
            else
            {
                if (bSwitchDelete)
                {
                    sMsg1 = "Select files to delete";
                    sMsg2 = " Files)";
                }
                else
                {
                    sMsg1 = "Select files to restore";
                    sMsg2 = " Files)";
                }
            }
            RBrestoreUI.AddStatus(sMsg1 + " (" + iRecords + sMsg2);
            RBrestoreUI.SearchFinishedDelegate();


            // oleDB is closed at the end of the search, and the next handler reopens it through
            // its State check.
            oleDB.Close();
        }

        /// <summary>
        /// Stores a tick in the control as a flag in the catalog. Ticking writes -1 to [Delete] for
        /// the file's catalog ID, and unticking clears the flag through ResetMarkedFile.
        /// AddColumnToDB runs first, so the column exists even in a catalog created without it. IDs
        /// of 0 or less are ignored, and errors are shown in a message box.
        /// </summary>
        private void RBrestoreUI_Checked(object sender, FileIDEventArgs e)
        {
            AddColumnToDB();

            OleDbCommand cmd = new OleDbCommand();
            long lngFID = 0;
            try
            {
                lngFID = e.FileID;
                if (lngFID > 0)
                {
                    if (e.Checked == true)
                    {
                        if (oleDB.State != ConnectionState.Open)
                        {
                            InitiateConnection();
                        }
                        cmd.Connection = oleDB;
                        // The ID arrives from the event as a long, so concatenating it into the
                        // SQL produces a plain number.
                        cmd.CommandText = "UPDATE [Catalog] Set [Delete]=-1 Where ID=" + lngFID;
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        ResetMarkedFile(lngFID);
                    }

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in marking the file for delete, Error: " + ex.Message);
            }

        }

        /// <summary>
        /// Hands the control what it needs for transfers. That is the LocalTransfer registry flag
        /// and path, plus the first Preferences row's login, password, server URL and
        /// authentication, each decrypted by the control. The port is passed as stored, together
        /// with the temp and patch reference folders. If Preferences has no row, FTPParameters is
        /// not called. oleDB is closed when done.
        /// </summary>
        private void RBrestoreUI_RestoreStarted(object sender, EventArgs e)
        {
           string strFTPLogin, strFTPPassword, strServerURL, sPatchRefPath, sRefPath, strPort, sAuth;
            Boolean bLocalBackup = false;
            String sLocalPath = "";

            // GetLocalBackupPath reads LocalTransfer for the flag and LocalTransferPath for the
            // folder.
            bLocalBackup = GetLocalBackupPath(ref sLocalPath, "LocalTransfer");
                if (oleDB.State != ConnectionState.Open)
                {
                    InitiateConnection();
                }
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = oleDB;
                cmd.CommandText = "SELECT FTPLogin, FTPPassword, ServerURL, FTPPort, Authentication FROM Preferences";
                OleDbDataReader dr = cmd.ExecuteReader();
                // Only the first Preferences row is used.
                if (dr.Read())
                {
                    // Columns are read by position, so the SELECT order of login, password, URL,
                    // port and authentication must not change. The port is the only value not
                    // passed through DecryptString.
                    strFTPLogin = RBrestoreUI.DecryptString(dr.GetString(0));
                    strFTPPassword = RBrestoreUI.DecryptString(dr.GetString(1));
                    strServerURL = RBrestoreUI.DecryptString(dr.GetString(2));
                    strPort = dr.GetString(3);
                    sAuth = RBrestoreUI.DecryptString(dr.GetString(4));
                    sPatchRefPath = getPatchRefPath();
                    sRefPath = getRefPath();
                    RBrestoreUI.FTPParameters(strFTPLogin, strFTPPassword, strServerURL, strPort, sAuth, sRefPath, sPatchRefPath, bLocalBackup, sLocalPath);
                }
                oleDB.Close();
        }

        /// <summary>
        /// Clears each file's flag as the control finishes that file. An interrupted run therefore
        /// leaves only the unfinished files flagged for the next resume prompt. Errors are ignored.
        /// </summary>
        private void RBrestoreUI_FileRestoreFinished(object sender, FileIDEventArgs e)
        {
            long lngFTemp = 0;
            try
            {
                lngFTemp = e.FileID;
                if (lngFTemp > 0)
                {
                    ResetMarkedFile(lngFTemp);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only silent runs clear every remaining flag here, while per-file clearing happens in
        /// RBrestoreUI_FileRestoreFinished. The connection is then closed and bRestoreFinished is
        /// set. Any error is swallowed, which also skips setting bRestoreFinished.
        /// </summary>
        private void RBrestoreUI_RestoreFinished(object sender, EventArgs e)
        {
            try
            {
                if (bSilentInterface == true)
                {
                    ResetMarkedFiles();
                }
                oleDB.Close();
                bRestoreFinished = true;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Drops a saved query (DROP PROC on Jet) or a view (DROP VIEW on DBType 1) by name. The
        /// error from dropping an object that does not exist is ignored, which lets RestoreQuery
        /// drop unconditionally before each CREATE. Any other DBType leaves the command text empty,
        /// and that error is ignored as well.
        /// </summary>
        private void DeleteQuery(string sQuery)
        {
            try
            {                
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = oleDB;
                if (intDBType == 0)
                    cmd.CommandText =  "DROP PROC " + sQuery;
                else if (intDBType == 1)
                    cmd.CommandText = "DROP VIEW " + sQuery;
                cmd.ExecuteNonQuery();
                cmd = null;
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Looks up a set's ID by name using a positional parameter, so quotes in the name need no
        /// escaping. If several rows share the name, the last one read wins. No match or an error
        /// returns 0, which RestoreQuery treats as all sets.
        /// </summary>
        private int getBackupSetID (string strBackupSet)
        {
            int iRet = 0;
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = oleDB;
            cmd.CommandText = "Select ID FROM SetNames WHERE Name=?";
            cmd.Parameters.AddWithValue("@Name", strBackupSet);
            try
           {
            OleDbDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    iRet = dr.GetInt32(0);
                }
                dr.Close();
            }
                catch (Exception)
            {
            }
            return iRet;
        }

        /// <summary>
        /// Derives the patch folder once, as PatchRefPath joined with BitBackup, so D:\Ref gives
        /// D:\Ref\BitBackup. The result is cached in _sPatchRefPath, and later calls skip the
        /// query.
        /// </summary>
        private string getPatchRefPath ()
        {
            if (_sPatchRefPath == null)
                _sPatchRefPath = Path.Combine(getBRefPath(), "BitBackup");
            return _sPatchRefPath;
        }

        /// <summary>
        /// Reads PatchRefPath from the first Preferences row on oleDB, which must already be open.
        /// An error returns the fixed fallback folder, and an empty table returns null.
        /// </summary>
        private string getBRefPath()
        {
            string sPatchRefPath = null;
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = oleDB;
            cmd.CommandText = "Select PatchRefPath FROM Preferences";
            try
            {
                OleDbDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    sPatchRefPath = dr.GetString(0);
                }
                dr.Close();
            }
            catch (Exception)
            {
                sPatchRefPath = @"C:\Temp\Rbackup\BitBackup";
            }
            return sPatchRefPath;
        }
 

        private string getBackupLoc()
        {
            string sBSPath = null;
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = oleDB;
            cmd.CommandText = "Select BackupLoc FROM Schedules Where SetNameID = ";
            try
            {
                OleDbDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    sBSPath = dr.GetString(0);
                }
            }
            catch (Exception)
            {
                sBSPath = @"C:\RBS\";
            }
            return sBSPath;
        }

        /// <summary>
        /// Reads TempPath from the first Preferences row on oleDB. A query error returns the fixed
        /// fallback folder, and an empty table returns null. Both callers pass the result to the
        /// control's setTempPathParams.
        /// </summary>
        private string getRefPath()
        {
            string sRef = null;
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = oleDB;
            cmd.CommandText = "Select TempPath FROM Preferences";
            try
            {
                OleDbDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    sRef = dr.GetString(0);
                }
                dr.Close();
            }
            catch (Exception)
            {
                sRef = @"C:\Temp\Rbackup";
            }
            return sRef;
        }
       
        /// <summary>
        /// Returns true only when the registry value strKey reads true in any letter case. It sets
        /// strPath from the value named strKey plus Path, so LocalTransfer pairs with
        /// LocalTransferPath. A missing key, flag value or path value returns false with an empty
        /// path, because the path is read inside the same try as the flag.
        /// </summary>
        private Boolean GetLocalBackupPath(ref String strPath, String strKey)
        {
            Boolean bIsTrans = false;
            String strQuery = null;
            try
            {
                Microsoft.Win32.RegistryKey remoteKey = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey regKey = remoteKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                try
                {
                    strQuery = regKey.GetValue(strKey).ToString();
                    if (strQuery.ToLower() == "true")
                    {
                        bIsTrans = true;
                    }
                    else
                    {
                        bIsTrans = false;
                    }
                    strPath = regKey.GetValue(strKey + "Path").ToString();
                }
                catch (Exception)
                {
                    bIsTrans = false;
                    strPath = "";
                }
            }
            catch (Exception)
            {
            }

            return bIsTrans;

        }

        /// <summary>
        /// Returns the registry value strKey as text, or "0" when the value is empty or missing.
        /// Null comes back only when opening the Settings key itself throws.
        /// </summary>
        private String GetRestoreOverrideStatus(String strKey)
        {
            String str = null;
            try
            {
                Microsoft.Win32.RegistryKey remoteLocalM = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey regKey = remoteLocalM.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                try
                {
                    str = regKey.GetValue(strKey).ToString();
                    if (str == "")
                    {
                        str = "0";
                    };
                }
                catch (Exception)
                {
                    str = "0";
                }
            }
            catch (Exception)
            {
            }
            return str;
        }

        /// <summary>
        /// Returns the earliest DateStamp in BackupAudit when bLeast is true, and the latest
        /// otherwise. On an empty table the aggregate is null, GetDateTime throws, and the catch
        /// returns DateTime.Now, as it does for any other error.
        /// </summary>
        private DateTime getBackupDate(bool bLeast)
        {
           DateTime dtTempTime = new DateTime();
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = oleDB;
            if (bLeast == true)
            {
                cmd.CommandText = "Select Min(DateStamp) FROM BackupAudit";
            }
            else
            {
                cmd.CommandText = "Select Max(DateStamp) FROM BackupAudit";
            }
            try
            {
                OleDbDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    dtTempTime = dr.GetDateTime(0) ;
                }
                dr.Close();

            }
            catch (Exception)
            {
                dtTempTime = System.DateTime.Now;
            }

            return dtTempTime;          
        }

        /// <summary>
        /// Reports whether any catalog row carries the current mode's -1 flag, checking only that
        /// rows exist. A query error, including a catalog without the Delete column, returns false.
        /// </summary>
        private Boolean MarkedForRestore()
        {

            Boolean bRet = false;
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = oleDB;
            try
            {
                if (bSwitchDelete)
                    cmd.CommandText = "SELECT Filename From [Catalog] Where [Delete]=-1";
                else
                    cmd.CommandText = "SELECT Filename From [Catalog] Where Restore=-1";
                OleDbDataReader dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    bRet = true;
                }
                dr.Close();
            }
            catch (Exception)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Sets [Delete] back to 0 on every flagged row in one statement, reopening oleDB if
        /// needed. Returns false when the update fails.
        /// </summary>
        private Boolean ResetMarkedFiles()
        {
            Boolean bRet = false;
            OleDbCommand cmd = new OleDbCommand();
            if (oleDB.State != ConnectionState.Open)
            {
                InitiateConnection();
            }
            cmd.Connection = oleDB;
            try
            {
                cmd.CommandText = "UPDATE [Catalog] Set [Delete]=0 Where [Delete]=-1";
                cmd.ExecuteNonQuery();
                bRet = true;
            }
            catch (Exception)
            {
                bRet = false;
            }

            return bRet;       
        }


        /// <summary>
        /// Clears the [Delete] flag of one catalog ID, reopening oleDB if needed. Returns true when
        /// the update runs and false when it throws.
        /// </summary>
        private Boolean ResetMarkedFile(Int64 lngFileID)
        {
            Boolean bRet = false;
            OleDbCommand cmd = new OleDbCommand();
            if (oleDB.State != ConnectionState.Open)
            {
                InitiateConnection();
            }
            cmd.Connection = oleDB;
            try
            {
                cmd.CommandText = "UPDATE [Catalog] Set [Delete]=0 Where ID=" + lngFileID;
                cmd.ExecuteNonQuery();
                bRet = true;
            }
            catch (Exception)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Returns the SetNames names in reader order. A query error returns whatever was read
        /// before it, which may be nothing.
        /// </summary>
        private ArrayList getBackupsets()
        {
            ArrayList arrBRet = new ArrayList();
            OleDbCommand cmd = new OleDbCommand();
            OleDbDataReader dr;
            cmd.Connection = oleDB;
            cmd.CommandText = "Select NAME FROM SetNames";
            try
            {
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    arrBRet.Add(dr.GetValue(0));
                }
                dr.Close();
            } 
            catch (Exception )
            {
            }
            dr = null;
            cmd = null;
            return arrBRet;
        }



        /// <summary>
        /// Builds a cRestore from the current row of a catalog reader and then closes that reader.
        /// Its lookups run on a separate connection from getConnection. A patch type 1 row is
        /// checked against the Patch table for its own catalog ID. A type 2 row gets the newest
        /// earlier Patch = 1 catalog row of the same file and set attached as base information.
        /// When hasActDir reports the directory online for this plugin, the user is told to restart
        /// in repair mode and null is returned. Errors show a message and return an empty cRestore.
        /// </summary>
        private Restore.UIControls.cRestore PopulateRestore(OleDbDataReader oleReader)
        {

           // Variables Declared for the restore class with additional "a" prefix....
            string aFilename = null;
            string aExt;
            long aintID, aintSetNameID;
            DateTime adtmStamp;
            string astrAttributes;
            int aintStoreMethod;
            string assSaveLoc;
            int aintEncrypt;
            string astrFolder, sPlugIn;
            double dblOrigSize, dblPrepSize;
            //Variables Declared for populating Base Patch Class....
            string aBaseFilename = null;
            string aBaseExt = null;
            long aBaseID = 0;
            long aBaseSetNameID = 0;
            DateTime aBaseStamp = new DateTime();
            string aBaseAttributes = null;
            int aBaseStoreMethod = 0;
            string aBaseSaveLoc = null;
            int aBaseEncrypt = 0;
            string aBaseFolder = null;
            double aBaseOrigSize = 0;
            double aBasePrepSize = 0;
            string aastrAPatchPath = null;
            string sPatchRefPath = null;
            string sFullP = null;
            string ssXXX = null;
            string asFile = null;
            string SQLTemp;
            long aintPatch;
            bool bTempPatch = false;
            bool bBaseFound;
            long lngLongPathID = 0;
            bool bPathID = false;
            long lgtmp = 0;
            OleDbCommand cmdL = new OleDbCommand();
            // cmdL gets a connection of its own, opened here. If that open fails, the connection
            // is null, and the first command below throws into the catch.
            cmdL.Connection = getConnection();
            OleDbDataReader dr;
            OleDbDataReader dr2;

            Restore.UIControls.cRestore aaRestCopy;

            try
            {
                Manager.WriteLog("PopulateRestore - 1", 0);
                aintID = oleReader.GetInt32(oleReader.GetOrdinal("ID"));
                if (oleReader.GetValue(oleReader.GetOrdinal("LongPathID")) == System.DBNull.Value)
                {
                    bPathID = false;
                }
                else
                {
                    bPathID = true;
                    lngLongPathID = oleReader.GetInt32(oleReader.GetOrdinal("LongPathID"));
                }
                // OrigName and File are read without null checks, so the row must come from a
                // query that projects both.
                aFilename = oleReader.GetString(oleReader.GetOrdinal("OrigName"));
                asFile = oleReader.GetString(oleReader.GetOrdinal("File"));
                aExt = oleReader.GetString(oleReader.GetOrdinal("Extension"));
                aintSetNameID = oleReader.GetInt32(oleReader.GetOrdinal("SetNameID"));
                adtmStamp = oleReader.GetDateTime(oleReader.GetOrdinal("DateStamp"));
                astrAttributes = RBrestoreUI.DecryptString(oleReader.GetString(oleReader.GetOrdinal("Attributes")));
                if (oleReader.GetValue(oleReader.GetOrdinal("StoreMethod")) == System.DBNull.Value)
                {
                    aintStoreMethod = 0;
                }
                else
                {
                    aintStoreMethod = oleReader.GetInt32(oleReader.GetOrdinal("StoreMethod"));
                }
                if (aintStoreMethod == 0)
                {
                    assSaveLoc = oleReader.GetString(oleReader.GetOrdinal("Filename")) + "." + aExt;
                }
                else
                    assSaveLoc = oleReader.GetString(oleReader.GetOrdinal("StoreName"));
               
               
                if (oleReader.GetValue(oleReader.GetOrdinal("EncryptMethod")) == System.DBNull.Value)
                {
                    aintEncrypt = 0;
                }
                else
                {
                    aintEncrypt = oleReader.GetInt32(oleReader.GetOrdinal("EncryptMethod"));
                }
                if (oleReader.GetValue(oleReader.GetOrdinal("SubFolder")) == System.DBNull.Value)
                {
                    astrFolder = "";
                }
                else
                {
                    astrFolder = oleReader.GetString(oleReader.GetOrdinal("SubFolder"));
                }
                if (oleReader.GetValue(oleReader.GetOrdinal("OrigSize")) == System.DBNull.Value)
                {
                    dblOrigSize = 0;
                }
                else
                {
                    dblOrigSize = oleReader.GetDouble(oleReader.GetOrdinal("OrigSize"));
                }
                if (oleReader.GetValue(oleReader.GetOrdinal("PrepSize")) == System.DBNull.Value)
                {
                    dblPrepSize = 0;
                }
                else
                {
                    dblPrepSize = oleReader.GetDouble(oleReader.GetOrdinal("PrepSize"));
                }
                if (oleReader.GetValue(oleReader.GetOrdinal("Patch")) == System.DBNull.Value)
                {
                    aintPatch = 0;
                }
                else
                {
                    aintPatch = oleReader.GetInt32(oleReader.GetOrdinal("Patch"));
                }
                if (oleReader.GetValue(oleReader.GetOrdinal("Plugin")) == System.DBNull.Value)
                {
                    sPlugIn = "";
                }
                else
                {
                    sPlugIn = oleReader.GetString(oleReader.GetOrdinal("Plugin"));
                }
                if (oleReader.GetValue(oleReader.GetOrdinal("FullPFolder")) == System.DBNull.Value)
                {
                    sFullP = "";
                }
                else
                {
                    sFullP = oleReader.GetString(oleReader.GetOrdinal("FullPFolder"));
                }
                    
                    // The passed reader is closed as soon as its values are copied, so the caller
                    // must not read from it afterwards.
                    oleReader.Close();
                    // Patch type 1 scans the Patch rows for the same file name and set with
                    // PatchStatus 0; names longer than 255 characters are compared by their first
                    // 250. bTempPatch ends up reflecting the last row scanned, and it is true only
                    // if that row belongs to this catalog ID and its BasePatchName file exists.
                    if (aintPatch == 1)
                    {
                        if (aFilename.Length > 255)
                        {
                            SQLTemp = aFilename.Substring(0, 250);
                        }
                        else
                        {
                            SQLTemp = aFilename;
                        }
                        SQLTemp = "SELECT * FROM Patch WHERE FileName = '" + SQLTemp.Replace("'", "''") + "' AND SetNameID = " + aintSetNameID + " AND PatchStatus = 0";
                        cmdL.CommandText = SQLTemp;
                        dr = cmdL.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                if(aintID == dr.GetInt32(dr.GetOrdinal("CatalogID")))
                                {
                                    sPatchRefPath = RBrestoreUI.AppendBS(getPatchRefPath()) + dr.GetString(dr.GetOrdinal("BasePatchName"));
                                    if (File.Exists(sPatchRefPath))
                                    {
                                        bTempPatch = true;    
                                    }
                                    else
                                        bTempPatch = false;
                                }
                                else
                                {
                                    bTempPatch = false;
                                }
                            }
                        }
                        else
                            bTempPatch = false;
                        dr.Close();
                    }
                    bBaseFound = false;
                    aastrAPatchPath = "";


                    // For patch type 2, the base is an earlier catalog row of the same file with
                    // Patch = 1. It is matched by LongPathID when the row has one and by Filename
                    // otherwise, newest first. With a FullPFolder, the base must lie in a
                    // SubFolder matching that folder; without one, it must have a lower ID.
                    if (aintPatch == 2)
                    {
                        if (sFullP != "")
                        {
                            if (bPathID == true)
                                SQLTemp = "SELECT * FROM Catalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + aintSetNameID + " AND SubFolder LIKE '" + sFullP.Replace("'", "''") + "' AND Patch = 1 ORDER BY DateStamp DESC";
                            else
                                SQLTemp = "SELECT * FROM Catalog WHERE Filename = '" + aFilename.Replace("'", "''") + "' AND SetNameID = " + aintSetNameID + " AND SubFolder LIKE '" + sFullP.Replace("'", "''") + "' AND Patch = 1 ORDER BY DateStamp DESC";
                        }
                        else if (bPathID == true)
                            SQLTemp = "SELECT * FROM Catalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + aintSetNameID + " AND ID < " + aintID + " AND Patch = 1 ORDER BY DateStamp DESC";
                        else
                            SQLTemp = "SELECT * FROM Catalog WHERE Filename = '" + aFilename.Replace("'", "''") + "' AND SetNameID = " + aintSetNameID + " AND ID < " + aintID + " AND Patch = 1 ORDER BY DateStamp DESC";
                        cmdL.CommandText = SQLTemp;
                        dr = cmdL.ExecuteReader();
                        // If nothing matches, the folder query is retried with the leading slash
                        // toggled by FirstSlash, so /Data becomes Data. Without a folder, the same
                        // ID-based query simply runs again.
                        if (!dr.HasRows)
                        {
                            if (sFullP != "")
                            {
                                ssXXX = FirstSlash(sFullP);
                                if (bPathID == true)
                                    SQLTemp = "SELECT * FROM Catalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + aintSetNameID + " AND SubFolder = '" + ssXXX.Replace("'", "''") + "' AND Patch = 1 ORDER BY DateStamp DESC";
                                else
                                    SQLTemp = "SELECT * FROM Catalog WHERE Filename = '" + aFilename.Replace("'", "''") + "' AND SetNameID = " + aintSetNameID + " AND SubFolder = '" + ssXXX.Replace("'", "''") + "' AND Patch = 1 ORDER BY DateStamp DESC";
                            }
                            else if (bPathID == true)
                                SQLTemp = "SELECT * FROM Catalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + aintSetNameID + " AND ID < " + aintID + " AND Patch = 1 ORDER BY DateStamp DESC";
                            else
                                SQLTemp = "SELECT * FROM Catalog WHERE Filename = '" + aFilename.Replace("'", "''") + "' AND SetNameID = " + aintSetNameID + " AND ID < " + aintID + " AND Patch = 1 ORDER BY DateStamp DESC";
                            
                            dr.Close();
                            cmdL.CommandText = SQLTemp;
                            dr = cmdL.ExecuteReader();
                        }
                        // Only the newest base row is used. A null Filename means its name lives
                        // in LongPaths, and it is fetched by LongpathID.
                        if (dr.HasRows)
                        {
                            if (dr.Read())
                            {
                                aBaseID = dr.GetInt32(dr.GetOrdinal("ID"));
                                if (dr.GetValue(dr.GetOrdinal("Filename")) == System.DBNull.Value)
                                {
                                    lgtmp = dr.GetInt32(dr.GetOrdinal("LongpathID"));
                                    cmdL.CommandText = "SELECT * FROM LongPaths WHERE PathID = " + lgtmp;
                                    dr2 = cmdL.ExecuteReader();
                                    if (dr2.Read())
                                    {
                                        aBaseFilename = dr2.GetString(dr2.GetOrdinal("LongPath"));
                                    }
                                    dr2.Close();
                                }
                                else
                                    aBaseFilename = dr.GetString(dr.GetOrdinal("Filename"));
                                aBaseExt = dr.GetString(dr.GetOrdinal("Extension"));
                                aBaseSetNameID = dr.GetInt32(dr.GetOrdinal("SetNameID"));
                                aBaseStamp = dr.GetDateTime(dr.GetOrdinal("DateStamp"));
                                aBaseAttributes = RBrestoreUI.DecryptString(dr.GetString(dr.GetOrdinal("Attributes")));
                                if (dr.GetValue(dr.GetOrdinal("StoreMethod")) == System.DBNull.Value)
                                {
                                    aBaseStoreMethod = 0;
                                }
                                else
                                {
                                    aBaseStoreMethod = dr.GetInt32(dr.GetOrdinal("StoreMethod"));
                                }
                                if (aBaseStoreMethod == 0)
                                {
                                    aBaseSaveLoc = dr.GetString(dr.GetOrdinal("Filename")) + "." + aExt;
                                }
                                else
                                    aBaseSaveLoc = dr.GetString(dr.GetOrdinal("StoreName"));
                                if (dr.GetValue(dr.GetOrdinal("EncryptMethod")) == System.DBNull.Value)
                                {
                                    aBaseEncrypt = 0;
                                }
                                else
                                {
                                    aBaseEncrypt = dr.GetInt32(dr.GetOrdinal("EncryptMethod"));
                                }
                                if (dr.GetValue(dr.GetOrdinal("SubFolder")) == System.DBNull.Value)
                                {
                                    aBaseFolder = "";
                                }
                                else
                                {
                                    aBaseFolder = dr.GetString(dr.GetOrdinal("SubFolder"));
                                }
                                if (dr.GetValue(dr.GetOrdinal("OrigSize")) == System.DBNull.Value)
                                {
                                    aBaseOrigSize = 0;
                                }
                                else
                                {
                                    aBaseOrigSize = dr.GetDouble(dr.GetOrdinal("OrigSize"));
                                }
                                if (dr.GetValue(dr.GetOrdinal("PrepSize")) == System.DBNull.Value)
                                {
                                    aBasePrepSize = 0;
                                }
                                else
                                {
                                    aBasePrepSize = dr.GetDouble(dr.GetOrdinal("PrepSize"));
                                }
                                // The base's own Patch record, matched by CatalogID, tells whether
                                // its base patch file is on disk. As above, the last row scanned
                                // decides bTempPatch.
                                if (aBaseFilename.Length > 255)
                                {
                                    SQLTemp = aBaseFilename.Substring(0, 250);
                                }
                                else
                                {
                                    SQLTemp = aBaseFilename;
                                }
                                SQLTemp = "SELECT * FROM Patch WHERE FileName = '" + SQLTemp.Replace("'", "''") + "' AND SetNameID = " + aintSetNameID + " AND PatchStatus = 0";
                                cmdL.CommandText = SQLTemp;
                                dr2 = cmdL.ExecuteReader();
                                if (dr2.HasRows)
                                {
                                    while (dr2.Read())
                                    {
                                        if (aBaseID == dr2.GetInt32(dr2.GetOrdinal("CatalogID")))
                                        {
                                            sPatchRefPath = RBrestoreUI.AppendBS(getPatchRefPath()) + dr2.GetString(dr2.GetOrdinal("BasePatchName"));
                                            if (File.Exists(sPatchRefPath))
                                            {
                                                bTempPatch = true;
                                            }
                                            else
                                                bTempPatch = false;
                                        }
                                        else
                                        {
                                            bTempPatch = false;
                                        }
                                    }
                                }
                                else
                                    bTempPatch = false;
                                dr2.Close();
                            }
                        }
                        else
                        {
                            // When no base row exists, the first Patch record for this file name
                            // and set is used instead, without checking its CatalogID.
                            if (aFilename.Length > 255)
                            {
                                SQLTemp = aFilename.Substring(0, 250);
                            }
                            else
                            {
                                SQLTemp = aFilename;
                            }
                            SQLTemp = "SELECT * FROM Patch WHERE FileName = '" + SQLTemp.Replace("'", "''") + "' AND SetNameID = " + aintSetNameID + " AND PatchStatus = 0";
                            cmdL.CommandText = SQLTemp;
                            dr2 = cmdL.ExecuteReader();
                            if (dr2.HasRows)
                            {
                                if (dr2.Read())
                                {
                                    sPatchRefPath = RBrestoreUI.AppendBS(getPatchRefPath()) + dr2.GetString(dr2.GetOrdinal("BasePatchName"));
                                    if (File.Exists(sPatchRefPath))
                                    {
                                        bTempPatch = true;
                                    }
                                    else
                                        bTempPatch = false;
                                }
                                else
                                    bTempPatch = false;
                            }
                            else
                                bTempPatch = false;
                            oleReader.Close();
                        }
                        dr.Close();
                    }

                    // For this plugin, hasActDir on the local machine name decides whether to warn
                    // and return null instead of building the entry.
                    if (sPlugIn == "Active Directory")
                    {
                        String str6 = Environment.MachineName;
                        if (RBrestoreUI.hasActDir(str6))
                        {
                            MessageBox.Show("Active Directory is Online, please restart the System in Safe Mode: Directory Services Repair Mode to restore Active Directory");
                            return null;
                        }
                    }
                    else if (sPlugIn == "SQL Server")
                    {
                        SQLTemp = "SELECT * FROM SetNames WHERE ID = " + aintSetNameID;
                        cmdL.CommandText = SQLTemp;
                        dr2 = cmdL.ExecuteReader();
                        if (dr2.HasRows && dr2.Read())
                        {
                            if (dr2.GetValue(dr2.GetOrdinal("SQLInstance")) != System.DBNull.Value)
                            {
                                dr2.GetString(dr2.GetOrdinal("SQLInstance"));
                            }
                            if (dr2.GetValue(dr2.GetOrdinal("SQLUser")) != System.DBNull.Value)
                            {
                                RBrestoreUI.DecryptString(dr2.GetString(dr2.GetOrdinal("SQLUser")));
                            }
                            if (dr2.GetValue(dr2.GetOrdinal("SQLUser")) != System.DBNull.Value)
                            {
                                RBrestoreUI.DecryptString(dr2.GetString(dr2.GetOrdinal("SQLPass")));
                            }
                        }
                        dr2.Close();
                    }
                // aastrAPatchPath and bBaseFound keep their initial empty and false values, and
                // sPatchRefPath holds the last base patch path found, or null.
                aaRestCopy = new Restore.UIControls.cRestore(aintID, aFilename, aExt, astrFolder, aintSetNameID, adtmStamp, astrAttributes, aFilename, aintStoreMethod, assSaveLoc, aintEncrypt, sPlugIn, asFile, dblOrigSize, dblPrepSize, aintPatch, aastrAPatchPath, bBaseFound, sPatchRefPath);
                    if (aintPatch == 2)
                    {
                        aaRestCopy.AddBaseInfo(aBaseID, aBaseFilename, aBaseExt, aBaseFolder, aBaseSetNameID, aBaseStamp, aBaseAttributes, aBaseFilename, aBaseStoreMethod, aBaseSaveLoc, aBaseEncrypt, aBaseOrigSize, aBasePrepSize, bTempPatch);
                    }
                    else if (aintPatch == 1)
                    {
                        aaRestCopy.bBaseExists = bTempPatch;
                    }
                return aaRestCopy;
            }
            catch (Exception eInformation)
            {
                MessageBox.Show("Error in retriving file information from the catalog, Error Information: " + eInformation.Message);
                aaRestCopy = new Restore.UIControls.cRestore();
                return aaRestCopy;
            }
        }


        /// <summary>
        /// Completes a cRestore that the control already holds by re-reading its catalog context
        /// through oleDB. Patch type 1 checks its own Patch record, and patch type 2 finds its base
        /// row in FullCatalog. Otherwise, a DependentFolder other than empty or Full makes it
        /// attach the newest FullCatalog row of the same file in that folder as base information.
        /// For the plugin handled on the SetNames branch, the set's instance, user and password are
        /// copied in. The result is marked with HasFullInformation 1, or 2 on the empty object that
        /// a failure returns.
        /// </summary>
        private Restore.UIControls.cRestore PopulateRestore(Restore.UIControls.cRestore cRestCopy)
        {
           // Variables Declared for the restore class with additional "p" prefix....
            string pFilename = null;
            string pExt;
            long pID, pSetNameID;
            DateTime pdtmStamp;
            string pAttributes;
            int pStoreMethod;
            string pSaveLoc;
            int pEncrypt;
            string pFolder, sPlugIn;
            double pdblOrigSize, pdblPrepSize;
            //Variables Declared for populating Base Patch Class....
            string pBaseFilename = null;
            string pBaseExt = null;
            long pRcdID = 0;
            long pBaseSetNameID = 0;
            DateTime pBaseStamp = new DateTime();
            string pBaseAttributes = null;
            int pBaseStoreMethod = 0;
            string pBaseSaveLoc = null;
            int pBaseEncrypt = 0;
            string pBaseFolder = null;
            double pBaseOrigSize = 0;
            double pBasePrepSize = 0;
            string pastrAPatchPath = null;
            string sPatchRefPath = null;
            string sFullP = null;
            string sXP = null;
            string psFile = null;
            String SQLTemp;
            long pintPatch;
            bool bTempPatch = false;
            bool bPatchExists = false;
            long lngLongPathID = 0;
            bool bPathID = false;
            long lgtmp = 0;
            string sDepFolder = null;
            Boolean bDir = false;
            long lngBasePatch = 0;
            string sBasePatchPath = null;
            Restore.UIControls.cRestore cRestTemp;

            try
            {
                string pSQLInstance = "";
                string pSQLUser = "";
                string pSQLPass = "";
                OleDbCommand cmd = new OleDbCommand();
                // Reopened here because the search and restore-start handlers close oleDB when
                // they finish.
                if (oleDB.State != ConnectionState.Open)
                {
                    InitiateConnection();
                }
                cmd.Connection = oleDB;
                pID = cRestCopy.RcdID;
                bPathID = cRestCopy.bPathID;
                lngLongPathID = cRestCopy.LongPathID;
                pFilename = cRestCopy.FileName;
                psFile = cRestCopy.File;
                pExt = cRestCopy.Ext;
                pSetNameID = cRestCopy.SNID;
                pdtmStamp = cRestCopy.DateStamp;
                pAttributes = cRestCopy.Attrib;
                pStoreMethod = cRestCopy.StoreMethod;
                pSaveLoc = cRestCopy.StoreName;
                pEncrypt = cRestCopy.EncryptMethod;
                pFolder = cRestCopy.SubFolder;
                pdblOrigSize = cRestCopy.OrigSize;
                pdblPrepSize = cRestCopy.PrepSize;
                pintPatch = cRestCopy.PatchType;
                sPlugIn = cRestCopy.PlugIn;
                sDepFolder = cRestCopy.DependentFolder;
               sFullP = cRestCopy.FullPFolder;
                bPatchExists = cRestCopy.bPatchExists;
                OleDbDataReader dr;
                OleDbDataReader dr2;
                // Same Patch-table scan as in the reader overload: the last row scanned decides
                // bTempPatch.
                if (pintPatch == 1)
                {
                    if (pFilename.Length > 255)
                    {
                        SQLTemp = pFilename.Substring(0, 250);
                    }
                    else
                    {
                        SQLTemp = pFilename;
                    }
                    SQLTemp = "SELECT * FROM Patch WHERE FileName = '" + SQLTemp.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND PatchStatus = 0";
                    cmd.CommandText = SQLTemp;
                    dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            if (pID == dr.GetInt32(dr.GetOrdinal("CatalogID")))
                            {
                                sPatchRefPath = RBrestoreUI.AppendBS(getPatchRefPath()) + dr.GetString(dr.GetOrdinal("BasePatchName"));
                                if (File.Exists(sPatchRefPath))
                                {
                                    bTempPatch = true;
                                }
                                else
                                    bTempPatch = false;
                            }
                            else
                            {
                                bTempPatch = false;
                            }
                        }
                    }
                    else
                        bTempPatch = false;
                    dr.Close();
                }
                // The type 2 base lookup runs against FullCatalog rather than Catalog, with the
                // same folder-or-ID rules and the same FirstSlash retry as the reader overload.
                if (pintPatch == 2)
                {
					// Look up the base full file the selected patch file depends on.
					 if (sFullP != "")
                    {
                        if (bPathID == true)
                            SQLTemp = "SELECT * FROM FullCatalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + pSetNameID + " AND SubFolder LIKE '" + sFullP.Replace("'", "''") + "' AND Patch = 1 ORDER BY DateStamp DESC";
                        else
                            SQLTemp = "SELECT * FROM FullCatalog WHERE Filename = '" + pFilename.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND SubFolder LIKE '" + sFullP.Replace("'", "''") + "' AND Patch = 1 ORDER BY DateStamp DESC";
                    }
                    else if (bPathID == true)
                        SQLTemp = "SELECT * FROM FullCatalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + pSetNameID + " AND ID < " + pID + " AND Patch = 1 ORDER BY DateStamp DESC";
                    else
                        SQLTemp = "SELECT * FROM FullCatalog WHERE Filename = '" + pFilename.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND ID < " + pID + " AND Patch = 1 ORDER BY DateStamp DESC";
                    cmd.CommandText = SQLTemp;
                    dr = cmd.ExecuteReader();
                    if (!dr.HasRows)
                    {
                        if (sFullP != "")
                        {
                            sXP = FirstSlash(sFullP);
                            if (bPathID == true)
                                SQLTemp = "SELECT * FROM FullCatalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + pSetNameID + " AND SubFolder = '" + sXP.Replace("'", "''") + "' AND Patch = 1 ORDER BY DateStamp DESC";
                            else
                                SQLTemp = "SELECT * FROM FullCatalog WHERE Filename = '" + pFilename.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND SubFolder = '" + sXP.Replace("'", "''") + "' AND Patch = 1 ORDER BY DateStamp DESC";
                        }
                        else if (bPathID == true)
                            SQLTemp = "SELECT * FROM FullCatalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + pSetNameID + " AND ID < " + pID + " AND Patch = 1 ORDER BY DateStamp DESC";
                        else
                            SQLTemp = "SELECT * FROM FullCatalog WHERE Filename = '" + pFilename.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND ID < " + pID + " AND Patch = 1 ORDER BY DateStamp DESC";
                        dr.Close();
                        cmd.CommandText = SQLTemp;
                        dr = cmd.ExecuteReader();
                    }
                    if (dr.HasRows)
                    {
                        if (dr.Read())
                        {
                            lgtmp = 0;
                            pRcdID = dr.GetInt32(dr.GetOrdinal("ID"));
                            if (dr.GetValue(dr.GetOrdinal("Filename")) == System.DBNull.Value)
                            {
                                lgtmp = dr.GetInt32(dr.GetOrdinal("LongpathID"));
                            }
                            else
                                pBaseFilename = dr.GetString(dr.GetOrdinal("Filename"));
                            pBaseExt = dr.GetString(dr.GetOrdinal("Extension"));
                            pBaseSetNameID = dr.GetInt32(dr.GetOrdinal("SetNameID"));
                            pBaseStamp = dr.GetDateTime(dr.GetOrdinal("DateStamp"));
                            pBaseAttributes = RBrestoreUI.DecryptString(dr.GetString(dr.GetOrdinal("Attributes")));
                            if (dr.GetValue(dr.GetOrdinal("StoreMethod")) == System.DBNull.Value)
                            {
                                pBaseStoreMethod = 0;
                            }
                            else
                            {
                                pBaseStoreMethod = dr.GetInt32(dr.GetOrdinal("StoreMethod"));
                            }
                            // The base save name follows the usual rule: StoreMethod 0 gives
                            // Filename plus the selected file's extension pExt, and any other
                            // method gives StoreName.
                            if (pBaseStoreMethod == 0)
                            {
                                pBaseSaveLoc = dr.GetString(dr.GetOrdinal("Filename")) + "." + pExt;
                            }
                            else
                                pBaseSaveLoc = dr.GetString(dr.GetOrdinal("StoreName"));
                            
                            if (dr.GetValue(dr.GetOrdinal("EncryptMethod")) == System.DBNull.Value)
                            {
                                pBaseEncrypt = 0;
                            }
                            else
                            {
                                pBaseEncrypt = dr.GetInt32(dr.GetOrdinal("EncryptMethod"));
                            }
                            if (dr.GetValue(dr.GetOrdinal("SubFolder")) == System.DBNull.Value)
                            {
                                pBaseFolder = "";
                            }
                            else
                            {
                                pBaseFolder = dr.GetString(dr.GetOrdinal("SubFolder"));
                            }
                            if (dr.GetValue(dr.GetOrdinal("OrigSize")) == System.DBNull.Value)
                            {
                                pBaseOrigSize = 0;
                            }
                            else
                            {
                                pBaseOrigSize = dr.GetDouble(dr.GetOrdinal("OrigSize"));
                            }
                            if (dr.GetValue(dr.GetOrdinal("PrepSize")) == System.DBNull.Value)
                            {
                                pBasePrepSize = 0;
                            }
                            else
                            {
                                pBasePrepSize = dr.GetDouble(dr.GetOrdinal("PrepSize"));
                            }
                            dr.Close();

                            if (lgtmp > 0)
                            {
                                cmd.CommandText = "SELECT * FROM LongPaths WHERE PathID = " + lgtmp;
                                dr2 = cmd.ExecuteReader();
                                if (dr2.Read())
                                {
                                    pBaseFilename = dr2.GetString(dr2.GetOrdinal("LongPath"));
                                }
                                dr2.Close();
                            }
                            if (pBaseFilename.Length > 255)
                            {
                                SQLTemp = pBaseFilename.Substring(0, 250);
                            }
                            else
                            {
                                SQLTemp = pBaseFilename;
                            }

                            SQLTemp = "SELECT * FROM Patch WHERE FileName = '" + SQLTemp.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND PatchStatus = 0";
                            cmd.CommandText = SQLTemp;
                            dr2 = cmd.ExecuteReader();
                            if (dr2.HasRows)
                            {
                                while (dr2.Read())
                                {
                                    if (pRcdID == dr2.GetInt32(dr2.GetOrdinal("CatalogID")))
                                    {
                                        sPatchRefPath = RBrestoreUI.AppendBS(getPatchRefPath()) + dr2.GetString(dr2.GetOrdinal("BasePatchName"));
                                        if (File.Exists(sPatchRefPath))
                                        {
                                            bTempPatch = true;
                                        }
                                        else
                                            bTempPatch = false;
                                    }
                                    else
                                    {
                                        bTempPatch = false;
                                    }
                                }
                            }
                            else
                                bTempPatch = false;
                            dr2.Close();
                        }
                        else
                            dr.Close();
                    }
                    else
                    {
                        // When no base row exists, the lookup falls back to the first Patch record
                        // for this name and set.
                        dr.Close();
                        if (pFilename.Length > 255)
                        {
                            SQLTemp = pFilename.Substring(0, 250);
                        }
                        else
                        {
                            SQLTemp = pFilename;
                        }
                        SQLTemp = "SELECT * FROM Patch WHERE FileName = '" + SQLTemp.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND PatchStatus = 0";
                        cmd.CommandText = SQLTemp;
                        dr2 = cmd.ExecuteReader();
                        if (dr2.HasRows)
                        {
                            if (dr2.Read())
                            {
                                sPatchRefPath = RBrestoreUI.AppendBS(getPatchRefPath()) + dr2.GetString(dr2.GetOrdinal("BasePatchName"));
                                if (File.Exists(sPatchRefPath))
                                {
                                    bTempPatch = true;
                                }
                                else
                                    bTempPatch = false;
                            }
                            else
                                bTempPatch = false;
                        }
                        else
                            bTempPatch = false;
                        dr2.Close();
                    }
                }
                else if (sDepFolder != "" && sDepFolder != null && sDepFolder != "Full")
                {
                    // A dependent folder other than Full marks a file whose base comes from that
                    // folder. The base is the newest FullCatalog row of the same file whose
                    // SubFolder matches the dependent folder. If there is none, it is the newest
                    // row whose SubFolder equals FullPFolder with its leading slash toggled.
                    bDir = true;
                    if (bPathID == true)
                        SQLTemp = "SELECT * FROM FullCatalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + pSetNameID + " AND SubFolder LIKE '" + sDepFolder.Replace("'", "''") + "' ORDER BY DateStamp DESC";
                    else
                        SQLTemp = "SELECT * FROM FullCatalog WHERE Filename = '" + pFilename.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND SubFolder LIKE '" + sDepFolder.Replace("'", "''") + "' ORDER BY DateStamp DESC";
                    cmd.CommandText = SQLTemp;
                    dr = cmd.ExecuteReader();
                    if (!dr.HasRows)
                    {
                        sXP = FirstSlash(sFullP);
                        if (bPathID == true)
                            SQLTemp = "SELECT * FROM FullCatalog WHERE LongPathID = " + lngLongPathID + " AND SetNameID = " + pSetNameID + " AND SubFolder = '" + sXP.Replace("'", "''") + "' ORDER BY DateStamp DESC";
                        else
                            SQLTemp = "SELECT * FROM FullCatalog WHERE Filename = '" + pFilename.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND SubFolder = '" + sXP.Replace("'", "''") + "' ORDER BY DateStamp DESC";
                        dr.Close();
                        cmd.CommandText = SQLTemp;
                        dr = cmd.ExecuteReader();
                    }
                    // Only the newest matching row is read.
                    if (dr.Read())
                    {
                        lgtmp = 0;
                        pRcdID = dr.GetInt32(dr.GetOrdinal("ID"));
                        if (dr.GetValue(dr.GetOrdinal("Filename")) == System.DBNull.Value)
                        {
                            lgtmp = dr.GetInt32(dr.GetOrdinal("LongpathID"));
                        }
                        else
                            pBaseFilename = dr.GetString(dr.GetOrdinal("Filename"));
                        pBaseExt = dr.GetString(dr.GetOrdinal("Extension"));
                        pBaseSetNameID = dr.GetInt32(dr.GetOrdinal("SetNameID"));
                        pBaseStamp = dr.GetDateTime(dr.GetOrdinal("DateStamp"));
                        pBaseAttributes = RBrestoreUI.DecryptString(dr.GetString(dr.GetOrdinal("Attributes")));
                        if (dr.GetValue(dr.GetOrdinal("StoreMethod")) == System.DBNull.Value)
                        {
                            pBaseStoreMethod = 0;
                        }
                        else
                        {
                            pBaseStoreMethod = dr.GetInt32(dr.GetOrdinal("StoreMethod"));
                        }
                        if (pBaseStoreMethod == 0)
                        {
                            pBaseSaveLoc = dr.GetString(dr.GetOrdinal("Filename")) + "." + pExt;
                        }
                        else
                            pBaseSaveLoc = dr.GetString(dr.GetOrdinal("StoreName"));
                        
                        if (dr.GetValue(dr.GetOrdinal("EncryptMethod")) == System.DBNull.Value)
                        {
                            pBaseEncrypt = 0;
                        }
                        else
                        {
                            pBaseEncrypt = dr.GetInt32(dr.GetOrdinal("EncryptMethod"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("SubFolder")) == System.DBNull.Value)
                        {
                            pBaseFolder = "";
                        }
                        else
                        {
                            pBaseFolder = dr.GetString(dr.GetOrdinal("SubFolder"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("OrigSize")) == System.DBNull.Value)
                        {
                            pBaseOrigSize = 0;
                        }
                        else
                        {
                            pBaseOrigSize = dr.GetDouble(dr.GetOrdinal("OrigSize"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("PrepSize")) == System.DBNull.Value)
                        {
                            pBasePrepSize = 0;
                        }
                        else
                        {
                            pBasePrepSize = dr.GetDouble(dr.GetOrdinal("PrepSize"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("Patch")) == System.DBNull.Value)
                        {
                            lngBasePatch = 0;
                        }
                        else
                        {
                            lngBasePatch = dr.GetInt32(dr.GetOrdinal("Patch"));
                        }
                        if (pBaseFilename.Length > 255)
                        {
                            SQLTemp = pBaseFilename.Substring(0, 250);
                        }
                        else
                        {
                            SQLTemp = pBaseFilename;
                        }
                        dr.Close();
                    }
                    // If that base row is itself a type 1 entry, its Patch record is looked up
                    // under the selected file's name, and bTempPatch records whether the base
                    // patch file exists. Rows for other catalog IDs leave bTempPatch unchanged.
                    if (lngBasePatch == 1)
                    {
                        if (cRestCopy.FileName.Length > 255)
                        {
                            SQLTemp = cRestCopy.FileName.Substring(0, 250);
                        }
                        else
                        {
                            SQLTemp = cRestCopy.FileName;
                        }
                        SQLTemp = "SELECT * FROM Patch WHERE FileName = '" + SQLTemp.Replace("'", "''") + "' AND SetNameID = " + pSetNameID + " AND PatchStatus = 0";
                        cmd.CommandText = SQLTemp;
                        dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                if (pRcdID == dr.GetInt32(dr.GetOrdinal("CatalogID")))
                                {
                                    sBasePatchPath = RBrestoreUI.AppendBS(getPatchRefPath()) + dr.GetString(dr.GetOrdinal("BasePatchName"));
                                    bTempPatch = File.Exists(sBasePatchPath);
                                }
                            }
                        }
                        dr.Close();
                    }
                }

                if (sPlugIn == "Active Directory")
                {
                    String str6 = Environment.MachineName;
                    RBrestoreUI.hasActDir(str6);
                }
                else if (sPlugIn == "SQL Server")
                {
                    // The set's instance, user and password are read for this plugin. User and
                    // password are stored encrypted, and a null column gives an empty string.
                    SQLTemp = "SELECT * FROM SetNames WHERE ID = " + pSetNameID ;
                    cmd.CommandText = SQLTemp;
                    dr = cmd.ExecuteReader();
                    if (dr.HasRows && dr.Read())
                    {
                        if (dr.GetValue(dr.GetOrdinal("SQLInstance")) == System.DBNull.Value)
                        {
                            pSQLInstance = "";
                        }
                        else
                        {
                            pSQLInstance = dr.GetString(dr.GetOrdinal("SQLInstance"));
                        }
                        if (dr.GetValue(dr.GetOrdinal("SQLUser")) == System.DBNull.Value)
                        {
                            pSQLUser = "";
                        }
                        else
                        {
                            pSQLUser = RBrestoreUI.DecryptString(dr.GetString(dr.GetOrdinal("SQLUser")));
                        }
                        if (dr.GetValue(dr.GetOrdinal("SQLPass")) == System.DBNull.Value)
                        {
                            pSQLPass = "";
                        }
                        else
                        {
                            pSQLPass = RBrestoreUI.DecryptString(dr.GetString(dr.GetOrdinal("SQLPass")));
                        }
                    }
                    dr.Close();
                }
                
                // bPatchExists from the incoming copy is passed through unchanged, and
                // sPatchRefPath carries the last base patch path found, or null.
                cRestTemp = new Restore.UIControls.cRestore(pID, pFilename, pExt, pFolder, pSetNameID, pdtmStamp, pAttributes, pFilename, pStoreMethod, pSaveLoc, pEncrypt, sPlugIn, psFile, pdblOrigSize, pdblPrepSize, pintPatch, pastrAPatchPath, bPatchExists, sPatchRefPath);
                cRestTemp.SQLInstance = pSQLInstance;
                cRestTemp.SQLUser = pSQLUser;
                cRestTemp.SQLPass = pSQLPass;
                // Base information is attached for a type 2 entry and for a dependent-folder
                // entry. A type 1 entry only records whether its own base patch file exists.
                if ((pintPatch == 2)  || bDir == true)
                {
                    
                    cRestTemp.AddBaseInfo(pRcdID, pBaseFilename, pBaseExt, pBaseFolder, pBaseSetNameID, pBaseStamp, pBaseAttributes, pBaseFilename, pBaseStoreMethod, pBaseSaveLoc, pBaseEncrypt, pBaseOrigSize, pBasePrepSize, bTempPatch);
                }
                else if (pintPatch == 1)
                {
                    cRestTemp.bBaseExists = bTempPatch;
                }
                if (bDir)
                {
                    cRestTemp.HasDependentFile = true;
                    cRestTemp.DependentFolder = sDepFolder;
                }
                // HasFullInformation 1 marks a completed lookup, and the catch below returns an
                // empty object marked 2.
                cRestTemp.HasFullInformation = 1;
                return cRestTemp;
            }
            catch (Exception ex)
            {
                if (bSilentInterface)
                    Manager.WriteLog("Error in retrieving file information from the FullCatalog, Error Information: " + ex.Message, 0);
                else
                    MessageBox.Show("Error in retrieving file information from the FullCatalog, Error Information: " + ex.Message);
                cRestTemp = new Restore.UIControls.cRestore();
                cRestTemp.HasFullInformation = 2;
                return cRestTemp;
            }
        }


        /// <summary>
        /// Adds a leading '/' to a folder that lacks one, or drops it from a folder that starts with '/'.
        /// Empty input is returned unchanged.
        /// </summary>
        public string FirstSlash(string strA)
        {
            string sRet = null;
            // Callers use it to retry a folder match in the other slash form: /Data gives Data,
            // and Data gives /Data.
            if (strA != "")
            {
                if(strA.StartsWith("/"))
                {
                    sRet = strA.Substring(1);
                }
                else
                    sRet = "/" + strA;
            }
            else
            {
                sRet = strA;
            }

            return sRet;

        }

        /// <summary>
        /// Maps a culture display name to a code by reading the key named c from the Culture Info
        /// section of cinfo.ini in the ClientDB folder. A missing key yields the empty default, and
        /// any registry error returns an empty string. GetLangFilePath matches an empty code to no
        /// language.
        /// </summary>
        public string GetCultureCode(string c)
        {
            try
            {
                FileInfo df;
                string a = null;
                Microsoft.Win32.RegistryKey RemoteLocalM = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey regKey = RemoteLocalM.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                
                string sCDB = regKey.GetValue("ClientDB").ToString();
                string fil = RBrestoreUI.AppendBS(sCDB) + "cinfo.ini";
                df = new FileInfo(fil);
                a = GetIniFileString(df.FullName, "Culture Info", c, "");
                return a;
            }
            catch (Exception )
            {
                return "";
            }
        }

        /// <summary>
        /// Reads category and key from iniFile, returning defaultValue when the file, section or
        /// key is missing. For example, section delete and key Msg4 give the translated resume
        /// question, or the English text passed in as the default. Values longer than the buffer
        /// holds come back truncated.
        /// </summary>
        private static String GetIniFileString(String iniFile, String category, String key,
                                              String defaultValue)
        {
            // GetPrivateProfileString writes into this buffer, sized to the 1024 characters passed
            // as nSize.
            StringBuilder sbRet = new StringBuilder(1024);
            GetPrivateProfileString(category, key, defaultValue, sbRet, 1024, iniFile);
            string s = sbRet.ToString();
            char[] a = { '\0' };
            // The result is cut at the first null character, which leaves only the value.
            return s.Split(a)[0];
        }

        /// <summary>
        /// Turns a culture code into &lt;ClientDB&gt;\&lt;code&gt;\lang_&lt;region&gt;.ini for the
        /// seven codes handled, and returns the path only when the file exists. The suffix is the
        /// region part of the code, so fr-CA uses lang_CA.ini and sv-SE uses lang_SE.ini. An
        /// unknown code or a missing file returns null, and a registry error returns an empty
        /// string.
        /// </summary>
        public string GetLangFilePath(string lang)
        {
            try
            {
                var remoteLocalM = Microsoft.Win32.Registry.LocalMachine;
                var regKey = remoteLocalM.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                string flang = null;
                string sCDB = regKey.GetValue("ClientDB").ToString();
                switch (lang)
                {
                    case "de-DE":
                        string f = RBrestoreUI.AppendBS(RBrestoreUI.AppendBS(sCDB) + "de-DE") + "lang_DE.ini";
                        if (File.Exists(f))
                            flang = f;

                        break;

                    case "es-ES":
                        string f1 = RBrestoreUI.AppendBS(RBrestoreUI.AppendBS(sCDB) + "es-ES") + "lang_ES.ini";
                        if (File.Exists(f1))
                            flang = f1;
                        break;

                    case "pt-PT":
                        string f2 = RBrestoreUI.AppendBS(RBrestoreUI.AppendBS(sCDB) + "pt-PT") + "lang_PT.ini";
                        if (File.Exists(f2))
                            flang = f2;
                        break;
                    case "hu-HU":
                        string f3 = RBrestoreUI.AppendBS(RBrestoreUI.AppendBS(sCDB) + "hu-HU") + "lang_HU.ini";
                        if (File.Exists(f3))
                            flang = f3;
                        break;
                    case "fr-CA":
                        string f4 = RBrestoreUI.AppendBS(RBrestoreUI.AppendBS(sCDB) + "fr-CA") + "lang_CA.ini";
                        if (File.Exists(f4))
                            flang = f4;
                        break;
                    case "it-IT":
                        string f5 = RBrestoreUI.AppendBS(RBrestoreUI.AppendBS(sCDB) + "it-IT") + "lang_IT.ini";
                        if (File.Exists(f5))
                            flang = f5;
                        break;
                    case "sv-SE":
                        string f6 = RBrestoreUI.AppendBS(RBrestoreUI.AppendBS(sCDB) + "sv-SE") + "lang_SE.ini";
                        if (File.Exists(f6))
                            flang = f6;
                        break;
                }
                return flang;
            }
            catch (Exception )
            {
                return "";
            }
        }

        /// <summary>
        /// Replaces the window caption with the Title key from the delete or restore section of
        /// langfile. Returns true unless reading throws, and a missing key still returns true with
        /// the English default.
        /// </summary>
        public Boolean LoadCustomizedText()
        {
            try
            {

                if (bSwitchDelete)
                    this.Text = GetIniFileString(langfile, "delete", "Title", "Select Files To Delete");
                else
                    this.Text = GetIniFileString(langfile, "restore", "Title", "Select Files To Restore");

                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the registry value strKey and returns true only for the text true in any letter
        /// case. A missing key or value returns false.
        /// </summary>
        public Boolean GetSwitchDeleteStatus(String strKey)
        {
            String str = null;
            try
            {
                Microsoft.Win32.RegistryKey RemoteLocalM = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey regKey = RemoteLocalM.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                try
                {
                    str = regKey.GetValue(strKey).ToString();
                    if(str.ToLower() == "true")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch(Exception)
                {
                    return false;
                }
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes the designer components when called through Dispose(). Any exception, including
        /// one from the base Form, is swallowed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
            catch (Exception)
            {
            }
        }

        private Dart.PowerTCP.Ftp.Ftp ftp1;
        /// <summary>
        /// The selection and transfer control that this form wraps. InitializeComponent creates it
        /// docked in the form, InitializeControls creates it for silent runs, and the RBrestoreUI_
        /// handlers receive its events.
        /// </summary>
        private Restore.UIControls.RestoreUIControl RBrestoreUI;

        /// <summary>
        /// Makes sure Catalog has a Delete column before flags are written. A schema-only read
        /// lists the table's columns, and each schema row whose ColumnName entry equals Delete is
        /// counted. When the count is 0, the column is added as BIT. It runs on every tick, so the
        /// schema read repeats each time, and it reopens oleDB when needed.
        /// </summary>
        private void AddColumnToDB()
        {
            int columnCntr = 0;
            OleDbCommand cmd = new OleDbCommand();
            if (oleDB.State != ConnectionState.Open)
            {
                InitiateConnection();
            }
            using (OleDbCommand Tempcmd = new OleDbCommand("select * from [Catalog]", oleDB))
            {
                using (OleDbDataReader dr = Tempcmd.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    DataTable schemaTable = dr.GetSchemaTable();

                    foreach (DataRow row in schemaTable.Rows)
                    {
                        foreach (DataColumn column in schemaTable.Columns)
                        {
                            if (column.ColumnName == "ColumnName" && (row[column].ToString()) == "Delete")
                            {
                                columnCntr += 1;
                            }
                        }
                    }
                    if (columnCntr == 0)
                    {
                        string strSQL = "ALTER TABLE [Catalog] ADD COLUMN [Delete] BIT";
                        if (oleDB.State != ConnectionState.Open)
                        {
                            InitiateConnection();
                        }
                        cmd.Connection = oleDB;
                        cmd.CommandText = strSQL;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        public delegate void IdleDelegate();
        /// <summary>
        /// Static, so all instances of the form share the last LongPaths table loaded by
        /// GetLongPaths. Each search replaces it.
        /// </summary>
        private static DataTable dsLongPaths = new DataTable();

        /// <summary>
        /// Designer layout: RBrestoreUI fills the 671 by 478 form, and all eight control events are
        /// wired here. Checked and SearchStarted are wired only here, not in the silent
        /// InitializeControls.
        /// </summary>
        private void InitializeComponent()
        {
            this.RBrestoreUI = new Restore.UIControls.RestoreUIControl();
            this.SuspendLayout();
            // 
            // RBrestoreUI
            // 
            this.RBrestoreUI.BackColor = System.Drawing.SystemColors.Window;
            this.RBrestoreUI.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.RBrestoreUI.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RBrestoreUI.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.RBrestoreUI.Location = new System.Drawing.Point(0, 0);
            this.RBrestoreUI.Name = "RBrestoreUI";
            this.RBrestoreUI.Size = new System.Drawing.Size(671, 478);
            this.RBrestoreUI.TabIndex = 0;
            this.RBrestoreUI.Load += new System.EventHandler(this.RBrestoreUI_Load);
            this.RBrestoreUI.Cancelled += new System.EventHandler(this.RBrestoreUI_Cancel);
            this.RBrestoreUI.RestoreFinished += new Restore.UIControls.RestoreDoneEventHandler(this.RBrestoreUI_RestoreFinished);
            this.RBrestoreUI.RestoreStarted += new Restore.UIControls.RestoreEventHandler(this.RBrestoreUI_RestoreStarted);
            this.RBrestoreUI.FileInfoRequested += new Restore.UIControls.FileInfoEventHandler(this.RBrestoreUI_FileInfoRequested);
            this.RBrestoreUI.SearchStarted += new Restore.UIControls.SearchEventHandler(this.RBrestoreUI_SearchStarted);
            this.RBrestoreUI.Checked += new Restore.UIControls.CheckEventHandler(this.RBrestoreUI_Checked);
            this.RBrestoreUI.FileRestoreFinished += new Restore.UIControls.FileRestoreDoneEventHandler(this.RBrestoreUI_FileRestoreFinished);
            // 
            // rbRestoreControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(671, 478);
            this.Controls.Add(this.RBrestoreUI);
            this.Name = "rbRestoreControl";
            this.Text = "Select Files to Delete";
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Silent alternative to InitializeComponent. The control is built with the silent flag and
        /// the redirect path, and six events are wired, leaving out Checked and SearchStarted. The
        /// control is not added to the form's Controls, and no layout is done.
        /// </summary>
        private void InitializeControls(bool bSilent, string strRedirectPath)
        {
            this.RBrestoreUI = new RestoreUIControl(bSilent, strRedirectPath);
            this.RBrestoreUI.Load += new System.EventHandler(this.RBrestoreUI_Load);
            this.RBrestoreUI.Cancelled += new System.EventHandler(this.RBrestoreUI_Cancel);
            this.RBrestoreUI.RestoreFinished += new Restore.UIControls.RestoreDoneEventHandler(this.RBrestoreUI_RestoreFinished);
            this.RBrestoreUI.RestoreStarted += new Restore.UIControls.RestoreEventHandler(this.RBrestoreUI_RestoreStarted);
            this.RBrestoreUI.FileInfoRequested += new Restore.UIControls.FileInfoEventHandler(this.RBrestoreUI_FileInfoRequested);
            this.RBrestoreUI.FileRestoreFinished += new Restore.UIControls.FileRestoreDoneEventHandler(this.RBrestoreUI_FileRestoreFinished);
        }
    }
}
