/* Stand-in for the game, hl.exe (Half-Life / CS 1.6), which this machine lacks. Built into
 * stubs/hl.exe: prints its command line once, then runs until it is killed. Connects nowhere. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    for (int i = 0; i < argc; i++)
        printf(i ? " %s" : "%s", argv[i]);
    printf("\n");
    fflush(stdout);
    for (;;) pause();
}
