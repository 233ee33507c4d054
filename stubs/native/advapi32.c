/* Stand-in for the advapi32.dll logon calls of the SharePoint restore: any logon gives the current
   user's token (its uid, which Mono's WindowsIdentity takes), and is recorded. */
#include <stdint.h>
#include <unistd.h>
#include "hosts.h"

int LogonUserA(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
	char line[1024];
	snprintf(line, sizeof line, "LogonUser|%s|%s", domain ? domain : "", user ? user : "");
	record(line);
	*token = (intptr_t)getuid();
	return 1;
}

int DuplicateToken(intptr_t token, int level, intptr_t *duplicate)
{
	*duplicate = token;
	return 1;
}

int RevertToSelf(void)
{
	return 1;
}
