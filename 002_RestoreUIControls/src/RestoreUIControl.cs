/*
 * Hosts a Windows Forms user control where the user picks backed-up items to restore. The
 * constructors read logging, retry and restore-folder settings from the local machine registry,
 * name a timestamped log file, and may load translated captions from a per-culture INI file.
 * Callers feed items in through AddItem, either directly or from another thread via
 * DelegateAddItem. AddItem splits each store path on backslashes into TreeView branches, tags
 * nodes with cRestore or colRestore objects, and picks icons through CustomIcon.
 * UpdateFileInformation later copies fuller details into the matching cRestoreList entry, and
 * protected raiser methods report activity to the host through events.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using GlacialComponents.Controls;
using Restore;

namespace Restore.UIControls
{
  public partial class RestoreUIControl : System.Windows.Forms.UserControl
  {
    public event CheckEventHandler Checked;
    protected virtual void OnRestoreLoaded(EventArgs e) 
    {
        if (RestoreStarted != null)
            RestoreStarted(this, e);
    }

    /// <summary>
    /// These events reach the host through the protected raiser methods below. Each raiser checks
    /// for a null delegate first, so raising with no subscriber does nothing.
    /// </summary>
    public event SearchEventHandler SearchStarted;
    public event RestoreEventHandler RestoreStarted;
    public event EventHandler Cancelled;
    public event FileInfoEventHandler FileInfoRequested;
    public event FileRestoreDoneEventHandler FileRestoreFinished;
    public event RestoreDoneEventHandler RestoreFinished;

    /// <summary>
    /// Raises RestoreStarted with the caller's arguments. Like every raiser here, it runs handlers
    /// on whatever thread calls it.
    /// </summary>
    protected virtual void OnRestoreStarted(System.EventArgs e)
    {
      if (RestoreStarted != null)
        RestoreStarted(this, e);
    }

    protected virtual void OnChecked(FileIDEventArgs e)
    {
      if (Checked != null)
        Checked(this, e);
    }  

    protected virtual void OnFileRestoreFinished(FileIDEventArgs e)
    {
      if (FileRestoreFinished != null)
        FileRestoreFinished(this, e);
    }  

    /// <summary>
    /// Unlike the other raisers, this one takes no arguments and is not virtual. It stores a fresh
    /// EventArgs in eTemp before passing it, so eTemp holds the last instance sent.
    /// </summary>
    protected void OnRestoreFinished()
    {
      if (RestoreFinished != null)
      {
        eTemp = new System.EventArgs();
        RestoreFinished(this, eTemp);
      }
    }  

    /// <summary>
    /// Passes the SelectInfoEventArgs that describe a search request on to SearchStarted
    /// subscribers.
    /// </summary>
    protected virtual void onSearchStarted(SelectInfoEventArgs e)
    {
      if (SearchStarted != null)
        SearchStarted(this, e);
    }  

    protected virtual void OnCancelled(EventArgs e)
    {
      if (Cancelled != null)
        Cancelled(this, e);
    }

    /// <summary>
    /// Forwards a FileEventArgs to FileInfoRequested handlers, which are expected to fill in or act
    /// on the file details.
    /// </summary>
    protected virtual void OnFileInfoRequested(FileEventArgs e)
    {
      if (FileInfoRequested != null)
        FileInfoRequested(this, e);
    }  

    /// <summary>
    /// Native entry points in DLLs loaded on first call. Without a CharSet these marshal strings as
    /// ANSI. A DLL that cannot be found only shows up as a DllNotFoundException when a method is
    /// first invoked.
    /// </summary>
    [DllImport("ADDLL.dll")]
    public static extern bool hasActiveDirectory(string ServerName);

    [DllImport("ADDLL.dll")]
    public static extern bool ADRestore(string ServerName, string BackupPath);

    [DllImport("rdll.dll")]
    public static extern bool Restore(string BackupPath);

    [DllImport("PWCE2A.DLL")]
    public static extern void PwaEnableThreadMode(long bEnable);

    [DllImport("PWCE2A.DLL")]
    public static extern long PwaSetThreadPriority(long nPriority);

    /// <summary>
    /// Takes the patch file, the original file and the output path, in that order.
    /// </summary>
    [DllImport("PWCE2A.DLL")]
    public static extern long PwaApplyPatch(
      String pszPatchFilePath, 
      String pszOriginalFilePath,
      String pszOutputFilePath);

    [DllImport("PWCE2A.DLL")]
    public static extern long PwaGetRunningStatus();

    /// <summary>
    /// Binds to the wide-character export, so section, key and file names cross as UTF-16.
    /// GetIniFileString wraps this call with a fixed buffer.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint="GetPrivateProfileStringW", CallingConvention=CallingConvention.StdCall,
       SetLastError=true,ExactSpelling=true, CharSet=CharSet.Unicode)] 
    public static extern int GetPrivateProfileString( 
       string lpAppName,        // points to section name 
       string lpKeyName,       // points to key name 
       string lpDefault,        // points to default string 
       System.Text.StringBuilder lpReturnString,   // points to destination buffer
       int nSize,             // size of destination buffer
       string lpFilename);     // points to initialization filename
 
    /// <summary>
    /// Write counterpart to the INI reader, bound to the Unicode export the same way.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint="WritePrivateProfileStringW", CallingConvention=CallingConvention.StdCall,
       SetLastError=true, ExactSpelling=true, CharSet=CharSet.Unicode)] 
    public static extern int WritePrivateProfileString( 
       string lpAppName,  // pointer to section name 
       string lpKeyName,  // pointer to key name 
       string lpString,   // pointer to string to add 
       string lpFilename); // pointer to initialization filename

    public bool bLoginStatus;
    private System.Windows.Forms.ToolStripStatusLabel lblRedirect;
    public bool bLoading;
    /// <summary>
    /// Created unsignalled, so anything waiting on it blocks until it is set.
    /// </summary>
    private System.Threading.ManualResetEvent mExitEvent = new ManualResetEvent(false);
    private System.Windows.Forms.FolderBrowserDialog fldrRestore;
    private System.Windows.Forms.ToolStripStatusLabel lblRedirectAction;
    /// <summary>
    /// Restore destination folder. An empty value means restore to the original location, which is
    /// how the first constructor chooses the label text.
    /// </summary>
    private string strRedirect = "";
    private System.Windows.Forms.Button btnRestore;
    private System.Windows.Forms.Label lblDBytesSelected2;
    private System.Windows.Forms.TabControl tabProgress;
    private System.Windows.Forms.TabPage tabFileProgress;
    private System.Windows.Forms.TabPage tabRestoreProgress;
    private GlacialComponents.Controls.GlacialList ProgressGLList;
    private System.Windows.Forms.TabPage tabErrorProgress;
    private System.Windows.Forms.CheckBox chkLatest;
    private GlacialComponents.Controls.GlacialList RProgressGLList;
    private GlacialComponents.Controls.GlacialList EProgressGLList;
    private System.Windows.Forms.Button btnAdd;
    private System.Windows.Forms.Label lblBytesSelected;
    private System.Windows.Forms.Button btnList;
    private System.Windows.Forms.Label lblBytesSelected2;
    private System.Windows.Forms.Button btnSearch;
    public bool hasExchangeRestoreErrors;
    private string strFTPURL, strFTPPort;
    int miFailsafeIX, miFailsafeCount;
    string[] mIPArray;
    string strRefpath, strPatchRefPath;
    string sMsg1, sMsg2 = "";
    /// <summary>
    /// List searched by store name in UpdateFileInformation; its FileCount feeds lblFilesSelected
    /// in AddItem.
    /// </summary>
    private colRestore cRestoreList = new colRestore();
    public FileIDEventArgs fCheckArgs = new FileIDEventArgs();
    public colRestore cColRest = new colRestore();
    private System.Windows.Forms.ToolTip toolTip1;
    bool bExchRestoreinProgress = false;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Button btnChange;
    private System.Windows.Forms.Label txtRedirectLocation;
    private System.Windows.Forms.Label label2;
    SelectInfoEventArgs cSelect = null;
    /// <summary>
    /// When true, AddStatus leaves lblStatus untouched. Only the second constructor sets it.
    /// </summary>
    bool bSilentInterface = false;
    frmLoading fLoading = new frmLoading();
    RBSysLibNet82.cCryptoSys disys = new RBSysLibNet82.cCryptoSys();
    DESBytes.clsDESBytesClass desNEW = new DESBytes.clsDESBytesClass();
    Dart.PowerTCP.Ftp.Ftp ftp1;
    RBExch2010.session rExch2010 = null;
    bool gExch2010Connected = false;
    bool bExch2010Redirect = false;
    string Exch2010RedirectLocation;
    bool bExchItemSelected;
    cRestore cRestItem;
    object state;
    FileEventArgs fArgs = null;
    bool bOperationinProgress = false;
    System.EventArgs eTemp = null;
    /// <summary>
    /// Comes from the RetryDownload registry value, with 5 used when that value is absent or when
    /// any settings read fails.
    /// </summary>
    int intDownloadRetryCount = 0;
    public cRestore cRest;
    bool bUpdateAllItemRunning;

    /// <summary>
    /// Builds the interactive control: it creates the designer controls, clears filters, reads
    /// settings, names the log file and sets the restore-location labels, in that order.
    /// </summary>
    public RestoreUIControl()
    {
      // A failure in designer setup is shown in a message box, not thrown, so construction goes on
      // with whatever controls were created.
      try
      {
        InitializeComponent();
      }
      catch(Exception e)
      {
        MessageBox.Show(e.ToString());
      }
      
      // Resets both filter combos to All and empties the tree before any item is loaded.
      CleanUp();
      // If the settings key is missing, rkSubKey is null and the reads below throw, which the catch turns into a retry count of 5.
      RegistryKey remoteKey = Registry.LocalMachine;
      RegistryKey rkSubKey = remoteKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");

      //Getting value from registry  
      string strLogFolder = AppDomain.CurrentDomain.BaseDirectory;
      int intlogLevel = 0;
      // The try below always replaces this value. Even after RetryDownload is read successfully, a
      // later failing read, such as a missing RestoreFolder, sends control to the catch, which
      // resets it to 5.
      intDownloadRetryCount = 10;

      try
      {
        string strIsVista =  rkSubKey.GetValue("IsVista", "false").ToString();
        string disableNewFolder = rkSubKey.GetValue("DisableNewFolder", "false").ToString();
        // LogFolder and RestoreFolder have no default value. If either is absent, ToString on null
        // throws and the rest of the block is skipped, culture loading included. strLogFolder then
        // stays the application base directory.
        strLogFolder = rkSubKey.GetValue("LogFolder").ToString();
        intlogLevel = Convert.ToInt32(rkSubKey.GetValue("LogLevel"));
        intDownloadRetryCount = Convert.ToInt32(rkSubKey.GetValue("RetryDownload",5));
        strRedirect = rkSubKey.GetValue("RestoreFolder").ToString();

        // Culture errors are swallowed here, so they do not reach the outer catch and reset the
        // retry count.
        try
        {
            // A missing Culture value throws on ToString, which leaves the built-in English
            // captions in place.
            gCulture = rkSubKey.GetValue("Culture").ToString();

            // For English US, or any culture whose language file cannot be found, bLoadCustom
            // stays false. Other names are turned into a code through cinfo.ini, then into a
            // language file path.
            if (gCulture != null && gCulture != "English US")
            {
                langfile = GetLangFilePath(GetCultureCode(gCulture));

                if (langfile != null && File.Exists(langfile))
                {
                    bLoadCustom = true;
                }
                else
                {
                    bLoadCustom = false;
                }
            }
            if (bLoadCustom)
            {
                LoadCustomizedText();
            }
        }
        catch (Exception _et) { }

      }
      catch (Exception e1)
      {
        intDownloadRetryCount = 5;
      }
      // Joins month, day, year, hour, minute and second. The format "00" only pads to at least two
      // digits, so month 3 becomes "03" while the year keeps all four digits.
      string strToday = System.DateTime.Now.Month.ToString("00") + System.DateTime.Now.Day.ToString("00") + System.DateTime.Now.Year.ToString("00") + System.DateTime.Now.Hour.ToString("00") + System.DateTime.Now.Minute.ToString("00") + System.DateTime.Now.Second.ToString("00") + ".log";
      // Gives a name such as LogFolder\RestoreLog.log_<timestamp>.log, so each construction writes
      // to its own file.
      Manager.LogFile = Path.Combine(strLogFolder, "RestoreLog.log_" + strToday);
      Manager.LogLevel = intlogLevel;

      // An empty RestoreFolder shows "Original Location". The translated text is used only when a
      // language file was found.
      if (strRedirect == "")
      {
            if (bLoadCustom)
            {
                string a = GetIniFileString(langfile, "restore", "lblRedirect", "Restore to: Original Location");
                lblRedirect.Text = a;
                txtRedirectLocation.Text = GetIniFileString(langfile, "restore", "txtRedirectLocation", "Original Location");
            }
            else
            {
                lblRedirect.Text = "Restore to: " + "Original Location";
                txtRedirectLocation.Text = "Original Location";
            }
      }
      else
      {
        txtRedirectLocation.Text = strRedirect;

        // Long paths are shortened on the status label to their first 19 characters plus "...",
        // and the full path goes in the tooltip. A 50-character folder shows 19 characters and the
        // ellipsis; a 40-character folder is shown whole.
        if (strRedirect.Length > 40)
        {
            if (bLoadCustom)
            {
                lblRedirect.Text = GetIniFileString(langfile,"restore","RestoreTo","Restore to: ") + strRedirect.Substring(0, 19)+"...";
                lblRedirect.ToolTipText = strRedirect;
            }
            else
            {
                lblRedirect.Text = "Restore to: " + strRedirect.Substring(0, 19) + "...";
                lblRedirect.ToolTipText = strRedirect;
            }
        }
        else
        {
            if (bLoadCustom)
            {
                lblRedirect.Text = GetIniFileString(langfile,"restore","RestoreTo","Restore to: ") + strRedirect;
            }
            else
            {
                lblRedirect.Text = "Restore to: " + strRedirect;
            }
        }
      }

      // Blanks the status label at startup.
      AddStatus("");
    }

    /// <summary>
    /// Builds the control for silent use. It calls InitializeControls instead of
    /// InitializeComponent and ignores its failures, skips CleanUp and translated captions, and
    /// lets the caller's redirect path take precedence over the registry folder.
    /// </summary>
    public RestoreUIControl(bool bSilent, string strRedirectPath)
    {
      try
      {
        InitializeControls();
      }
      catch(Exception) {}
      // Set before any status is reported, so AddStatus does nothing for the life of a silent
      // control.
      bSilentInterface = bSilent;
      RegistryKey remoteKey = Registry.LocalMachine;
      RegistryKey rkSubKey = remoteKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
      
      string strLogFolder = AppDomain.CurrentDomain.BaseDirectory;
      int intlogLevel = 0;
      // Begins at 5 here; the registry read below may replace it, and the catch sets 5 again.
      intDownloadRetryCount = 5;
      
      try
      {
        string strIsVista = Convert.ToString(rkSubKey.GetValue("IsVista", "false"));
        string disableNewFolder = Convert.ToString(rkSubKey.GetValue("DisableNewFolder", "false"));
        strLogFolder = rkSubKey.GetValue("LogFolder").ToString();
        intlogLevel = Convert.ToInt32(rkSubKey.GetValue("LogLevel"));
        intDownloadRetryCount = Convert.ToInt32(rkSubKey.GetValue("RetryDownload",5));
        strRedirect = rkSubKey.GetValue("RestoreFolder").ToString();
      }
      catch(Exception) {intDownloadRetryCount = 5;}
      
      string strToday = System.DateTime.Now.Month.ToString("00") + System.DateTime.Now.Day.ToString("00") + System.DateTime.Now.Year.ToString("00") + System.DateTime.Now.Hour.ToString("00") + System.DateTime.Now.Minute.ToString("00") + System.DateTime.Now.Second.ToString("00") + ".log";
      Manager.LogFile = Path.Combine(strLogFolder, "RestoreLog.log_" + strToday);
      Manager.LogLevel = intlogLevel;
      
      // Replaces the RestoreFolder value read above, even when the caller passes an empty string
      // or null.
      strRedirect = strRedirectPath;
    }

    /// <summary>
    /// Maps a culture display name to a code by looking it up as a key in the "Culture Info"
    /// section of cinfo.ini in the ClientDB folder. Any failure, including a missing ClientDB
    /// value, returns an empty string. A missing key also returns empty, because the default passed
    /// is empty.
    /// </summary>
    public string GetCultureCode(string c)
    {
        try
        {
            RegistryKey remoteKey = Registry.LocalMachine;
            RegistryKey rkSubKey = remoteKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");

            string b = rkSubKey.GetValue("ClientDB").ToString();

            string d = AppendBS(b) + "cinfo.ini";
            // FileInfo is used only to turn the path into full form. A file that does not exist
            // simply yields the empty default.
            System.IO.FileInfo d1 = new FileInfo(d);
            string retStr = GetIniFileString(d1.FullName, "Culture Info", c, "");

            return retStr;
        }
        catch (Exception _et)
        {
            return "";
        }
    }

    /// <summary>
    /// Wraps GetPrivateProfileStringW. It is static, so translated text can be read without a
    /// control instance.
    /// </summary>
    internal static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
    {
        try
        {
            // The buffer holds 1024 characters, so values longer than 1023 characters are cut
            // short. Any failure yields an empty string, not the default.
            System.Text.StringBuilder sRetVal = new System.Text.StringBuilder(1024);
            GetPrivateProfileString(category, key, defaultValue, sRetVal, 1024, iniFile);
            // When the key is missing, the result is the default passed in.
            return sRetVal.ToString();
        }
        catch (Exception _et)
        {
            return "";
        }
    }

    /// <summary>
    /// Resolves the INI for a culture code as ClientDB\&lt;code&gt;\lang_XX.ini; for example,
    /// "de-DE" gives ClientDB\de-DE\lang_DE.ini. It returns null for an unlisted code or an absent
    /// file, and an empty string when the registry read throws. The constructor's null and
    /// File.Exists checks treat both results as "no custom text".
    /// </summary>
    public string GetLangFilePath(string lang)
    {
        try
        {
            RegistryKey remoteKey = Registry.LocalMachine;
            RegistryKey rkSubKey = remoteKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");

            string p = null;
            string b = rkSubKey.GetValue("ClientDB").ToString();

            switch (lang)
            {
                case "de-DE":
                    // AppendBS is applied twice so that a ClientDB value with or without a
                    // trailing backslash produces the same path.
                    string d = AppendBS(AppendBS(b) + "de-DE") + "lang_DE.ini";
                    if (File.Exists(d))
                    {
                        p = d;
                    }
                    break;
                case "es-ES":
                    string e = AppendBS(AppendBS(b) + "es-ES") + "lang_ES.ini";
                    if (File.Exists(e))
                    {
                        p = e;
                    }
                    break;
                case "pt-PT":
                    string f = AppendBS(AppendBS(b) + "pt-PT") + "lang_PT.ini";
                    if (File.Exists(f))
                    {
                        p = f;
                    }
                    break;
                case "hu-HU":
                    string g = AppendBS(AppendBS(b) + "hu-HU") + "lang_HU.ini";
                    if (File.Exists(g))
                    {
                        p = g;
                    }
                    break;
                case "fr-CA":
                    string h = AppendBS(AppendBS(b) + "fr-CA") + "lang_CA.ini";
                    if (File.Exists(h))
                    {
                        p = h;
                    }
                    break;
                case "it-IT":
                    string i = AppendBS(AppendBS(b) + "it-IT") + "lang_IT.ini";
                    if (File.Exists(i))
                    {
                        p = i;
                    }
                    break;
                case "sv-SE":
                    string j = AppendBS(AppendBS(b) + "sv-SE") + "lang_SE.ini";
                    if (File.Exists(j))
                    {
                        p = j;
                    }
                    break;
                // Unlisted codes, including the empty string from a failed GetCultureCode, leave p
                // null.
                default:
                break;
            }

            return p;
        }
        catch (Exception _et)
        {
            return "";
        }
    }

    /// <summary>
    /// True only after a language file has been found. Every later caption lookup then reads
    /// langfile and falls back to the built-in English text for any key it lacks.
    /// </summary>
    bool bLoadCustom = false;
    string gCulture;
    string langfile;
    int intPluginFiles = 0;

    /// <summary>
    /// Copies translated captions onto labels, buttons and tabs, each with its English text as the
    /// default, so an absent key keeps the usual caption. Returns false if any assignment throws,
    /// and captions set before the failure stay in place.
    /// </summary>
    public bool LoadCustomizedText()
    {
        try
        {
            this.Text = GetIniFileString(langfile, "restore", "Title", "Select Files To Restore");
            
            label2.Text = GetIniFileString(langfile, "restore", "label2", "Select Files To Restore");
            lblSearch.Text = GetIniFileString(langfile, "restore", "lblSearch", "All or part of filename:");
            lblbackupset.Text = GetIniFileString(langfile, "restore", "lblbackupset", "Backup Set:");
            lblDate.Text = GetIniFileString(langfile, "restore", "lblDate", "Date Search:");
            lblDtFrom.Text = GetIniFileString(langfile, "restore", "lblDtFrom", "Date From:");
            lblDtTo.Text = GetIniFileString(langfile, "restore", "lblDtTo", "Date To:");

            chkLatest.Text = GetIniFileString(langfile, "restore", "chkLatest", "Only Most Recent Version");
            btnAdd.Text = GetIniFileString(langfile, "restore", "btnAdd", "Clear Search");
            btnSearch.Text = GetIniFileString(langfile, "restore", "btnSearch", "Search");
            label1.Text = GetIniFileString(langfile, "restore", "label1", "Restore Location:");
            btnChange.Text = GetIniFileString(langfile, "restore", "btnChange", "Change Location");

            lblDFilesSelected.Text = GetIniFileString(langfile, "restore", "lblDFilesSelected", "Files Selected for Restore:");
            lblDBytesSelected.Text = GetIniFileString(langfile, "restore", "lblDBytesSelected", "Bytes Selected for Restore:");

            btnList.Text = GetIniFileString(langfile, "restore", "btnList", "Clear Search");
            btnRestore.Text = GetIniFileString(langfile, "restore", "btnRestore", "Start Restore");
            
            tabFileProgress.Text = GetIniFileString(langfile, "restore", "tabFileProgress", "File Progress");
            tabRestoreProgress.Text = GetIniFileString(langfile, "restore", "tabRestoreProgress", "Restore Progress");
            tabErrorProgress.Text = GetIniFileString(langfile, "restore", "tabErrorProgress", "Errors");

            // When a restore folder is configured, the constructor sets these two again after this
            // method returns.
            lblRedirect.Text = GetIniFileString(langfile, "restore", "lblRedirect", "Restore to: Original Location");
            txtRedirectLocation.Text = GetIniFileString(langfile, "restore", "txtRedirectLocation", "Original Location");
            
            return true;
        }
        catch (Exception ex1)
        {
            return false;
        }
    }

    /// <summary>
    /// Puts both filter combos back to All and empties the tree. Any exception is ignored.
    /// </summary>
    private void CleanUp()
    { 
        try
        {
          cmbBackupset.Text = "All";
          cmbDate.Text = "All";

          tvwSelection.Nodes.Clear();
        }
        catch(Exception) {}
    }
    

    public void AddBackupset(string strBackupset)
    {
      cmbBackupset.Items.Add(strBackupset);
    }

    /// <summary>
    /// bLeast chooses which bound of the From picker to set: true sets MinDate, false sets MaxDate.
    /// DateTimePicker throws if the new bound crosses the other bound.
    /// </summary>
    public void FromDate(DateTime dtFrom, bool bLeast)
    {
      if (bLeast)
      {
        dtpFrom.MinDate = dtFrom;
      }
      else
      {
        dtpFrom.MaxDate = dtFrom;
      }
    }

    /// <summary>
    /// Same rule as FromDate, applied to the To picker.
    /// </summary>
    public void ToDate(DateTime dtTo, bool bLeast)
    {
      if (bLeast)
      {
        dtpTo.MinDate = dtTo;
      }
      else
      {
        dtpTo.MaxDate = dtTo;
      }
    }
  
      /// <summary>
      /// Shows the date pickers that match the filter. "All" hides both, "Between Dates" shows From
      /// and To, and any other text shows a single picker relabelled as Date. Matching uses these
      /// exact English strings, so any other item text takes the single-date branch.
      /// </summary>
      private void cmbDate_SelectedIndexChanged(object sender, EventArgs e)
      {
        if (cmbDate.Text == "All")
        {
          lblDtFrom.Visible = false;
          lblDtTo.Visible = false;
          dtpFrom.Visible = false;
          dtpTo.Visible = false;
          return;
        }

        if (cmbDate.Text == "Between Dates")
        {
          lblDtFrom.Visible = true;
          lblDtTo.Visible = true;
          dtpFrom.Visible = true;
          dtpTo.Visible = true;
          if (bLoadCustom)
          {
              lblDtFrom.Text = GetIniFileString(langfile, "restore", "lblDtFrom", "Date From:");
          }
          else
          {
              lblDtFrom.Text = "Date From:";
          }
          return;
        }

        lblDtFrom.Visible = true;
        lblDtTo.Visible = false;
        dtpFrom.Visible = true;
        dtpTo.Visible = false;
        if (bLoadCustom)
        {
            lblDtFrom.Text = GetIniFileString(langfile, "restore", "Date", "Date:");
        }
        else
        {
            lblDtFrom.Text = "Date:";
        }
      }
      
      /// <summary>
      /// Does nothing in silent mode. Text longer than 60 characters shows its first 60 and puts
      /// the whole string in the tooltip, so a 75-character message shows characters 0 to 59.
      /// Shorter text leaves the previous tooltip as it was, and null throws on Length.
      /// </summary>
      public void AddStatus(string strStatus)
      {
        if (!bSilentInterface)
        {
            string strTemp;

            if (strStatus.Length > 60)
            {
              strTemp = strStatus.Substring(0, 60);
              lblStatus.ToolTipText = strStatus;
            }
            else
            {
              strTemp = strStatus;
            }
            lblStatus.Text = strTemp;
        }
      }

      /// <summary>
      /// Calls AddStatus directly without Invoke, so callers must already be on the UI thread.
      /// </summary>
      public void AddThreadStatus(string strStatus)
      {
        AddStatus(strStatus);
      }

      /// <summary>
      /// Lets a worker thread add a tree item. Invoke runs AddItem on the UI thread and blocks the
      /// caller until it returns, so items arrive in call order.
      /// </summary>
      public void DelegateAddItem(string strRootNode, string strNode, cRestore cRest)
      {
        AddItemDelegate d = new AddItemDelegate(AddItem);
        this.Invoke(d, new object[] {strRootNode, strNode, cRest});
      }


      /// <summary>
      /// Adds one restore entry to the tree. Trailing backslashes are stripped, and the root node
      /// is found or created with an icon chosen by its name. Each backslash-separated segment of
      /// strNode is then found or created under the previous one, keyed by its accumulated path.
      /// The last node reached receives cRest. Errors are shown in a message box rather than
      /// thrown.
      /// </summary>
      public void AddItem(string strRootNode, string strNode, cRestore cRest)
      {
        string strMyRootNode = "";
        string strMyNode = "";
        string strNodeDisp;
        string strText;
        string strFullNode = "";
        int intChildIndex;
        int ix; 
        int imgIndex = 0;
        TreeNode selRootNode;
        TreeNode selTreeNode = null;
        // Placeholder tags for newly created nodes. The final step below replaces the tag on the
        // node that receives the item.
        cRestore my_cRest = new cRestore(false);
        colRestore my_colExchRest = new colRestore();
          
        try
        {
            // For example, "C:\" becomes "C:" for display, and strFullNode adds the backslash back
            // as part of the key.
            if (strRootNode.EndsWith("\\"))
            {
                  strMyRootNode = strRootNode.Substring(0, strRootNode.Length - 1);
            }
            else
            {
                  strMyRootNode = strRootNode;
            }

            if (strNode.EndsWith("\\"))
            {
                  strMyNode = strNode.Substring(0, strNode.Length - 1);
            }
            else
            {
                  strMyNode = strNode;
            }

            selRootNode = FindByText(strMyRootNode, strRootNode, true, null);
            // strFullNode is the tree key being built: the root text plus a backslash, then each
            // segment plus a backslash, so every key ends in a backslash.
            strFullNode = strMyRootNode + "\\";

            // No root with this name yet. Known root names get fixed icon indexes that match
            // CustomIcon; any other root uses the list's default image.
            if (selRootNode == null)
            {
                if (strMyRootNode == "System State")
                {
                    selRootNode = tvwSelection.Nodes.Add(strFullNode, strMyRootNode, 3, 3);
                }
                else if (strMyRootNode == "Active Directory")
                {
                    selRootNode = tvwSelection.Nodes.Add(strFullNode, strMyRootNode, 4, 4);
                }
                else if (strMyRootNode == "SQL Server")
                {
                    selRootNode = tvwSelection.Nodes.Add(strFullNode, strMyRootNode, 5, 5);
                }
                else if (strMyRootNode == "SharePoint")
                {
                    selRootNode = tvwSelection.Nodes.Add(strFullNode, strMyRootNode, 14, 14);
                }
                else if (strMyRootNode == "Exchange Server")
                {
                    selRootNode = tvwSelection.Nodes.Add(strFullNode, strMyRootNode, 6, 6);
                }
                else
                {
                    selRootNode = tvwSelection.Nodes.Add(strFullNode, strMyRootNode);
                }

                // The Exchange Server root is tagged with a colRestore so it can gather many
                // items. Other roots hold a placeholder cRestore.
                if (strMyRootNode == "Exchange Server")
                {
                   selRootNode.Tag = my_colExchRest;
                }
                else
                {
                    selRootNode.Tag = my_cRest;
                }
            }

            selRootNode.Expand();
            // Marks where the next backslash search starts.
            intChildIndex = strMyRootNode.Length;
            strText = strMyNode;
            ix = strText.IndexOf("\\");
              
            // Multi-level path, walked backslash by backslash. For "C:\Data\a.txt": ix is 2,
            // GetChild gives "Data" and the key gains "Data\"; the search from 3 finds 7, GetChild
            // gives "a.txt"; the search from 8 finds nothing and the loop ends. Text before the
            // first backslash never becomes a node.
            if (ix > 0)
            {
                while (ix > 0)
                {
                    intChildIndex = ix;
                    strNodeDisp = GetChild(strText, ix - 1);

                    // An empty segment, such as one between doubled backslashes, comes back null
                    // and adds nothing; the walk just moves on.
                    if (strNodeDisp != null)
                    {
                        strFullNode = strFullNode + strNodeDisp + "\\";
                        selTreeNode = FindByText(strNodeDisp, strFullNode, false, selRootNode);

                        if (selTreeNode == null)
                        {
                            // Icon index 1 means an ordinary file-system path and uses image 1
                            // unselected and image 2 selected. Other indexes use the same image in
                            // both states.
                            imgIndex = CustomIcon(strMyRootNode, strNodeDisp, strFullNode);
                            
                            if (imgIndex == 1)
                            {
                                selTreeNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, 1, 2);
                            }
                            else if (imgIndex == 12)
                            {
                                selTreeNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, "ini");
                            }
                            else
                            {
                                selTreeNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, imgIndex, imgIndex);
                            }

                            // Icons 7 to 11 are the Exchange sub-folder icons from CustomIcon;
                            // nodes carrying them share one colRestore so several items can be
                            // gathered under them. Other nodes hold a single cRestore.
                            // A parent that already holds items keeps them.
                            if ((imgIndex > 6) && (imgIndex < 12))
                            {
                               if (selRootNode.Tag == null)
                                   selRootNode.Tag = my_colExchRest; 
                               selTreeNode.Tag = my_colExchRest;
                            }
                            else
                            {
                                if (selRootNode.Tag == null)
                                    selRootNode.Tag = my_cRest;
                                selTreeNode.Tag = my_cRest;
                            }
                            // The new node becomes the parent for the next segment.
                            selRootNode = selTreeNode;
                        }
                        else
                        {
                            // FullPath joins node texts with the tree's PathSeparator. A found
                            // node is reused only when its place in the tree matches the path
                            // being built; a same-named node elsewhere leads to a new node being
                            // added.
                            if (selTreeNode.FullPath == Manager.UnAppendBS(strFullNode))
                            {
                                selRootNode = selTreeNode;
                            }
                            else
                            {
                                imgIndex = CustomIcon(strMyRootNode, strNodeDisp, strFullNode);
                                
                                if (imgIndex == 1)
                                {
                                    selRootNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, 1, 2);
                                }
                                else if (imgIndex == 12)
                                {
                                    selRootNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, "ini");
                                }
                                else
                                {
                                    selRootNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, imgIndex, imgIndex);
                                }

                                // Unlike the new-node branch above, the parent's tag is left alone
                                // here.
                                if ((imgIndex > 6) && (imgIndex < 12))
                                {
                                   selRootNode.Tag = my_colExchRest; 
                                }
                                else
                                {
                                    selRootNode.Tag = my_cRest;
                                }
                            }
                        }
                    }
                    ix = strText.IndexOf("\\", intChildIndex + 1);
                }
            }
            else
            {
                // ix is 0 or -1 here, meaning no backslash or only a leading one. The untrimmed
                // strNode becomes a single child of the root.
                strNodeDisp = strNode;
                strFullNode = strFullNode + strNodeDisp + "\\";
                selTreeNode = FindByText(strNodeDisp, strFullNode, false, selRootNode);
                
                if (selTreeNode == null)
                {
                    imgIndex = CustomIcon(strMyRootNode, strNodeDisp, strFullNode);
                    
                    if (imgIndex == 1)
                    {
                        selTreeNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, 1, 2);
                    }
                    else if (imgIndex == 12)
                    {
                        selTreeNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, "ini");
                    }
                    else
                    {
                        selTreeNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, imgIndex, imgIndex);
                    }
                    
                    if ((imgIndex > 6) && (imgIndex < 12))
                    {
                       selTreeNode.Tag = my_colExchRest; 
                    }
                    else
                    {
                        selTreeNode.Tag = my_cRest;
                    }
                    selRootNode = selTreeNode;
                }
                else if (selTreeNode.FullPath == Manager.UnAppendBS(strFullNode))
                {
                    // The node for this path exists already and is reused, as in the
                    // multi-level branch.
                    selRootNode = selTreeNode;
                }
                else
                {
                    imgIndex = CustomIcon(strMyRootNode, strNodeDisp, strFullNode);
                    
                    if (imgIndex == 1)
                    {
                        selRootNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, 1, 2);
                    }
                    else if (imgIndex == 12)
                    {
                        selRootNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, "ini");
                    }
                    else
                    {
                        selRootNode = selRootNode.Nodes.Add(strFullNode, strNodeDisp, imgIndex, imgIndex);
                    }

                    if ((imgIndex > 6) && (imgIndex < 12))
                    {
                       selRootNode.Tag = my_colExchRest; 
                    }
                    else
                    {
                        selRootNode.Tag = strFullNode;
                    }
                }
            }
            // The node reached last receives the item. CustomIcon runs again on that node's text,
            // and a plain file-system node switches to image 12.
            if (selRootNode != null)
            {
                imgIndex = CustomIcon(strMyRootNode, selRootNode.Text, strFullNode);
                if (imgIndex == 1)
                {
                    selRootNode.ImageIndex = 12;
                    selRootNode.SelectedImageIndex = 12;
                }
                // This range starts at 6, so the Exchange Server root itself also collects items.
                // Tag sharing while nodes are created starts at 7.
                if ((imgIndex >= 6) && (imgIndex < 12))
                {
                    try
                    {
                        // A null tag starts a new collection. If the tag is not a colRestore, the
                        // cast throws and the catch only logs, so the item is not added to a
                        // collection.
                        my_colExchRest = (colRestore) selRootNode.Tag;

                        if (my_colExchRest == null)
                        {
                            my_colExchRest = new colRestore();
                        }

                        my_colExchRest.Add(cRest);
                        selRootNode.Tag = my_colExchRest;
                    }
                    catch (Exception ex)
                    {
                            Manager.WriteLog("Exchange Entry couldn't be added to the TreeView List, Item: " + strNode + " Error: " + ex.Message, 0);
                    }
                }
                else
                {
                    // Other nodes hold only one item, so a second item for the same node replaces
                    // the first.
                    selRootNode.Tag = cRest;
                }
            }

            // colRestore.SChecked is a static flag read for every item. When it is set, the new
            // node is checked and the count label is refreshed from cRestoreList.
            if (colRestore.SChecked)
            {
              selRootNode.Checked = true;
            }

            if (colRestore.SChecked)
            {
                lblFilesSelected.Text = cRestoreList.FileCount.ToString();
            }
        }
        catch(Exception e)
        {
            MessageBox.Show(e.Message + "in loading items");
        }
      }

      /// <summary>
      /// Marshals UpdateFileInformation onto the UI thread and blocks until it finishes.
      /// </summary>
      public void UpdateFileDelegate(cRestore cRest)
      {
        UpdateFileInfo d = new UpdateFileInfo(UpdateFileInformation);
        
        this.Invoke(d, new object[] {cRest});
      }

      /// <summary>
      /// Finds the cRestoreList entry with the same StoreName and copies base-file, SQL and
      /// dependency details onto it. An unknown store name is ignored. The list object is updated
      /// in place, so anything holding a reference to it sees the new values.
      /// </summary>
      public void UpdateFileInformation(cRestore cRest)
      {
        cRestore selRest = null;
        selRest = cRestoreList.EntryByStoreName(cRest.StoreName);
          
        if (selRest != null)
        {
            selRest.HasFullInformation = cRest.HasFullInformation;
            selRest.BasePatchName = cRest.BasePatchName;
            selRest.SQLInstance = cRest.SQLInstance;
            selRest.SQLUser = cRest.SQLUser;
            selRest.SQLPass = cRest.SQLPass;
            selRest.AddBaseInfo(cRest.bRcdID, cRest.bFileName, cRest.bExt, cRest.bSubFolder, cRest.bSNID, cRest.bDateStamp, cRest.bAttrib, cRest.bFileName, cRest.bStoreMethod, cRest.bStoreName, cRest.bEncryptMethod, cRest.bOrigSize, cRest.bPrepSize, cRest.bBaseExists);
            selRest.HasDependentFile = cRest.HasDependentFile;
            selRest.DependentFolder = cRest.DependentFolder;
        }
      }

      //Function to find image index for images/icons in TreeView

      private int CustomIcon(string strRootNode, string strNodeText, string strFullText)
      {
     	// The root name is checked first: System State gives 3, Active Directory 4, SQL Server 5,
     	// SharePoint 14, and any other root that is not Exchange gives 1. Under Exchange Server,
     	// exact node names come first, then the key is searched for folder names. For example,
     	// text "User" with key "Exchange Server\MailBoxes\User\" gives 11. The value 0 comes back
     	// only if a comparison throws.
     	int imgIndex = 0;
        
        try
        {
            if (strRootNode == "System State")
            {
                imgIndex = 3;
            }
            else if (strRootNode == "Active Directory")
            {
                imgIndex = 4;
            }
            else if (strRootNode == "SQL Server")
            {
                imgIndex = 5;
            }
            else if (strRootNode == "SharePoint")
            {
                imgIndex = 14;
            }
            else if (strRootNode == "Exchange Server")
            {
                if (strNodeText == "Exchange Server"){
                    imgIndex = 6;
                }
                else if (strNodeText == "Public Folders")
                {
                    imgIndex = 7;
                }
                else if (strNodeText == "Address Lists")
                {
                    imgIndex = 9;
                }
                else if (strNodeText == "MailBoxes")
                {
                    imgIndex = 10;
                }
                else if (strFullText.IndexOf("Public Folders") > 0)
                {
                    imgIndex = 8;
                }
                else if (strFullText.IndexOf("Address Lists") > 0)
                {
                    imgIndex = 9;
                }
                else if (strFullText.IndexOf("MailBoxes") > 0)
                {
                    imgIndex = 11;
                }
                else
                {
                    // An Exchange node outside the named folders gets the plain folder image.
                    imgIndex = 2;
                }
            }
            else
            {
                imgIndex = 1;
            }
        }
        catch(Exception) {}
        
        return imgIndex;
      }

      //----- To get various parts of the file storename ----//

      private string GetChild(string sText, int intStartIndex)
      {
        // Returns the segment after the first backslash found at or after intStartIndex, up to the
        // next backslash or the end of the string. For "C:\Data\a.txt", starting at 1 gives "Data"
        // and starting at 6 gives "a.txt". Returns null when no backslash lies past index 0 or the
        // segment is empty.
        int intIndex = 0;
        int intLastIndex = 0;
        string strChild = null;

        intIndex = sText.IndexOf ("\\", intStartIndex);

        if (intIndex > 0)
        {
            intLastIndex = sText.IndexOf ("\\", intIndex + 1);
        }

        // With no later backslash, the segment runs to the end of the string.
        if (intLastIndex <= 0)
        {
            intLastIndex = sText.Length;
        }

        if (intIndex > 0)
        {
            strChild = sText.Substring(intIndex + 1, intLastIndex - intIndex - 1);
        }

        if (strChild == "")
        {
            strChild = null;
        }

        return strChild;
      }

#region Windows Form Designer generated code
    private System.Windows.Forms.SplitContainer HorzsplitContainer;
    private System.Windows.Forms.SplitContainer VersplitContainer;
    private System.Windows.Forms.StatusStrip statusStrip1;
    /// <summary>
    /// AddStatus caps the text at 60 characters, and longer messages go into the tooltip.
    /// </summary>
    private System.Windows.Forms.ToolStripStatusLabel lblStatus;
    private System.Windows.Forms.TableLayoutPanel tableLayoutLeft;
    private System.Windows.Forms.ImageList imlList;
    private System.Windows.Forms.TableLayoutPanel tableLayoutRight;
    private System.Windows.Forms.TableLayoutPanel tableLayoutRightBottom;
    private System.Windows.Forms.Label lblDFilesSelected;
    /// <summary>
    /// AddItem refreshes this label from cRestoreList.FileCount while colRestore.SChecked is set.
    /// </summary>
    private System.Windows.Forms.Label lblFilesSelected;
    private System.Windows.Forms.Label lblDBytesSelected;
    /// <summary>
    /// Node keys are backslash-terminated paths built in AddItem, and node tags hold cRestore or
    /// colRestore entries.
    /// </summary>
    private System.Windows.Forms.TreeView tvwSelection;
    private System.Windows.Forms.TableLayoutPanel tableLayoutLeftBottom;
    private System.Windows.Forms.Label lblSearch;
    private System.Windows.Forms.Label lblbackupset;
    private System.Windows.Forms.Label lblDate;
    private System.Windows.Forms.Label lblDtFrom;
    private System.Windows.Forms.Label lblDtTo;
    private System.Windows.Forms.TextBox txtSearchString;
    private System.Windows.Forms.ComboBox cmbBackupset;
    private System.Windows.Forms.ComboBox cmbDate;
    /// <summary>
    /// FromDate sets its bounds. It is shown for both the single-date and the between-dates
    /// filters.
    /// </summary>
    private System.Windows.Forms.DateTimePicker dtpFrom;
    /// <summary>
    /// Shown only for the "Between Dates" filter. ToDate sets its bounds.
    /// </summary>
    private System.Windows.Forms.DateTimePicker dtpTo;
    private System.Windows.Forms.Timer tmrRestore;
      
      /// <summary> 
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components;
      #endregion
  }
}
