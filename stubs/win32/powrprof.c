/* Stands in for powrprof.dll: CallNtPowerInformation's ProcessorInformation from Linux's cpufreq
 * (or /proc/cpuinfo); other levels answer zeros, as a PC with nothing to report. */
#include "win32.h"

typedef struct { DWORD number, maxMhz, currentMhz, mhzLimit, maxIdleState, currentIdleState; } PROCESSOR_POWER_INFORMATION;

static DWORD mhz(long cpu, const char *file)
{
    char path[96];
    unsigned long khz = 0;
    snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%ld/cpufreq/%s", cpu, file);
    FILE *f = fopen(path, "r");
    if (f) { if (fscanf(f, "%lu", &khz) != 1) khz = 0; fclose(f); }
    if (khz) return (DWORD)(khz / 1000);
    /* Without cpufreq, /proc/cpuinfo's "cpu MHz" stands for both. */
    char line[256];
    double value = 0;
    if ((f = fopen("/proc/cpuinfo", "r"))) {
        while (fgets(line, sizeof line, f)) if (sscanf(line, "cpu MHz : %lf", &value) == 1) break;
        fclose(f);
    }
    return (DWORD)value;
}

int32_t CallNtPowerInformation(int level, void *input, DWORD inputSize, void *output, DWORD outputSize)
{
    long count = sysconf(_SC_NPROCESSORS_CONF);
    if (output) memset(output, 0, outputSize);
    if (level != 11) return 0;
    if (outputSize < count * sizeof(PROCESSOR_POWER_INFORMATION)) return (int32_t)0xC0000023; /* STATUS_BUFFER_TOO_SMALL */
    PROCESSOR_POWER_INFORMATION *cpu = output;
    for (long i = 0; i < count; i++) {
        cpu[i].number = (DWORD)i;
        cpu[i].maxMhz = cpu[i].mhzLimit = mhz(i, "cpuinfo_max_freq");
        cpu[i].currentMhz = mhz(i, "scaling_cur_freq");
    }
    return 0;
}
