/*
 * Stand-in for user32.dll and gdi32.dll under Mono on Linux.
 *
 * This is not part of Lumetra and does no work: it exports only the Windows functions that
 * Lumetra calls through DllImport (the splash window, the foreground call at start and the
 * combo box drop-down width), each doing nothing and returning success, so that the program
 * starts on a system without those libraries. Lumetra.exe.config maps user32.dll and
 * gdi32.dll to this library when running under Mono; on Windows it is never loaded.
 */
#include <stdint.h>

typedef int32_t BOOL;
typedef void *HANDLE;

/* user32.dll */
BOOL SetForegroundWindow(HANDLE window) { (void)window; return 1; }
HANDLE GetDC(HANDLE window) { (void)window; return (HANDLE)1; }
int32_t ReleaseDC(HANDLE window, HANDLE dc) { (void)window; (void)dc; return 1; }
BOOL UpdateLayeredWindow(HANDLE window, HANDLE destinationDc, void *destination, void *size, HANDLE sourceDc,
                         void *source, int32_t colorKey, void *blend, int32_t flags)
{
    (void)window; (void)destinationDc; (void)destination; (void)size; (void)sourceDc;
    (void)source; (void)colorKey; (void)blend; (void)flags;
    return 1;
}
intptr_t SendMessage(HANDLE window, int32_t message, intptr_t wParam, intptr_t lParam)
{
    (void)window; (void)message; (void)lParam;
    return wParam;
}

/* gdi32.dll */
HANDLE CreateCompatibleDC(HANDLE dc) { (void)dc; return (HANDLE)1; }
BOOL DeleteDC(HANDLE dc) { (void)dc; return 1; }
HANDLE SelectObject(HANDLE dc, HANDLE object) { (void)dc; return object; }
BOOL DeleteObject(HANDLE object) { (void)object; return 1; }
