/*
 * Stand-in for Windows' user32.dll: the device-notification calls that USBWatcher imports.
 * Built by src/LanleTro.csproj (off Windows) as libuser32.so beside LanleTro.exe, where Mono
 * finds it for [DllImport("user32.dll")]. Nothing here sends WM_DEVICECHANGE.
 */
#include <stdint.h>

void *RegisterDeviceNotification(void *recipient, void *notificationFilter, int32_t flags)
{
    static int registration;
    return &registration;
}

int32_t UnregisterDeviceNotification(void *handle)
{
    return 1;
}
