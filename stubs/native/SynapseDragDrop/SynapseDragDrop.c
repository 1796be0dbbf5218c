/* Stand-in for the SynapseDragDrop native library (files dragged from the OS onto the program's windows): no OS
 * drag reaches this machine, so the event queue stays empty unless a drag is given through the stand-in's own call.
 * The main window is attached as window 1, other windows get 2, 3, ...; the content scale is 1.
 * Stand-in hooks (not the plug-in's API), for a test or driver that plays the user's drag:
 *   DD_StandInPost(type, windowId, x, y, paths) queues one event (1 Enter, 2 Over, 3 Leave, 4 Drop) at a screen
 *     position; paths ('\n'-separated UTF-8) become the dragged files, NULL keeps the current ones;
 *   DD_StandInDropOperation(windowId) returns the operation the program last showed for that window (1 copy, 0 none).
 * Built by stubs/Stubs.csproj with gcc into libSynapseDragDrop.so next to the program. */
#include <stdlib.h>
#include <string.h>

#define MAX_EVENTS 64
#define MAX_WINDOWS 16

typedef struct {
    int type;
    int windowId;
    float x;
    float y;
    int fileCount;
    int flags;
    int reserved;
} DDEvent;

static DDEvent queue[MAX_EVENTS];
static int head, count, nextWindowId = 1;
static char *paths;      /* the dragged files, '\n'-separated */
static int pathCount;
static int operations[MAX_WINDOWS];

int DD_Initialize(void) { return 1; }
void DD_Shutdown(void) { head = count = 0; }
int DD_AttachMainWindow(void) { return 1; }
int DD_AttachWindow(void *osWindowHandle) { return osWindowHandle && nextWindowId + 1 < MAX_WINDOWS ? ++nextWindowId : 0; }
void DD_DetachWindow(int windowId) { (void)windowId; }

int DD_PollEvent(DDEvent *ev)
{
    if (count == 0) return 0;
    *ev = queue[head];
    head = (head + 1) % MAX_EVENTS;
    count--;
    return 1;
}

int DD_GetPathCount(void) { return pathCount; }

/* Copies the index-th path with its NUL when it fits; returns the bytes it needs (0: no such path). */
int DD_GetPath(int index, char *utf8Buf, int bufSize)
{
    if (index < 0 || index >= pathCount) return 0;
    const char *p = paths;
    for (int i = 0; i < index; i++) p = strchr(p, '\n') + 1;
    const char *end = strchr(p, '\n');
    int length = end ? (int)(end - p) : (int)strlen(p);
    if (length + 1 <= bufSize)
    {
        memcpy(utf8Buf, p, (size_t)length);
        utf8Buf[length] = 0;
    }
    return length + 1;
}

void DD_SetDropOperation(int windowId, int op)
{
    if (windowId >= 0 && windowId < MAX_WINDOWS) operations[windowId] = op;
}

float DD_GetContentScale(int windowId) { (void)windowId; return 1.0f; }

void DD_StandInPost(int type, int windowId, float x, float y, const char *utf8Paths)
{
    if (utf8Paths)
    {
        free(paths);
        paths = strdup(utf8Paths);
        pathCount = *paths ? 1 : 0;
        for (const char *c = paths; *c; c++) pathCount += *c == '\n';
    }
    if (count == MAX_EVENTS) return;
    DDEvent ev = { type, windowId, x, y, pathCount, 0, 0 };
    queue[(head + count++) % MAX_EVENTS] = ev;
}

int DD_StandInDropOperation(int windowId) { return windowId >= 0 && windowId < MAX_WINDOWS ? operations[windowId] : 0; }
