/* Stand-in for rdll.dll, the System State restore of the operating system: copies the files of the
   folder it gets (into the hosts folder's SystemState) and records the request. */
#include "hosts.h"

int Restore(const char *backup_path)
{
	char line[4200];
	int n = take_entries(backup_path, "SystemState");
	snprintf(line, sizeof line, "Restore|%s|%d", backup_path, n);
	record(line);
	return n > 0;
}
