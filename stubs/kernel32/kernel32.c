/*
 * Stand-in for the Windows volume API (kernel32.dll) that VolumePathHelper calls, built with gcc
 * as libkernel32.dll.so where the OS is not Windows. Such a machine has no Windows volumes, so the
 * enumeration ends at once: INVALID_HANDLE_VALUE with ERROR_NO_MORE_FILES, which the runtime hands
 * to Marshal.GetLastWin32Error from errno.
 */
#include <errno.h>
#include <stdint.h>

#define ERROR_NO_MORE_FILES 18
#define INVALID_HANDLE_VALUE ((intptr_t)-1)

intptr_t FindFirstVolumeW(uint16_t *volumeName, int bufferLength)
{
    (void)volumeName;
    (void)bufferLength;
    errno = ERROR_NO_MORE_FILES;
    return INVALID_HANDLE_VALUE;
}
