/*
 * Stand-in for the two psapi.dll calls that ProcessMemory makes, built as libpsapi.dll.so for
 * Linux. The modules are the files mapped into the process (from /proc/PID/maps), each at its
 * lowest address, lowest first, so the first is the main module. A handle is the process ID.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define ERROR_INVALID_PARAMETER 87

/* Reads the next file-backed mapping: its start and end addresses and its path. */
static int next_mapping(FILE *maps, uintptr_t *start, uintptr_t *end, char *path, size_t size)
{
    char line[4096 + 128];
    while (fgets(line, sizeof line, maps))
    {
        unsigned long inode;
        int path_at = 0;
        if (sscanf(line, "%lx-%lx %*s %*s %*s %lu %n", start, end, &inode, &path_at) < 3 || inode == 0)
            continue;
        char *p = line + path_at;
        p[strcspn(p, "\n")] = 0;
        if (*p != '/')
            continue;
        snprintf(path, size, "%s", p);
        return 1;
    }
    return 0;
}

static FILE *open_maps(intptr_t process)
{
    char name[64];
    snprintf(name, sizeof name, "/proc/%d/maps", (int)process);
    FILE *maps = fopen(name, "r");
    if (!maps)
        errno = ERROR_INVALID_PARAMETER;
    return maps;
}

int EnumProcessModulesEx(intptr_t process, uintptr_t *modules, uint32_t cb, uint32_t *needed, uint32_t filter)
{
    (void)filter;
    FILE *maps = open_maps(process);
    if (!maps)
        return 0;
    char **seen = NULL;
    size_t count = 0;
    uintptr_t start, end;
    char path[4096];
    while (next_mapping(maps, &start, &end, path, sizeof path))
    {
        size_t i = 0;
        while (i < count && strcmp(seen[i], path) != 0)
            i++;
        if (i < count)
            continue;
        seen = realloc(seen, (count + 1) * sizeof *seen);
        seen[count] = strdup(path);
        if ((count + 1) * sizeof *modules <= cb)
            modules[count] = start;
        count++;
    }
    fclose(maps);
    for (size_t i = 0; i < count; i++)
        free(seen[i]);
    free(seen);
    *needed = (uint32_t)(count * sizeof *modules);
    return 1;
}

/* Copies the path of the file mapped at module, as UTF-16, and returns its length in characters. */
uint32_t GetModuleFileNameEx(intptr_t process, uintptr_t module, char16_t *name, uint32_t size)
{
    FILE *maps = open_maps(process);
    if (!maps || size == 0)
        return 0;
    uintptr_t start, end;
    char path[4096];
    int found = 0;
    while (!found && next_mapping(maps, &start, &end, path, sizeof path))
        found = module >= start && module < end;
    fclose(maps);
    if (!found)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }

    uint32_t n = 0;
    for (const unsigned char *p = (const unsigned char *)path; *p && n + 1 < size;)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- > 0 && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            if (n + 2 >= size)
                break;
            name[n++] = (char16_t)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        name[n++] = (char16_t)c;
    }
    name[n] = 0;
    return n;
}
