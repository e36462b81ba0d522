/*
 * Stand-in for Windows' user32.dll and dwmapi.dll, and for PowerPoint's slide show, under Mono on Linux.
 * Built twice by src/TorbeNo.csproj: -DUSER32 gives libuser32.so, -DDWMAPI gives libdwmapi.so.
 *
 * One window (class "screenClass") exists while the file named by POWERPOINT_STANDIN exists. The file
 * holds "x y width height slide"; a posted WM_KEYDOWN of VK_NEXT or VK_PRIOR moves the slide in it.
 * DWM cannot make thumbnails here, so its calls fail and the scan split shows its own notice.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef intptr_t HWND;
typedef int BOOL;

#ifdef USER32
#define SLIDE_SHOW_WINDOW ((HWND)0x5150)
#define WM_KEYDOWN 0x0100
#define VK_PRIOR 0x21
#define VK_NEXT 0x22

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(HWND window, intptr_t parameter);

/* Reads the stand-in file; false when there is no slide show. */
static BOOL read_show(int *x, int *y, int *width, int *height, int *slide)
{
    const char *path = getenv("POWERPOINT_STANDIN");
    FILE *file = path && *path ? fopen(path, "r") : NULL;
    if (!file)
        return 0;
    *slide = 1;
    int fields = fscanf(file, "%d %d %d %d %d", x, y, width, height, slide);
    fclose(file);
    return fields >= 4;
}

static BOOL is_show(HWND window)
{
    int x, y, width, height, slide;
    return window == SLIDE_SHOW_WINDOW && read_show(&x, &y, &width, &height, &slide);
}

BOOL EnumWindows(WNDENUMPROC callback, intptr_t parameter)
{
    if (is_show(SLIDE_SHOW_WINDOW))
        callback(SLIDE_SHOW_WINDOW, parameter);
    return 1;
}

int GetClassNameW(HWND window, uint16_t *name, int capacity)
{
    static const char class_name[] = "screenClass";
    if (!is_show(window) || capacity <= 0)
        return 0;
    int length = 0;
    for (; class_name[length] && length < capacity - 1; length++)
        name[length] = (uint16_t)class_name[length];
    name[length] = 0;
    return length;
}

BOOL GetWindowRect(HWND window, RECT *rect)
{
    int x, y, width, height, slide;
    if (window != SLIDE_SHOW_WINDOW || !read_show(&x, &y, &width, &height, &slide))
        return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + width;
    rect->bottom = y + height;
    return 1;
}

BOOL IsWindow(HWND window) { return is_show(window); }
BOOL IsWindowVisible(HWND window) { return is_show(window); }
BOOL IsIconic(HWND window) { (void)window; return 0; }
BOOL ShowWindow(HWND window, int command) { (void)command; return is_show(window); }
BOOL SetForegroundWindow(HWND window) { return is_show(window); }

BOOL PostMessageW(HWND window, unsigned int message, uintptr_t wparam, intptr_t lparam)
{
    int x, y, width, height, slide;
    (void)lparam;
    if (window != SLIDE_SHOW_WINDOW || !read_show(&x, &y, &width, &height, &slide))
        return 0;
    if (message == WM_KEYDOWN && (wparam == VK_NEXT || wparam == VK_PRIOR))
    {
        slide = wparam == VK_NEXT ? slide + 1 : (slide > 1 ? slide - 1 : 1);
        FILE *file = fopen(getenv("POWERPOINT_STANDIN"), "w");
        if (!file)
            return 0;
        fprintf(file, "%d %d %d %d %d\n", x, y, width, height, slide);
        fclose(file);
    }
    return 1;
}
#endif

#ifdef DWMAPI
#define E_FAIL ((int32_t)0x80004005)

int32_t DwmRegisterThumbnail(HWND destination, HWND source, intptr_t *thumbnail)
{
    (void)destination;
    (void)source;
    *thumbnail = 0;
    return E_FAIL;
}

int32_t DwmUnregisterThumbnail(intptr_t thumbnail) { (void)thumbnail; return E_FAIL; }
int32_t DwmUpdateThumbnailProperties(intptr_t thumbnail, const void *properties) { (void)thumbnail; (void)properties; return E_FAIL; }
int32_t DwmQueryThumbnailSourceSize(intptr_t thumbnail, void *size) { (void)thumbnail; (void)size; return E_FAIL; }
#endif
