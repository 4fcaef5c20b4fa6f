/* Stand-in for tools\ryty-wheel-probe.exe, the racing wheel probe (a device, not this program).
 * Started by the launcher (src/Wheel.cs) with the launcher's process id as its only argument, it
 * prints what src/Wheel.cs parses, one line each:
 *   devices                                         a fresh device list follows
 *   device <instance> <vid> <pid> <wheel 0|1> <axes> <buttons> <hats> <name>
 *   state <instance> <axes a,b,..|-> <pressed buttons n,m,..|-> <hats h,..|->
 * (axes -32768..32767, a hat's bits 1 up 2 right 4 down 8 left). Its one pretend wheel is read
 * every 50 ms from ryty-wheel-probe.txt beside the probe, key = value lines a try can change:
 *   name, vendor, product (hex), wheel (0|1), axes, buttons, hats (as on the state line),
 *   connected (0 drops the device).
 * No file: a wheel at rest. It ends when the launcher's process is gone or its output is closed. */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { char name[128], axes[256], buttons[256], hats[64]; unsigned vendor, product; int wheel, connected; } Wheel;

#define SET(field) snprintf(w->field, sizeof w->field, "%.*s", (int)sizeof w->field - 1, value)

static void read_wheel(const char *path, Wheel *w) {
    char line[400], key[32], value[300];
    FILE *f = fopen(path, "r");
    *w = (Wheel){ "Logitech G29 Driving Force Racing Wheel", "0,-32768,-32768,-32768", "-", "0", 0x046d, 0xc24f, 1, 1 };
    while (f && fgets(line, sizeof line, f)) {
        if (sscanf(line, " %31[^= \t] = %299[^\r\n]", key, value) != 2) continue;
        if (!strcmp(key, "name")) SET(name);
        else if (!strcmp(key, "axes")) SET(axes);
        else if (!strcmp(key, "buttons")) SET(buttons);
        else if (!strcmp(key, "hats")) SET(hats);
        else if (!strcmp(key, "vendor")) w->vendor = strtoul(value, NULL, 16);
        else if (!strcmp(key, "product")) w->product = strtoul(value, NULL, 16);
        else if (!strcmp(key, "wheel")) w->wheel = atoi(value) != 0;
        else if (!strcmp(key, "connected")) w->connected = atoi(value) != 0;
    }
    if (f) fclose(f);
}

static int count(const char *list) { /* the entries of a comma list, 0 for "-" */
    int n = 1;
    if (!strcmp(list, "-")) return 0;
    for (; *list; list++) n += *list == ',';
    return n;
}

int main(int argc, char **argv) {
    char self[4096], path[4200], device[600] = "", state[700] = "", line[700];
    pid_t parent = argc > 1 ? (pid_t)atoi(argv[1]) : 0;
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    self[n > 0 ? n : 0] = 0;
    char *slash = strrchr(self, '/');
    if (slash) *slash = 0;
    snprintf(path, sizeof path, "%s/ryty-wheel-probe.txt", slash ? self : ".");
    signal(SIGPIPE, SIG_DFL);
    for (;;) {
        Wheel w;
        read_wheel(path, &w);
        snprintf(line, sizeof line, "device 0 %04x %04x %d %d %d %d %s", w.vendor, w.product, w.wheel, count(w.axes), 32, count(w.hats), w.name);
        if (!w.connected) line[0] = 0;
        if (strcmp(line, device)) {  /* a new list whenever the device comes, goes or changes */
            strcpy(device, line);
            state[0] = 0;
            printf("devices\n%s%s", device, *device ? "\n" : "");
        }
        snprintf(line, sizeof line, "state 0 %s %s %s", w.axes, w.buttons, w.hats);
        if (*device && strcmp(line, state)) { strcpy(state, line); printf("%s\n", state); }
        if (fflush(stdout) || ferror(stdout)) return 0;
        if (parent > 0 && kill(parent, 0) != 0) return 0;
        usleep(50000);
    }
}
