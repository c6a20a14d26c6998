/* Stand-in for kernel32.dll's GetModuleHandle and VirtualProtect: a block of memory
   standing for the game's image, holding the original bytes at the two gearbox sites. */
#include <stddef.h>
#include <string.h>

#define IMAGE_BASE         0x400000
#define SITE1              (0xC7EEB9 - IMAGE_BASE)
#define SITE2              (0xC7EF01 - IMAGE_BASE)
#define IMAGE_SIZE         (SITE2 + 16)
#define PAGE_EXECUTE_READ  0x20

static unsigned char image[IMAGE_SIZE];
static int ready = 0;
static unsigned protection = PAGE_EXECUTE_READ;

void image_reset(void)
{
    static const unsigned char orig1[6] = { 0x0F, 0x8D, 0x84, 0x00, 0x00, 0x00 };
    static const unsigned char orig2[2] = { 0x7E, 0x40 };
    memcpy(image + SITE1, orig1, sizeof orig1);
    memcpy(image + SITE2, orig2, sizeof orig2);
    protection = PAGE_EXECUTE_READ;
    ready = 1;
}

void *GetModuleHandle(void *name)
{
    (void)name;
    if (!ready)
        image_reset();
    return image;
}

int VirtualProtect(void *addr, size_t size, unsigned newProt, unsigned *oldProt)
{
    (void)addr;
    (void)size;
    *oldProt = protection;
    protection = newProt;
    return 1;
}

