// Stand-in for SharePoint's stsadm.exe, as the SharePoint restore runs it: "-o restore" with
// -directory and -item (a farm backup item) or -url and -filename (a site collection). It checks
// that the backup it is given exists, keeps a copy in sharepoint\ITEM of the hosts folder and
// records its arguments in the hosts' requests.log ($RESTORE_HOSTS, else restore-hosts in the
// temp folder).
using System;
using System.Collections.Generic;
using System.IO;

static class StsAdm
{
	static int Main(string[] args)
	{
		Dictionary<string, string> opts = new Dictionary<string, string>();
		for (int i = 0; i < args.Length; i++)
			opts[args[i].TrimStart('-')] = (i + 1 < args.Length && !args[i + 1].StartsWith("-")) ? args[++i] : "";
		string hosts = Environment.GetEnvironmentVariable("RESTORE_HOSTS") ?? Path.Combine(Path.GetTempPath(), "restore-hosts");
		Directory.CreateDirectory(hosts);
		File.AppendAllText(Path.Combine(hosts, "requests.log"), "stsadm|" + string.Join("|", args) + "\n");
		string backup = opts.ContainsKey("directory") ? opts["directory"] : opts.ContainsKey("filename") ? opts["filename"] : null;
		if (!opts.ContainsKey("o") || opts["o"] != "restore" || backup == null || !(Directory.Exists(backup) || File.Exists(backup)))
		{
			Console.Error.WriteLine("stsadm: no backup to restore at " + backup);
			return 1;
		}
		string store = Path.Combine(hosts, "sharepoint", opts.ContainsKey("item") ? opts["item"] : Path.GetFileNameWithoutExtension(backup));
		Directory.CreateDirectory(store);
		foreach (string file in Directory.Exists(backup) ? Directory.GetFiles(backup) : new[] { backup })
			File.Copy(file, Path.Combine(store, Path.GetFileName(file)), true);
		Console.WriteLine("Operation completed successfully.");
		return 0;
	}
}
