/*
 * Stand-in for the Windows volume API (kernel32.dll) that VolumePathHelper calls, built with gcc
 * as libkernel32.dll.so where the OS is not Windows. Such a machine has no Windows volumes: they
 * come from the text file that the environment variable NORVADEX_VOLUMES names, one volume a line,
 *     <volumeName> <deviceName> <mountPath> [<label>]
 * the label being the rest of the line. Without the file the enumeration ends at once. Errors go
 * to errno, which the runtime hands to Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NO_MORE_FILES 18
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define VOLUME_HANDLE ((intptr_t)1)
#define MAX_VOLUMES 64
#define FIELD_LENGTH 260

typedef struct
{
    char name[FIELD_LENGTH];
    char device[FIELD_LENGTH];
    char path[FIELD_LENGTH];
    char label[FIELD_LENGTH];
} Volume;

static Volume volumes[MAX_VOLUMES];
static int volumeCount;
static int nextVolume;

/* Copies an ASCII string into a UTF-16 buffer of the given length in characters, with its null. */
static void copyWide(uint16_t *target, int targetLength, const char *source)
{
    int i = 0;
    for (; source[i] != '\0' && i < targetLength - 1; i++)
    {
        target[i] = (unsigned char)source[i];
    }
    target[i] = 0;
}

/* True when the UTF-16 string equals the ASCII one. */
static int equalsWide(const uint16_t *wide, const char *text)
{
    for (; *wide != 0 && *wide == (unsigned char)*text; wide++, text++)
    {
    }
    return *wide == 0 && *text == '\0';
}

static Volume *findVolume(const uint16_t *volumeName)
{
    for (int i = 0; i < volumeCount; i++)
    {
        if (equalsWide(volumeName, volumes[i].name))
        {
            return &volumes[i];
        }
    }
    errno = ERROR_FILE_NOT_FOUND;
    return NULL;
}

static void readVolumes(void)
{
    const char *fileName = getenv("NORVADEX_VOLUMES");
    FILE *file = fileName != NULL ? fopen(fileName, "r") : NULL;
    char line[4 * FIELD_LENGTH];
    volumeCount = 0;
    if (file == NULL)
    {
        return;
    }
    while (volumeCount < MAX_VOLUMES && fgets(line, sizeof line, file) != NULL)
    {
        Volume *volume = &volumes[volumeCount];
        int labelStart = 0;
        volume->label[0] = '\0';
        if (sscanf(line, "%259s %259s %259s %n", volume->name, volume->device, volume->path, &labelStart) == 3)
        {
            sscanf(line + labelStart, "%259[^\r\n]", volume->label);
            volumeCount++;
        }
    }
    fclose(file);
}

int FindNextVolumeW(intptr_t handle, uint16_t *volumeName, int bufferLength)
{
    if (nextVolume >= volumeCount)
    {
        errno = ERROR_NO_MORE_FILES;
        return 0;
    }
    copyWide(volumeName, bufferLength, volumes[nextVolume++].name);
    return 1;
}

intptr_t FindFirstVolumeW(uint16_t *volumeName, int bufferLength)
{
    readVolumes();
    nextVolume = 0;
    return FindNextVolumeW(VOLUME_HANDLE, volumeName, bufferLength) ? VOLUME_HANDLE : INVALID_HANDLE_VALUE;
}

int FindVolumeClose(intptr_t handle)
{
    return 1;
}

/* The device is asked for by the volume name without its \\?\ prefix and trailing backslash. */
int QueryDosDevice(const uint16_t *deviceName, uint16_t *targetPath, int length)
{
    uint16_t volumeName[FIELD_LENGTH + 6] = { '\\', '\\', '?', '\\' };
    int i = 0;
    for (; deviceName[i] != 0 && i < FIELD_LENGTH; i++)
    {
        volumeName[i + 4] = deviceName[i];
    }
    volumeName[i + 4] = '\\';
    volumeName[i + 5] = 0;

    Volume *volume = findVolume(volumeName);
    if (volume == NULL)
    {
        return 0;
    }
    int deviceLength = (int)strlen(volume->device);
    if (length < deviceLength + 2)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    copyWide(targetPath, length, volume->device);
    targetPath[deviceLength + 1] = 0;
    return deviceLength + 2;
}

int GetVolumeInformation(const uint16_t *rootPathName, uint16_t *volumeNameBuffer, int volumeNameSize,
    uint32_t *serialNumber, uint32_t *maximumComponentLength, uint32_t *fileSystemFlags,
    uint16_t *fileSystemNameBuffer, int fileSystemNameSize)
{
    Volume *volume = findVolume(rootPathName);
    if (volume == NULL)
    {
        return 0;
    }
    copyWide(volumeNameBuffer, volumeNameSize, volume->label);
    *serialNumber = *maximumComponentLength = *fileSystemFlags = 0;
    return 1;
}

/* The mount path comes back as a list of null-terminated strings that ends with an extra null. */
int GetVolumePathNamesForVolumeNameW(const uint16_t *volumeName, uint16_t *volumePathNames, int bufferLength,
    int *returnLength)
{
    Volume *volume = findVolume(volumeName);
    if (volume == NULL)
    {
        return 0;
    }
    *returnLength = (int)strlen(volume->path) + 2;
    if (bufferLength < *returnLength)
    {
        errno = ERROR_MORE_DATA;
        return 0;
    }
    copyWide(volumePathNames, bufferLength, volume->path);
    volumePathNames[*returnLength - 1] = 0;
    return 1;
}
