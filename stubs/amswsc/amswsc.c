/*
 * Stand-in for amswsccomm.dll, the Windows Security Center / ELAM bridge library (Windows and its
 * Security Center are hosts this machine lacks). Built by AvSrvEngine.csproj into libamswsc.so and
 * mapped to "amswsccomm.dll" with a Mono dllmap in AvSrvEngine.exe.config.
 * Each AMSWSC_* call logs through the log callback (once one is set), keeps what it was told and
 * returns AMSWSC_E_SUCCESS, but for AMSWSC_authenticate, which decides from the key file it is given
 * as the engine stand-in does: success only while its line "expire yyyyMMdd" has not passed.
 */
#include <stdarg.h>
#include <stdio.h>
#include "../savapi/licence.h"

typedef struct { const char *key_path; unsigned product_id, api_major_version, api_minor_version; } AMSWSC_AUTH_DATA;
typedef struct { const char *LogFile; } log_user_data_t;
typedef void (*AMSWSC_LOG_CALLBACK)(int level, const char *message, void *user_data);

static AMSWSC_LOG_CALLBACK log_callback;
static int log_level;
static char log_file[1024], key_path[1024], exe_path[1024], provider[1024], bundle_path[1024];
static log_user_data_t user_data = { log_file };
static unsigned product_id;
static int authenticated, registered, state, up_to_date, substatus, expiration_days;

static int say(const char *format, ...)
{
    char message[4096];
    va_list args;
    if (log_callback)
    {
        va_start(args, format);
        vsnprintf(message, sizeof message, format, args);
        va_end(args);
        log_callback(log_level, message, &user_data);
    }
    return 0; /* AMSWSC_E_SUCCESS */
}

int AMSWSC_set_log_callback(AMSWSC_LOG_CALLBACK callback, int level, log_user_data_t data)
{
    log_callback = callback;
    log_level = level;
    snprintf(log_file, sizeof log_file, "%s", data.LogFile ? data.LogFile : "");
    return say("AMSWSC_set_log_callback level=%d log_file=%s", level, log_file);
}

int AMSWSC_authenticate(AMSWSC_AUTH_DATA *auth)
{
    char expire[16];
    snprintf(key_path, sizeof key_path, "%s", auth->key_path ? auth->key_path : "");
    product_id = auth->product_id;
    authenticated = licence_valid(key_path, expire);
    say("AMSWSC_authenticate key=%s product=%u api=%u.%u authenticated=%d", key_path, product_id, auth->api_major_version, auth->api_minor_version, authenticated);
    return !authenticated; /* 1: refused */
}

int AMSWSC_register_remediation(const char *exe, const char *name, const char *bundle)
{
    snprintf(exe_path, sizeof exe_path, "%s", exe ? exe : "");
    snprintf(provider, sizeof provider, "%s", name ? name : "");
    snprintf(bundle_path, sizeof bundle_path, "%s", bundle ? bundle : "");
    registered = 1;
    return say("AMSWSC_register_remediation exe=%s provider=%s bundle=%s", exe_path, provider, bundle_path);
}

int AMSWSC_unregister_remediation(void)
{
    registered = 0;
    return say("AMSWSC_unregister_remediation provider=%s", provider);
}

int AMSWSC_prepare_uninstall(void)
{
    return say("AMSWSC_prepare_uninstall registered=%d", registered);
}

int AMSWSC_shutdown_protected_service(void)
{
    authenticated = 0;
    return say("AMSWSC_shutdown_protected_service");
}

int AMSWSC_update_status(int new_state, int new_up_to_date)
{
    state = new_state;
    up_to_date = new_up_to_date;
    return say("AMSWSC_update_status state=%d up_to_date=%d", state, up_to_date);
}

int AMSWSC_update_settings_substatus(int new_substatus)
{
    substatus = new_substatus;
    return say("AMSWSC_update_settings_substatus substatus=%d", substatus);
}

int AMSWSC_notify_expiration(int days)
{
    expiration_days = days;
    return say("AMSWSC_notify_expiration days=%d", expiration_days);
}
