/*
 * Stand-in for a running game process, not the game: `game IMAGE [BASE]` takes the name of
 * IMAGE's file less ".exe" as its process name, maps IMAGE shared and read-only at BASE
 * (default 0x400000) and waits until it is killed. Its memory at BASE is the file, so a write
 * into the file changes what the running "game" holds at once.
 */
#define _GNU_SOURCE
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <sys/mman.h>
#include <sys/prctl.h>
#include <sys/stat.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc < 2)
    {
        fprintf(stderr, "usage: %s IMAGE [BASE]\n", argv[0]);
        return 2;
    }
    unsigned long base = argc > 2 ? strtoul(argv[2], NULL, 0) : 0x400000;
    int fd = open(argv[1], O_RDONLY);
    struct stat st;
    if (fd < 0 || fstat(fd, &st) != 0)
    {
        perror(argv[1]);
        return 1;
    }
    if (mmap((void *)base, st.st_size, PROT_READ, MAP_SHARED | MAP_FIXED_NOREPLACE, fd, 0) != (void *)base)
    {
        perror("mmap");
        return 1;
    }

    char name[16];
    snprintf(name, sizeof name, "%s", basename(argv[1]));
    char *exe = strcasestr(name, ".exe");
    if (exe)
        *exe = 0;
    prctl(PR_SET_NAME, name);
    /* Blanks the arguments too: a reader of /proc/PID/cmdline would otherwise take the image's
       file name, ".exe" and all, for the process name. */
    for (int i = 1; i < argc; i++)
        memset(argv[i], 0, strlen(argv[i]));

    for (;;)
        pause();
}
