/* Stand-in for the two Windows API calls of Program.cs (user32.dll SetProcessDPIAware,
   kernel32.dll GetShortPathName), built into libuser32.so and libkernel32.so beside EOBro.exe.
   Mono passes the strings as UTF-8. */
#include <string.h>
#include <unistd.h>

int SetProcessDPIAware(void)
{
    return 1;
}

/* No 8.3 names here: an existing path is given back with '\' turned to '/'. */
int GetShortPathName(const char *path, char *shortPath, int shortPathLength)
{
    char buf[4096];
    size_t n = strlen(path);
    if (n >= sizeof buf)
        return 0;
    for (size_t i = 0; i <= n; i++)
        buf[i] = path[i] == '\\' ? '/' : path[i];
    if (access(buf, F_OK) != 0)
        return 0;
    if ((int)n >= shortPathLength)
        return (int)n + 1;
    memcpy(shortPath, buf, n + 1);
    return (int)n;
}
