/* Stand-in for PWCE2A.DLL, the patch engine: PwaApplyPatch runs Debian's bspatch on the original
   and the patch (paths may use backslashes). In thread mode it returns at once and
   PwaGetRunningStatus tells, for the calling thread, whether the patch is still running (1),
   finished (65535) or failed (-1). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <spawn.h>
#include <sys/wait.h>

extern char **environ;

static __thread int thread_mode;
static __thread pid_t child;
static __thread int64_t status = 65535;

static char *unix_path(const char *path)
{
	char *p = strdup(path ? path : ""), *c;
	for (c = p; *c; c++)
		if (*c == '\\')
			*c = '/';
	return p;
}

void PwaEnableThreadMode(int64_t enable)
{
	thread_mode = enable != 0;
}

int64_t PwaGetRunningStatus(void)
{
	int wstatus;
	if (child > 0) {
		pid_t done = waitpid(child, &wstatus, thread_mode ? WNOHANG : 0);
		if (done == 0)
			return 1;
		child = 0;
		status = (done == -1 || !WIFEXITED(wstatus) || WEXITSTATUS(wstatus) != 0) ? -1 : 65535;
	}
	return status;
}

int64_t PwaApplyPatch(const char *patch, const char *original, const char *output)
{
	char *argv[] = { "bspatch", unix_path(original), unix_path(output), unix_path(patch), NULL };
	int i;
	status = -1;
	if (posix_spawnp(&child, "bspatch", NULL, NULL, argv, environ) != 0)
		child = 0;
	for (i = 1; i < 4; i++)
		free(argv[i]);
	if (child > 0 && !thread_mode)
		PwaGetRunningStatus();
	return status == -1 && child == 0 ? -1 : 0;
}
