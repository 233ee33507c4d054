/*
 * Runs init with the login defaults, or backs up each listed file and prints the result with its
 * catalog name; a flag takes the next argument as its value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BackupAgent
{
	/// <summary>
	/// BackupAgent init CLIENTDB [--server HOST] [--port N] [--user U] [--password P] [--account A]
	/// BackupAgent backup CLIENTDB --set NAME [--date "yyyy-MM-dd HH:mm:ss"] [--encrypt N] [--location SLCD] FILE...
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2 || (args[0] != "init" && args[0] != "backup"))
			{
				Console.Error.WriteLine("usage: BackupAgent init CLIENTDB [--server HOST] [--port N] [--user U] [--password P] [--account A]");
				Console.Error.WriteLine("       BackupAgent backup CLIENTDB --set NAME [--date \"yyyy-MM-dd HH:mm:ss\"] [--encrypt N] [--location SLCD] FILE...");
				return 2;
			}
			Dictionary<string, string> opts = new Dictionary<string, string>();
			List<string> files = new List<string>();
			for (int i = 2; i < args.Length; i++)
			{
				if (args[i].StartsWith("--") && i + 1 < args.Length)
					opts[args[i].Substring(2)] = args[++i];
				else
					files.Add(args[i]);
			}
			Func<string, string, string> opt = (name, def) => opts.ContainsKey(name) ? opts[name] : def;
			if (args[0] == "init")
			{
				Agent.Init(args[1], opt("server", "127.0.0.1"), opt("port", "2121"), opt("user", "user"), opt("password", "password"), opt("account", "account"));
				return 0;
			}
			Agent agent = new Agent(args[1]);
			agent.BackupLocation = opt("location", agent.BackupLocation);
			DateTime when = opts.ContainsKey("date") ? DateTime.ParseExact(opts["date"], Agent.DateFormat, CultureInfo.InvariantCulture) : DateTime.Now;
			foreach (string file in files)
				Console.WriteLine(agent.Backup(opt("set", "Default"), file, when, int.Parse(opt("encrypt", "0"))) + " " + Agent.CatalogName(file));
			return 0;
		}
	}
}
