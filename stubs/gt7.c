/* Stand-in for the game, GT7.exe: a native program that reports the arguments, working folder
 * and environment it got, then keeps running until it is ended (SIGTERM or SIGKILL).
 * The report goes to stdout.log in the log folder the launcher gives it (WELVAVEL_LOG_DIRECTORY;
 * standard output when that is not set): one "arg N VALUE" line an argument, "cwd FOLDER", and
 * one "env NAME=VALUE" line a variable -- the whole environment, so every WELVAVEL_ / SHADGT_
 * switch and every custom variable shows, and a removed one is absent -- and last "running".
 *
 * It is also the file GameExe.cs prepares (stubs/run builds it as GT7.exe). GameExe reads the
 * 4 bytes at 0x3c as the offset of the PE header and reads and writes the subsystem 92 bytes
 * past it. In an ELF file those 4 bytes are e_shnum and e_shstrndx, so the offset comes out as
 * about 65537 times the number of sections (some 2 MB for this program). The unused array below
 * makes the file long enough for that place to fall inside it: its bytes start as 0 (not the GUI
 * subsystem, 2), and what GameExe writes there changes nothing the program runs. The icon
 * GameExe adds goes into the Windows API stand-in's sidecar, GT7.exe.res. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* Covers the file from the read-only data on to 4 MB: enough for up to 60 sections. */
__attribute__((used)) static const char subsystem_room[4 << 20] = { 1 };

extern char **environ;

int main(int argc, char **argv) {
    const char *folder = getenv("WELVAVEL_LOG_DIRECTORY");
    char path[4096], cwd[4096];
    FILE *out = stdout;
    if (folder && *folder) {
        snprintf(path, sizeof path, "%s/stdout.log", folder);
        out = fopen(path, "a");
        if (!out) { perror(path); return 1; }
    }
    for (int i = 1; i < argc; i++) fprintf(out, "arg %d %s\n", i, argv[i]);
    fprintf(out, "cwd %s\n", getcwd(cwd, sizeof cwd) ? cwd : "?");
    for (char **e = environ; *e; e++) fprintf(out, "env %s\n", *e);
    fprintf(out, "running\n");
    fflush(out);
    if (out != stdout) fclose(out);
    for (;;) pause();
}
