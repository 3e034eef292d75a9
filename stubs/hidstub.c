/*
 * Stand-in for the Windows HID stack and a few firmware-updater units, so the updater can run under
 * Mono on a machine with neither. It is not the real stack and not real units. Built into
 * libhid.so, with libsetupapi.so and libkernel32.so as links to it (see README), it answers only
 * the calls the updater makes: HidD_GetHidGuid, HidD_GetAttributes, SetupDiGetClassDevs,
 * SetupDiEnumDeviceInterfaces, SetupDiGetDeviceInterfaceDetail, SetupDiDestroyDeviceInfoList,
 * CreateFile, WriteFile and ReadFile.
 *
 * Settings, read from the environment at every call:
 *   HIDSTUB_UNITS  number of attached units (0 to 8); units past it are unplugged.
 *   HIDSTUB_DIR    folder where each unit keeps what it received: unitN.bin, the image programmed
 *                  through its bootloader, and unitN.recovery, the last recovery image written to it.
 *                  A new folder starts every unit afresh in application mode with firmware 1.0.0.
 *   HIDSTUB_FAULT  makes the last unit misbehave: "firmware" (its data report lacks the marker),
 *                  "header" (its data report and header block are cut short), "flash" (it refuses
 *                  the flash command), "key" (its bootloader reports another key) or "vendor" (it
 *                  reports another vendor id).
 *
 * Units use the updater's ids: vendor 0x2F5A, product 0x0A01 in application mode and 0x8A01 in
 * bootloader mode; the device path names the product id, so a unit's path changes when it reboots.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define VENDOR 0x2F5A
#define OTHER_VENDOR 0x1D6B
#define APP_PID 0x0A01
#define BOOT_PID 0x8A01
#define MARKER 0xA5
#define DEVICE_TYPE 5
#define KEY 0x5A17C3E1u
#define MAX_UNITS 8
#define SLOTS 256
#define HANDLE_BASE 0x10000
#define IMAGE_MAX 65536

typedef struct {
    int boot, keyed, unlocked;
    uint8_t version[4];
    uint8_t image[IMAGE_MAX];
    size_t image_len;
} unit_t;

typedef struct {
    int unit, boot;
    uint8_t reply[1024];
    uint32_t reply_len;
} slot_t;

static unit_t units[MAX_UNITS];
static slot_t slots[SLOTS];
static int next_slot;
static char state_dir[1024] = "\1";
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static const uint8_t hid_guid[16] = {0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11,
                                     0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30};

static const char *folder(void) { const char *d = getenv("HIDSTUB_DIR"); return d ? d : "."; }

static int unit_count(void)
{
    const char *s = getenv("HIDSTUB_UNITS");
    int n = s ? atoi(s) : 0;
    return n < 0 ? 0 : n > MAX_UNITS ? MAX_UNITS : n;
}

static int faulty(int u, const char *kind)
{
    const char *f = getenv("HIDSTUB_FAULT");
    return f && strcmp(f, kind) == 0 && u == unit_count() - 1;
}

/* Starts every unit afresh when the state folder changes. */
static void sync_state(void)
{
    if (strcmp(folder(), state_dir) == 0) return;
    snprintf(state_dir, sizeof state_dir, "%s", folder());
    memset(units, 0, sizeof units);
    for (int u = 0; u < MAX_UNITS; u++) units[u].version[0] = 1;
}

static void unit_path(int u, char *out, size_t size)
{
    snprintf(out, size, "\\\\?\\hid#vid_%04x&pid_%04x#unit%d", VENDOR, units[u].boot ? BOOT_PID : APP_PID, u);
}

static void save(int u, const char *suffix, const uint8_t *data, size_t len)
{
    char path[1200];
    snprintf(path, sizeof path, "%s/unit%d.%s", state_dir, u, suffix);
    FILE *f = fopen(path, "wb");
    if (!f) return;
    fwrite(data, 1, len, f);
    fclose(f);
}

static uint32_t be32(const uint8_t *p) { return (uint32_t)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }
static uint32_t le32(const uint8_t *p) { return (uint32_t)p[3] << 24 | p[2] << 16 | p[1] << 8 | p[0]; }
static uint32_t unit_key(int u) { return faulty(u, "key") ? ~KEY : KEY; }
static uint8_t header_byte(int u, int i) { return (uint8_t)(0xC0 ^ (u << 4) ^ i); }

/* Slot reply: report id 0, then the payload. */
static void answer(slot_t *s, const uint8_t *payload, uint32_t len)
{
    s->reply[0] = 0;
    memcpy(s->reply + 1, payload, len);
    s->reply_len = len + 1;
}

static void status(slot_t *s, uint8_t code) { answer(s, &code, 1); }

static void app_command(slot_t *s, int u, const uint8_t *p, uint32_t n)
{
    uint8_t out[256] = {0};
    unit_t *unit = &units[u];
    switch (p[0]) {
    case 0x01: /* data report: marker, firmware version, bootloader version, command header at 16 */
        out[0] = faulty(u, "firmware") ? 0 : MARKER;
        memcpy(out + 1, unit->version, 4);
        out[5] = 1; out[6] = 2;
        for (int i = 0; i < 16; i++) out[16 + i] = header_byte(u, i);
        answer(s, out, faulty(u, "header") ? 16 : 32);
        break;
    case 0x02: /* flash: the unit's own command header restarts it in bootloader mode, silently */
        if (n == 17 && !faulty(u, "flash")) {
            int same = 1;
            for (int i = 0; i < 16; i++) same &= p[1 + i] == header_byte(u, i);
            if (same) { unit->boot = 1; break; }
        }
        status(s, 15);
        break;
    case 0x03: { /* read block: the header below 0x1000, sections above */
        uint32_t address = n >= 5 ? le32(p + 1) : 0;
        for (int i = 0; i < 256; i++) out[i] = (uint8_t)(address + i * 3);
        if (address < 0x1000) { out[0] = 0x21; out[1] = DEVICE_TYPE; }
        answer(s, out, address < 0x1000 && faulty(u, "header") ? 100 : 256);
        break;
    }
    case 0x04: /* recovery image */
        save(u, "recovery", p + 1, n - 1);
        status(s, 0);
        break;
    default:
        status(s, 1);
    }
}

static void boot_command(slot_t *s, int u, const uint8_t *p, uint32_t n)
{
    unit_t *unit = &units[u];
    uint32_t sum = 0;
    switch (p[0]) {
    case 0x10: { /* enter: optional erase; the reply carries the key, most significant byte first */
        uint32_t key = unit_key(u);
        uint8_t out[5] = {0, key >> 24, key >> 16, key >> 8, key};
        unit->keyed = unit->unlocked = 0;
        if (n > 1 && p[1]) { unit->image_len = 0; save(u, "bin", unit->image, 0); }
        answer(s, out, 5);
        break;
    }
    case 0x11:
        unit->keyed = n >= 5 && be32(p + 1) == unit_key(u);
        status(s, unit->keyed ? 0 : 7);
        break;
    case 0x12:
        unit->unlocked = unit->keyed && n >= 3 && p[1] == 0x55 && p[2] == 0xAA;
        status(s, unit->unlocked ? 0 : 7);
        break;
    case 0x13: /* block: flag 1 stores it */
        if (!unit->unlocked || n < 2 || unit->image_len + n - 2 > IMAGE_MAX) { status(s, 18); break; }
        if (p[1]) {
            memcpy(unit->image + unit->image_len, p + 2, n - 2);
            unit->image_len += n - 2;
            save(u, "bin", unit->image, unit->image_len);
        }
        status(s, 0);
        break;
    case 0x14: /* verify: the sum of the stored bytes against the host's */
        for (size_t i = 0; i < unit->image_len; i++) sum += unit->image[i];
        status(s, n >= 5 && unit->image_len > 0 && le32(p + 1) == sum ? 0 : 18);
        break;
    case 0x15: /* reset: back to application mode with the image's version, silently */
        if (unit->image_len >= 4) memcpy(unit->version, unit->image, 4);
        unit->boot = 0;
        break;
    default:
        status(s, 1);
    }
}

/* The slot of an open handle whose unit is still attached in the mode it was opened in. */
static slot_t *open_slot(intptr_t handle)
{
    intptr_t i = handle - HANDLE_BASE;
    if (i < 0 || i >= SLOTS) return NULL;
    slot_t *s = &slots[i];
    return s->unit < unit_count() && units[s->unit].boot == s->boot ? s : NULL;
}

void HidD_GetHidGuid(uint8_t *guid) { memcpy(guid, hid_guid, 16); }

uint8_t HidD_GetAttributes(intptr_t handle, uint8_t *attributes)
{
    pthread_mutex_lock(&lock);
    sync_state();
    slot_t *s = open_slot(handle);
    if (s) {
        uint16_t ids[3] = {faulty(s->unit, "vendor") ? OTHER_VENDOR : VENDOR, units[s->unit].boot ? BOOT_PID : APP_PID,
                           (uint16_t)(units[s->unit].version[0] << 8 | units[s->unit].version[1])};
        memcpy(attributes + 4, ids, sizeof ids);
    }
    pthread_mutex_unlock(&lock);
    return s != NULL;
}

void *SetupDiGetClassDevsA(const void *guid, const char *enumerator, void *parent, uint32_t flags)
{
    return (void *)hid_guid;
}

/* Interface number index of the list: its number is kept in the interface data's flags field. */
int SetupDiEnumDeviceInterfaces(void *set, void *info, const void *guid, uint32_t index, uint8_t *data)
{
    memcpy(data + 20, &index, 4);
    return index < (uint32_t)unit_count();
}

/* Writes the interface's device path after the detail structure's 4-byte cbSize. */
int SetupDiGetDeviceInterfaceDetailA(void *set, const uint8_t *data, char *detail, uint32_t size, uint32_t *required, void *info)
{
    uint32_t index;
    memcpy(&index, data + 20, 4);
    pthread_mutex_lock(&lock);
    sync_state();
    unit_path((int)index, detail + 4, size - 4);
    pthread_mutex_unlock(&lock);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set) { return 1; }

intptr_t CreateFileA(const char *path, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                     uint32_t flags, void *template_file)
{
    intptr_t handle = -1;
    char own[128];
    pthread_mutex_lock(&lock);
    sync_state();
    for (int u = 0; u < unit_count() && handle < 0; u++) {
        unit_path(u, own, sizeof own);
        if (strcmp(path, own) == 0) {
            int i = next_slot++ % SLOTS;
            slots[i].unit = u;
            slots[i].boot = units[u].boot;
            slots[i].reply_len = 0;
            handle = HANDLE_BASE + i;
        }
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int WriteFile(intptr_t handle, const uint8_t *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    pthread_mutex_lock(&lock);
    sync_state();
    slot_t *s = open_slot(handle);
    if (s && count >= 2) {
        s->reply_len = 0;
        if (units[s->unit].boot) boot_command(s, s->unit, buffer + 1, count - 1);
        else app_command(s, s->unit, buffer + 1, count - 1);
        *written = count;
    }
    pthread_mutex_unlock(&lock);
    return s != NULL;
}

int ReadFile(intptr_t handle, uint8_t *buffer, uint32_t count, uint32_t *read, void *overlapped)
{
    pthread_mutex_lock(&lock);
    intptr_t i = handle - HANDLE_BASE;
    slot_t *s = i >= 0 && i < SLOTS ? &slots[i] : NULL;
    *read = 0;
    if (s) {
        *read = s->reply_len < count ? s->reply_len : count;
        memcpy(buffer, s->reply, *read);
        s->reply_len = 0;
    }
    pthread_mutex_unlock(&lock);
    return s != NULL;
}
