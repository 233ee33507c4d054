// Stand-in for the PowerTCP FTP client libraries: Dart.PowerTCP.Ftp (the client colRestore drives,
// over System.Net.Sockets) and DartFtp (the older client whose event types colRestore's handlers
// still name).
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dart.PowerTCP.Ftp
{
	/// <summary>
	/// Imitates the PowerTCP Ftp component with plain sockets. Commands go out one at a time on the
	/// control connection, and each transfer opens its own passive or active data connection. Trace
	/// is declared but never raised here, so no protocol segments are reported, whereas PowerTCP
	/// raises it for the data it sends and receives.
	/// </summary>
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
		public string[] Lines;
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
		/// <summary>
		/// DoEvents is never read here, so every call blocks the calling thread, whereas PowerTCP
		/// processes window messages during blocking calls when it is set.
		/// </summary>
		public bool DoEvents;
	}

	/// <summary>
	/// An FTP client over System.Net.Sockets: the control connection is Latin-1 text, data goes
	/// over a passive (PASV) or active (PORT) connection.
	/// </summary>
	public class Ftp : Component
	{
		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		private Connection connection = new Connection();
		private TcpClient control;
		private StreamReader reader;
		private StreamWriter writer;

		public event EventHandler ConnectedChanged;
		/// <summary>
		/// Never raised here, since there is no BeginGet, whereas PowerTCP raises EndGet when an
		/// asynchronous BeginGet finishes.
		/// </summary>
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

		public bool Connected { get { return control != null && control.Connected; } }

		/// <summary>
		/// Connects and returns the server's welcome, before any login.
		/// </summary>
		public Response RawConnect(string strServer, int intPort)
		{
			Close();
			Server = strServer;
			ServerPort = intPort;
			control = new TcpClient();
			control.ReceiveTimeout = control.SendTimeout = Timeout;
			try
			{
				if (!control.ConnectAsync(strServer, intPort).Wait(Timeout))
					throw new IOException("Connection to " + strServer + ":" + intPort + " timed out");
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
			reader = new StreamReader(control.GetStream(), Latin1);
			writer = new StreamWriter(control.GetStream(), Latin1) { NewLine = "\r\n", AutoFlush = true };
			if (ConnectedChanged != null)
				ConnectedChanged(this, EventArgs.Empty);
			string strReply = ReadReply();
			return new Response { Code = int.Parse(strReply.Substring(0, 3)), Text = strReply };
		}

		private string ReadReply()
		{
			string strLine = reader.ReadLine();
			if (strLine == null)
				throw new IOException("The server closed the connection");
			while (strLine.Length >= 4 && strLine[3] == '-')
			{
				string strNext = reader.ReadLine();
				if (strNext == null || (strNext.Length >= 4 && strNext.Substring(0, 3) == strLine.Substring(0, 3) && strNext[3] == ' '))
					return strNext ?? strLine;
			}
			return strLine;
		}

		/// <summary>
		/// Sends one command and returns the reply line, connecting to Server first if needed.
		/// </summary>
		public string SendCommand(string strCommand)
		{
			if (!Connected)
				RawConnect(Server, ServerPort);
			writer.WriteLine(strCommand);
			return ReadReply();
		}

		private string Expect(string strCommand, params string[] codes)
		{
			string strReply = SendCommand(strCommand);
			if (Array.IndexOf(codes, strReply.Substring(0, 3)) < 0)
				throw new ProtocolException("The server refused " + strCommand.Split(' ')[0] + ".\r\nResponse: " + strReply);
			return strReply;
		}

		/// <summary>
		/// Opens the data connection for a command: PASV, or PORT on a local listener.
		/// </summary>
		private TcpClient OpenData(string strCommand, params string[] codes)
		{
			if (Passive)
			{
				string strReply = Expect("PASV", "227");
				string[] n = strReply.Substring(strReply.IndexOf('(') + 1).TrimEnd(')', '.').Split(',');
				TcpClient data = new TcpClient();
				data.Connect(string.Join(".", n, 0, 4), int.Parse(n[4]) * 256 + int.Parse(n[5]));
				data.ReceiveTimeout = Timeout;
				Expect(strCommand, codes);
				return data;
			}
			TcpListener listener = new TcpListener(((IPEndPoint)control.Client.LocalEndPoint).Address, 0);
			listener.Start();
			try
			{
				IPEndPoint local = (IPEndPoint)listener.LocalEndpoint;
				Expect("PORT " + local.Address.ToString().Replace('.', ',') + "," + (local.Port / 256) + "," + (local.Port % 256), "200");
				Expect(strCommand, codes);
				if (!listener.Server.Poll(Timeout * 1000, SelectMode.SelectRead))
					throw new IOException("The server did not open the data connection");
				TcpClient data = listener.AcceptTcpClient();
				data.ReceiveTimeout = Timeout;
				return data;
			}
			finally
			{
				listener.Stop();
			}
		}

		/// <summary>
		/// Downloads a file; with Restart an existing local file is continued. Count is the bytes
		/// received by this call.
		/// </summary>
		public FtpFile Get(string strRemote, string strLocal)
		{
			Expect(FileType == FileType.Binary ? "TYPE I" : "TYPE A", "200");
			long lngStart = (Restart && File.Exists(strLocal)) ? new FileInfo(strLocal).Length : 0;
			if (lngStart > 0)
				Expect("REST " + lngStart, "350");
			FtpFile result = new FtpFile();
			using (TcpClient data = OpenData("RETR " + strRemote, "125", "150"))
			using (FileStream output = new FileStream(strLocal, lngStart > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
			{
				if (Progress != null)
					Progress(this, new FtpProgressEventArgs { Status = FtpFileStatus.FileStarted });
				byte[] buffer = new byte[65536];
				int n;
				while ((n = data.GetStream().Read(buffer, 0, buffer.Length)) > 0)
				{
					output.Write(buffer, 0, n);
					result.Count += n;
					if (Progress != null)
						Progress(this, new FtpProgressEventArgs { Status = FtpFileStatus.Updated, Count = result.Count });
				}
				result.Length = lngStart + result.Count;
			}
			// Get raises Progress only with FileStarted and Updated and never sends FileCompleted,
			// whereas PowerTCP ends a transfer's progress with FileCompleted.
			string strDone = ReadReply();
			if (!strDone.StartsWith("226") && !strDone.StartsWith("250"))
				throw new ProtocolException("The transfer did not complete.\r\nResponse: " + strDone);
			return result;
		}

		public Listing List(string strSpec, bool bFull)
		{
			using (TcpClient data = OpenData(bFull ? "LIST " + strSpec : "NLST " + strSpec, "125", "150"))
			{
				string strText = new StreamReader(data.GetStream(), Latin1).ReadToEnd();
				ReadReply();
				return new Listing { Lines = strText.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries) };
			}
		}

		/// <summary>
		/// Drops the connection without QUIT.
		/// </summary>
		public void Abort()
		{
			if (control != null)
			{
				control.Close();
				control = null;
				if (ConnectedChanged != null)
					ConnectedChanged(this, EventArgs.Empty);
			}
		}

		public void Close()
		{
			if (Connected)
			{
				try
				{
					writer.WriteLine("QUIT");
					ReadReply();
				}
				catch (IOException)
				{
				}
			}
			Abort();
		}

		protected override void Dispose(bool disposing)
		{
			Abort();
			base.Dispose(disposing);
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
	}
}
