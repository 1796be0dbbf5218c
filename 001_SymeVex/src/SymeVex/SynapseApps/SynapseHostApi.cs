/*
 * Serves app API calls by dispatching method names through a registry that a fixed set of API
 * groups fill in. Each host owns its own context and registry. It also gets a random per-host
 * storage key, under which a cleanup callback that clears all per-context handle collections is
 * registered. Every Invoke claims that persistent storage before it dispatches.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SymeVex;
using SymeVex.Layer;

namespace SymeVex.SynapseApps
{
    public sealed class SynapseHostApi
    {
        /// <summary>
        /// The group objects are static and shared by every host. Each host registers them into its
        /// own registry.
        /// </summary>
        private static readonly IAppApiGroup[] Groups =
        {
            new AppApi(), new LayersApi(), new AssetsApi(), new RenderApi(), new ShaderApi(),
            new ModulesApi(), new OutputApi(), new WebApi(), new SurfaceApi(), new ControlsApi(),
            new BindingsApi(), new StorageApi()
        };

        private readonly AppApiContext context;
        private readonly AppApiRegistry registry = new AppApiRegistry();
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, which makes the storage key unique
        /// for each host.
        /// </summary>
        private readonly string hostApiToken = Guid.NewGuid().ToString("N");

        public SynapseHostApi(ISynapseSurfaceHost surfaceHost, SynapseAppInstance instance = null, Action<JToken> eventSink = null)
        {
            context = new AppApiContext(surfaceHost, instance, eventSink);
            foreach (var group in Groups) group.Register(registry);
            context.PersistentStorageKey = "hostApiState:" + hostApiToken;
            // If the context has no resource set, no cleanup callback is registered.
            context.Resources?.Register(new StorageResource(context.PersistentStorageKey, () =>
            {
                context.ImportedAssets.Clear(); context.Controls.Clear(); context.PublishedOutputs.Clear();
                context.RenderSessions.Clear(); context.RenderPlayers.Clear(); context.RenderMixers.Clear();
                context.RenderLayers.Clear(); context.RenderStacks.Clear(); context.RenderTexts.Clear();
                context.RenderChains.Clear(); context.RenderShaderFxs.Clear(); context.RenderTextureSources.Clear();
                context.ModuleHandles.Clear();
            }));
        }

        public UniTask<JToken> Invoke(string method, JObject parameters)
        {
            context.ClaimPersistentStorage();
            return registry.Invoke(context, method, parameters);
        }

        // Translates a layer id to the live layer.
        internal static LayerAbstract FindLayer(string id) => AppApiShared.FindLayer(id);

        internal static JObject ToLayerJson(LayerAbstract layer) => AppApiShared.ToLayerJson(layer);
    }
}
