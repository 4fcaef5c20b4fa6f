/* Stand-in for Windows itself: the few Windows API entry points the launcher calls
 * (kernel32, user32, winmm, dwmapi), for running it under Mono on Linux.
 * stubs/run builds this one file into libuser32.so, libwinmm.so, libdwmapi.so (found by
 * DllImport beside the exe or on LD_LIBRARY_PATH) and libkernel32stub.so (LD_PRELOAD, since
 * Mono looks up kernel32.dll functions in the process itself).
 * - memory: from /proc/meminfo; display modes: a fixed list of monitor modes;
 * - resources: a PE file's resources are recorded in a sidecar "<file>.res" (one
 *   "type name language size" line each) instead of the file's resource section;
 * - joystick: one pretend controller at id 0, its identity and state read on every call from
 *   the key=value file named by WELVAVEL_JOYSTICK (name, vendor, product, buttons, x y z r u v,
 *   pov, connected); no variable or no file: connected at rest. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned short u16;
#define EXPORT __attribute__((visibility("default")))

/* ---- strings ---- */
static void narrow(const u16 *w, char *out, size_t n) { /* UTF-16 path to UTF-8, backslashes to '/' */
    size_t o = 0;
    for (; w && *w && o + 4 < n; w++) {
        unsigned c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c == '\\') c = '/';
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
}
static void widen(const char *s, u16 *out, size_t n) { size_t i = 0; for (; s[i] && i + 1 < n; i++) out[i] = (unsigned char)s[i]; out[i] = 0; }
static void copy(const char *s, char *out, size_t n) { size_t i = 0; for (; s[i] && i + 1 < n; i++) out[i] = s[i]; out[i] = 0; }

/* ---- kernel32: memory ---- */
typedef struct {
    uint32_t Length, MemoryLoad;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MEMORYSTATUSEX;

EXPORT int GlobalMemoryStatusEx(MEMORYSTATUSEX *m) {
    unsigned long long total = 0, avail = 0, swapTotal = 0, swapFree = 0, kb;
    char key[64], line[256];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f || !m) { if (f) fclose(f); return 0; }
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%63[^:]: %llu", key, &kb) == 2) {
            if (!strcmp(key, "MemTotal")) total = kb * 1024;
            else if (!strcmp(key, "MemAvailable")) avail = kb * 1024;
            else if (!strcmp(key, "SwapTotal")) swapTotal = kb * 1024;
            else if (!strcmp(key, "SwapFree")) swapFree = kb * 1024;
        }
    fclose(f);
    m->MemoryLoad = total ? (uint32_t)(100 - avail * 100 / total) : 0;
    m->TotalPhys = total; m->AvailPhys = avail;
    m->TotalPageFile = total + swapTotal; m->AvailPageFile = avail + swapFree;
    m->TotalVirtual = 0x7FFFFFFE0000ULL; m->AvailVirtual = 0x7FFFFFFE0000ULL - (total - avail);
    m->AvailExtendedVirtual = 0;
    return 1;
}

/* ---- kernel32: resources, kept in "<file>.res" ---- */
typedef struct { uintptr_t type, name; unsigned lang, size; } Res;
typedef struct { char sidecar[4096]; int count; Res res[256]; } ResFile;

static int open_resfile(const u16 *file, ResFile *r) { /* 0 when the file itself is missing */
    char path[4000], line[128];
    narrow(file, path, sizeof path);
    FILE *exe = fopen(path, "rb");
    if (!exe) return 0;
    fclose(exe);
    snprintf(r->sidecar, sizeof r->sidecar, "%s.res", path);
    r->count = 0;
    FILE *f = fopen(r->sidecar, "r");
    Res e;
    while (f && r->count < 256 && fgets(line, sizeof line, f))
        if (sscanf(line, "%lu %lu %u %u", (unsigned long *)&e.type, (unsigned long *)&e.name, &e.lang, &e.size) == 4) r->res[r->count++] = e;
    if (f) fclose(f);
    return 1;
}

EXPORT void *BeginUpdateResourceW(const u16 *file, int deleteExisting) {
    ResFile *r = malloc(sizeof *r);
    if (!r || !open_resfile(file, r)) { free(r); return NULL; }
    if (deleteExisting) r->count = 0;
    return r;
}
EXPORT void *BeginUpdateResource(const u16 *file, int deleteExisting) { return BeginUpdateResourceW(file, deleteExisting); }

/* type and name are integer ids passed as pointers; size 0 with no data removes the entry */
EXPORT int UpdateResourceW(void *handle, uintptr_t type, uintptr_t name, unsigned short lang, void *data, unsigned size) {
    ResFile *r = handle;
    int i;
    if (!r || type > 0xFFFF || name > 0xFFFF) return 0;
    for (i = 0; i < r->count; i++)
        if (r->res[i].type == type && r->res[i].name == name && r->res[i].lang == lang) break;
    if (!data && !size) { if (i < r->count) r->res[i] = r->res[--r->count]; return 1; }
    if (i == r->count && r->count == 256) return 0;
    if (i == r->count) r->count++;
    r->res[i] = (Res){ type, name, lang, size };
    return 1;
}
EXPORT int UpdateResource(void *h, uintptr_t type, uintptr_t name, unsigned short lang, void *data, unsigned size) { return UpdateResourceW(h, type, name, lang, data, size); }

EXPORT int EndUpdateResourceW(void *handle, int discard) {
    ResFile *r = handle;
    int ok = 1;
    if (!r) return 0;
    if (!discard) {
        FILE *f = fopen(r->sidecar, "w");
        if (!f) ok = 0;
        for (int i = 0; f && i < r->count; i++)
            fprintf(f, "%lu %lu %u %u\n", (unsigned long)r->res[i].type, (unsigned long)r->res[i].name, r->res[i].lang, r->res[i].size);
        if (f && fclose(f)) ok = 0;
    }
    free(r);
    return ok;
}
EXPORT int EndUpdateResource(void *handle, int discard) { return EndUpdateResourceW(handle, discard); }

EXPORT void *LoadLibraryExW(const u16 *file, void *reserved, unsigned flags) {
    (void)reserved; (void)flags;
    return BeginUpdateResourceW(file, 0);
}
EXPORT void *LoadLibraryEx(const u16 *file, void *reserved, unsigned flags) { return LoadLibraryExW(file, reserved, flags); }

EXPORT void *FindResourceW(void *module, uintptr_t name, uintptr_t type) {
    ResFile *r = module;
    for (int i = 0; r && i < r->count; i++)
        if (r->res[i].type == type && r->res[i].name == name) return &r->res[i];
    return NULL;
}
EXPORT void *FindResource(void *module, uintptr_t name, uintptr_t type) { return FindResourceW(module, name, type); }

EXPORT int FreeLibrary(void *module) { free(module); return module != NULL; }

/* No Wine here: no module is found by name, and no function in it. */
EXPORT void *GetModuleHandleW(const u16 *name) { (void)name; return NULL; }
EXPORT void *GetModuleHandle(const u16 *name) { (void)name; return NULL; }
EXPORT void *GetModuleHandleA(const char *name) { (void)name; return NULL; }
EXPORT void *GetProcAddress(void *module, const char *name) { (void)module; (void)name; return NULL; }

/* ---- user32 ---- */
typedef struct { /* the launcher's DevMode (src/LoaderForm.Handlers.cs), field for field: DEVMODEW */
    u16 DeviceName[32];
    unsigned short SpecVersion, DriverVersion, Size, DriverExtra;
    uint32_t Fields;
    int32_t PositionX, PositionY;
    uint32_t DisplayOrientation, DisplayFixedOutput;
    short Color, Duplex, YResolution, TTOption, Collate;
    u16 FormName[32];
    unsigned short LogPixels;
    uint32_t BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
    uint32_t IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2;
    uint32_t PanningWidth, PanningHeight;
} DEVMODEW;

static const unsigned modes[][3] = { { 1280, 720, 60 }, { 1920, 1080, 60 }, { 1920, 1080, 144 }, { 2560, 1440, 60 } };

EXPORT int EnumDisplaySettingsW(const u16 *device, int modeNum, DEVMODEW *dm) {
    (void)device;
    int n = sizeof modes / sizeof modes[0];
    const unsigned *m = modeNum == -1 ? modes[1] : (modeNum >= 0 && modeNum < n) ? modes[modeNum] : NULL;
    if (!m || !dm) return 0;
    memset(dm, 0, sizeof *dm);
    widen("Virtual Display", dm->DeviceName, 32);
    dm->SpecVersion = 0x0401;
    dm->Size = sizeof *dm;
    dm->Fields = 0x00040000 | 0x00080000 | 0x00100000 | 0x00200000 | 0x00400000 | 0x00000020; /* bits, width, height, flags, frequency, position */
    dm->BitsPerPel = 32; dm->PelsWidth = m[0]; dm->PelsHeight = m[1]; dm->DisplayFrequency = m[2];
    return 1;
}
EXPORT int EnumDisplaySettings(const u16 *device, int modeNum, DEVMODEW *dm) { return EnumDisplaySettingsW(device, modeNum, dm); }

EXPORT intptr_t SendMessageW(void *hwnd, int msg, intptr_t wParam, const u16 *lParam) { (void)hwnd; (void)msg; (void)wParam; (void)lParam; return 0; }
EXPORT intptr_t SendMessage(void *hwnd, int msg, intptr_t wParam, const u16 *lParam) { return SendMessageW(hwnd, msg, wParam, lParam); }

/* ---- dwmapi ---- */
EXPORT int DwmSetWindowAttribute(void *hwnd, int attr, void *value, int size) { (void)hwnd; (void)attr; (void)value; (void)size; return 0; }

/* ---- winmm joystick ---- */
#define JOYERR_NOERROR 0
#define JOYERR_PARMS 165
#define JOYERR_UNPLUGGED 167

typedef struct {
    unsigned short wMid, wPid;
    u16 szPname[32];
    uint32_t wXmin, wXmax, wYmin, wYmax, wZmin, wZmax, wNumButtons, wPeriodMin, wPeriodMax;
    uint32_t wRmin, wRmax, wUmin, wUmax, wVmin, wVmax, wCaps, wMaxAxes, wNumAxes, wMaxButtons;
    u16 szRegKey[32], szOEMVxD[260];
} JOYCAPSW;
typedef struct { /* the same with 8-bit strings */
    unsigned short wMid, wPid;
    char szPname[32];
    uint32_t wXmin, wXmax, wYmin, wYmax, wZmin, wZmax, wNumButtons, wPeriodMin, wPeriodMax;
    uint32_t wRmin, wRmax, wUmin, wUmax, wVmin, wVmax, wCaps, wMaxAxes, wNumAxes, wMaxButtons;
    char szRegKey[32], szOEMVxD[260];
} JOYCAPSA;
typedef struct {
    uint32_t dwSize, dwFlags, dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
    uint32_t dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
} JOYINFOEX;

_Static_assert(sizeof(MEMORYSTATUSEX) == 64 && sizeof(DEVMODEW) == 220, "layout");
_Static_assert(sizeof(JOYCAPSW) == 728 && sizeof(JOYCAPSA) == 404 && sizeof(JOYINFOEX) == 52, "layout");

typedef struct { char name[32]; unsigned vendor, product, buttons, axis[6], pov, connected; } Pad;

static Pad read_pad(void) {
    Pad p = { "Wireless Controller", 0x054C, 0x09CC, 0, { 32767, 32767, 32767, 32767, 0, 0 }, 65535, 1 };
    static const char *axes = "xyzruv";
    const char *path = getenv("WELVAVEL_JOYSTICK");
    char line[256], key[32], value[200];
    FILE *f = path && *path ? fopen(path, "r") : NULL;
    while (f && fgets(line, sizeof line, f)) {
        if (sscanf(line, " %31[^= \t] = %199[^\r\n]", key, value) != 2) continue;
        unsigned long n = strtoul(value, NULL, 0);
        const char *a = strlen(key) == 1 ? strchr(axes, key[0]) : NULL;
        if (!strcmp(key, "name")) copy(value, p.name, sizeof p.name);
        else if (!strcmp(key, "vendor")) p.vendor = n;
        else if (!strcmp(key, "product")) p.product = n;
        else if (!strcmp(key, "buttons")) p.buttons = n;
        else if (!strcmp(key, "pov")) p.pov = n;
        else if (!strcmp(key, "connected")) p.connected = n != 0;
        else if (a && *a) p.axis[a - axes] = n > 65535 ? 65535 : n;
    }
    if (f) fclose(f);
    return p;
}

EXPORT unsigned joyGetNumDevs(void) { return 16; }

static unsigned fill_caps(uintptr_t id, Pad *p, JOYCAPSA *c) { /* the numbers both layouts share */
    *p = read_pad();
    if (id != 0 || !p->connected) return JOYERR_UNPLUGGED;
    memset(c, 0, sizeof *c);
    c->wMid = p->vendor; c->wPid = p->product;
    c->wXmax = c->wYmax = c->wZmax = c->wRmax = c->wUmax = c->wVmax = 65535;
    c->wNumButtons = 14; c->wMaxButtons = 32; c->wPeriodMin = 10; c->wPeriodMax = 1000;
    c->wCaps = 1 | 2 | 4 | 8 | 16 | 32; /* HASZ HASR HASU HASV HASPOV POV4DIR */
    c->wMaxAxes = c->wNumAxes = 6;
    return JOYERR_NOERROR;
}

EXPORT unsigned joyGetDevCapsA(uintptr_t id, JOYCAPSA *caps, unsigned size) {
    JOYCAPSA c; Pad p;
    if (!caps || size < sizeof c) return JOYERR_PARMS;
    unsigned r = fill_caps(id, &p, &c);
    if (r) return r;
    copy(p.name, c.szPname, 32); copy("DINPUT.DLL", c.szRegKey, 32);
    *caps = c;
    return JOYERR_NOERROR;
}

EXPORT unsigned joyGetDevCapsW(uintptr_t id, JOYCAPSW *caps, unsigned size) {
    JOYCAPSA c; Pad p;
    if (!caps || size < sizeof *caps) return JOYERR_PARMS;
    unsigned r = fill_caps(id, &p, &c);
    if (r) return r;
    memset(caps, 0, sizeof *caps);
    caps->wMid = c.wMid; caps->wPid = c.wPid;
    memcpy(&caps->wXmin, &c.wXmin, 19 * sizeof(uint32_t)); /* wXmin .. wMaxButtons */
    widen(p.name, caps->szPname, 32); widen("DINPUT.DLL", caps->szRegKey, 32);
    return JOYERR_NOERROR;
}

/* The plain name serves either layout: the size the caller passes tells which. */
EXPORT unsigned joyGetDevCaps(uintptr_t id, void *caps, unsigned size) {
    return size >= sizeof(JOYCAPSW) ? joyGetDevCapsW(id, caps, size) : joyGetDevCapsA(id, caps, size);
}

EXPORT unsigned joyGetPosEx(unsigned id, JOYINFOEX *info) {
    if (!info) return JOYERR_PARMS;
    Pad p = read_pad();
    if (id != 0 || !p.connected) return JOYERR_UNPLUGGED;
    info->dwXpos = p.axis[0]; info->dwYpos = p.axis[1]; info->dwZpos = p.axis[2];
    info->dwRpos = p.axis[3]; info->dwUpos = p.axis[4]; info->dwVpos = p.axis[5];
    info->dwButtons = p.buttons;
    info->dwButtonNumber = __builtin_popcount(p.buttons);
    info->dwPOV = p.pov;
    return JOYERR_NOERROR;
}
