/*
 * Stand-in for the Windows kernel32 calls the project imports (Windows is a host this machine
 * lacks). Built by Setup.csproj into libkernel32.so; each assembly maps "kernel32" to it with a
 * Mono dllmap in its .config.
 *   Get/WritePrivateProfileString: a real INI file read and write.
 *   LoadLibrary/FreeLibrary: dlopen/dlclose.
 *   Wow64 file-system redirection: there is none here, so these succeed and change nothing.
 */
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t')
        s++;
    e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n'))
        *--e = 0;
    return s;
}

/* Section of a "[name]" line into name, or 0 when the line is not a section header. */
static int section_of(const char *line, char *name, size_t size)
{
    char buf[1024], *t, *end;
    snprintf(buf, sizeof buf, "%s", line);
    t = trim(buf);
    if (*t != '[' || !(end = strchr(t, ']')))
        return 0;
    *end = 0;
    snprintf(name, size, "%s", trim(t + 1));
    return 1;
}

/* Key of a "key=value" line into key, with value pointing into line; 0 when there is no '='. */
static int key_of(const char *line, char *key, size_t size, const char **value)
{
    const char *eq = strchr(line, '=');
    char buf[1024];
    if (!eq)
        return 0;
    snprintf(buf, sizeof buf, "%.*s", (int)(eq - line), line);
    snprintf(key, size, "%s", trim(buf));
    *value = eq + 1;
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char line[1024], name[512], found[1024];
    const char *value;
    int in_section = 0, hit = 0;
    char *path = unix_path(file ? file : "");
    FILE *f = fopen(path, "r");
    free(path);
    if (f)
    {
        while (!hit && fgets(line, sizeof line, f))
        {
            if (section_of(line, name, sizeof name))
                in_section = section && strcasecmp(name, section) == 0;
            else if (in_section && key && key_of(line, name, sizeof name, &value) && strcasecmp(name, key) == 0)
            {
                snprintf(found, sizeof found, "%s", value);
                snprintf(ret, size, "%s", trim(found));
                hit = 1;
            }
        }
        fclose(f);
    }
    if (!hit)
        snprintf(ret, size, "%s", def ? def : "");
    return (int)strlen(ret);
}

/* Rewrites the file: sets key in section (adding either as needed); a NULL value removes the key,
 * a NULL key removes the section. */
long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char line[1024], name[512], *out = NULL;
    const char *v;
    size_t len = 0;
    int in_section = 0, seen = 0, done = 0;
    char *path = unix_path(file ? file : "");
    FILE *f = fopen(path, "r"), *o = open_memstream(&out, &len);
    if (!section || !o)
    {
        free(path);
        return 0;
    }
    while (f && fgets(line, sizeof line, f))
    {
        if (section_of(line, name, sizeof name))
        {
            if (in_section && !done && key && value)
                fprintf(o, "%s=%s\n", key, value), done = 1;
            in_section = strcasecmp(name, section) == 0;
            seen |= in_section;
            if (in_section && !key)
                continue;
        }
        else if (in_section && !key)
            continue;
        else if (in_section && key_of(line, name, sizeof name, &v) && strcasecmp(name, key) == 0)
        {
            if (value && !done)
                fprintf(o, "%s=%s\n", key, value);
            done = 1;
            continue;
        }
        fputs(line, o);
        if (!strchr(line, '\n'))
            fputc('\n', o);
    }
    if (f)
        fclose(f);
    if (key && value && !done)
    {
        if (!seen)
            fprintf(o, "[%s]\n", section);
        fprintf(o, "%s=%s\n", key, value);
    }
    fclose(o);
    f = fopen(path, "w");
    free(path);
    if (!f)
    {
        free(out);
        return 0;
    }
    fwrite(out, 1, len, f);
    fclose(f);
    free(out);
    return 1;
}

void *LoadLibrary(const char *name)
{
    char *path = unix_path(name);
    void *h = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    free(path);
    return h;
}

int FreeLibrary(void *handle)
{
    return handle && dlclose(handle) == 0;
}

int Wow64DisableWow64FsRedirection(void **old)
{
    if (old)
        *old = NULL;
    return 1;
}

int Wow64RevertWow64FsRedirection(void *old)
{
    return 1;
}
