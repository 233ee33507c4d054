/*
 * Starts the FTP server on the given vault, port and login, then sleeps until the process is
 * killed.
 */
using System;
using System.Threading;

namespace BackupServer
{
	/// <summary>
	/// BackupServer VAULT PORT USER PASSWORD [--account A] [--marker none|double|single]
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine("usage: BackupServer VAULT PORT USER PASSWORD [--account A] [--marker none|double|single]");
				return 2;
			}
			string account = null;
			Marker marker = Marker.None;
			for (int i = 4; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--account")
					account = args[i + 1];
				else if (args[i] == "--marker")
					marker = (Marker)Enum.Parse(typeof(Marker), args[i + 1], true);
			}
			FtpServer server = new FtpServer(args[0], args[2], args[3], account, marker);
			Console.WriteLine("Backup server on 127.0.0.1:" + server.Start(int.Parse(args[1])) + " serving " + args[0]);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
