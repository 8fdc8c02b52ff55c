/* Stand-in for shell32.dll's SHGetKnownFolderPath, found by Mono for DllImport("shell32.dll").
 * Answers only FOLDERID_LocalAppDataLow (A520A1A4-1780-4FF6-BD18-167343C5AF16), as $HOME/AppData/LocalLow;
 * fails with E_FAIL for every other folder id, and the callers fall back. The path is malloc'ed, which
 * is what Marshal.FreeCoTaskMem frees under Mono. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid_t;

static const guid_t local_app_data_low =
    { 0xA520A1A4, 0x1780, 0x4FF6, { 0xBD, 0x18, 0x16, 0x73, 0x43, 0xC5, 0xAF, 0x16 } };

int32_t SHGetKnownFolderPath(const guid_t *rfid, uint32_t flags, void *token, char **path)
{
    const char *home = getenv("HOME");
    (void)flags; (void)token;
    *path = NULL;
    if (rfid == NULL || home == NULL || memcmp(rfid, &local_app_data_low, sizeof(guid_t)) != 0)
        return (int32_t)0x80004005;
    size_t size = strlen(home) + sizeof("/AppData/LocalLow");
    *path = malloc(size);
    if (*path == NULL)
        return (int32_t)0x8007000E;
    snprintf(*path, size, "%s/AppData/LocalLow", home);
    return 0;
}
