/*
 * Stand-in for the native host that loads NetCache: it takes the place of the host's export
 * NativeDlgtHandler (ATWDesktop.exe) and of the two kernel32.dll functions that NetCache calls,
 * so that the library can run under Mono. NetCache.dll.config maps both names to this library.
 * It is built as acme.dll, the first module that GetModulePath asks for, so the host module's
 * folder is the folder this library sits in.
 */
#define _GNU_SOURCE
#include <link.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define MAX_DLGTS 16

static struct { char name[64]; void *fn; } dlgts[MAX_DLGTS];
static int dlgtCount;

/* Keeps a function that StartUp hands over under its name. */
void NativeDlgtHandler(const char *name, void *fn)
{
	int i;
	for (i = 0; i < dlgtCount && strcmp(dlgts[i].name, name) != 0; i++)
		;
	if (i == MAX_DLGTS)
		return;
	if (i == dlgtCount) {
		strncpy(dlgts[i].name, name, sizeof dlgts[i].name - 1);
		dlgtCount++;
	}
	dlgts[i].fn = fn;
}

/* The host's side: the function kept under name, or NULL. */
void *FindDlgt(const char *name)
{
	for (int i = 0; i < dlgtCount; i++)
		if (strcmp(dlgts[i].name, name) == 0)
			return dlgts[i].fn;
	return NULL;
}

struct moduleQuery { const char *name; unsigned handle; unsigned place; char path[4096]; };

static int matchName(struct dl_phdr_info *info, size_t size, void *data)
{
	struct moduleQuery *q = data;
	const char *base = strrchr(info->dlpi_name, '/');
	char wanted[256];
	(void)size;
	q->place++;
	base = base ? base + 1 : info->dlpi_name;
	snprintf(wanted, sizeof wanted, strchr(q->name, '.') ? "%s" : "%s.dll", q->name);
	if (strcasecmp(base, wanted) != 0)
		return 0;
	q->handle = q->place;
	return 1;
}

static int findPlace(struct dl_phdr_info *info, size_t size, void *data)
{
	struct moduleQuery *q = data;
	(void)size;
	if (++q->place != q->handle)
		return 0;
	if (realpath(info->dlpi_name, q->path) == NULL)
		strncpy(q->path, info->dlpi_name, sizeof q->path - 1);
	return 1;
}

/* The handle of a loaded module whose file name matches, as its place in the loaded list; 0 if none. */
unsigned GetModuleHandle(const char *name)
{
	struct moduleQuery q = { name, 0, 0, "" };
	if (name == NULL)
		return 0;
	dl_iterate_phdr(matchName, &q);
	return q.handle;
}

/* The module's path, or the program's for 0, with backslashes as Windows writes it. */
int GetModuleFileName(int handle, char *buffer, int size)
{
	struct moduleQuery q = { NULL, (unsigned)handle, 0, "" };
	int n;
	if (handle == 0) {
		ssize_t len = readlink("/proc/self/exe", q.path, sizeof q.path - 1);
		q.path[len > 0 ? len : 0] = '\0';
	} else {
		dl_iterate_phdr(findPlace, &q);
	}
	for (n = 0; q.path[n] != '\0' && n < size - 1; n++)
		buffer[n] = q.path[n] == '/' ? '\\' : q.path[n];
	buffer[n] = '\0';
	return n;
}
