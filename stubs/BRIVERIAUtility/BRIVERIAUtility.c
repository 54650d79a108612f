/*
 * Stand-in for BRIVERIAUtility.dll, the product's own native library, which cannot be had.
 * It exports only what PCLinkService calls, with the calling conventions its DllImports declare
 * (no convention given = Winapi, stdcall on 32-bit Windows). The ADB exports drive the install
 * folder's tools\adb.exe, the copy FixConflict installs; the install folder is the folder this
 * library sits in, next to PCLinkService.exe.
 *   Linux:   gcc -shared -fPIC -pthread -o libBRIVERIAUtility.so BRIVERIAUtility.c
 *            (Mono loads it for DllImport "BRIVERIAUtility.dll" from the assembly's folder)
 *   Windows: gcc -shared -o BRIVERIAUtility.dll BRIVERIAUtility.c -Wl,--kill-at -lpthread (MinGW)
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#ifdef _WIN32
#include <windows.h>
#include <process.h>
#include <io.h>
#define EXPORT __declspec(dllexport)
#define WINAPI_CC __stdcall
#define CDECL_CC __cdecl
#define SEP '\\'
#define popen _popen
#define pclose _pclose
#define access _access
/* cmd /c drops the outer quotes, so the quoted program path needs a pair around the whole line. */
#define ADB_CMD "\"\"%s\\tools\\adb.exe\" %s\""
#else
#include <dlfcn.h>
#include <spawn.h>
#include <unistd.h>
#define EXPORT __attribute__((visibility("default")))
#define WINAPI_CC
#define CDECL_CC
#define SEP '/'
#define ADB_CMD "'%s/tools/adb.exe' %s"
extern char **environ;
#endif

/* The ADB_ScanState codes (PCLinkService/src/USB/ADB_ScanState.cs) this library sends. */
enum {
    AdbServerRunning = 0, Event_BeginScan = 1, Event_EndScan = 2, Event_FoundNewDevice = 4,
    Warning_No_Adb_Interface = 8, Warning_USB_UNAUTHORIZED = 10, Warning_USB_REBOOTANDROID = 11
};

typedef void (WINAPI_CC *ScanCallback)(int iMesg, const char *deviceSN, const char *deviceName);

/*
 * One per ADB interface. Requests are flags; one worker thread at a time serves them, so the
 * callback may ask for the next round from inside the end-of-round message without waiting.
 */
typedef struct {
    const char *name;
    pthread_mutex_t lock;
    ScanCallback callback;
    int busy;   /* a worker is serving requests */
    int check;  /* an environment check is asked for */
    int scan;   /* a round is asked for */
    int active; /* from CheckEnvironment until StopScan: only then are messages sent */
} Scanner;

static Scanner g_BRIVERIA = { "BRIVERIA", PTHREAD_MUTEX_INITIALIZER };
static Scanner g_Google = { "Google", PTHREAD_MUTEX_INITIALIZER };
static int g_Log;
static char g_Folder[4096];
static pthread_once_t g_FolderOnce = PTHREAD_ONCE_INIT;

static void au_log(const char *fmt, ...)
{
    va_list args;
    if (!g_Log)
        return;
    va_start(args, fmt);
    fputs("BRIVERIAUtility: ", stderr);
    vfprintf(stderr, fmt, args);
    fputc('\n', stderr);
    va_end(args);
}

/* The folder this library was loaded from: the install folder. */
static void find_folder(void)
{
    char *slash;
#ifdef _WIN32
    HMODULE self;
    GetModuleHandleExA(GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS | GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT,
                       (LPCSTR)&find_folder, &self);
    GetModuleFileNameA(self, g_Folder, sizeof g_Folder);
#else
    Dl_info info;
    if (dladdr((void *)&find_folder, &info) && info.dli_fname)
        snprintf(g_Folder, sizeof g_Folder, "%s", info.dli_fname);
#endif
    slash = strrchr(g_Folder, SEP);
    if (slash)
        *slash = '\0';
    else
        strcpy(g_Folder, ".");
}

/* Starts tools/adb.exe with args and returns its standard output. */
static FILE *adb_open(const char *args)
{
    char cmd[sizeof g_Folder + 64];
    pthread_once(&g_FolderOnce, find_folder);
    snprintf(cmd, sizeof cmd, ADB_CMD, g_Folder, args);
    return popen(cmd, "r");
}

/* True when adb ran with args and exited with 0. */
static int adb_answers(const char *args)
{
    char line[512];
    FILE *p = adb_open(args);
    if (p == NULL)
        return 0;
    while (fgets(line, sizeof line, p) != NULL)
        au_log("adb %s: %s", args, line);
    return pclose(p) == 0;
}

/* The callback is read under the lock and called outside it, since it may call back in. */
static void report(Scanner *s, int iMesg, const char *sn, const char *name)
{
    ScanCallback cb;
    pthread_mutex_lock(&s->lock);
    cb = s->active ? s->callback : NULL;
    pthread_mutex_unlock(&s->lock);
    au_log("%s adb: message %d %s %s", s->name, iMesg, sn ? sn : "", name ? name : "");
    if (cb)
        cb(iMesg, sn, name);
}

/*
 * One round of "adb devices -l": begin, a found message (serial, model) per ready phone, and end.
 * What adb printed sets the warnings: nothing listed, a phone that has not allowed this computer
 * yet, or a phone in any other state (offline, no permissions...), which needs a restart.
 */
static void scan_round(Scanner *s)
{
    char line[1024], serial[256], state[64], model[256];
    int listed = 0;
    const char *m;
    FILE *p;

    report(s, Event_BeginScan, NULL, NULL);
    p = adb_open("devices -l");
    while (p != NULL && fgets(line, sizeof line, p) != NULL) {
        /* The heading and the daemon's "* daemon ..." notes are not phones. */
        if (strncmp(line, "List of devices", 15) == 0 || line[0] == '*' || sscanf(line, "%255s %63s", serial, state) != 2)
            continue;
        listed++;
        if (strcmp(state, "device") == 0) {
            m = strstr(line, " model:");
            if (m == NULL || sscanf(m + 7, "%255s", model) != 1)
                strcpy(model, serial);
            report(s, Event_FoundNewDevice, serial, model);
        } else if (strcmp(state, "unauthorized") == 0) {
            report(s, Warning_USB_UNAUTHORIZED, serial, NULL);
        } else {
            report(s, Warning_USB_REBOOTANDROID, serial, NULL);
        }
    }
    if (p != NULL)
        pclose(p);
    if (listed == 0)
        report(s, Warning_No_Adb_Interface, NULL, NULL);
    report(s, Event_EndScan, NULL, NULL);
}

static void *serve(void *arg)
{
    Scanner *s = (Scanner *)arg;
    pthread_mutex_lock(&s->lock);
    while (s->check || s->scan) {
        if (s->check) {
            s->check = 0;
            pthread_mutex_unlock(&s->lock);
            /* Starting the adb server is the check that adb answers. */
            report(s, adb_answers("start-server") ? AdbServerRunning : Warning_No_Adb_Interface, NULL, NULL);
        } else {
            s->scan = 0;
            pthread_mutex_unlock(&s->lock);
            scan_round(s);
        }
        pthread_mutex_lock(&s->lock);
    }
    s->busy = 0;
    pthread_mutex_unlock(&s->lock);
    return NULL;
}

static void request(Scanner *s, int *flag)
{
    pthread_t worker;
    pthread_mutex_lock(&s->lock);
    *flag = 1;
    s->active = 1;
    if (!s->busy && pthread_create(&worker, NULL, serve, s) == 0) {
        s->busy = 1;
        pthread_detach(worker);
    }
    pthread_mutex_unlock(&s->lock);
}

/* Drops a requested round and mutes the rest of one under way. */
static void stop_scan(Scanner *s)
{
    pthread_mutex_lock(&s->lock);
    s->scan = 0;
    s->active = 0;
    pthread_mutex_unlock(&s->lock);
}

static void set_callback(Scanner *s, ScanCallback fn)
{
    pthread_mutex_lock(&s->lock);
    s->callback = fn;
    pthread_mutex_unlock(&s->lock);
}

/* Windows paths from the callers, with '/' where this system needs it. */
static void native_path(const char *in, char *out, size_t size)
{
    char *c;
    snprintf(out, size, "%s", in ? in : "");
    for (c = out; *c; c++)
        if (*c == '\\')
            *c = SEP;
}

EXPORT void WINAPI_CC AU_Log_Enable(void) { g_Log = 1; }
EXPORT void WINAPI_CC AU_Log_Disable(void) { g_Log = 0; }

/* Nothing is held but the scanners' state: at shutdown they go quiet and forget the callbacks. */
EXPORT void WINAPI_CC AU_DLL_DisposeInstance(void)
{
    stop_scan(&g_BRIVERIA);
    stop_scan(&g_Google);
    set_callback(&g_BRIVERIA, NULL);
    set_callback(&g_Google, NULL);
}

/* StartScan asks for one round. The callers pace the rounds themselves (they ask for the next
   one after each end), so the interval is not used here. */
EXPORT void WINAPI_CC AU_BRIVERIAAdbDevice_SetCallback(ScanCallback fn) { set_callback(&g_BRIVERIA, fn); }
EXPORT void CDECL_CC AU_BRIVERIAAdbDevice_CheckEnvironment(void) { request(&g_BRIVERIA, &g_BRIVERIA.check); }
EXPORT void CDECL_CC AU_BRIVERIAAdbDevice_StartScan(int iScanInterval_MS) { request(&g_BRIVERIA, &g_BRIVERIA.scan); }
EXPORT void CDECL_CC AU_BRIVERIAAdbDevice_StopScan(void) { stop_scan(&g_BRIVERIA); }
EXPORT void WINAPI_CC AU_GoogleAdbDevice_SetCallback(ScanCallback fn) { set_callback(&g_Google, fn); }
EXPORT void CDECL_CC AU_GoogleAdbDevice_CheckEnvironment(void) { request(&g_Google, &g_Google.check); }
EXPORT void CDECL_CC AU_GoogleAdbDevice_StartScan(int iScanInterval_MS) { request(&g_Google, &g_Google.scan); }
EXPORT void CDECL_CC AU_GoogleAdbDevice_StopScan(void) { stop_scan(&g_Google); }

/* Port forwarding works when adb answers a forward request; both interfaces use the same adb. */
EXPORT int CDECL_CC AU_BRIVERIAAdbDevice_TestPortForwardRange(void) { return adb_answers("forward --list"); }
EXPORT int CDECL_CC AU_GoogleAdbDevice_TestPortForwardRange(void) { return adb_answers("forward --list"); }

/* No firewall rule stands between the service and the network here, so the check passes when
   the service is where the rule would point. */
EXPORT int CDECL_CC AU_WINDOWS_FIREWALL_RULE_CHECK(const char *strServicePath)
{
    char path[4096];
    native_path(strServicePath, path, sizeof path);
    return access(path, 0) == 0;
}

/* Starts the downloaded installer and returns at once; the caller then shuts the service down. */
EXPORT void CDECL_CC AU_Install_PCLinkSetup(const char *installPath)
{
    char path[4096];
    native_path(installPath, path, sizeof path);
#ifdef _WIN32
    _spawnl(_P_NOWAIT, path, path, NULL);
#else
    {
        pid_t pid;
        char *argv[] = { path, NULL };
        posix_spawn(&pid, path, NULL, NULL, argv, environ);
    }
#endif
    au_log("installer started: %s", path);
}
