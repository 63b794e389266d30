/*
 * Stand-in for dwmapi.dll (built as libdwmapi.so, which Mono loads for "dwmapi"): there is no
 * window manager here to draw a title bar, so the dark-mode attribute that MainForm sets is
 * accepted and has no effect.
 */
#include <stdint.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)

int32_t DwmSetWindowAttribute(void *hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    (void)hwnd;
    /* DWMWA_USE_IMMERSIVE_DARK_MODE, 20, and its older value 19 take a 4-byte BOOL. */
    return (attribute == 19 || attribute == 20) && value && size == 4 ? S_OK : E_INVALIDARG;
}
