/* Stand-in for dinput8.dll: one force-feedback wheel (Thrustmaster T248) behind
   IDirectInput8W, IDirectInputDevice8W and IDirectInputEffect COM objects. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK                 0
#define E_NOTIMPL            ((int)0x80004001)
#define E_INVALIDARG         ((int)0x80070057)
#define REGDB_E_CLASSNOTREG  ((int)0x80040154)
#define DIPROP_FFGAIN        7
#define DIPROP_AUTOCENTER    9
#define DIEP_TYPESPECIFICPARAMS 0x00000100
#define DIEP_START           0x20000000

typedef void (*Slot)(void);
#define SLOT(f) ((Slot)(f))

typedef struct {
    uint32_t Data1;
    uint16_t Data2, Data3;
    uint8_t Data4[8];
} GUID;

typedef struct {
    uint32_t dwSize;
    GUID guidInstance;
    GUID guidProduct;
    uint32_t dwDevType;
    uint16_t tszInstanceName[260];
    uint16_t tszProductName[260];
    GUID guidFFDriver;
    uint16_t wUsagePage, wUsage;
} DIDEVICEINSTANCEW;

typedef struct {
    uint32_t dwSize;
    GUID guidType;
    uint32_t dwOfs, dwType, dwFlags;
    uint16_t tszName[260];
    uint32_t dwFFMaxForce, dwFFForceResolution;
    uint16_t wCollectionNumber, wDesignatorIndex, wUsagePage, wUsage;
    uint32_t dwDimension;
    uint16_t wExponent, wReportId;
} DIDEVICEOBJECTINSTANCEW;

typedef struct {
    uint32_t dwSize, dwHeaderSize, dwObj, dwHow;
    uint32_t dwData;
} DIPROPDWORD;

typedef struct {
    uint32_t dwSize, dwFlags, dwDuration, dwSamplePeriod, dwGain;
    uint32_t dwTriggerButton, dwTriggerRepeatInterval, cAxes;
    uint32_t *rgdwAxes;
    int32_t *rglDirection;
    void *lpEnvelope;
    uint32_t cbTypeSpecificParams;
    void *lpvTypeSpecificParams;
    uint32_t dwStartDelay;
} DIEFFECT;

/* Every object starts with its vtable and reference count. */
typedef struct {
    const Slot *vtbl;
    int refs;
} Object;

typedef struct {
    Object base;
    int playing;
} Effect;

/* Module-wide state the host reads through dinput8_state. */
static int magnitude, updates, devices, acquired, playing, last_command, gain, autocenter;

static const GUID instance_guid = {
    0x5448E7A0, 0x3F1C, 0x11EE, { 0x80, 0x01, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00 }
};
static const GUID product_guid = {
    0xB696044F, 0x0000, 0x0000, { 0x00, 0x00, 'P', 'I', 'D', 'V', 'I', 'D' }
};

static void put_name(uint16_t *dst, const char *src)
{
    for (int i = 0; src[i] != '\0'; i++)
        dst[i] = (uint16_t)src[i];
}

static int read_magnitude(const DIEFFECT *eff)
{
    if (eff->cbTypeSpecificParams >= 4)
        magnitude = *(const int32_t *)eff->lpvTypeSpecificParams;
    return magnitude;
}

static int not_impl(void)
{
    return E_NOTIMPL;
}

/* Slots that succeed with nothing to do. */
static int ok(void)
{
    return S_OK;
}

static int add_ref(Object *self)
{
    return ++self->refs;
}

/* Release of the DirectInput object and of effects; the device has its own. */
static int release(Object *self)
{
    int refs = --self->refs;
    if (refs == 0)
        free(self);
    return refs;
}

/* ---- IDirectInputEffect ---- */


static int effect_set_parameters(Effect *self, DIEFFECT *eff, int flags)
{
    if (flags & DIEP_TYPESPECIFICPARAMS)
        read_magnitude(eff);
    if (flags & DIEP_START)
        self->playing = playing = 1;
    updates++;
    return S_OK;
}

static int effect_start(Effect *self, int iterations, int flags)
{
    (void)iterations;
    (void)flags;
    self->playing = playing = 1;
    return S_OK;
}

static int effect_stop(Effect *self)
{
    self->playing = playing = 0;
    return S_OK;
}

static int effect_get_status(Effect *self, int *status)
{
    *status = self->playing;
    return S_OK;
}

static const Slot effect_vtbl[13] = {
    SLOT(not_impl), SLOT(add_ref), SLOT(release),
    SLOT(not_impl), SLOT(not_impl), SLOT(not_impl),          /* Initialize, GetEffectGuid, GetParameters */
    SLOT(effect_set_parameters), SLOT(effect_start), SLOT(effect_stop),
    SLOT(effect_get_status), SLOT(ok), SLOT(ok), /* GetEffectStatus, Download, Unload */
    SLOT(not_impl)                                           /* Escape */
};

/* ---- IDirectInputDevice8W ---- */

static int device_release(Object *self)
{
    int refs = --self->refs;
    if (refs == 0) {
        free(self);
        if (--devices == 0)
            acquired = 0;
    }
    return refs;
}

static int device_set_property(Object *self, void *prop, DIPROPDWORD *header)
{
    (void)self;
    if ((uintptr_t)prop == DIPROP_FFGAIN)
        gain = (int)header->dwData;
    else if ((uintptr_t)prop == DIPROP_AUTOCENTER)
        autocenter = (int)header->dwData;
    return S_OK;
}

static int device_acquire(Object *self)
{
    (void)self;
    acquired = 1;
    return S_OK;
}

static int device_unacquire(Object *self)
{
    (void)self;
    acquired = 0;
    return S_OK;
}

static int device_get_state(Object *self, int cb, void *data)
{
    (void)self;
    memset(data, 0, (size_t)cb);
    return S_OK;
}

static int device_set_cooperative_level(Object *self, void *hwnd, int flags)
{
    (void)self;
    (void)flags;
    return hwnd == NULL ? E_INVALIDARG : S_OK;
}

static int device_get_object_info(Object *self, DIDEVICEOBJECTINSTANCEW *info, int obj, int how)
{
    (void)self;
    (void)obj;
    (void)how;
    info->dwType = 0x01000002;   /* DIDFT_FFACTUATOR | DIDFT_ABSAXIS */
    info->dwFlags = 1;           /* DIDOI_FFACTUATOR */
    put_name(info->tszName, "X Axis");
    info->dwFFMaxForce = 10000;
    return S_OK;
}

static int device_create_effect(Object *self, const GUID *guid, DIEFFECT *eff, void **effect, void *outer)
{
    Effect *e = calloc(1, sizeof *e);
    (void)self;
    (void)guid;
    (void)outer;
    e->base.vtbl = effect_vtbl;
    e->base.refs = 1;
    read_magnitude(eff);
    *effect = e;
    return S_OK;
}

static int device_get_ff_state(Object *self, int *state)
{
    (void)self;
    *state = 0x10 | 0x40;        /* DIGFFS_ACTUATORSON | DIGFFS_POWERON */
    return S_OK;
}

static int device_send_ff_command(Object *self, int cmd)
{
    (void)self;
    last_command = cmd;
    return S_OK;
}

static const Slot device_vtbl[32] = {
    SLOT(not_impl), SLOT(add_ref), SLOT(device_release),
    SLOT(not_impl), SLOT(not_impl), SLOT(not_impl),          /* GetCapabilities, EnumObjects, GetProperty */
    SLOT(device_set_property), SLOT(device_acquire), SLOT(device_unacquire),
    SLOT(device_get_state), SLOT(not_impl),                  /* GetDeviceState, GetDeviceData */
    SLOT(ok), SLOT(not_impl),                                /* SetDataFormat, SetEventNotification */
    SLOT(device_set_cooperative_level), SLOT(device_get_object_info),
    SLOT(not_impl), SLOT(not_impl), SLOT(not_impl),          /* GetDeviceInfo, RunControlPanel, Initialize */
    SLOT(device_create_effect), SLOT(not_impl), SLOT(not_impl), /* CreateEffect, EnumEffects, GetEffectInfo */
    SLOT(device_get_ff_state), SLOT(device_send_ff_command),
    SLOT(not_impl), SLOT(not_impl),                          /* EnumCreatedEffectObjects, Escape */
    SLOT(ok),                                                /* Poll */
    SLOT(not_impl), SLOT(not_impl), SLOT(not_impl),          /* SendDeviceData .. GetImageInfo */
    SLOT(not_impl), SLOT(not_impl), SLOT(not_impl)
};

/* ---- IDirectInput8W ---- */

static int di_create_device(Object *self, const GUID *guid, void **dev, void *outer)
{
    Object *d;
    (void)self;
    (void)outer;
    *dev = NULL;
    if (memcmp(guid, &instance_guid, sizeof instance_guid) != 0)
        return REGDB_E_CLASSNOTREG;
    d = calloc(1, sizeof *d);
    d->vtbl = device_vtbl;
    d->refs = 1;
    devices++;
    *dev = d;
    return S_OK;
}

static int di_enum_devices(Object *self, int devType, int (*cb)(void *ddi, void *ref), void *ref, int flags)
{
    DIDEVICEINSTANCEW ddi;
    (void)self;
    (void)devType;
    (void)flags;
    memset(&ddi, 0, sizeof ddi);
    ddi.dwSize = sizeof ddi;
    ddi.guidInstance = instance_guid;
    ddi.guidProduct = product_guid;
    ddi.dwDevType = 0x00010318;  /* HID driving device, dual pedals */
    put_name(ddi.tszInstanceName, "Thrustmaster T248");
    put_name(ddi.tszProductName, "Thrustmaster T248");
    ddi.wUsagePage = 1;
    ddi.wUsage = 4;
    cb(&ddi, ref);
    return S_OK;
}

static const Slot di_vtbl[11] = {
    SLOT(not_impl), SLOT(add_ref), SLOT(release),
    SLOT(di_create_device), SLOT(di_enum_devices),
    SLOT(not_impl), SLOT(not_impl), SLOT(not_impl),          /* GetDeviceStatus, RunControlPanel, Initialize */
    SLOT(not_impl), SLOT(not_impl), SLOT(not_impl)           /* FindDevice, EnumDevicesBySemantics, ConfigureDevices */
};

int DirectInput8Create(void *hinst, int version, void *riid, void **out, void *outer)
{
    Object *di = calloc(1, sizeof *di);
    (void)hinst;
    (void)version;
    (void)riid;
    (void)outer;
    di->vtbl = di_vtbl;
    di->refs = 1;
    *out = di;
    return S_OK;
}

/* ---- host-facing ---- */

int dinput8_state(int *out, int n)
{
    int values[8] = { magnitude, updates, devices > 0, acquired, playing, last_command, gain, autocenter };
    if (n > 8)
        n = 8;
    for (int i = 0; i < n; i++)
        out[i] = values[i];
    return n < 0 ? 0 : n;
}

void dinput8_reset(void)
{
    magnitude = 0;
    updates = 0;
    last_command = 0;
    gain = 0;
    autocenter = 0;
}
