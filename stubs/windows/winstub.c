/*
 * STAND-IN for Windows' session and process APIs (wtsapi32, kernel32, advapi32, userenv), used off Windows.
 * It exports only the functions TimeControl.Service declares; the service's build compiles it with gcc and
 * copies it under each DLL's name, where .NET's DllImport finds it.
 *
 * Sessions are a plain file named by TC_SESSIONS_FILE, one a line: "<id> <user> <state>", state being a WTS
 * state name (Active, Connected, Disconnected, ...). Disconnecting a session writes its new state back there;
 * logging it off removes its line. A process belongs to the session of the user who owns it. Tokens stand
 * for session ids, and CreateProcessAsUserW really starts the command line (as the calling user).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define MAX_SESSIONS 64
#define TOKEN_BASE 0x10000

static const char *STATES[] = {"Active", "Connected", "ConnectQuery", "Shadow", "Disconnected",
                               "Idle", "Listen", "Reset", "Down", "Init"};

typedef struct { int id; char user[128]; int state; } session_t;

typedef struct { int SessionId; WCHAR *pWinStationName; int State; } WTS_SESSION_INFOW;

typedef struct { void *hProcess; void *hThread; int dwProcessId; int dwThreadId; } PROCESS_INFORMATION;

static WCHAR CONSOLE[] = {'C', 'o', 'n', 's', 'o', 'l', 'e', 0};

static int load(session_t *s) {
    const char *path = getenv("TC_SESSIONS_FILE");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return -1;
    int n = 0;
    char line[512], state[64];
    while (n < MAX_SESSIONS && fgets(line, sizeof line, f)) {
        if (sscanf(line, "%d %127s %63s", &s[n].id, s[n].user, state) != 3) continue;
        s[n].state = isdigit((unsigned char)state[0]) ? atoi(state) : 0;
        for (int i = 0; i < 10; i++)
            if (strcasecmp(state, STATES[i]) == 0) s[n].state = i;
        n++;
    }
    fclose(f);
    return n;
}

static BOOL save(const session_t *s, int n) {
    FILE *f = fopen(getenv("TC_SESSIONS_FILE"), "w");
    if (!f) return 0;
    for (int i = 0; i < n; i++)
        if (s[i].id >= 0) fprintf(f, "%d %s %s\n", s[i].id, s[i].user, STATES[s[i].state % 10]);
    return fclose(f) == 0;
}

static session_t *find(session_t *s, int n, int id) {
    for (int i = 0; i < n; i++)
        if (s[i].id == id) return &s[i];
    return NULL;
}

static WCHAR *widen(const char *text) {
    size_t len = strlen(text);
    WCHAR *w = calloc(len + 1, sizeof(WCHAR));
    for (size_t i = 0; i < len; i++) w[i] = (unsigned char)text[i];
    return w;
}

static char *narrow(const WCHAR *w) {
    size_t len = 0;
    while (w[len]) len++;
    char *out = malloc(len * 3 + 1), *p = out;
    for (size_t i = 0; i < len; i++) {
        unsigned c = w[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

BOOL WTSEnumerateSessionsW(void *server, int reserved, int version, WTS_SESSION_INFOW **info, int *count) {
    session_t s[MAX_SESSIONS];
    int n = load(s);
    *info = NULL;
    *count = 0;
    if (n < 0) return 0;
    *info = calloc(n ? n : 1, sizeof(WTS_SESSION_INFOW));
    for (int i = 0; i < n; i++) {
        (*info)[i].SessionId = s[i].id;
        (*info)[i].pWinStationName = CONSOLE;
        (*info)[i].State = s[i].state;
    }
    *count = n;
    return 1;
}

BOOL WTSQuerySessionInformationW(void *server, int id, int infoClass, void **buffer, int *bytes) {
    session_t s[MAX_SESSIONS];
    session_t *session = find(s, load(s), id);
    if (!session) return 0;
    if (infoClass == 5) {
        *buffer = widen(session->user);
        *bytes = (int)((strlen(session->user) + 1) * sizeof(WCHAR));
        return 1;
    }
    if (infoClass == 8) {
        int *state = malloc(sizeof(int));
        *state = session->state;
        *buffer = state;
        *bytes = sizeof(int);
        return 1;
    }
    return 0;
}

void WTSFreeMemory(void *memory) { free(memory); }

BOOL WTSDisconnectSession(void *server, int id, BOOL wait) {
    session_t s[MAX_SESSIONS];
    int n = load(s);
    session_t *session = find(s, n, id);
    if (!session) return 0;
    session->state = 4;
    return save(s, n);
}

BOOL WTSLogoffSession(void *server, int id, BOOL wait) {
    session_t s[MAX_SESSIONS];
    int n = load(s);
    session_t *session = find(s, n, id);
    if (!session) return 0;
    session->id = -1;
    return save(s, n);
}

BOOL WTSQueryUserToken(int id, void **token) {
    session_t s[MAX_SESSIONS];
    if (!find(s, load(s), id)) return 0;
    *token = (void *)(intptr_t)(TOKEN_BASE + id);
    return 1;
}

BOOL ProcessIdToSessionId(int pid, int *sessionId) {
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (stat(path, &st) != 0) return 0;
    struct passwd *pw = getpwuid(st.st_uid);
    session_t s[MAX_SESSIONS];
    int n = load(s);
    for (int i = 0; pw && i < n; i++)
        if (strcasecmp(s[i].user, pw->pw_name) == 0) {
            *sessionId = s[i].id;
            return 1;
        }
    return 0;
}

BOOL DuplicateTokenEx(void *token, uint32_t access, void *attributes, int level, int type, void **newToken) {
    if ((intptr_t)token < TOKEN_BASE) return 0;
    *newToken = token;
    return 1;
}

BOOL CreateEnvironmentBlock(void **environment, void *token, BOOL inherit) {
    *environment = calloc(2, sizeof(WCHAR));
    return 1;
}

BOOL DestroyEnvironmentBlock(void *environment) {
    free(environment);
    return 1;
}

BOOL CloseHandle(void *handle) { return 1; }

/* Runs the command line through /bin/sh in a grandchild, so the started program outlives no zombie of ours. */
BOOL CreateProcessAsUserW(void *token, const WCHAR *application, WCHAR *commandLine, void *processAttributes,
                          void *threadAttributes, BOOL inheritHandles, uint32_t flags, void *environment,
                          const WCHAR *currentDirectory, void *startupInfo, PROCESS_INFORMATION *info) {
    if ((intptr_t)token < TOKEN_BASE || !commandLine) return 0;
    char *line = narrow(commandLine);
    char *cwd = currentDirectory ? narrow(currentDirectory) : NULL;
    char *script = malloc(strlen(line) + 6);
    sprintf(script, "exec %s", line);
    memset(info, 0, sizeof *info);
    pid_t child = fork();
    if (child == 0) {
        if (cwd && chdir(cwd) != 0) _exit(127);
        if (fork() == 0) {
            execl("/bin/sh", "sh", "-c", script, (char *)NULL);
            _exit(127);
        }
        _exit(0);
    }
    int status = 1;
    if (child > 0) waitpid(child, &status, 0);
    free(line);
    free(cwd);
    free(script);
    return child > 0 && WIFEXITED(status) && WEXITSTATUS(status) == 0;
}
