/* Stand-in for the Windows calls of RegAccessNtuserDat (advapi32.dll, kernel32.dll), so that the
 * per-user cleanup runs under Mono. Windows itself can't be had here: no hive file is parsed.
 * RegLoadKey makes sure the key HKU\<name> exists in Mono's machine store, whose keys then stand
 * for the hive's; RegUnLoadKey leaves them in place. Built with gcc as libwinapi.so and mapped
 * for both names by talraRel.Services.dll.config. */
#include <ctype.h>
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3

int GetCurrentProcess(void) { return -1; }

/* There are no privileges to take here. */
int OpenProcessToken(int process, int access, int *token) { return 1; }
int LookupPrivilegeValue(const char *system, const char *name, void *luid) { return 1; }
int AdjustTokenPrivileges(int token, int disable, void *state, int length, int previous, int returned) { return 1; }
int CloseHandle(int handle) { return 1; }

int RegLoadKey(unsigned int hkey, const char *name, const char *file)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    char path[PATH_MAX];
    int length;

    if (access(file, F_OK) != 0)
        return ERROR_FILE_NOT_FOUND;

    length = snprintf(path, sizeof path, "%s/Users/", store ? store : "/etc/mono/registry");
    if (length + (int)strlen(name) >= (int)sizeof path)
        return ERROR_PATH_NOT_FOUND;
    for (; *name; name++)
        path[length++] = (char)tolower((unsigned char)*name);
    path[length] = '\0';

    /* mkdir -p: every folder on the way, the key's own last. */
    for (int i = 1; i <= length; i++)
    {
        if (i != length && path[i] != '/')
            continue;
        char c = path[i];
        path[i] = '\0';
        if (mkdir(path, 0755) != 0 && errno != EEXIST)
            return ERROR_PATH_NOT_FOUND;
        path[i] = c;
    }
    return ERROR_SUCCESS;
}

int RegUnLoadKey(unsigned int hkey, const char *name) { return ERROR_SUCCESS; }
