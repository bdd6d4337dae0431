/*
 * Stand-in for the native scanning engine (savapi.dll), a host this machine lacks. Built by
 * SavapiNET.csproj into libsavapi.so; SavapiNET.dll.config maps "savapi.dll" to it.
 *   Definitions: definitions.vdf in the VDF folder, read at initialise and at reload, one entry a line:
 *     version <a.b.c.d>                 the VDF version
 *     signature <name> <type> <hex>     a file holding the bytes <hex> (in hexadecimal, so this file
 *                                       does not hold them) is Infected with <name>
 *   Licence: the key file of the init data, a text file whose line "expire yyyyMMdd" is the licence's
 *   end. With no key file, no such line or that date passed, initialising answers Expired; the expiry
 *   option gives that date.
 *   A scan reads the bytes of a file (or of each file under a directory) and reports through the
 *   instance's callback: pre-scan, then file status (Clean, Infected or Error).
 *   Options are stored per instance and returned; the read-only ones come from the definitions.
 *   On-access: instances are created and destroyed through the init/uninit callbacks; while started,
 *   files written in the folders listed in the environment variable SAVAPI_STUB_WATCH (separated by
 *   ':') are scanned through them, with the on-access result asked after the verdict and the file then
 *   reported NoScanNecessary, which ends its sequence.
 * No key file is made.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <fnmatch.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>
#include "licence.h"

/* Status, as SavapiNET.Status */
enum { SUCCESS, BUSY, INVALID_PARAMETER, NOT_INITIALIZED, ALREADY_INITIALIZED, FILE_NOT_FOUND,
       FILE_INACCESSIBLE, FILE_ALREADY_SCANNING, EXPIRED, NOT_ENOUGH_RIGHTS, ERROR };
/* ScanStatus, CallbackEvent, LoggingLevel, OnAccessScanAction as in SavapiNET */
enum { CLEAN, INFECTED, SUSPICIOUS, SCAN_ERROR, NO_SCAN_NECESSARY = 6 };
enum { PRESCAN, ARCHIVE_OPEN, FILE_STATUS, OA_FILE_RESULT };
enum { LOG_NONE, LOG_ERROR, LOG_WARNING, LOG_INFO };
enum { ALLOW_ACCESS, DENY_ACCESS };
/* Options: ids below 100 are stored, the others answered by the engine */
#define OPT_OA_EXTENSIONS 50
#define OPT_READ_ONLY 100
enum { OPT_PRODUCT_VERSION = 100, OPT_ENGINE_VERSION, OPT_VDF_VERSION, OPT_VDF_SIGNATURES, OPT_EXPIRE,
       OPT_MALWARE_NAMES_FILE, OPT_MAX };
#define FILE_TYPE_FILE 0
#define VERSION "1.0.0.0"
#define DEFINITIONS "definitions.vdf"
#define CHUNK 65536

typedef struct { int major, minor, build_major, build_minor; } SAVAPI_version;
typedef struct { unsigned program_type, api_major, api_minor; const char *engine_dir, *vdf_dir, *key_file; } GLOBAL_INIT;
typedef struct { int scan_mode; const char *library_path, *certificate_path; unsigned blackout_retries, blackout_timeout; } APC_INIT;
typedef struct { unsigned scm_pending_time, threads_number; } OA_INIT;
typedef void (*log_callback)(int level, const char *message, intptr_t user);
typedef int (*instance_callback)(void *fd);
typedef int (*scan_callback)(int event, const char *name, int type, unsigned level, int answer,
                             const char *malware_name, const char *malware_type, const char *message);

struct signature { char *name, *type, *text; size_t len; };
struct definitions { int version[4]; struct signature *sigs; int count; size_t maxlen; };
struct instance { char *opt[OPT_READ_ONLY]; scan_callback callback; volatile int abort, scanning; };

static pthread_rwlock_t defs_lock = PTHREAD_RWLOCK_INITIALIZER;
static struct definitions *defs; /* NULL while not initialised */
static char vdf_dir[4096], names_file[4096], key_expire[16];
static log_callback logger;
static int log_level, log_user, apc_initialized;

static int oa_initialized, oa_count, oa_next;
static volatile int oa_started;
static struct instance **oa_instances;
static instance_callback oa_uninit;
static char *oa_opt[OPT_READ_ONLY];
static pthread_t oa_watcher;
#define MAX_WATCH 256
static int oa_fd;
static char *oa_watch_list, *oa_dirs[MAX_WATCH];
static pthread_mutex_t oa_lock = PTHREAD_MUTEX_INITIALIZER;

static void logf_(int level, const char *format, ...)
{
    char message[4096];
    va_list args;
    if (!logger || level > log_level)
        return;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    logger(level, message, log_user);
}

static void free_definitions(struct definitions *d)
{
    int i;
    for (i = 0; d && i < d->count; i++)
        free(d->sigs[i].name), free(d->sigs[i].type), free(d->sigs[i].text);
    if (d)
        free(d->sigs), free(d);
}

static int load_definitions(const char *dir, struct definitions **out)
{
    char path[4200], line[8192], name[256], type[256];
    int n;
    struct definitions *d;
    FILE *f;
    snprintf(path, sizeof path, "%s/%s", dir, DEFINITIONS);
    if (!(f = fopen(path, "r")))
    {
        logf_(LOG_ERROR, "Definitions not found: %s", path);
        return FILE_NOT_FOUND;
    }
    d = calloc(1, sizeof *d);
    while (fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "version %d.%d.%d.%d", &d->version[0], &d->version[1], &d->version[2], &d->version[3]) == 4)
            continue;
        if (sscanf(line, "signature %255s %255s %n", name, type, &n) == 2 && line[n])
        {
            struct signature *s;
            size_t i;
            d->sigs = realloc(d->sigs, (d->count + 1) * sizeof *d->sigs);
            s = &d->sigs[d->count++];
            s->name = strdup(name), s->type = strdup(type), s->len = strlen(line + n) / 2, s->text = malloc(s->len);
            for (i = 0; i < s->len; i++)
                sscanf(line + n + 2 * i, "%2hhx", (unsigned char *)&s->text[i]);
            if (s->len > d->maxlen)
                d->maxlen = s->len;
        }
    }
    fclose(f);
    logf_(LOG_INFO, "Definitions %d.%d.%d.%d loaded: %d signatures", d->version[0], d->version[1], d->version[2], d->version[3], d->count);
    *out = d;
    return SUCCESS;
}

/* Loads the definitions of dir and puts them in place of the current ones. */
static int reload(const char *dir)
{
    struct definitions *d, *old;
    char path[4096];
    int status;
    unix_path(path, sizeof path, dir);
    if ((status = load_definitions(path, &d)) != SUCCESS)
        return status;
    pthread_rwlock_wrlock(&defs_lock);
    old = defs, defs = d;
    snprintf(vdf_dir, sizeof vdf_dir, "%s", path);
    pthread_rwlock_unlock(&defs_lock);
    free_definitions(old);
    return SUCCESS;
}

int SAVAPI_get_version(SAVAPI_version *v)
{
    sscanf(VERSION, "%d.%d.%d.%d", &v->major, &v->minor, &v->build_major, &v->build_minor);
    return SUCCESS;
}

int SAVAPI_engine_versions_get(SAVAPI_version *engine, SAVAPI_version *pack, SAVAPI_version *vdf)
{
    if (!defs)
        return NOT_INITIALIZED;
    SAVAPI_get_version(engine);
    SAVAPI_get_version(pack);
    pthread_rwlock_rdlock(&defs_lock);
    vdf->major = defs->version[0], vdf->minor = defs->version[1];
    vdf->build_major = defs->version[2], vdf->build_minor = defs->version[3];
    pthread_rwlock_unlock(&defs_lock);
    return SUCCESS;
}

int SAVAPI_initialize(GLOBAL_INIT *p)
{
    if (defs)
        return ALREADY_INITIALIZED;
    if (!licence_valid(p->key_file, key_expire))
    {
        logf_(LOG_ERROR, "No valid licence in %s", p->key_file);
        return EXPIRED;
    }
    return reload(p->vdf_dir);
}

int SAVAPI_uninitialize(void)
{
    struct definitions *old;
    if (!defs)
        return NOT_INITIALIZED;
    pthread_rwlock_wrlock(&defs_lock);
    old = defs, defs = NULL;
    pthread_rwlock_unlock(&defs_lock);
    free_definitions(old);
    return SUCCESS;
}

int SAVAPI_reload_engine(void)
{
    char dir[4096];
    if (!defs)
        return NOT_INITIALIZED;
    snprintf(dir, sizeof dir, "%s", vdf_dir);
    return reload(dir);
}

int SAVAPI_reload_engine_ex(GLOBAL_INIT *p)
{
    if (!defs)
        return NOT_INITIALIZED;
    return reload(p->vdf_dir);
}

int SAVAPI_set_log_callback(log_callback callback, int level, int user)
{
    logger = callback, log_level = level, log_user = user;
    return SUCCESS;
}

/* Writes the names of the signatures, one a line, to malware_names.txt in directory. */
int SAVAPI_extract_malware_names(const char *directory)
{
    char path[4096];
    FILE *f;
    int i;
    if (!defs)
        return NOT_INITIALIZED;
    unix_path(path, sizeof path, directory);
    snprintf(names_file, sizeof names_file, "%s/malware_names.txt", path);
    if (!(f = fopen(names_file, "w")))
        return FILE_INACCESSIBLE;
    pthread_rwlock_rdlock(&defs_lock);
    for (i = 0; i < defs->count; i++)
        fprintf(f, "%s\n", defs->sigs[i].name);
    pthread_rwlock_unlock(&defs_lock);
    fclose(f);
    return SUCCESS;
}

int SAVAPI_APC_initialize(APC_INIT *data)
{
    if (!defs)
        return NOT_INITIALIZED;
    apc_initialized = 1;
    return SUCCESS;
}

int SAVAPI_APC_uninitialize(void)
{
    if (!apc_initialized)
        return NOT_INITIALIZED;
    apc_initialized = 0;
    return SUCCESS;
}

/* ---- options ---- */

static int set_option(char **store, int option, const char *value)
{
    if (option <= 0 || option >= OPT_READ_ONLY)
        return INVALID_PARAMETER;
    free(store[option]);
    store[option] = strdup(value ? value : "");
    return SUCCESS;
}

static int get_option(char **store, int option, char *buffer, int size)
{
    char value[4096] = "";
    if (option <= 0 || option >= OPT_MAX || !buffer)
        return INVALID_PARAMETER;
    if (option < OPT_READ_ONLY)
        snprintf(value, sizeof value, "%s", store[option] ? store[option] : "");
    else
    {
        if (!defs)
            return NOT_INITIALIZED;
        pthread_rwlock_rdlock(&defs_lock);
        if (option == OPT_PRODUCT_VERSION || option == OPT_ENGINE_VERSION)
            snprintf(value, sizeof value, "%s", VERSION);
        else if (option == OPT_VDF_VERSION)
            snprintf(value, sizeof value, "%d.%d.%d.%d", defs->version[0], defs->version[1], defs->version[2], defs->version[3]);
        else if (option == OPT_VDF_SIGNATURES)
            snprintf(value, sizeof value, "%d", defs->count);
        else if (option == OPT_EXPIRE)
            snprintf(value, sizeof value, "%s", key_expire);
        else
            snprintf(value, sizeof value, "%s", names_file);
        pthread_rwlock_unlock(&defs_lock);
    }
    snprintf(buffer, size, "%s", value);
    return SUCCESS;
}

int SAVAPI_set(struct instance *in, int option, const char *value)
{
    return in ? set_option(in->opt, option, value) : INVALID_PARAMETER;
}

int SAVAPI_get(struct instance *in, int option, char *buffer, int size)
{
    return in ? get_option(in->opt, option, buffer, size) : INVALID_PARAMETER;
}

int SAVAPI_OA_set(int option, const char *value)
{
    return set_option(oa_opt, option, value);
}

/* ---- instances and scans ---- */

int SAVAPI_create_instance(struct instance **fd)
{
    if (!defs)
        return NOT_INITIALIZED;
    *fd = calloc(1, sizeof **fd);
    return SUCCESS;
}

int SAVAPI_release_instance(struct instance *in)
{
    int i;
    if (!in)
        return INVALID_PARAMETER;
    for (i = 0; i < OPT_READ_ONLY; i++)
        free(in->opt[i]);
    free(in);
    return SUCCESS;
}

int SAVAPI_register_callback(struct instance *in, scan_callback callback)
{
    if (!in)
        return INVALID_PARAMETER;
    in->callback = callback;
    return SUCCESS;
}

int SAVAPI_abort_scan(struct instance *in)
{
    if (!in)
        return INVALID_PARAMETER;
    in->abort = 1;
    return SUCCESS;
}

static int report(struct instance *in, int event, const char *name, int answer, const char *malware, const char *type, const char *message)
{
    return in->callback ? in->callback(event, name, FILE_TYPE_FILE, 0, answer, malware, type, message) : 0;
}

/* Reads the file in chunks, keeping the tail of each so a signature across two chunks is found. */
static int scan_file(struct instance *in, const char *path)
{
    char name[256] = "", type[256] = "", message[600] = "", *buf;
    size_t have = 0, keep, n;
    int i;
    FILE *f;
    report(in, PRESCAN, path, CLEAN, "", "", "");
    if (!(f = fopen(path, "rb")))
    {
        report(in, FILE_STATUS, path, SCAN_ERROR, "", "", "");
        return FILE_INACCESSIBLE;
    }
    pthread_rwlock_rdlock(&defs_lock);
    keep = defs->maxlen ? defs->maxlen - 1 : 0;
    buf = malloc(CHUNK + keep);
    while (!*name && (n = fread(buf + have, 1, CHUNK, f)) > 0)
    {
        have += n;
        for (i = 0; i < defs->count && !*name; i++)
            if (memmem(buf, have, defs->sigs[i].text, defs->sigs[i].len))
            {
                snprintf(name, sizeof name, "%s", defs->sigs[i].name);
                snprintf(type, sizeof type, "%s", defs->sigs[i].type);
            }
        if (have > keep)
            memmove(buf, buf + have - keep, keep), have = keep;
    }
    pthread_rwlock_unlock(&defs_lock);
    free(buf);
    fclose(f);
    if (*name)
        snprintf(message, sizeof message, "Contains the signature %s (%s)", name, type);
    report(in, FILE_STATUS, path, *name ? INFECTED : CLEAN, name, type, message);
    return SUCCESS;
}

/* Scans every regular file under dir whose name matches filter, staying on dir's file system. */
static void scan_dir(struct instance *in, const char *dir, dev_t device, const char *filter)
{
    DIR *d = opendir(dir);
    struct dirent *e;
    struct stat st;
    char path[4096];
    while (d && !in->abort && (e = readdir(d)))
    {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
            continue;
        snprintf(path, sizeof path, "%s%s%s", dir, dir[strlen(dir) - 1] == '/' ? "" : "/", e->d_name);
        if (lstat(path, &st) || st.st_dev != device)
            continue;
        if (S_ISDIR(st.st_mode))
            scan_dir(in, path, device, filter);
        else if (S_ISREG(st.st_mode) && (!filter || !*filter || !fnmatch(filter, e->d_name, FNM_CASEFOLD)))
            scan_file(in, path);
    }
    if (d)
        closedir(d);
}

int SAVAPI_scan(struct instance *in, const char *path, const char *filter)
{
    char p[4096];
    struct stat st;
    int status = SUCCESS;
    if (!in)
        return INVALID_PARAMETER;
    if (!defs)
        return NOT_INITIALIZED;
    if (in->scanning)
        return FILE_ALREADY_SCANNING;
    in->scanning = 1, in->abort = 0;
    unix_path(p, sizeof p, path);
    if (stat(p, &st))
        status = FILE_NOT_FOUND;
    else if (S_ISDIR(st.st_mode))
        scan_dir(in, p, st.st_dev, filter);
    else
        status = scan_file(in, p);
    in->scanning = 0;
    return status;
}

/* ---- on-access ---- */

int SAVAPI_OA_initialize(OA_INIT *data)
{
    if (!defs)
        return NOT_INITIALIZED;
    if (oa_initialized)
        return ALREADY_INITIALIZED;
    oa_count = data->threads_number ? data->threads_number : 1;
    oa_initialized = 1;
    return SUCCESS;
}

/* One instance per on-access thread, each announced through init. */
int SAVAPI_OA_create_instances(instance_callback init, instance_callback uninit)
{
    int i;
    if (!oa_initialized)
        return NOT_INITIALIZED;
    if (oa_instances)
        return ALREADY_INITIALIZED;
    oa_uninit = uninit;
    oa_instances = calloc(oa_count, sizeof *oa_instances);
    for (i = 0; i < oa_count; i++)
    {
        oa_instances[i] = calloc(1, sizeof **oa_instances);
        init(oa_instances[i]);
    }
    return SUCCESS;
}

/* A file whose extension is on the on-access list (all files when the list is empty). */
static int oa_wanted(const char *path)
{
    const char *list = oa_opt[OPT_OA_EXTENSIONS], *ext = strrchr(path, '.'), *p;
    size_t len;
    if (!list || !*list)
        return 1;
    if (!ext || strchr(ext, '/'))
        return 0;
    len = strlen(ext);
    for (p = list; (p = strcasestr(p, ext)); p += len)
        if ((p == list || p[-1] == ';') && (p[len] == ';' || !p[len]))
            return 1;
    return 0;
}

/* Scans a written file through the next on-access instance and carries out its answer. */
static void oa_scan(const char *path)
{
    struct instance *in;
    pthread_mutex_lock(&oa_lock);
    if (oa_instances && oa_wanted(path))
    {
        in = oa_instances[oa_next++ % oa_count];
        scan_file(in, path);
        if (report(in, OA_FILE_RESULT, path, CLEAN, "", "", "") == DENY_ACCESS)
        {
            chmod(path, 0);
            logf_(LOG_INFO, "Access denied: %s", path);
        }
        report(in, FILE_STATUS, path, NO_SCAN_NECESSARY, "", "", "");
    }
    pthread_mutex_unlock(&oa_lock);
}

static void *oa_watch(void *arg)
{
    char buf[8192], path[4096], *p;
    int n;
    while (oa_started)
    {
        if ((n = read(oa_fd, buf, sizeof buf)) <= 0)
        {
            usleep(50000);
            continue;
        }
        for (p = buf; p < buf + n; p += sizeof(struct inotify_event) + ((struct inotify_event *)p)->len)
        {
            struct inotify_event *e = (struct inotify_event *)p;
            if (e->len && e->wd >= 0 && e->wd < MAX_WATCH && oa_dirs[e->wd])
            {
                snprintf(path, sizeof path, "%s/%s", oa_dirs[e->wd], e->name);
                oa_scan(path);
            }
        }
    }
    return NULL;
}

/* Watches the folders of SAVAPI_STUB_WATCH before it returns, so no file written after is missed. */
int SAVAPI_OA_start_scan(void)
{
    char *dir, *save = NULL;
    int wd;
    if (!oa_initialized)
        return NOT_INITIALIZED;
    if (oa_started)
        return SUCCESS;
    oa_fd = inotify_init1(IN_NONBLOCK);
    oa_watch_list = strdup(getenv("SAVAPI_STUB_WATCH") ? getenv("SAVAPI_STUB_WATCH") : "");
    memset(oa_dirs, 0, sizeof oa_dirs);
    for (dir = strtok_r(oa_watch_list, ":", &save); dir; dir = strtok_r(NULL, ":", &save))
        if ((wd = inotify_add_watch(oa_fd, dir, IN_CLOSE_WRITE | IN_MOVED_TO)) >= 0 && wd < MAX_WATCH)
            oa_dirs[wd] = dir;
    oa_started = 1;
    pthread_create(&oa_watcher, NULL, oa_watch, NULL);
    return SUCCESS;
}

int SAVAPI_OA_stop_scan(void)
{
    if (!oa_initialized)
        return NOT_INITIALIZED;
    if (oa_started)
    {
        oa_started = 0;
        pthread_join(oa_watcher, NULL);
        close(oa_fd);
        free(oa_watch_list);
    }
    return SUCCESS;
}

/* Stops scanning and destroys the instances, each announced through uninit first. */
int SAVAPI_OA_uninitialize(void)
{
    int i;
    if (!oa_initialized)
        return NOT_INITIALIZED;
    SAVAPI_OA_stop_scan();
    pthread_mutex_lock(&oa_lock);
    for (i = 0; oa_instances && i < oa_count; i++)
    {
        if (oa_uninit)
            oa_uninit(oa_instances[i]);
        SAVAPI_release_instance(oa_instances[i]);
    }
    free(oa_instances);
    oa_instances = NULL;
    oa_initialized = 0;
    pthread_mutex_unlock(&oa_lock);
    return SUCCESS;
}
