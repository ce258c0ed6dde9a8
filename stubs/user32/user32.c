/* Stand-in for user32.dll's display functions, EnumDisplaySettings and ChangeDisplaySettingsEx,
   as Resolution.cs calls them: there is no Windows display here. It keeps a short list of display
   modes and which one is current. Mono loads it for DllImport("user32.dll") as libuser32.so. */
#include <string.h>

#define ENUM_CURRENT_SETTINGS 0xFFFFFFFFu
#define CDS_UPDATEREGISTRY 0x01
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_BADMODE -2
#define DM_BITSPERPEL 0x00040000
#define DM_PELSWIDTH 0x00080000
#define DM_PELSHEIGHT 0x00100000
#define DM_DISPLAYFREQUENCY 0x00400000

/* The Win32 DEVMODEA layout, 156 bytes. */
typedef struct {
    char dmDeviceName[32];
    unsigned short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    unsigned int dmFields;
    int dmPositionX, dmPositionY;
    unsigned int dmDisplayOrientation, dmDisplayFixedOutput;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    unsigned short dmLogPixels;
    unsigned int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    unsigned int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    unsigned int dmPanningWidth, dmPanningHeight;
} DEVMODEA;

static const struct { unsigned int width, height, bits, frequency; } modes[] = {
    { 1024, 768, 32, 60 },
    { 1280, 720, 32, 60 },
    { 1366, 768, 32, 60 },
    { 1600, 900, 32, 60 },
    { 1920, 1080, 32, 60 },
};
static const unsigned int mode_count = sizeof modes / sizeof modes[0];
static unsigned int current = 4;

int EnumDisplaySettings(const char *device, unsigned int mode, DEVMODEA *dm)
{
    unsigned int i = mode == ENUM_CURRENT_SETTINGS ? current : mode;
    (void)device;
    /* As in Windows, the caller must set dmSize to say which DEVMODE layout it passes. */
    if (i >= mode_count || dm->dmSize != sizeof *dm)
        return 0;
    strncpy(dm->dmDeviceName, "DISPLAY1", sizeof dm->dmDeviceName);
    dm->dmFields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
    dm->dmBitsPerPel = modes[i].bits;
    dm->dmPelsWidth = modes[i].width;
    dm->dmPelsHeight = modes[i].height;
    dm->dmDisplayFrequency = modes[i].frequency;
    return 1;
}

/* A listed width and height is a good mode; with CDS_UPDATEREGISTRY it becomes the current one. */
int ChangeDisplaySettingsEx(const char *device, DEVMODEA *dm, void *hwnd, unsigned int flags, void *param)
{
    unsigned int i;
    (void)device; (void)hwnd; (void)param;
    for (i = 0; i < mode_count; i++) {
        if (modes[i].width == dm->dmPelsWidth && modes[i].height == dm->dmPelsHeight) {
            if (flags & CDS_UPDATEREGISTRY)
                current = i;
            return DISP_CHANGE_SUCCESSFUL;
        }
    }
    return DISP_CHANGE_BADMODE;
}
