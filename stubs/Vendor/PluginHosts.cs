// Stand-ins for the plug-in hosts the restore engine hands plug-in backups to: ADODB with the SQL
// Server backup agent, the VSS writers (VssLibrary, RemoteExchClient) and the Exchange sessions
// (ExchangeBackup, RemoteExchClient, RBExch2010). Each checks what it is given, keeps a copy in a
// folder of its own and records the request (PluginHosts.Hosts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PluginHosts
{
	/// <summary>
	/// Where the host stand-ins keep what they are given ($RESTORE_HOSTS, else a folder under the
	/// temp folder), and their record of requests, one line each: fields joined by '|'. The
	/// native stand-ins (stubs/native) write to the same record.
	/// </summary>
	internal static class Hosts
	{
		public static string Folder
		{
			get { return Environment.GetEnvironmentVariable("RESTORE_HOSTS") ?? Path.Combine(Path.GetTempPath(), "restore-hosts"); }
		}

		public static void Record(params object[] fields)
		{
			Directory.CreateDirectory(Folder);
			lock (typeof(Hosts))
				File.AppendAllText(Path.Combine(Folder, "requests.log"), string.Join("|", fields) + "\n");
		}

		public static void CopyFolder(string strFrom, string strTo)
		{
			strFrom = Path.GetFullPath(strFrom);
			foreach (string strFile in Directory.GetFiles(strFrom, "*", SearchOption.AllDirectories))
			{
				string strTarget = Path.Combine(strTo, strFile.Substring(strFrom.Length).TrimStart('/', '\\'));
				Directory.CreateDirectory(Path.GetDirectoryName(strTarget));
				File.Copy(strFile, strTarget, true);
			}
		}
	}
}

namespace ADODB
{
	public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }
	public enum CursorLocationEnum { adUseServer = 2, adUseClient = 3 }

	/// <summary>
	/// A connection to a SQL Server instance of the stand-in: an instance is registered under
	/// Software\Microsoft\Microsoft SQL Server\INSTANCE (Setup\SQLPath its data root, Logins its
	/// SQL logins as user = password). Windows authentication is the current user, always let in.
	/// </summary>
	public class Connection
	{
		public int State;
		public string Provider;
		public string ConnectionString;
		public CursorLocationEnum CursorLocation;
		public int CommandTimeout;

		internal string Instance
		{
			get { return Regex.Match(ConnectionString ?? "", @"Server\s*=\s*([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value.Trim(); }
		}

		internal RegistryKey InstanceKey
		{
			get { return Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Microsoft SQL Server\" + Instance); }
		}

		public void Open(string strConnection, string strUser, string strPassword, int iOptions)
		{
			ConnectionString = strConnection;
			PluginHosts.Hosts.Record("ADODB.Open", Instance, strUser);
			if (Instance == "" || InstanceKey == null)
				throw new Exception("[DBNETLIB][ConnectionOpen (Connect()).]SQL Server does not exist or access denied.");
			if (!string.IsNullOrEmpty(strUser))
			{
				RegistryKey logins = InstanceKey.OpenSubKey("Logins");
				if (logins == null || (string)logins.GetValue(strUser) != strPassword)
					throw new Exception("Login failed for user '" + strUser + "'.");
			}
			State = (int)ObjectStateEnum.adStateOpen;
		}

		public void Close()
		{
			State = (int)ObjectStateEnum.adStateClosed;
		}
	}
}

namespace SQLBackupAgent
{
	/// <summary>
	/// Restores databases of the stand-in instance: a database is the folder DATA\NAME holding
	/// copies of its backup files.
	/// </summary>
	public class SQLBackup
	{
		public ADODB.Connection ADO_SQLConnection;

		/// <summary>
		/// The instance's data folder, its root written "///" (three characters for the drive
		/// root the caller checks).
		/// </summary>
		public string GetDbDefaultLocation(string strBackupFile)
		{
			if (!File.Exists(strBackupFile))
				throw new FileNotFoundException("Cannot open backup device '" + strBackupFile + "'.");
			return "//" + Path.Combine((string)ADO_SQLConnection.InstanceKey.OpenSubKey("Setup").GetValue("SQLPath"), "Data") + "/";
		}

		/// <summary>
		/// Restores the backup files (from index 1: a full backup, then its differential).
		/// </summary>
		public bool RestoreBackupSet(string strDatabase, string strDataFolder, ref Array arrFiles)
		{
			List<string> files = new List<string>();
			for (int i = 1; i < arrFiles.Length; i++)
			{
				string strFile = (string)arrFiles.GetValue(i);
				if (string.IsNullOrEmpty(strFile))
					continue;
				if (!File.Exists(strFile))
					return false;
				files.Add(strFile);
			}
			string strTarget = Path.Combine(strDataFolder, strDatabase);
			Directory.CreateDirectory(strTarget);
			foreach (string strFile in files)
				File.Copy(strFile, Path.Combine(strTarget, Path.GetFileName(strFile)), true);
			PluginHosts.Hosts.Record("RestoreBackupSet", strDatabase, strDataFolder, string.Join(";", files));
			return files.Count > 0;
		}
	}
}

namespace VssLibrary
{
	/// <summary>
	/// A VSS writer restore: the folders listed, in order, are copied into the writer's store.
	/// </summary>
	public class Session
	{
		private List<string> items = new List<string>();
		private List<string> folders = new List<string>();
		private string strError = "";

		public void AddtoRestoreList(string strFolder, string strBackupType, bool bHasMoreRestore, bool bComponentMode)
		{
			folders.Add(strFolder);
			items.Add(strFolder + ";" + strBackupType + ";" + bHasMoreRestore + ";" + bComponentMode);
		}

		public bool PerformRestore(string strWriterId, string[] arrIncrComponents)
		{
			for (int i = 0; i < folders.Count; i++)
			{
				if (!Directory.Exists(folders[i]) || Directory.GetFiles(folders[i], "*", SearchOption.AllDirectories).Length == 0)
				{
					strError = "Nothing to restore in " + folders[i];
					return false;
				}
				PluginHosts.Hosts.CopyFolder(folders[i], Path.Combine(PluginHosts.Hosts.Folder, "vss", strWriterId, (i + 1).ToString()));
			}
			PluginHosts.Hosts.Record("PerformRestore", GetType().FullName, strWriterId, string.Join(";", arrIncrComponents), string.Join("|", items.ToArray()));
			return folders.Count > 0;
		}

		public string GetSessionError()
		{
			return strError;
		}
	}
}

namespace PluginHosts
{
	/// <summary>
	/// The Exchange servers of the stand-in: a server is registered under
	/// Software\Microsoft\Exchange\Servers\NAME, whose Logins hold its accounts (user = password)
	/// and, when it has them, Folders its mailboxes and public folders (one value each); a restored
	/// item goes into the server's mailbox store, exchange\NAME\ITEM in the hosts folder.
	/// </summary>
	internal static class Exchange
	{
		public static bool LogsIn(string strServer, string strUser, string strPassword)
		{
			RegistryKey logins = string.IsNullOrEmpty(strServer) ? null : Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Exchange\Servers\" + strServer + @"\Logins");
			return logins != null && strUser != null && (string)logins.GetValue(strUser) == strPassword;
		}

		/// <summary>
		/// Copies an item's files (the folder RefPath\Exchange Server\Exchange Server\ITEM, or one
		/// file of it) into the mailbox store; returns the error, or null.
		/// </summary>
		public static string Restore(object session, string strServer, string strPath)
		{
			string strFolder = Directory.Exists(strPath) ? strPath : Path.GetDirectoryName(Path.GetFullPath(strPath));
			if (!Directory.Exists(strFolder) || Directory.GetFiles(strFolder).Length == 0)
				return "Nothing to restore in " + strPath;
			string strItem = strPath.Substring(strPath.LastIndexOf("Exchange Server") + "Exchange Server".Length).Trim('\\', '/');
			RegistryKey folders = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Exchange\Servers\" + strServer + @"\Folders");
			if (folders != null && !Array.Exists(folders.GetValueNames(), strFolderName => strItem.StartsWith(strFolderName)))
				return "The folder " + strItem + " was not found on " + strServer + ".";
			string strStore = Path.Combine(Hosts.Folder, "exchange", strServer, strItem.Replace('\\', '/'));
			if (Directory.Exists(strPath))
				Hosts.CopyFolder(strPath, strStore);
			else
			{
				Directory.CreateDirectory(Path.GetDirectoryName(strStore));
				File.Copy(strPath, strStore, true);
			}
			Hosts.Record("ExchangeRestore", session.GetType().FullName, strServer, strItem);
			return null;
		}
	}
}

namespace RemoteExchClient
{
	public class VssClient : VssLibrary.Session
	{
	}

	/// <summary>
	/// The 64-bit Exchange client, reached over its own connection.
	/// </summary>
	public class ExchangeClient
	{
		public bool isOpened;
		public bool isRestoreRunning;
		public bool isRestoreSuccess;
		public bool hasRestoreErrors;
		public string RestoreErrorMessage;
		public string RestoreRecoverableError;
		public string SessionError;
		private string strServer;

		public bool CreateConn()
		{
			return true;
		}

		public void Open(string strFQDN, string strDomain, string strUser, string strPassword)
		{
			strServer = strFQDN;
			isOpened = PluginHosts.Exchange.LogsIn(strFQDN, strUser, strPassword);
			SessionError = isOpened ? "" : "Logon failure: unknown user name or bad password.";
		}

		public bool startRestore(string strFolder, bool bOverwrite)
		{
			initiateRestore(strFolder, bOverwrite);
			return isRestoreSuccess;
		}

		public void initiateRestore(string strFolder, bool bOverwrite)
		{
			RestoreErrorMessage = PluginHosts.Exchange.Restore(this, strServer, strFolder);
			isRestoreSuccess = RestoreErrorMessage == null;
			hasRestoreErrors = !isRestoreSuccess;
			isRestoreRunning = false;
		}
	}
}

namespace ExchangeBackup
{
	/// <summary>
	/// The Exchange 2007 session.
	/// </summary>
	public class Session
	{
		public bool IsOpened;
		public bool isRestoreRunning;
		public bool isRestoreSuccess;
		public bool hasRestoreErrors;
		public string RestoreErrorMessage;
		public string RestoreRecoverableError;
		public string SessionError;
		private string strServer;

		public void Open(string strFQDN, string strDomain, string strUser, string strPassword)
		{
			strServer = strFQDN;
			IsOpened = PluginHosts.Exchange.LogsIn(strFQDN, strUser, strPassword);
			SessionError = IsOpened ? "" : "Logon failure: unknown user name or bad password.";
		}

		public bool startRestore(string strFolder, bool bOverwrite)
		{
			initiateRestore(strFolder, bOverwrite);
			return isRestoreSuccess;
		}

		public void initiateRestore(string strFolder, bool bOverwrite)
		{
			RestoreErrorMessage = PluginHosts.Exchange.Restore(this, strServer, strFolder);
			isRestoreSuccess = RestoreErrorMessage == null;
			hasRestoreErrors = !isRestoreSuccess;
			isRestoreRunning = false;
		}
	}
}

namespace RBExch2010
{
	/// <summary>
	/// The Exchange 2010 session (remote PowerShell): restores an item file by file.
	/// </summary>
	public class session
	{
		public bool IsRestore;
		public string RestoreLog;
		public string ExchServerName;
		public string ExchUsername;
		public string ExchPassword;
		public string ExchTemp;
		public string Version;
		public int LogLevel;
		public bool hasRestoreErrors;
		private string strError = "";

		public string GetExchangeServers()
		{
			if (PluginHosts.Exchange.LogsIn(ExchServerName, ExchUsername, ExchPassword))
				return ExchServerName;
			strError = "Access denied for " + ExchUsername + " on " + ExchServerName;
			return "";
		}

		public string Messages() { return strError; }

		public void StartRestore(string strItem, string strFolder, string strFile)
		{
			strError = PluginHosts.Exchange.Restore(this, ExchServerName, Path.Combine(strFolder, strFile)) ?? "";
			hasRestoreErrors = strError != "";
		}

		public bool isRestoreRunning() { return false; }
		public bool isRestoreSucessful() { return strError == ""; }
		public string sessionerror() { return strError; }
	}
}
