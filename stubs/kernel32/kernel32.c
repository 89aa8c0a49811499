/*
 * Stand-in for the Windows kernel32 profile API that IniFunc/ini.cs declares
 * (GetPrivateProfileString, GetPrivateProfileInt, WritePrivateProfileString,
 * GetPrivateProfileSectionNames). It reads and writes plain INI files: sections and keys are
 * matched without regard to case, and the default comes back when the file, section or key is
 * missing. The build compiles it to libkernel32.so beside the exe; App.config maps kernel32.dll
 * to it.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define LINE_MAX_LEN 4096

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* A "[name]" line gives its name (cut in place); any other line gives NULL. */
static char *section_name(char *line)
{
    char *close;
    if (*line != '[' || (close = strchr(line, ']')) == NULL)
        return NULL;
    *close = '\0';
    return trim(line + 1);
}

/* Finds key in section; copies its value to out (size bytes) and returns 1, or returns 0. */
static int find_value(const char *section, const char *key, const char *file, char *out, size_t size)
{
    char line[LINE_MAX_LEN];
    int in_section = 0;
    FILE *fp = fopen(file, "r");
    if (fp == NULL)
        return 0;
    while (fgets(line, sizeof line, fp) != NULL)
    {
        char *text = trim(line), *name, *eq;
        if ((name = section_name(text)) != NULL)
            in_section = strcasecmp(name, section) == 0;
        else if (in_section && *text != ';' && (eq = strchr(text, '=')) != NULL)
        {
            *eq = '\0';
            if (strcasecmp(trim(text), key) == 0)
            {
                snprintf(out, size, "%s", trim(eq + 1));
                fclose(fp);
                return 1;
            }
        }
    }
    fclose(fp);
    return 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char value[LINE_MAX_LEN];
    if (size <= 0)
        return 0;
    if (!find_value(section, key, file, value, sizeof value))
        snprintf(value, sizeof value, "%s", def ? def : "");
    snprintf(ret, (size_t)size, "%s", value);
    return (int)strlen(ret);
}

/* The value's leading digits (after an optional sign), 0 when it has none; def when absent. */
int GetPrivateProfileInt(const char *section, const char *key, int def, const char *file)
{
    char value[LINE_MAX_LEN];
    if (!find_value(section, key, file, value, sizeof value))
        return def;
    return (int)strtol(value, NULL, 10);
}

/* Fills buf with the section names, each ended by NUL, and one more NUL after the last;
 * returns the count of characters copied, without that last NUL. */
int GetPrivateProfileSectionNames(char *buf, int size, const char *file)
{
    char line[LINE_MAX_LEN];
    int used = 0;
    FILE *fp;
    if (size < 2)
        return 0;
    buf[0] = buf[1] = '\0';
    if ((fp = fopen(file, "r")) == NULL)
        return 0;
    while (fgets(line, sizeof line, fp) != NULL)
    {
        char *name = section_name(trim(line));
        int len;
        if (name == NULL)
            continue;
        len = (int)strlen(name);
        if (used + len + 2 > size)
            break;
        memcpy(buf + used, name, (size_t)len + 1);
        used += len + 1;
        buf[used] = '\0';
    }
    fclose(fp);
    return used;
}

/* Sets key in section to val, adding the key or the section where they are missing;
 * a NULL val removes the key. Returns nonzero on success. */
long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    char line[LINE_MAX_LEN], copy[LINE_MAX_LEN];
    char *out = NULL;
    size_t out_len = 0;
    int in_section = 0, seen_section = 0, done = 0;
    FILE *fp, *mem = open_memstream(&out, &out_len);
    if (mem == NULL || section == NULL || key == NULL)
        return 0;
    if ((fp = fopen(file, "r")) != NULL)
    {
        while (fgets(line, sizeof line, fp) != NULL)
        {
            char *text, *name, *eq;
            snprintf(copy, sizeof copy, "%s", line);
            text = trim(copy);
            if ((name = section_name(text)) != NULL)
            {
                if (in_section && !done && val != NULL)
                {
                    fprintf(mem, "%s=%s\n", key, val);
                    done = 1;
                }
                in_section = strcasecmp(name, section) == 0;
                seen_section |= in_section;
            }
            else if (in_section && !done && (eq = strchr(text, '=')) != NULL)
            {
                *eq = '\0';
                if (strcasecmp(trim(text), key) == 0)
                {
                    if (val != NULL)
                        fprintf(mem, "%s=%s\n", key, val);
                    done = 1;
                    continue;
                }
            }
            fputs(line, mem);
            if (line[strlen(line) - 1] != '\n')
                fputc('\n', mem);
        }
        fclose(fp);
    }
    if (!done && val != NULL)
    {
        if (!seen_section)
            fprintf(mem, "[%s]\n", section);
        fprintf(mem, "%s=%s\n", key, val);
    }
    fclose(mem);
    if ((fp = fopen(file, "w")) == NULL)
    {
        free(out);
        return 0;
    }
    fwrite(out, 1, out_len, fp);
    fclose(fp);
    free(out);
    return 1;
}
