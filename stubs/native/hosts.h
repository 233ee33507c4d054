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

/* Copies the files of the folder (backslashes allowed) into the hosts folder's store, as the
   operating system's restore reads them; returns how many, -1 when it is no folder. */
static inline int take_entries(const char *folder, const char *store)
{
	char *p = strdup(folder), from[4096], to[4096], buf[65536];
	DIR *d;
	struct dirent *e;
	FILE *in, *out;
	size_t got;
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
			if ((in = fopen(from, "rb")) && (out = fopen(to, "wb"))) {
				while ((got = fread(buf, 1, sizeof buf, in)) > 0)
					fwrite(buf, 1, got, out);
				fclose(out);
			}
			if (in)
				fclose(in);
			*strrchr(to, '/') = 0;
			n++;
		}
		closedir(d);
	}
	free(p);
	return d ? n : -1;
}
