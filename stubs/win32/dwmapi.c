/* Stand-in for Windows' dwmapi.dll: the title bar's dark mode. There is no desktop window
   manager to ask here, so DwmSetWindowAttribute takes the attribute and answers S_OK. */
#include <stdint.h>

int32_t DwmSetWindowAttribute(void *hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return 0;
}
