/* Stand-in for ADDLL.dll, the Active Directory restore of the operating system: no directory
   service is online here; ADRestore copies the files of the folder it gets (into the hosts folder's
   ActiveDirectory) and records the request. */
#include "hosts.h"

int hasActiveDirectory(const char *server)
{
	return 0;
}

int ADRestore(const char *server, const char *backup_path)
{
	char line[4200];
	int n = take_entries(backup_path, "ActiveDirectory");
	snprintf(line, sizeof line, "ADRestore|%s|%s|%d", server, backup_path, n);
	record(line);
	return n > 0;
}
