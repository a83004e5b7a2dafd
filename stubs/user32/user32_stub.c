/*
 * Stand-in for Windows' user32.dll (Raw Input, key state, keyboard layouts) and for the barcode
 * scanner itself, for running the sender under Mono on Linux. The sender's App.config maps
 * user32.dll to this library (libscanrepeater_user32.so) through a dllmap for non-Windows systems.
 *
 * Two virtual keyboards are presented: 1, a barcode scanner, and 2, an ordinary keyboard. When
 * the environment variable SCAN_REPEATER_FEED names a FIFO, each line written to it,
 * "<keyboard number> <keys>", becomes key-down and key-up packets of that keyboard: US-layout
 * characters (Shift held around shifted ones) and {ENTER}, {TAB}, {ESC}, {BACK}. Each packet is
 * posted to the registered window as WM_INPUT through Mono's X11 driver, which turns a
 * ClientMessage of type _SWF_PostMessageAtom into a posted message.
 */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WM_INPUT 0x00FF
#define RID_INPUT 0x10000003u
#define RIDI_DEVICENAME 0x20000007u
#define RIM_TYPEKEYBOARD 1u
#define RING 1024
#define HKL_US ((void *)(uintptr_t)0x04090409)
#define HKL_RU ((void *)(uintptr_t)0x04190419)

typedef struct { uint16_t usage_page, usage; uint32_t flags; void *target; } RAWINPUTDEVICE;
typedef struct { void *device; uint32_t type; } RAWINPUTDEVICELIST;
typedef struct { uint32_t type, size; void *device; uintptr_t wparam; } RAWINPUTHEADER;
typedef struct { uint16_t make_code, flags, reserved, vkey; uint32_t message, extra; } RAWKEYBOARD;
typedef struct { RAWINPUTHEADER header; RAWKEYBOARD keyboard; } RAWINPUT;

static const char *device_names[2] = {
    "\\\\?\\HID#VID_0C2E&PID_0B61&MI_00#7&1f0e&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91e6bf6}",
    "\\\\?\\HID#VID_046D&PID_C31C&MI_00#7&2a3b&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91e6bf6}",
};
#define DEVICE_HANDLE(i) ((void *)(uintptr_t)(0x1001 + (i)))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned long target_window;
static int feed_started;
static uint64_t next_packet = 1;
static struct { uint64_t id; RAWINPUT input; } ring[RING];
static unsigned char key_down[256], key_toggled[256];

/* US layout: the unshifted and shifted character of each key that types one. */
static const struct { uint16_t vkey; char normal, shifted; } us_keys[] = {
    {0x20, ' ', ' '}, {0xBA, ';', ':'}, {0xBB, '=', '+'}, {0xBC, ',', '<'}, {0xBD, '-', '_'},
    {0xBE, '.', '>'}, {0xBF, '/', '?'}, {0xC0, '`', '~'}, {0xDB, '[', '{'}, {0xDC, '\\', '|'},
    {0xDD, ']', '}'}, {0xDE, '\'', '"'}, {0x6A, '*', '*'}, {0x6B, '+', '+'}, {0x6D, '-', '-'},
    {0x6E, '.', '.'}, {0x6F, '/', '/'},
};
static const char us_shifted_digits[] = ")!@#$%^&*(";

/* Russian layout (UTF-16): letters on the Latin keys A..Z, then the OEM keys. */
static const uint16_t ru_letters[26] = {
    0x0444, 0x0438, 0x0441, 0x0432, 0x0443, 0x0430, 0x043F, 0x0440, 0x0448, 0x043E, 0x043B, 0x0434, 0x044C,
    0x0442, 0x0449, 0x0437, 0x0439, 0x043A, 0x044B, 0x0435, 0x0433, 0x043C, 0x0446, 0x0447, 0x043D, 0x044F,
};
static const struct { uint16_t vkey, normal, shifted; int letter; } ru_keys[] = {
    {0x20, ' ', ' ', 0}, {0xBA, 0x0436, 0x0416, 1}, {0xBB, '=', '+', 0}, {0xBC, 0x0431, 0x0411, 1},
    {0xBD, '-', '_', 0}, {0xBE, 0x044E, 0x042E, 1}, {0xBF, '.', ',', 0}, {0xC0, 0x0451, 0x0401, 1},
    {0xDB, 0x0445, 0x0425, 1}, {0xDC, '\\', '/', 0}, {0xDD, 0x044A, 0x042A, 1}, {0xDE, 0x044D, 0x042D, 1},
    {0x6A, '*', '*', 0}, {0x6B, '+', '+', 0}, {0x6D, '-', '-', 0}, {0x6E, '.', '.', 0}, {0x6F, '/', '/', 0},
};
static const uint16_t ru_shifted_digits[10] = {')', '!', '"', 0x2116, ';', '%', ':', '?', '*', '('};

static void post_key(Display *display, Atom post_atom, int keyboard, uint16_t vkey, int up)
{
    uint64_t id;
    pthread_mutex_lock(&lock);
    id = next_packet++;
    RAWINPUT *input = &ring[id % RING].input;
    ring[id % RING].id = id;
    memset(input, 0, sizeof *input);
    input->header.type = RIM_TYPEKEYBOARD;
    input->header.size = sizeof(RAWINPUT);
    input->header.device = DEVICE_HANDLE(keyboard - 1);
    input->header.wparam = 1;
    input->keyboard.vkey = vkey;
    input->keyboard.flags = up ? 1 : 0;
    input->keyboard.message = up ? 0x0101 : 0x0100;
    if (!up && !key_down[vkey]) key_toggled[vkey] ^= 1;
    key_down[vkey] = !up;
    unsigned long window = target_window;
    pthread_mutex_unlock(&lock);

    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = post_atom;
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)window;
    event.xclient.data.l[1] = WM_INPUT;
    event.xclient.data.l[2] = 1;
    event.xclient.data.l[3] = (long)id;
    XSendEvent(display, window, False, NoEventMask, &event);
    XFlush(display);
}

/* Finds the US key for a character: its virtual key and whether Shift is needed. */
static int us_key_for(char c, uint16_t *vkey, int *shift)
{
    *shift = 0;
    if (c >= 'a' && c <= 'z') { *vkey = 0x41 + (c - 'a'); return 1; }
    if (c >= 'A' && c <= 'Z') { *vkey = 0x41 + (c - 'A'); *shift = 1; return 1; }
    if (c >= '0' && c <= '9') { *vkey = 0x30 + (c - '0'); return 1; }
    const char *digit = strchr(us_shifted_digits, c);
    if (c && digit) { *vkey = 0x30 + (uint16_t)(digit - us_shifted_digits); *shift = 1; return 1; }
    for (size_t i = 0; i < sizeof us_keys / sizeof us_keys[0]; i++) {
        if (us_keys[i].normal == c) { *vkey = us_keys[i].vkey; return 1; }
        if (us_keys[i].shifted == c) { *vkey = us_keys[i].vkey; *shift = 1; return 1; }
    }
    return 0;
}

static void feed_line(Display *display, Atom post_atom, const char *line)
{
    char *end;
    long keyboard = strtol(line, &end, 10);
    if (end == line || (keyboard != 1 && keyboard != 2) || *end != ' ') {
        fprintf(stderr, "user32 stub: ignored feed line: %s\n", line);
        return;
    }
    static const struct { const char *name; uint16_t vkey; } named[] = {
        {"{ENTER}", 0x0D}, {"{TAB}", 0x09}, {"{ESC}", 0x1B}, {"{BACK}", 0x08},
    };
    for (const char *p = end + 1; *p && *p != '\n' && *p != '\r';) {
        uint16_t vkey = 0;
        int shift = 0, matched = 0;
        for (size_t i = 0; i < sizeof named / sizeof named[0]; i++) {
            size_t length = strlen(named[i].name);
            if (strncmp(p, named[i].name, length) == 0) { vkey = named[i].vkey; p += length; matched = 1; break; }
        }
        if (!matched) {
            if (!us_key_for(*p, &vkey, &shift)) { fprintf(stderr, "user32 stub: no key for '%c'\n", *p); p++; continue; }
            p++;
        }
        if (shift) post_key(display, post_atom, (int)keyboard, 0x10, 0);
        post_key(display, post_atom, (int)keyboard, vkey, 0);
        post_key(display, post_atom, (int)keyboard, vkey, 1);
        if (shift) post_key(display, post_atom, (int)keyboard, 0x10, 1);
    }
}

static void *feed_thread(void *path)
{
    Display *display = XOpenDisplay(NULL);
    if (!display) { fprintf(stderr, "user32 stub: no X display for the scanner feed\n"); return NULL; }
    Atom post_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    char line[4096];
    for (;;) {
        FILE *feed = fopen((const char *)path, "r");
        if (!feed) { perror("user32 stub: scanner feed"); return NULL; }
        while (fgets(line, sizeof line, feed)) feed_line(display, post_atom, line);
        fclose(feed);
    }
}

int RegisterRawInputDevices(const RAWINPUTDEVICE *devices, uint32_t count, uint32_t size)
{
    if (!devices || count == 0 || size != sizeof(RAWINPUTDEVICE)) return 0;
    pthread_mutex_lock(&lock);
    target_window = (unsigned long)(uintptr_t)devices[0].target;
    int start = !feed_started && getenv("SCAN_REPEATER_FEED");
    feed_started |= start;
    pthread_mutex_unlock(&lock);
    if (start) {
        pthread_t thread;
        pthread_create(&thread, NULL, feed_thread, getenv("SCAN_REPEATER_FEED"));
        pthread_detach(thread);
    }
    return 1;
}

uint32_t GetRawInputData(void *handle, uint32_t command, void *data, uint32_t *size, uint32_t header_size)
{
    uint64_t id = (uint64_t)(uintptr_t)handle;
    if (command != RID_INPUT || header_size != sizeof(RAWINPUTHEADER) || !size) return (uint32_t)-1;
    if (!data) { *size = sizeof(RAWINPUT); return 0; }
    if (*size < sizeof(RAWINPUT)) return (uint32_t)-1;
    pthread_mutex_lock(&lock);
    int found = id != 0 && ring[id % RING].id == id;
    if (found) memcpy(data, &ring[id % RING].input, sizeof(RAWINPUT));
    pthread_mutex_unlock(&lock);
    return found ? sizeof(RAWINPUT) : (uint32_t)-1;
}

uint32_t GetRawInputDeviceList(RAWINPUTDEVICELIST *list, uint32_t *count, uint32_t size)
{
    if (!count || size != sizeof(RAWINPUTDEVICELIST)) return (uint32_t)-1;
    if (!list) { *count = 2; return 0; }
    if (*count < 2) { *count = 2; return (uint32_t)-1; }
    for (int i = 0; i < 2; i++) { list[i].device = DEVICE_HANDLE(i); list[i].type = RIM_TYPEKEYBOARD; }
    return 2;
}

/* RIDI_DEVICENAME sizes count UTF-16 characters, the terminating zero included. */
uint32_t GetRawInputDeviceInfoW(void *device, uint32_t command, uint16_t *data, uint32_t *size)
{
    uintptr_t index = (uintptr_t)device - 0x1001;
    if (command != RIDI_DEVICENAME || index > 1 || !size) return (uint32_t)-1;
    uint32_t needed = (uint32_t)strlen(device_names[index]) + 1;
    if (!data) { *size = needed; return 0; }
    if (*size < needed) { *size = needed; return (uint32_t)-1; }
    for (uint32_t i = 0; i < needed; i++) data[i] = (uint16_t)(unsigned char)device_names[index][i];
    return needed;
}

uint32_t GetRawInputDeviceInfo(void *device, uint32_t command, uint16_t *data, uint32_t *size)
{
    return GetRawInputDeviceInfoW(device, command, data, size);
}

int16_t GetKeyState(int vkey)
{
    if (vkey < 0 || vkey > 255) return 0;
    pthread_mutex_lock(&lock);
    int16_t state = (int16_t)((key_down[vkey] ? 0x8000 : 0) | key_toggled[vkey]);
    pthread_mutex_unlock(&lock);
    return state;
}

void *GetKeyboardLayout(uint32_t thread)
{
    (void)thread;
    return HKL_US;
}

void *LoadKeyboardLayoutW(const uint16_t *id, uint32_t flags)
{
    (void)flags;
    char text[9] = {0};
    for (int i = 0; id && i < 8 && id[i]; i++) text[i] = (char)id[i];
    if (strcmp(text, "00000409") == 0) return HKL_US;
    if (strcmp(text, "00000419") == 0) return HKL_RU;
    return NULL;
}

void *LoadKeyboardLayout(const uint16_t *id, uint32_t flags)
{
    return LoadKeyboardLayoutW(id, flags);
}

/* The character a key types in a layout, Shift and Caps Lock applied; 0 for none. */
static uint16_t layout_char(uint32_t vkey, int shift, int caps, int russian)
{
    switch (vkey) {
    case 0x08: return '\b';
    case 0x09: return '\t';
    case 0x0D: return '\r';
    case 0x1B: return 0x1B;
    }
    if (vkey >= 0x60 && vkey <= 0x69) return (uint16_t)('0' + (vkey - 0x60));
    if (vkey >= 0x30 && vkey <= 0x39)
        return shift ? (russian ? ru_shifted_digits[vkey - 0x30] : (uint16_t)us_shifted_digits[vkey - 0x30]) : (uint16_t)vkey;
    if (vkey >= 0x41 && vkey <= 0x5A) {
        int upper = shift ^ caps;
        if (russian) return (uint16_t)(ru_letters[vkey - 0x41] - (upper ? 0x20 : 0));
        return (uint16_t)(upper ? vkey : vkey + 0x20);
    }
    if (russian) {
        for (size_t i = 0; i < sizeof ru_keys / sizeof ru_keys[0]; i++)
            if (ru_keys[i].vkey == vkey) return (shift ^ (caps && ru_keys[i].letter)) ? ru_keys[i].shifted : ru_keys[i].normal;
    } else {
        for (size_t i = 0; i < sizeof us_keys / sizeof us_keys[0]; i++)
            if (us_keys[i].vkey == vkey) return (uint16_t)(shift ? us_keys[i].shifted : us_keys[i].normal);
    }
    return 0;
}

int ToUnicodeEx(uint32_t vkey, uint32_t scan_code, const unsigned char *state, uint16_t *buffer, int size,
                uint32_t flags, void *layout)
{
    (void)scan_code; (void)flags;
    if (!state || !buffer || size < 1 || vkey > 255) return 0;
    int shift = ((state[0x10] | state[0xA0] | state[0xA1]) & 0x80) != 0;
    int caps = (state[0x14] & 0x01) != 0;
    uint16_t c = layout_char(vkey, shift, caps, layout == HKL_RU);
    if (!c) return 0;
    buffer[0] = c;
    if (size > 1) buffer[1] = 0;
    return 1;
}
