/* Stand-in for the SynapseDisplayOut native library (fullscreen output windows on the machine's displays): this
 * machine has no display to open a window on, so no display is found, no window opens and nothing is presented.
 * Built by stubs/Stubs.csproj with gcc into libSynapseDisplayOut.so next to the program. */
#include <stddef.h>

int DO_GetDisplayCount(void) { return 0; }
int DO_GetDisplayInfo(int index, void *info) { (void)index; (void)info; return 0; }
void DO_GetDisplayName(int index, char *utf8Buf, int bufLen) { (void)index; if (utf8Buf && bufLen > 0) utf8Buf[0] = 0; }
void *DO_OpenOnDisplay(int displayId) { (void)displayId; return NULL; }
void DO_MoveToDisplay(void *win, int displayId) { (void)win; (void)displayId; }
void DO_Close(void *win) { (void)win; }
int DO_ConsumeEscape(void *win) { (void)win; return 0; }
int DO_SupportsGpuPresent(void) { return 0; }
void DO_SetPresentSource(void *win, void *srcTex) { (void)win; (void)srcTex; }
void *DO_GetRenderEventFunc(void) { return NULL; }
void DO_Present(void *win, const void *rgba, int w, int h, int bottomUp) { (void)win; (void)rgba; (void)w; (void)h; (void)bottomUp; }
