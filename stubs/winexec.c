/*
 * Stand-in for Windows' kernel32 WinExec, for Mono on Linux. Built as libwinexec.so and loaded with
 * LD_PRELOAD, so that Mono finds WinExec for PlatformHelper's DllImport("kernel32.dll"). It starts
 * the command line through /bin/sh -c without waiting, and returns 33, or 2 when it cannot start it.
 */
#include <spawn.h>
#include <sys/types.h>

extern char **environ;

int WinExec(const char *cmdLine, unsigned int cmdShow)
{
    pid_t pid;
    char *argv[] = { "sh", "-c", (char *)cmdLine, NULL };

    (void)cmdShow;
    if (0 != posix_spawn(&pid, "/bin/sh", NULL, NULL, argv, environ))
    {
        return 2;
    }
    return 33;
}
