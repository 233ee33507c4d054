// Stand-in for the PowerTCP FTP client libraries: Dart.PowerTCP.Ftp (the client colRestore drives)
// and DartFtp (the older client whose event types colRestore's handlers still name).
using System;
using System.ComponentModel;
using System.IO;

namespace Dart.PowerTCP.Ftp
{
	public enum FileType { Ascii, Binary }
	public enum FtpFileStatus { FileStarted, Updated, FileCompleted }
	public enum FtpProxyType { None, FtpOpen }

	public class Response
	{
		public int Code;
		public string Text;
	}

	public class FtpFile
	{
		public long Count;
		public long Length;
	}

	public class Listing
	{
	}

	public class ProtocolException : Exception
	{
		public ProtocolException(string message) : base(message) { }
	}

	public class FtpProxy
	{
		public FtpProxyType Type;
		public string Server;
		public int ServerPort;
		public string Username;
		public string Password;
	}

	public class FileEventArgs : EventArgs
	{
		public Exception Exception;
		public object State;
		public Stream Stream;
	}

	public class FtpProgressEventArgs : EventArgs
	{
		public FtpFileStatus Status;
		public long Count;
	}

	public class SegmentEventArgs : EventArgs
	{
	}

	public delegate void FileEventHandler(object sender, FileEventArgs e);
	public delegate void FtpProgressEventHandler(object sender, FtpProgressEventArgs e);
	public delegate void SegmentEventHandler(object sender, SegmentEventArgs e);

	public class Connection
	{
		public bool DoEvents;
	}

	public class Ftp : Component
	{
		private Connection connection = new Connection();

		public event EventHandler ConnectedChanged;
		public event FileEventHandler EndGet;
		public event FtpProgressEventHandler Progress;
		public event SegmentEventHandler Trace;

		public string Server = "";
		public string Username = "";
		public string Password = "";
		public string Account = "";
		public string ClientDataPort = "";
		public int ServerPort = 21;
		public int Timeout = 30000;
		public bool Passive = true;
		public bool Restart;
		public FileType FileType = FileType.Binary;
		public object Editor;

		public Connection Connection { get { return connection; } }

		public bool Connected { get { return false; } }

		public Response RawConnect(string strServer, int intPort)
		{
			throw new NotImplementedException("Restore over the backup server (J5)");
		}

		public string SendCommand(string strCommand)
		{
			throw new NotImplementedException("Restore over the backup server (J5)");
		}

		public FtpFile Get(string strRemote, string strLocal)
		{
			throw new NotImplementedException("Restore over the backup server (J5)");
		}

		public Listing List(string strSpec, bool bFull)
		{
			throw new NotImplementedException("Restore over the backup server (J5)");
		}

		public void Abort()
		{
		}

		public void Close()
		{
		}
	}
}

namespace DartFtp
{
	public enum ErrorConstants
	{
		ftsWSATIMEDOUT, ftsWSABLOCKINGCALL, ftsWSAEHOSTUNREACH, ftsWSAHOST_NOT_FOUND,
		ftsWSAECONNRESET, ftsWSAECONNREFUSED, ftsWSAECONNABORTED, ftsWSANO_DATA
	}

	public enum CommandConstants { ftRECEIVEFILE }

	public enum StatusConstants { }

	public class FtpClass
	{
		public bool Passive;
	}
}
