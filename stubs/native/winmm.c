/* Stand-in for winmm.dll's joystick calls: one USB wheel (joystick id 0) that the
   host can plug in or out and move. */
#include <stdint.h>
#include <string.h>

#define JOYERR_NOERROR   0
#define JOYERR_PARMS     165
#define JOYERR_UNPLUGGED 167

typedef struct {
    uint16_t wMid, wPid;
    uint16_t szPname[32];
    int32_t wXmin, wXmax, wYmin, wYmax, wZmin, wZmax, wNumButtons, wPeriodMin, wPeriodMax;
    int32_t wRmin, wRmax, wUmin, wUmax, wVmin, wVmax, wCaps, wMaxAxes, wNumAxes, wMaxButtons;
    uint16_t szRegKey[32];
    uint16_t szOEMVxD[260];
} JOYCAPSW;

typedef struct {
    int32_t dwSize, dwFlags;
    int32_t dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
    int32_t dwButtons, dwButtonNumber, dwPOV;
    int32_t dwReserved1, dwReserved2;
} JOYINFOEX;

static const int start_axes[6] = { 32768, 65535, 65535, 65535, 0, 0 };

static int plugged = 1;
static int axes[6] = { 32768, 65535, 65535, 65535, 0, 0 };
static int buttons = 0;
static int pov = 65535;

static int check(int id)
{
    if (id != 0)
        return JOYERR_PARMS;
    return plugged ? JOYERR_NOERROR : JOYERR_UNPLUGGED;
}

int joyGetNumDevs(void)
{
    return 16;
}

int joyGetDevCapsW(int id, void *caps, int size)
{
    static const char name[] = "Thrustmaster T248";
    JOYCAPSW c;
    int rc = check(id);
    if (rc != JOYERR_NOERROR)
        return rc;
    memset(&c, 0, sizeof c);
    c.wMid = 0x044F;
    c.wPid = 0xB696;
    for (int i = 0; name[i] != '\0'; i++)
        c.szPname[i] = (uint16_t)name[i];
    c.wXmax = c.wYmax = c.wZmax = c.wRmax = c.wUmax = c.wVmax = 65535;
    c.wNumButtons = 12;
    c.wMaxAxes = 6;
    c.wNumAxes = 6;
    c.wMaxButtons = 12;
    if (size < 0)
        size = 0;
    memcpy(caps, &c, (size_t)size < sizeof c ? (size_t)size : sizeof c);
    return JOYERR_NOERROR;
}

int joyGetPosEx(int id, void *info)
{
    JOYINFOEX *ji = info;
    int rc = check(id);
    if (rc != JOYERR_NOERROR)
        return rc;
    ji->dwXpos = axes[0];
    ji->dwYpos = axes[1];
    ji->dwZpos = axes[2];
    ji->dwRpos = axes[3];
    ji->dwUpos = axes[4];
    ji->dwVpos = axes[5];
    ji->dwButtons = buttons;
    ji->dwButtonNumber = __builtin_popcount((unsigned)buttons);
    ji->dwPOV = pov;
    ji->dwReserved1 = 0;
    ji->dwReserved2 = 0;
    return JOYERR_NOERROR;
}

void wheel_plug(int on)
{
    plugged = on != 0;
}

void wheel_axis(int index, int value)
{
    if (index >= 0 && index < 6)
        axes[index] = value;
}

void wheel_buttons(int mask)
{
    buttons = mask;
}

void wheel_pov(int hundredths)
{
    pov = hundredths;
}

void wheel_reset(void)
{
    plugged = 1;
    memcpy(axes, start_axes, sizeof axes);
    buttons = 0;
    pov = 65535;
}
