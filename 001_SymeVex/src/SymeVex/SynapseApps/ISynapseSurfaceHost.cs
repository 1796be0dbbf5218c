using Newtonsoft.Json.Linq;

namespace SymeVex.SynapseApps
{
    /// <summary>Host that overlays native textures on rects of an app page (surface.* / preview.*).</summary>
    public interface ISynapseSurfaceHost
    {
        JObject AttachSurface(JObject parameters);
        JObject UpdateSurface(JObject parameters);
        JObject DetachSurface(JObject parameters);
    }
}
