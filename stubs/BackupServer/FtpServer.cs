// Stand-in for the vendor's FTP-based backup server: serves the vault folder on 127.0.0.1 to one
// login (user, password and, when it was started with one, an account). The welcome can carry a
// number after two (or one) characters 255; the client then sends its credentials transformed with
// a key made from that number, which the server undoes with the cCryptoSys stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BackupServer
{
	public enum Marker { None, Double, Single }

	public class FtpServer
	{
		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		private TcpListener listener;
		private string root, user, password, account;
		private Marker marker;
		private Random random = new Random();

		/// <summary>
		/// Every command received, in order, for whoever wants to see what the client sent.
		/// </summary>
		public List<string> Commands = new List<string>();

		public FtpServer(string strRoot, string strUser, string strPassword, string strAccount, Marker welcomeMarker)
		{
			root = strRoot;
			user = strUser;
			password = strPassword;
			account = strAccount;
			marker = welcomeMarker;
		}

		/// <summary>
		/// Starts listening on 127.0.0.1 (port 0 picks a free one) and returns the port.
		/// </summary>
		public int Start(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						new Thread(() => Serve(client)) { IsBackground = true }.Start();
					}
				}
				catch (SocketException)
				{
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void Serve(TcpClient client)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream, Latin1);
				StreamWriter writer = new StreamWriter(stream, Latin1) { NewLine = "\r\n", AutoFlush = true };
				long number = random.Next(100000000, 999999999);
				string strKey = (number / 13).ToString();
				string strWelcome = "220 Backup server ready";
				if (marker == Marker.Double)
					strWelcome += " " + (char)255 + (char)255 + number + ".";
				else if (marker == Marker.Single)
					strWelcome += " " + (char)255 + number + "..";
				writer.WriteLine(strWelcome);

				string strUser = null, strPassword = null;
				bool bLoggedIn = false;
				long lngRestart = 0;
				TcpListener passive = null;
				IPEndPoint active = null;
				string strLine;
				while ((strLine = reader.ReadLine()) != null)
				{
					lock (Commands)
						Commands.Add(strLine);
					int space = strLine.IndexOf(' ');
					string strCmd = (space < 0 ? strLine : strLine.Substring(0, space)).ToUpperInvariant();
					string strArg = space < 0 ? "" : strLine.Substring(space + 1);
					if (!bLoggedIn && strCmd != "USER" && strCmd != "PASS" && strCmd != "ACCT" && strCmd != "REIN" && strCmd != "QUIT")
					{
						writer.WriteLine("530 Not logged in.");
						continue;
					}
					switch (strCmd)
					{
						case "REIN":
							bLoggedIn = false;
							strUser = strPassword = null;
							writer.WriteLine("220 Service ready for new user.");
							break;
						case "USER":
							strUser = Undo(strArg, strKey, true);
							writer.WriteLine("331 User name okay, need password.");
							break;
						case "PASS":
							strPassword = Undo(strArg, strKey, false);
							if (account != null)
								writer.WriteLine("332 Need account for login.");
							else if (strUser == user && strPassword == password)
							{
								bLoggedIn = true;
								writer.WriteLine("230 User logged in.");
							}
							else
								writer.WriteLine("530 Login incorrect.");
							break;
						case "ACCT":
							bLoggedIn = account != null && strUser == user && strPassword == password && strArg == account;
							writer.WriteLine(bLoggedIn ? "230 User logged in." : "530 Login incorrect.");
							break;
						case "PWD":
							writer.WriteLine("257 \"/\" is the current directory.");
							break;
						case "SYST":
							writer.WriteLine("215 UNIX Type: L8");
							break;
						// Any type is acknowledged and then ignored: files go out byte for byte
						// and the 150 reply always says BINARY, whereas an FTP server in ASCII
						// type converts line ends.
						case "TYPE":
							writer.WriteLine("200 Type set to " + strArg + ".");
							break;
						case "REST":
							lngRestart = long.Parse(strArg);
							writer.WriteLine("350 Restarting at " + lngRestart + ".");
							break;
						case "PASV":
							passive = new TcpListener(IPAddress.Loopback, 0);
							passive.Start();
							int port = ((IPEndPoint)passive.LocalEndpoint).Port;
							active = null;
							writer.WriteLine("227 Entering Passive Mode (127,0,0,1," + (port / 256) + "," + (port % 256) + ").");
							break;
						case "PORT":
							string[] n = strArg.Split(',');
							active = new IPEndPoint(IPAddress.Parse(string.Join(".", n, 0, 4)), int.Parse(n[4]) * 256 + int.Parse(n[5]));
							passive = null;
							writer.WriteLine("200 PORT command successful.");
							break;
						case "RETR":
						case "LIST":
						// Both LIST and NLST send full local paths under the vault, one per line,
						// where an FTP server sends bare names for NLST and a descriptive listing
						// for LIST.
						case "NLST":
							string strPath = Path.Combine(root, strArg.TrimStart('/'));
							bool bList = strCmd != "RETR";
							if (bList ? !Directory.Exists(strPath) : !File.Exists(strPath))
							{
								writer.WriteLine("550 " + strArg + ": No such file or directory.");
								break;
							}
							writer.WriteLine("150 Opening BINARY mode data connection.");
							using (TcpClient data = passive != null ? passive.AcceptTcpClient() : Connect(active))
							{
								Stream output = data.GetStream();
								if (bList)
								{
									byte[] text = Latin1.GetBytes(string.Join("\r\n", Directory.GetFileSystemEntries(strPath)) + "\r\n");
									output.Write(text, 0, text.Length);
								}
								else
								{
									using (FileStream input = File.OpenRead(strPath))
									{
										input.Seek(lngRestart, SeekOrigin.Begin);
										input.CopyTo(output);
									}
								}
							}
							if (passive != null)
								passive.Stop();
							lngRestart = 0;
							writer.WriteLine("226 Transfer complete.");
							break;
						case "QUIT":
							writer.WriteLine("221 Goodbye.");
							return;
						// STOR, CWD and NOOP end here with 502, so uploads are refused, though an
						// FTP server is expected to accept STOR and NOOP.
						default:
							writer.WriteLine("502 Command not implemented.");
							break;
					}
				}
			}
		}

		private static TcpClient Connect(IPEndPoint endPoint)
		{
			TcpClient data = new TcpClient();
			data.Connect(endPoint);
			return data;
		}

		/// <summary>
		/// Undoes the login transform that the welcome marker asked for, and the version the
		/// client adds to the user name ("$V.major.minor.build").
		/// </summary>
		private string Undo(string strArg, string strKey, bool bUser)
		{
			RBSysLibNet82.cCryptoSys crypto = new RBSysLibNet82.cCryptoSys();
			try
			{
				if (marker == Marker.Double)
					strArg = crypto.stringDecrypt(bUser ? strArg.Substring(0, strArg.Length - 1) : strArg, strKey);
				else if (marker == Marker.Single)
					strArg = crypto.DxxDecrypt(strArg, strKey);
			}
			catch (Exception)
			{
				return null;
			}
			int version = bUser ? strArg.IndexOf("$V.") : -1;
			return version < 0 ? strArg : strArg.Substring(0, version);
		}
	}
}
