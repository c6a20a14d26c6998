/* Stand-in for user32.dll's keyboard output (MapVirtualKey, keybd_event): remembers
   which keys the script holds down so the host can check them. */
#include <stdint.h>
#include <string.h>

#define KEYEVENTF_KEYUP 2

static int down[256];
static unsigned char scan_of[256];

unsigned MapVirtualKey(unsigned code, unsigned mapType)
{
    /* US keyboard, scan code set 1. */
    static const unsigned char letters[26] = {
        0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32,
        0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C
    };
    static const unsigned char digits[10] = {
        0x0B, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A
    };
    static const unsigned char fkeys[12] = {
        0x3B, 0x3C, 0x3D, 0x3E, 0x3F, 0x40, 0x41, 0x42, 0x43, 0x44, 0x57, 0x58
    };
    if (mapType != 0)
        return 0;
    if (code >= 0x41 && code <= 0x5A)
        return letters[code - 0x41];
    if (code >= 0x30 && code <= 0x39)
        return digits[code - 0x30];
    if (code >= 0x70 && code <= 0x7B)
        return fkeys[code - 0x70];
    switch (code) {
    case 0x20: return 0x39;  /* Space */
    case 0x0D: return 0x1C;  /* Enter */
    case 0x1B: return 0x01;  /* Escape */
    case 0x09: return 0x0F;  /* Tab */
    case 0x08: return 0x0E;  /* Backspace */
    case 0x10: return 0x2A;  /* Shift (left) */
    case 0x11: return 0x1D;  /* Control */
    case 0x12: return 0x38;  /* Alt */
    case 0x25: return 0x4B;  /* Left */
    case 0x26: return 0x48;  /* Up */
    case 0x27: return 0x4D;  /* Right */
    case 0x28: return 0x50;  /* Down */
    default:   return 0;
    }
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra)
{
    (void)extra;
    if (flags & KEYEVENTF_KEYUP) {
        down[vk] = 0;
    } else {
        down[vk] = 1;
        scan_of[vk] = scan;
    }
}

int key_state(int vk)
{
    if (vk < 0 || vk > 255 || !down[vk])
        return 0;
    return 0x100 | scan_of[vk];
}

void keys_reset(void)
{
    memset(down, 0, sizeof down);
    memset(scan_of, 0, sizeof scan_of);
}
