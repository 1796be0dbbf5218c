using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// `preview.attach` / `surface.update` / `preview.detach` / `surface.detach` — the
    /// preview video-surface API groups. Thin wrappers over
    /// <see cref="BrowserSurfaceHost"/>; lifecycle handling lives there.
    /// `preview.attach` aliases `surface.attach`, `preview.detach` aliases
    /// `surface.detach`. Attach goes through the context so the surface is tracked.
    /// </summary>
    public sealed class SurfaceApi : IAppApiGroup
    {
        public void Register(AppApiRegistry registry)
        {
            // Both names map to the same handler, so the preview.* and surface.* spellings behave
            // identically.
            registry.Register("preview.attach", AttachSurface);
            registry.Register("surface.attach", AttachSurface);
            registry.Register("surface.update", UpdateSurface);
            registry.Register("preview.detach", DetachSurface);
            registry.Register("surface.detach", DetachSurface);
        }

        static JToken AttachSurface(AppApiContext context, JObject parameters)
        {
            if (context.SurfaceHost == null)
                throw new SynapseAppApiException("internal", "Surface host is not available");
            // Attach goes through the context rather than the host directly so the surface is
            // tracked. Update and detach call the host directly.
            return context.AttachSurfaceTracked(parameters);
        }

        static JToken UpdateSurface(AppApiContext context, JObject parameters)
        {
            // Every handler checks the host first, so a missing host is reported as an "internal"
            // error instead of a null dereference.
            if (context.SurfaceHost == null)
                throw new SynapseAppApiException("internal", "Surface host is not available");
            return context.SurfaceHost.UpdateSurface(parameters);
        }

        static JToken DetachSurface(AppApiContext context, JObject parameters)
        {
            if (context.SurfaceHost == null)
                throw new SynapseAppApiException("internal", "Surface host is not available");
            return context.SurfaceHost.DetachSurface(parameters);
        }
    }
}
