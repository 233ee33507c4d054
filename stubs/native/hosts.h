/* The record the host stand-ins share with the managed ones (PluginHosts.Hosts in stubs/Vendor):
   $RESTORE_HOSTS/requests.log, else restore-hosts/requests.log in the temp folder. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static inline void unix_path(char *p)
{
	for (; *p; p++)
		if (*p == '\\')
			*p = '/';
}

static void hosts_folder(char *path, size_t size)
{
	const char *dir = getenv("RESTORE_HOSTS"), *tmp = getenv("TMPDIR");
	if (dir)
		snprintf(path, size, "%s", dir);
	else
		snprintf(path, size, "%s/restore-hosts", tmp ? tmp : "/tmp");
	mkdir(path, 0755);
}

static void record(const char *line)
{
	char path[4096];
	FILE *f;
	hosts_folder(path, sizeof path);
	strncat(path, "/requests.log", sizeof path - strlen(path) - 1);
	if ((f = fopen(path, "a"))) {
		fprintf(f, "%s\n", line);
		fclose(f);
	}
}

/* Moves the entries of the folder (backslashes allowed) into the hosts folder's store, as the
   operating system's restore takes them; returns how many, -1 when it is no folder. */
static inline int take_entries(const char *folder, const char *store)
{
	char *p = strdup(folder), from[4096], to[4096];
	DIR *d;
	struct dirent *e;
	int n = 0;
	unix_path(p);
	hosts_folder(to, sizeof to);
	strncat(to, "/", sizeof to - strlen(to) - 1);
	strncat(to, store, sizeof to - strlen(to) - 1);
	mkdir(to, 0755);
	d = opendir(p);
	if (d) {
		while ((e = readdir(d))) {
			if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
				continue;
			snprintf(from, sizeof from, "%s/%s", p, e->d_name);
			snprintf(to + strlen(to), sizeof to - strlen(to), "/%s", e->d_name);
			rename(from, to);
			*strrchr(to, '/') = 0;
			n++;
		}
		closedir(d);
	}
	free(p);
	return d ? n : -1;
}
