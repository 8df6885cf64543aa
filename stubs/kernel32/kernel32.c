/*
 * STAND-IN for the three kernel32.dll functions that SystemInfo imports (GetSystemTimes,
 * GlobalMemoryStatusEx, GetTickCount64), for Mono on Linux. It reads /proc/stat, /proc/meminfo
 * and the boot-time clock. Built by src/GalteZa.csproj with gcc into the output folder as
 * libkernel32.so; the program's App.config maps kernel32.dll onto it.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static void set_ft(FILETIME *ft, uint64_t ticks100ns)
{
    if (!ft) return;
    ft->low = (uint32_t)ticks100ns;
    ft->high = (uint32_t)(ticks100ns >> 32);
}

/* Times in 100 ns units, as Windows gives them: kernel time includes idle time. */
int GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long u = 0, n = 0, s = 0, i = 0, w = 0, irq = 0, sirq = 0, st = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &sirq, &st);
    fclose(f);
    if (got < 4) return 0;
    uint64_t per = 10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK);
    uint64_t idl = (i + w) * per;
    set_ft(idle, idl);
    set_ft(kernel, (s + irq + sirq + st) * per + idl);
    set_ft(user, (u + n) * per);
    return 1;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *ms)
{
    if (!ms || ms->dwLength != sizeof(MEMORYSTATUSEX)) return 0;
    uint64_t total = 0, avail = 0, swapTotal = 0, swapFree = 0;
    char key[64];
    unsigned long long kb;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fscanf(f, "%63s %llu kB\n", key, &kb) == 2) {
        if (!strcmp(key, "MemTotal:")) total = kb * 1024;
        else if (!strcmp(key, "MemAvailable:")) avail = kb * 1024;
        else if (!strcmp(key, "SwapTotal:")) swapTotal = kb * 1024;
        else if (!strcmp(key, "SwapFree:")) swapFree = kb * 1024;
    }
    fclose(f);
    if (total == 0) return 0;
    ms->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    ms->ullTotalPhys = total;
    ms->ullAvailPhys = avail;
    ms->ullTotalPageFile = total + swapTotal;
    ms->ullAvailPageFile = avail + swapFree;
    ms->ullTotalVirtual = 1ULL << 47;
    ms->ullAvailVirtual = 1ULL << 47;
    ms->ullAvailExtendedVirtual = 0;
    return 1;
}

/* Milliseconds since boot. */
uint64_t GetTickCount64(void)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_BOOTTIME, &ts) != 0) clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000ULL + (uint64_t)ts.tv_nsec / 1000000ULL;
}
