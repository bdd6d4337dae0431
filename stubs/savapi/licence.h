/*
 * What the engine stand-in (savapi.c) and the Security Center bridge stand-in (stubs/amswsc) share:
 * Windows paths read as Unix ones, and the licence, a key file whose line "expire yyyyMMdd" is the
 * licence's end.
 */
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

static void unix_path(char *out, size_t size, const char *path)
{
    char *c;
    snprintf(out, size, "%s", path ? path : "");
    for (c = out; *c; c++)
        if (*c == '\\')
            *c = '/';
}

/* Reads the key file's date into expire (empty with none): true while that date has not passed. */
static int licence_valid(const char *key_file, char expire[16])
{
    char path[4096], line[256];
    time_t now = time(NULL);
    struct tm *t = localtime(&now);
    FILE *f;
    unix_path(path, sizeof path, key_file);
    *expire = 0;
    if ((f = fopen(path, "r")))
    {
        while (fgets(line, sizeof line, f) && sscanf(line, "expire %15s", expire) != 1)
            ;
        fclose(f);
    }
    return *expire && atoi(expire) >= (t->tm_year + 1900) * 10000 + (t->tm_mon + 1) * 100 + t->tm_mday;
}
