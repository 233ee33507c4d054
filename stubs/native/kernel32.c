/* Stand-in for the kernel32.dll functions the restore code calls: INI file reading
   (GetPrivateProfileStringW on real UTF-8 INI files), GetCurrentThreadId and CloseHandle. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <pthread.h>

typedef uint16_t wchar16;

static char *to_utf8(const wchar16 *s)
{
	size_t n = 0, i;
	char *out, *p;
	if (!s)
		return NULL;
	while (s[n])
		n++;
	out = p = malloc(n * 3 + 1);
	for (i = 0; i < n; i++) {
		unsigned c = s[i];
		if (c < 0x80)
			*p++ = (char)c;
		else if (c < 0x800) {
			*p++ = (char)(0xC0 | (c >> 6));
			*p++ = (char)(0x80 | (c & 0x3F));
		} else {
			*p++ = (char)(0xE0 | (c >> 12));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*p = 0;
	return out;
}

/* Copies UTF-8 text into a UTF-16 buffer of size characters, always terminated; returns the
   number of characters copied. */
static int from_utf8(const char *s, wchar16 *buf, int size)
{
	int n = 0;
	const unsigned char *p = (const unsigned char *)s;
	if (size <= 0)
		return 0;
	while (*p && n < size - 1) {
		unsigned c = *p++;
		if (c >= 0xE0 && p[0] && p[1]) {
			c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
			p += 2;
		} else if (c >= 0xC0 && p[0]) {
			c = ((c & 0x1F) << 6) | (p[0] & 0x3F);
			p += 1;
		}
		buf[n++] = (wchar16)c;
	}
	buf[n] = 0;
	return n;
}

static char *trim(char *s)
{
	char *e;
	while (isspace((unsigned char)*s))
		s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1]))
		*--e = 0;
	return s;
}

/* Looks up key in [section] of the file, whose path may use backslashes; returns a malloc'd
   value or NULL. */
static char *ini_lookup(const char *file, const char *section, const char *key)
{
	char line[4096], *result = NULL, *path = strdup(file), *c;
	int in_section = 0;
	FILE *f;
	for (c = path; *c; c++)
		if (*c == '\\')
			*c = '/';
	f = fopen(path, "r");
	free(path);
	if (!f)
		return NULL;
	while (!result && fgets(line, sizeof line, f)) {
		char *s = trim(line), *eq;
		if (!strncmp(s, "\xEF\xBB\xBF", 3))
			s = trim(s + 3);
		if (*s == '[') {
			char *end = strchr(s, ']');
			if (end) {
				*end = 0;
				in_section = !strcasecmp(trim(s + 1), section);
			}
		} else if (in_section && *s != ';' && (eq = strchr(s, '='))) {
			*eq = 0;
			if (!strcasecmp(trim(s), key)) {
				char *v = trim(eq + 1);
				size_t len = strlen(v);
				if (len >= 2 && (v[0] == '"' || v[0] == '\'') && v[len - 1] == v[0]) {
					v[len - 1] = 0;
					v++;
				}
				result = strdup(v);
			}
		}
	}
	fclose(f);
	return result;
}

int GetPrivateProfileStringW(const wchar16 *app, const wchar16 *key, const wchar16 *def,
	wchar16 *ret, int size, const wchar16 *file)
{
	char *a = to_utf8(app), *k = to_utf8(key), *f = to_utf8(file), *v = NULL;
	int n;
	if (a && k && f)
		v = ini_lookup(f, a, k);
	if (v)
		n = from_utf8(v, ret, size);
	else {
		char *d = to_utf8(def);
		n = from_utf8(d ? d : "", ret, size);
		free(d);
	}
	free(a); free(k); free(f); free(v);
	return n;
}

uint32_t GetCurrentThreadId(void)
{
	return (uint32_t)(uintptr_t)pthread_self();
}

int CloseHandle(void *handle)
{
	return handle != NULL;
}
