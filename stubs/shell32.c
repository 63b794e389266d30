/*
 * Stand-in for shell32.dll (built as libshell32.so, which Mono loads for "shell32"):
 * ShellExecuteW starts the named program with mono, under the same user and environment, so
 * "runas" cannot elevate here. It answers as Windows does: a value above 32 when the program
 * started, 32 or less when it could not. A line "elevation refused" in the machine state file
 * (see winhost.h) stands for the user declining the elevation prompt.
 */
#include <fcntl.h>
#include <sys/wait.h>
#include <unistd.h>

#include "winhost.h"

#define SE_ERR_FNF 2
#define SE_ERR_ACCESSDENIED 5
#define SE_ERR_NOASSOC 31
#define STARTED 42

void *ShellExecuteW(void *hwnd, const WCHAR *verb, const WCHAR *file, const WCHAR *parameters,
                    const WCHAR *directory, int showCmd)
{
    char verb8[64], file8[4096], params8[4096], dir8[4096], *argv[64];
    int argc = 0, report[2], error = 0;
    pid_t child;
    (void)hwnd; (void)showCmd;

    utf8_from_utf16(verb, verb8, sizeof verb8);
    utf8_from_utf16(file, file8, sizeof file8);
    utf8_from_utf16(parameters, params8, sizeof params8);
    utf8_from_utf16(directory, dir8, sizeof dir8);
    if (strcmp(verb8, "runas") == 0 && state_has("elevation", "refused")) return (void *)SE_ERR_ACCESSDENIED;
    if (access(file8, R_OK) != 0) return (void *)SE_ERR_FNF;

    argv[argc++] = "mono";
    argv[argc++] = file8;
    for (char *word = strtok(params8, " "); word && argc < 63; word = strtok(NULL, " ")) argv[argc++] = word;
    argv[argc] = NULL;

    /* The program is started by a grandchild, so that nobody has to wait for it; a pipe that
       closes on exec tells whether exec worked. */
    if (pipe(report) != 0) return (void *)SE_ERR_NOASSOC;
    fcntl(report[1], F_SETFD, FD_CLOEXEC);
    child = fork();
    if (child == 0) {
        if (fork() == 0) {
            setsid();
            if (dir8[0] && chdir(dir8) != 0) { error = errno; if (write(report[1], &error, sizeof error)) {} _exit(127); }
            execvp("mono", argv);
            error = errno;
            if (write(report[1], &error, sizeof error)) {}
            _exit(127);
        }
        _exit(0);
    }
    close(report[1]);
    if (child > 0) waitpid(child, NULL, 0);
    if (child < 0 || read(report[0], &error, sizeof error) > 0) error = error ? error : 1;
    close(report[0]);
    return (void *)(intptr_t)(error ? SE_ERR_NOASSOC : STARTED);
}
