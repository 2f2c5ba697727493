/* Stand-in for the Windows calls that DumpSysInfo.GetProcessModules makes, for Mono on Linux:
   kernel32's OpenProcess and psapi's EnumProcessModules, EnumProcessModulesEx and
   GetModuleFileNameEx. A process handle is the process ID; a module handle is the number (from
   1) of a file mapped into the process, in the order of /proc/<pid>/maps. Built into
   libkernel32.so and libpsapi.so by the wrapper beside it. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define MAX_MODULES 1024
#define MAX_PATH_LENGTH 4096

static char modules[MAX_MODULES][MAX_PATH_LENGTH];

/* Reads the distinct files mapped into the process into modules; -1 where it has no maps. */
static int read_modules(void *process)
{
    char name[64], line[MAX_PATH_LENGTH + 128];
    int count = 0, i;
    snprintf(name, sizeof name, "/proc/%lu/maps", (unsigned long)(uintptr_t)process);
    FILE *maps = fopen(name, "r");
    if (!maps)
        return -1;
    while (count < MAX_MODULES && fgets(line, sizeof line, maps)) {
        char *path = strchr(line, '/');
        if (!path)
            continue;
        path[strcspn(path, "\n")] = 0;
        for (i = 0; i < count && strcmp(modules[i], path) != 0; i++)
            ;
        if (i == count)
            snprintf(modules[count++], MAX_PATH_LENGTH, "%s", path);
    }
    fclose(maps);
    return count;
}

void *OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
    return (void *)(uintptr_t)pid;
}

int EnumProcessModulesEx(void *process, void **module, uint32_t cb, uint32_t *needed, uint32_t filter)
{
    int count = read_modules(process), i;
    if (count < 0)
        return 0;
    for (i = 0; i < count && (i + 1) * sizeof(void *) <= cb; i++)
        module[i] = (void *)(uintptr_t)(i + 1);
    *needed = count * sizeof(void *);
    return 1;
}

int EnumProcessModules(void *process, void **module, uint32_t cb, uint32_t *needed)
{
    return EnumProcessModulesEx(process, module, cb, needed, 3);
}

uint32_t GetModuleFileNameEx(void *process, void *module, char *name, uint32_t size)
{
    uintptr_t index = (uintptr_t)module;
    if (size == 0 || index < 1 || (int)index > read_modules(process))
        return 0;
    snprintf(name, size, "%s", modules[index - 1]);
    return strlen(name);
}
