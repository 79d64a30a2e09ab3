/* Stand-in for Windows' kernel32.dll IsDebuggerPresent, which Mono maps to its own runtime.
 * Built into stubs/libkernel32.so and loaded with LD_PRELOAD, so Mono finds the symbol in the
 * process. Nonzero while a tracer (debugger, strace) is attached: TracerPid in /proc/self/status. */
#include <stdio.h>

int IsDebuggerPresent(void)
{
    char line[256];
    int tracer = 0;
    FILE *f = fopen("/proc/self/status", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "TracerPid: %d", &tracer) == 1) break;
    fclose(f);
    return tracer != 0;
}
