// Stand-ins for the plug-in hosts the restore engine hands plug-in backups to: ADODB with the SQL
// Server backup agent, the VSS writers (VssLibrary, RemoteExchClient) and the Exchange sessions
// (ExchangeBackup, RemoteExchClient, RBExch2010).
using System;
using System.Collections;

namespace ADODB
{
	public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }
	public enum CursorLocationEnum { adUseServer = 2, adUseClient = 3 }

	public class Connection
	{
		public int State;
		public string Provider;
		public string ConnectionString;
		public CursorLocationEnum CursorLocation;
		public int CommandTimeout;

		public void Open(string strConnection, string strUser, string strPassword, int iOptions)
		{
			throw new NotImplementedException("Plug-in restores: SQL Server, System State / Active Directory, VSS (J11, J12, J13)");
		}

		public void Close()
		{
			State = (int)ObjectStateEnum.adStateClosed;
		}
	}
}

namespace SQLBackupAgent
{
	public class SQLBackup
	{
		public ADODB.Connection ADO_SQLConnection;

		public string GetDbDefaultLocation(string strBackupFile)
		{
			throw new NotImplementedException("Plug-in restores: SQL Server, System State / Active Directory, VSS (J11, J12, J13)");
		}

		public bool RestoreBackupSet(string strDatabase, string strDataFolder, ref Array arrFiles)
		{
			throw new NotImplementedException("Plug-in restores: SQL Server, System State / Active Directory, VSS (J11, J12, J13)");
		}
	}
}

namespace VssLibrary
{
	public class Session
	{
		public void AddtoRestoreList(string strFolder, string strBackupType, bool bHasMoreRestore, bool bComponentMode)
		{
			throw new NotImplementedException("Plug-in restores: SQL Server, System State / Active Directory, VSS (J11, J12, J13)");
		}

		public bool PerformRestore(string strWriterId, string[] arrIncrComponents)
		{
			throw new NotImplementedException("Plug-in restores: SQL Server, System State / Active Directory, VSS (J11, J12, J13)");
		}

		public string GetSessionError()
		{
			return "";
		}
	}
}

namespace RemoteExchClient
{
	public class VssClient : VssLibrary.Session
	{
	}

	public class ExchangeClient
	{
		public bool isOpened;
		public bool isRestoreRunning;
		public bool isRestoreSuccess;
		public bool hasRestoreErrors;
		public string RestoreErrorMessage;
		public string RestoreRecoverableError;
		public string SessionError;

		public bool CreateConn()
		{
			throw new NotImplementedException("Plug-in restores: SharePoint and Exchange (J14, J15)");
		}

		public void Open(string strServer, string strDomain, string strUser, string strPassword)
		{
			throw new NotImplementedException("Plug-in restores: SharePoint and Exchange (J14, J15)");
		}

		public bool startRestore(string strFolder, bool bOverwrite)
		{
			throw new NotImplementedException("Plug-in restores: SharePoint and Exchange (J14, J15)");
		}

		public void initiateRestore(string strFolder, bool bOverwrite)
		{
			throw new NotImplementedException("Plug-in restores: SharePoint and Exchange (J14, J15)");
		}
	}
}

namespace ExchangeBackup
{
	public class Session
	{
		public bool IsOpened;
		public bool isRestoreRunning;
		public bool isRestoreSuccess;
		public bool hasRestoreErrors;
		public string RestoreErrorMessage;
		public string RestoreRecoverableError;
		public string SessionError;

		public void Open(string strServer, string strDomain, string strUser, string strPassword)
		{
			throw new NotImplementedException("Plug-in restores: SharePoint and Exchange (J14, J15)");
		}

		public bool startRestore(string strFolder, bool bOverwrite)
		{
			throw new NotImplementedException("Plug-in restores: SharePoint and Exchange (J14, J15)");
		}

		public void initiateRestore(string strFolder, bool bOverwrite)
		{
			throw new NotImplementedException("Plug-in restores: SharePoint and Exchange (J14, J15)");
		}
	}
}

namespace RBExch2010
{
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

		public string GetExchangeServers()
		{
			throw new NotImplementedException("Plug-in restores: SharePoint and Exchange (J14, J15)");
		}

		public string Messages() { return ""; }

		public void StartRestore(string strItem, string strFolder, string strFile)
		{
			throw new NotImplementedException("Plug-in restores: SharePoint and Exchange (J14, J15)");
		}

		public bool isRestoreRunning() { return false; }
		public bool isRestoreSucessful() { return false; }
		public string sessionerror() { return ""; }
	}
}
