/* Stand-in for the SynapseDeckLink native library (Blackmagic DeckLink SDI output): no DeckLink driver or card is
 * here, so the API reports no device, opening a session fails with an error text, and no frame is sent.
 * Built by stubs/Stubs.csproj with gcc into libSynapseDeckLink.so next to the program. */
#include <stddef.h>
#include <string.h>

static void put(char *buf, int len, const char *text)
{
    if (!buf || len <= 0) return;
    strncpy(buf, text, (size_t)len - 1);
    buf[len - 1] = 0;
}

int DL_GetApiVersion(char *utf8Buf, int bufLen) { put(utf8Buf, bufLen, ""); return 0; }
int DL_RefreshDevices(void) { return 0; }
int DL_GetDeviceCount(void) { return 0; }
int DL_GetDeviceInfo(int index, void *info) { (void)index; (void)info; return 0; }
void DL_GetDeviceName(int index, char *utf8Buf, int bufLen) { (void)index; put(utf8Buf, bufLen, ""); }
int DL_GetDisplayModeCount(int deviceIndex) { (void)deviceIndex; return 0; }
int DL_GetDisplayModeInfo(int deviceIndex, int modeIndex, void *info) { (void)deviceIndex; (void)modeIndex; (void)info; return 0; }
void DL_GetDisplayModeName(int deviceIndex, int modeIndex, char *utf8Buf, int bufLen) { (void)deviceIndex; (void)modeIndex; put(utf8Buf, bufLen, ""); }
int DL_DoesSupportVideoMode(int deviceIndex, unsigned modeId, unsigned pixelFormat, unsigned connection, unsigned flags)
{
    (void)deviceIndex; (void)modeId; (void)pixelFormat; (void)connection; (void)flags;
    return 0;
}
void *DL_Open(long long persistentId, void *cfg) { (void)persistentId; (void)cfg; return NULL; }
int DL_Reconfigure(void *session, void *cfg) { (void)session; (void)cfg; return 0; }
void DL_Close(void *session) { (void)session; }
int DL_SupportsGpuPath(void) { return 0; }
void DL_SetSource(void *session, void *srcTex, int flipY) { (void)session; (void)srcTex; (void)flipY; }
void *DL_GetRenderEventFunc(void) { return NULL; }
int DL_GetStats(void *session, void *stats) { (void)session; (void)stats; return 0; }
int DL_GetLastError(char *utf8Buf, int bufLen) { put(utf8Buf, bufLen, "no DeckLink device"); return 1; }
