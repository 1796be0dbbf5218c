/* Stand-in for the FxRuntimePlugin native library (GaltaLia.FxEffect's shader-FX runtime): a plain renderer with no
 * GPU. It keeps effect handles with their ready/error state and exposes a render-event function that checks each
 * event it is given and counts it; no shader is compiled and no pixel is drawn.
 * "Compilation" only rejects what any compiler would: an empty source, or an #error directive (whose text becomes
 * the error). Render status: 0 ok, 1 no event data, 2 unknown effect handle, 3 effect not ready, 4 no destination.
 * Built by stubs/Stubs.csproj with gcc into libFxRuntimePlugin.so next to the program. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define BLOCK_SIZE 128

/* Matches FxEffect.RenderEventData (sequential, x64): 336 bytes. */
typedef struct {
    void *effectHandle;
    void *dstTexture;
    void *srcTexture;
    int width;
    int height;
    unsigned char builtins[BLOCK_SIZE];
    int builtinsSize;
    unsigned char params[BLOCK_SIZE];
    int paramsSize;
    void *aux[4];
    int auxCount;
} RenderEventData;

typedef struct Effect {
    struct Effect *next;
    int ready;
    int builtinsSize;
    int paramsSize;
    char *error;
} Effect;

static Effect *effects;
static void *device;
static int lastRenderStatus;
static int renderCallCount;

static int is_live(const Effect *e)
{
    for (const Effect *it = effects; it; it = it->next)
        if (it == e) return 1;
    return 0;
}

/* Returns the message of the first "#error" directive, or NULL. */
static char *find_error_directive(const char *src)
{
    int line = 1;
    for (const char *p = src; *p; line++) {
        const char *q = p;
        while (*q == ' ' || *q == '\t') q++;
        if (strncmp(q, "#error", 6) == 0) {
            q += 6;
            while (*q == ' ' || *q == '\t') q++;
            const char *end = q;
            while (*end && *end != '\n' && *end != '\r') end++;
            size_t n = (size_t)(end - q);
            char *msg = malloc(n + 32);
            int k = sprintf(msg, "line %d: error: ", line);
            memcpy(msg + k, q, n);
            msg[k + n] = '\0';
            return msg;
        }
        while (*p && *p != '\n') p++;
        if (*p) p++;
    }
    return NULL;
}

void *CreateEffect(const char *source, int builtinsSize, int paramsSize)
{
    Effect *e = calloc(1, sizeof(Effect));
    e->builtinsSize = builtinsSize;
    e->paramsSize = paramsSize;
    const char *p = source ? source : "";
    while (isspace((unsigned char)*p)) p++;
    if (*p == '\0')
        e->error = strdup("empty shader source");
    else
        e->error = find_error_directive(source);
    e->ready = e->error == NULL;
    e->next = effects;
    effects = e;
    return e;
}

void DestroyEffect(void *handle)
{
    for (Effect **it = &effects; *it; it = &(*it)->next) {
        if (*it == handle) {
            Effect *e = *it;
            *it = e->next;
            free(e->error);
            free(e);
            return;
        }
    }
}

int IsEffectReady(void *handle)
{
    return is_live(handle) && ((Effect *)handle)->ready;
}

const char *GetEffectError(void *handle)
{
    return is_live(handle) ? ((Effect *)handle)->error : NULL;
}

static void OnRenderEvent(int eventId, void *data)
{
    (void)eventId;
    renderCallCount++;
    const RenderEventData *d = data;
    if (!d) { lastRenderStatus = 1; return; }
    if (!is_live(d->effectHandle)) { lastRenderStatus = 2; return; }
    if (!((Effect *)d->effectHandle)->ready) { lastRenderStatus = 3; return; }
    if (!d->dstTexture) { lastRenderStatus = 4; return; }
    lastRenderStatus = 0;
}

void *GetRenderEventFunc(void)
{
    return (void *)&OnRenderEvent;
}

void SetDeviceFromTexture(void *texture)
{
    if (texture) device = texture;
}

int IsInitialized(void)
{
    return 1;
}

int IsDeviceReady(void)
{
    return device != NULL;
}

int GetLastRenderStatus(void)
{
    return lastRenderStatus;
}

int GetRenderCallCount(void)
{
    return renderCallCount;
}
