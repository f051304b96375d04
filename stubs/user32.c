/*
 * Stand-in for Windows' user32.dll, built as libuser32.so, so that D3DView's User32 class runs
 * on Linux. It holds only the four functions D3DView calls and answers them from the X display
 * in $DISPLAY through Xlib: each X screen is one display device, and the pointer is read from
 * the default screen's root window. With no X display, the enumeration is empty and the calls
 * return false.
 */
#include <stdio.h>
#include <string.h>
#include <X11/Xlib.h>

/* The ANSI structures as D3DView marshals them. */
typedef struct
{
	int cb;
	char DeviceName[32];
	char DeviceString[128];
	int StateFlags;
	char DeviceID[128];
	char DeviceKey[128];
} DISPLAY_DEVICE;

typedef struct
{
	char head[44];
	int dmPositionX;
	int dmPositionY;
	char middle[56];
	int dmPelsWidth;
	int dmPelsHeight;
	char tail[40];
} DEVMODE;

typedef struct
{
	int x;
	int y;
} POINT;

#define DISPLAY_DEVICE_ATTACHED_TO_DESKTOP 0x1
#define DISPLAY_DEVICE_PRIMARY_DEVICE 0x4

/*
 * One connection, opened on first use and kept: Xvfb resets when its last client leaves, and a
 * connection opened during that reset fails.
 */
static Display *OpenDisplay(void)
{
	static Display *display;
	if (display == NULL)
		display = XOpenDisplay(NULL);
	return display;
}

/* Names screen n of the display as the display name with the screen number, e.g. ":99.1". */
static void ScreenName(Display *display, int n, char *name, size_t size)
{
	char base[256];
	char *colon, *dot;
	snprintf(base, sizeof base, "%s", DisplayString(display));
	colon = strrchr(base, ':');
	dot = colon ? strchr(colon, '.') : NULL;
	if (dot)
		*dot = '\0';
	snprintf(name, size, "%s.%d", base, n);
}

int EnumDisplayDevices(const char *device, unsigned int n, DISPLAY_DEVICE *dd, unsigned int flags)
{
	Display *display = OpenDisplay();
	int found = display != NULL && n < (unsigned int)ScreenCount(display);
	if (found)
	{
		ScreenName(display, (int)n, dd->DeviceName, sizeof dd->DeviceName);
		dd->StateFlags = DISPLAY_DEVICE_ATTACHED_TO_DESKTOP;
		if ((int)n == DefaultScreen(display))
			dd->StateFlags |= DISPLAY_DEVICE_PRIMARY_DEVICE;
	}
	return found;
}

int EnumDisplaySettings(const char *deviceName, int modeNum, DEVMODE *devMode)
{
	Display *display = OpenDisplay();
	char name[32];
	int found = 0;
	for (int n = 0; display != NULL && !found && n < ScreenCount(display); n++)
	{
		ScreenName(display, n, name, sizeof name);
		if (deviceName != NULL && strcmp(name, deviceName) == 0)
		{
			devMode->dmPositionX = 0;
			devMode->dmPositionY = 0;
			devMode->dmPelsWidth = DisplayWidth(display, n);
			devMode->dmPelsHeight = DisplayHeight(display, n);
			found = 1;
		}
	}
	return found;
}

int GetPhysicalCursorPos(POINT *point)
{
	Display *display = OpenDisplay();
	Window root, child;
	int winX, winY;
	unsigned int mask;
	return display != NULL && XQueryPointer(display, DefaultRootWindow(display), &root, &child,
		&point->x, &point->y, &winX, &winY, &mask);
}

/* X has no per-monitor logical coordinates, so the point stays as it is. */
int LogicalToPhysicalPointForPerMonitorDPI(void *hwnd, POINT *point)
{
	return 1;
}
