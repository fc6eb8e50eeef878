/* Stand-in for the service control manager calls of Windows' advapi32.dll. Each service is a
   record file in a folder (RALVOLOR_SCM_DIR, else ralvolor-services in the temp folder), so that
   every process sees the same services: its command line on the first line and, once started,
   the process id of the detached process that runs it on the second. Failures set errno, which
   Mono hands to Marshal.GetLastWin32Error. */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>
#include "utf16.h"

enum { SERVICE_DOES_NOT_EXIST = 1060, SERVICE_NOT_ACTIVE = 1062, SERVICE_MARKED_FOR_DELETE = 1072,
       SERVICE_EXISTS = 1073, SERVICE_ALREADY_RUNNING = 1056 };
enum { STOPPED = 1, STOP_PENDING = 3, RUNNING = 4 };

typedef struct { char path[PATH_MAX]; } handle;
typedef struct { uint32_t type, state, accepted, exit_code, specific_exit_code, check_point, wait_hint; } service_status;

static int fail(int code) { errno = code; return 0; }

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    handle *scm = calloc(1, sizeof *scm);
    const char *dir = getenv("RALVOLOR_SCM_DIR"), *tmp = getenv("TMPDIR");
    if (dir) snprintf(scm->path, sizeof scm->path, "%s", dir);
    else snprintf(scm->path, sizeof scm->path, "%s/ralvolor-services", tmp ? tmp : "/tmp");
    mkdir(scm->path, 0777);
    return scm;
}

static handle *service(const handle *scm, const uint16_t *name)
{
    char utf[512];
    handle *h = calloc(1, sizeof *h);
    snprintf(h->path, sizeof h->path, "%s/%s", scm->path, utf8(name, utf, sizeof utf));
    return h;
}

void *OpenServiceW(const handle *scm, const uint16_t *name, uint32_t rights)
{
    handle *h = service(scm, name);
    if (access(h->path, F_OK) == 0) return h;
    free(h);
    errno = SERVICE_DOES_NOT_EXIST;
    return NULL;
}

void *CreateServiceW(const handle *scm, const uint16_t *name, const uint16_t *display_name, uint32_t rights,
    uint32_t type, uint32_t start_type, uint32_t error_control, const uint16_t *bin_path, const uint16_t *group,
    void *tag_id, const uint16_t *dependencies, const uint16_t *user, const uint16_t *password)
{
    char command[8192];
    handle *h = service(scm, name);
    FILE *f = fopen(h->path, "wx");
    if (!f) { free(h); errno = errno == EEXIST ? SERVICE_EXISTS : errno; return NULL; }
    fprintf(f, "%s\n", utf8(bin_path, command, sizeof command));
    fclose(f);
    return h;
}

int ChangeServiceConfig2W(const handle *h, uint32_t level, const void *info)
{
    return access(h->path, F_OK) == 0 || fail(SERVICE_DOES_NOT_EXIST);
}

/* Reads the record: the command line, and the pid (0 before the service is started). */
static int read_record(const handle *h, char *command, size_t size, pid_t *pid)
{
    FILE *f = fopen(h->path, "r");
    if (!f) return fail(SERVICE_DOES_NOT_EXIST);
    int ok = fgets(command, (int)size, f) != NULL;
    command[strcspn(command, "\n")] = 0;
    long p = 0;
    *pid = fscanf(f, "%ld", &p) == 1 ? (pid_t)p : 0;
    fclose(f);
    return ok || fail(SERVICE_DOES_NOT_EXIST);
}

/* Whether the process lives; one that has ended but not been reaped (a zombie) has ended. */
static int alive(pid_t pid)
{
    char path[64], stat[512];
    if (pid <= 0 || kill(pid, 0) != 0) return 0;
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(stat, 1, sizeof stat - 1, f);
    fclose(f);
    stat[n] = 0;
    char *end = strrchr(stat, ')');
    return end && end[2] != 'Z' && end[2] != 'X';
}

/* Splits a command line into words; double quotes group. */
static int split(char *line, char **words, int max)
{
    int n = 0;
    while (*line && n < max - 1) {
        while (*line == ' ') line++;
        if (!*line) break;
        char quote = *line == '"' ? *line++ : ' ';
        words[n++] = line;
        while (*line && *line != quote) line++;
        if (*line) *line++ = 0;
    }
    words[n] = NULL;
    return n;
}

/* Under Mono the program's module is the runtime itself, so its command line lacks the program:
   put back the assembly that this process runs, or the one RALVOLOR_EXE names. */
static int add_assembly(char **words, int n, char *cmdline, size_t size)
{
    char runtime[PATH_MAX], self[PATH_MAX];
    if (n == 0 || !realpath(words[0], runtime) || !realpath("/proc/self/exe", self) || strcmp(runtime, self) != 0)
        return n;
    char *assembly = getenv("RALVOLOR_EXE");
    if (!assembly) {
        FILE *f = fopen("/proc/self/cmdline", "r");
        size_t len = f ? fread(cmdline, 1, size - 1, f) : 0;
        if (f) fclose(f);
        cmdline[len] = 0;
        for (char *arg = cmdline; arg < cmdline + len && !assembly; arg += strlen(arg) + 1) {
            size_t l = strlen(arg);
            if (l > 4 && strcasecmp(arg + l - 4, ".exe") == 0) assembly = arg;
        }
    }
    if (!assembly) return n;
    memmove(words + 2, words + 1, n * sizeof *words);
    words[1] = assembly;
    return n + 1;
}

int StartServiceW(const handle *h, uint32_t argc, const uint16_t **argv)
{
    char command[8192], cmdline[8192], log[PATH_MAX + 8];
    char *words[64];
    pid_t pid;
    if (!read_record(h, command, sizeof command, &pid)) return 0;
    if (alive(pid)) return fail(SERVICE_ALREADY_RUNNING);
    FILE *f = fopen(h->path, "w");
    if (!f) return fail(SERVICE_DOES_NOT_EXIST);
    fprintf(f, "%s\n", command);
    fflush(f);
    add_assembly(words, split(command, words, 62), cmdline, sizeof cmdline);
    snprintf(log, sizeof log, "%s.log", h->path);

    pid = fork();
    if (pid == 0) {
        setsid();
        int null = open("/dev/null", O_RDONLY), out = open(log, O_WRONLY | O_CREAT | O_TRUNC, 0644);
        dup2(null, 0);
        dup2(out, 1);
        dup2(out, 2);
        for (int fd = 3; fd < 1024; fd++) close(fd);
        execvp(words[0], words);
        _exit(127);
    }
    fprintf(f, "%ld\n", (long)pid);
    fclose(f);
    return pid > 0;
}

/* Fills the status from the record; *pid is the service's process. */
static int query(const handle *h, service_status *status, pid_t *pid)
{
    char command[8192];
    if (!read_record(h, command, sizeof command, pid)) return 0;
    memset(status, 0, sizeof *status);
    status->type = 0x10;
    status->state = alive(*pid) ? RUNNING : STOPPED;
    return 1;
}

int QueryServiceStatus(const handle *h, service_status *status)
{
    pid_t pid;
    return query(h, status, &pid);
}

int ControlService(const handle *h, uint32_t control, service_status *status)
{
    pid_t pid;
    if (!query(h, status, &pid)) return 0;
    if (status->state != RUNNING) return fail(SERVICE_NOT_ACTIVE);
    kill(pid, SIGTERM);
    status->state = STOP_PENDING;
    return 1;
}

int DeleteService(const handle *h)
{
    return unlink(h->path) == 0 || fail(SERVICE_MARKED_FOR_DELETE);
}

int CloseServiceHandle(handle *h)
{
    free(h);
    return 1;
}
