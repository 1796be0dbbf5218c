/*
 * Creates or reuses a child window that shows HTML or a URL, and exposes the window's output
 * texture as a keyed texture source module. A caller-given id selects an existing live window,
 * which is claimed again and reloaded only when its content changed. Otherwise a new window is
 * made through the runtime and registered as a WindowResource when a resource registry exists. The
 * reply reports ids, module guid and render size, and can include a published output when asked.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// <c>web.createWindow</c> — secondary app window presenting HTML (or a URL) plus a
    /// native texture source over its output. Window creation lives in
    /// <see cref="SynapseAppRuntime.CreateChildWindow"/>; this wrapper owns resource
    /// claiming, so re-running with the same id reuses the live window.
    /// </summary>
    public sealed class WebApi : IAppApiGroup
    {
        public void Register(AppApiRegistry registry)
        {
            registry.Register("web.createWindow", CreateWebWindow);
        }

        static JToken CreateWebWindow(AppApiContext context, JObject parameters)
        {
            // With no id, a fresh GUID-based id is made; such a call can never match the reuse
            // check, which requires requestedId.
            string requestedId = parameters.Value<string>("id");
            string id = string.IsNullOrEmpty(requestedId)
                ? string.Format("synapse-web-output-{0:N}", Guid.NewGuid())
                : requestedId;
            string title = parameters.Value<string>("title") ?? parameters.Value<string>("name") ?? "Synapse Web Output";
            string html = parameters.Value<string>("html");
            string url = parameters.Value<string>("url");
            // With neither html nor url, the window gets a blank black page.
            if (string.IsNullOrEmpty(html) && string.IsNullOrEmpty(url))
                html = "<!doctype html><html><body style=\"margin:0;background:#000\"></body></html>";

            // Missing sizes become 0, and the clamp keeps both within 0..4096, so a negative size
            // becomes 0.
            int width = Mathf.Clamp(parameters.Value<int?>("width") ?? 0, 0, 4096);
            int height = Mathf.Clamp(parameters.Value<int?>("height") ?? 0, 0, 4096);

            // Window resources are app-scoped and reference-counted: keep + claim when
            // the live window for a requested id is already registered; content changes
            // go through LoadContentPublic, never a recreate.
            string resourceId = "web:" + id;
            // Only the texture id goes through QualifyTextureId; resourceId stays unqualified.
            string textureId = context.QualifyTextureId("web:" + id + ":texture");
            WindowResource reused = null;
            // Reuse needs all four conditions: a caller-given id, a resource registry, a
            // registered window resource, and a non-null Window on it.
            if (!string.IsNullOrEmpty(requestedId)
                && context.Resources != null
                && context.Resources.TryGet(AppResourceKind.Window, resourceId, out IAppResource existing)
                && existing is WindowResource existingWindow
                && existingWindow.Window != null)
            {
                reused = existingWindow;
            }

            SynapseAppWindow window;
            if (reused != null)
            {
                context.Resources.Claim(AppResourceKind.Window, resourceId);
                window = reused.Window;
                // The texture id is refreshed on the reused resource so it matches this call's
                // qualified id.
                reused.TextureId = textureId;
                if (reused.HasContentChanged(html, url))
                {
                    window.LoadContentPublic(html, url);
                    reused.UpdateContent(html, url);
                }
            }
            else
            {
                // With no instance, the patch id uses "anon", for example "app:anon:myWin".
                string patchId = "app:" + (context.Instance?.InstanceId ?? "anon") + ":" + id;
                var runtime = SynapseAppRuntime.Ensure();
                window = runtime.CreateChildWindow(context.Instance, html, title, patchId, url, width, height);
                // When Resources is null, the window is still created but no resource tracks it.
                context.Resources?.Register(new WindowResource(resourceId, window)
                {
                    Html = html,
                    Url = url,
                    TextureId = textureId,
                });
            }

            // Source over the window's output texture; yields null once the window is gone.
            SymeVex.ModularSystemV2.AppTextureSourceModule sourceModule = context.GetOrCreateKeyedTextureSourceModule(
                textureId,
                () => window != null ? window.OutputTexture : null,
                title);
            // A fixed-size window reports its real texture size rather than the requested one.
            bool fixedSize = window != null && window.HasFixedOutputSize && window.OutputTexture != null;
            // The requested width is rounded down to a multiple of 4 with a minimum of 4. For
            // example, 1023 becomes 1020 and 2 becomes 4, while 0 stays 0. Height is passed
            // through unrounded.
            int renderWidth = fixedSize
                ? window.OutputTexture.width
                : width > 0 ? Math.Max(4, width & ~3) : width;
            int renderHeight = fixedSize ? window.OutputTexture.height : height;
            // moduleId and nodeId carry the same guid, and are empty when there is no module or no
            // module data.
            var result = new JObject
            {
                ["id"] = id,
                ["windowId"] = id,
                ["title"] = title,
                ["textureId"] = textureId,
                ["moduleId"] = sourceModule != null ? sourceModule.moduleData?.guidStr ?? "" : "",
                ["nodeId"] = sourceModule != null ? sourceModule.moduleData?.guidStr ?? "" : "",
                ["nodeType"] = "AppTextureSource",
                ["width"] = renderWidth,
                ["height"] = renderHeight,
            };

            // Only an explicit true publishes; the output id is derived as "web:<id>:output".
            if (parameters.Value<bool?>("publish") == true)
            {
                // Per-call only: publishing registers no resource claim here.
                result["output"] = OutputApi.PublishOutput(context, new JObject
                {
                    ["id"] = "web:" + id + ":output",
                    ["source"] = textureId,
                    ["name"] = parameters.Value<string>("outputName") ?? title,
                });
            }

            return result;
        }
    }
}
