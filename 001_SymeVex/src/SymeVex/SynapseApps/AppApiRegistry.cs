/*
 * Synapse app API calls are dispatched by name through AppApiRegistry, and each handler receives
 * an AppApiContext holding the calling app instance, its surface host and an event sink. The
 * context keeps per-instance tables for controls, render objects and module handles. It ties
 * created modules, texture providers and surfaces to the instance's resource registry, with
 * callbacks that remove the provider or detach the surface. Render sessions are created on first
 * request, while the other render objects must already exist. An unknown method name throws an
 * error whose hint lists the closest registered names by edit distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SymeVex.Content;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Per-call state handed to every API handler. Many members tolerate a null Instance, either by
    /// falling back to defaults (AppId app, slot 1, a private storage) or by returning without
    /// effect.
    /// </summary>
    public sealed class AppApiContext
    {
        /// <summary>
        /// Id used when a caller passes a null or empty session id, so all unnamed render calls
        /// share one session.
        /// </summary>
        public const string DefaultRenderSessionId = "session";
        /// <summary>
        /// Created lazily by Storage only when no instance storage exists, then reused so that
        /// repeated reads see the same object.
        /// </summary>
        private AppStorage fallbackStorage;
        /// <summary>
        /// Do-nothing disposable returned by EnterScope, so callers can wrap work in using whether
        /// or not the instance has a scope. One shared instance is enough because Dispose keeps no
        /// state.
        /// </summary>
        private sealed class NoScope : IDisposable
        {
            public static readonly NoScope Instance = new NoScope();
            public void Dispose() { }
        }

        public ISynapseSurfaceHost SurfaceHost { get; }
        public SynapseAppInstance Instance { get; }
        public Action<JToken> EventSink { get; }
        public readonly Dictionary<string, PolymorphicContentData> ImportedAssets = new Dictionary<string, PolymorphicContentData>();
        /// <summary>
        /// Control definitions keyed by control id. SetControlValue edits these objects in place
        /// and throws NotFound for ids not added here.
        /// </summary>
        public readonly Dictionary<string, JObject> Controls = new Dictionary<string, JObject>();
        /// <summary>
        /// Filled on demand by FindRenderSession. The other render tables below are only read by
        /// their Find methods, which throw NotFound for ids not added elsewhere.
        /// </summary>
        public readonly Dictionary<string, AppApiShared.RenderSession> RenderSessions = new Dictionary<string, AppApiShared.RenderSession>();
        public readonly Dictionary<string, AppApiShared.RenderPlayer> RenderPlayers = new Dictionary<string, AppApiShared.RenderPlayer>();
        public readonly Dictionary<string, AppApiShared.RenderMixer> RenderMixers = new Dictionary<string, AppApiShared.RenderMixer>();
        public readonly Dictionary<string, AppApiShared.RenderLayer> RenderLayers = new Dictionary<string, AppApiShared.RenderLayer>();
        public readonly Dictionary<string, AppApiShared.RenderStack> RenderStacks = new Dictionary<string, AppApiShared.RenderStack>();
        public readonly Dictionary<string, AppApiShared.RenderText> RenderTexts = new Dictionary<string, AppApiShared.RenderText>();
        public readonly Dictionary<string, AppApiShared.RenderChain> RenderChains = new Dictionary<string, AppApiShared.RenderChain>();
        public readonly Dictionary<string, AppApiShared.RenderShaderFx> RenderShaderFxs = new Dictionary<string, AppApiShared.RenderShaderFx>();
        /// <summary>
        /// Maps texture ids to a module and the output port a consumer can connect to. Entries
        /// written by the texture-source methods here use the port name Render Texture.
        /// </summary>
        public readonly Dictionary<string, AppApiShared.RenderTextureSource> RenderTextureSources = new Dictionary<string, AppApiShared.RenderTextureSource>();
        /// <summary>
        /// Local cache of modules keyed by guid string. Its count also sets where the next app node
        /// is placed.
        /// </summary>
        public readonly Dictionary<string, Module> ModuleHandles = new Dictionary<string, Module>();
        public readonly Dictionary<string, JObject> PublishedOutputs = new Dictionary<string, JObject>();

        public AppApiContext(ISynapseSurfaceHost surfaceHost, SynapseAppInstance instance, Action<JToken> eventSink)
        {
            SurfaceHost = surfaceHost;
            Instance = instance;
            EventSink = eventSink;
        }

        /// <summary>
        /// Null when there is no instance, so every use below goes through ?. and registration or
        /// claiming is then skipped.
        /// </summary>
        public AppResourceRegistry Resources => Instance?.Resources;

        /// <summary>
        /// Example: with no instance, AppId is app, so the first read creates an AppStorage for app
        /// and later reads return that same object.
        /// </summary>
        public AppStorage Storage => Instance?.Storage ?? (fallbackStorage ??= new AppStorage(AppId));

        public string PersistentStorageKey { get; set; }

        /// <summary>
        /// Claims the storage resource under PersistentStorageKey. Does nothing while the key is
        /// null or empty, or when there is no resource registry.
        /// </summary>
        public void ClaimPersistentStorage()
        {
            if (!string.IsNullOrEmpty(PersistentStorageKey))
                Resources?.Claim(AppResourceKind.Storage, PersistentStorageKey);
        }

        /// <summary>
        /// AppId falls back to app and InstanceId falls back to AppId, so both are non-null even
        /// for a standalone context.
        /// </summary>
        public string AppId => Instance?.AppId ?? "app";
        public string InstanceId => Instance?.InstanceId ?? AppId;

        /// <summary>GUI-facing "Name (Slot#)" for 2+ slots; plain name for slot 1/standalone.</summary>
        public string SlotDisplayName(string name)
        {
            // A missing instance counts as slot 1. Example: name Mixer on slot 3 yields Mixer (3);
            // on slot 1 it stays Mixer.
            int slot = Instance?.Slot ?? 1;
            return slot <= 1 ? name : $"{name} ({slot})";
        }

        /// <summary>
        /// Prefixes local ids with app and the instance id so that textures of different instances
        /// do not collide. Example: InstanceId inst1 and localId main give app:inst1:main. An id
        /// already starting with app: is returned as is, and so are null and empty ids.
        /// </summary>
        public string QualifyTextureId(string localId) =>
            string.IsNullOrEmpty(localId)
                ? localId
                : localId.StartsWith("app:", StringComparison.Ordinal)
                    ? localId
                    : $"app:{InstanceId}:{localId}";

        /// <summary>
        /// Registers the provider on the instance and adds a resource whose release callback
        /// removes it again. Silently ignored for an empty id, a null provider or a missing
        /// instance.
        /// </summary>
        public void RegisterTextureProvider(string textureId, Func<RenderTexture> provider)
        {
            if (string.IsNullOrEmpty(textureId) || provider == null || Instance == null) return;
            Instance.RegisterTextureProvider(textureId, provider);
            Resources?.Register(new TextureProviderResource(textureId, () => Instance.RemoveTextureProvider(textureId)));
        }

        /// <summary>
        /// Caches the module and also registers it as a module resource. Modules without data or
        /// without a guid are ignored.
        /// </summary>
        public void RegisterModuleHandle(Module module)
        {
            if (module?.moduleData == null || string.IsNullOrEmpty(module.moduleData.guidStr)) return;
            var key = module.moduleData.guidStr;
            ModuleHandles[key] = module;
            Resources?.Register(new ModuleResource(key, module));
        }

        /// <summary>
        /// Caches only, with no resource registration, for modules whose resource is registered or
        /// held under a key elsewhere.
        /// </summary>
        public void TrackModuleHandle(Module module)
        {
            if (module?.moduleData == null || string.IsNullOrEmpty(module.moduleData.guidStr)) return;
            ModuleHandles[module.moduleData.guidStr] = module;
        }

        /// <summary>
        /// Returns the resource only when it exists under this kind and key, has the keyed type and
        /// holds a non-null module. On success it claims the entry and caches the module; otherwise
        /// it returns null with no side effects.
        /// </summary>
        public KeyedModuleResource GetKeyedModule(AppResourceKind kind, string key)
        {
            if (Resources == null || string.IsNullOrEmpty(key)) return null;
            if (Resources.TryGet(kind, key, out var resource) && resource is KeyedModuleResource keyed &&
                keyed.Module != null)
            {
                Resources.Claim(kind, key);
                TrackModuleHandle(keyed.Module);
                return keyed;
            }
            return null;
        }

        /// <summary>
        /// Same pattern as GetKeyedModule, fixed to the Output kind and the KeyedOutputResource
        /// type.
        /// </summary>
        public KeyedOutputResource GetKeyedOutput(string key)
        {
            if (Resources == null || string.IsNullOrEmpty(key)) return null;
            if (Resources.TryGet(AppResourceKind.Output, key, out var resource) && resource is KeyedOutputResource output &&
                output.Module != null)
            {
                Resources.Claim(AppResourceKind.Output, key);
                TrackModuleHandle(output.Module);
                return output;
            }
            return null;
        }

        /// <summary>
        /// Re-registers the provider for an existing texture id and claims the resource already
        /// held for it, instead of registering a new one as RegisterTextureProvider does. The
        /// provider is not checked for null here.
        /// </summary>
        public void ReclaimTextureProvider(string textureId, Func<RenderTexture> provider)
        {
            if (string.IsNullOrEmpty(textureId) || Instance == null) return;
            Instance.RegisterTextureProvider(textureId, provider);
            Resources?.Claim(AppResourceKind.TextureSource, textureId);
        }

        public Module FindModuleHandle(string moduleId)
        {
            if (string.IsNullOrEmpty(moduleId))
                throw SynapseAppApiException.InvalidParams("moduleId is required");

            // The cache is consulted first; an entry holding null falls through to the project
            // search.
            if (ModuleHandles.TryGetValue(moduleId, out var module) && module != null)
                return module;

            // Falls back to scanning the active project's modules by guid, and caches a hit so the
            // next lookup skips the scan. With no active project the lookup ends in NotFound.
            var project = EdgeManager.instance?.GetActiveProject();
            module = project?.modules.FirstOrDefault(m => m != null && m.moduleData?.guidStr == moduleId);
            if (module != null)
            {
                ModuleHandles[moduleId] = module;
                return module;
            }

            throw SynapseAppApiException.NotFound($"Module not found: {moduleId}");
        }

        public AppApiShared.RenderSession FindRenderSession(string sessionId)
        {
            // A new session takes the global output width and height and starts with ExposeOutput
            // false. It is stored, so later calls with the same id get the same object.
            var id = string.IsNullOrEmpty(sessionId) ? DefaultRenderSessionId : sessionId;
            if (!RenderSessions.TryGetValue(id, out var session))
            {
                session = new AppApiShared.RenderSession
                {
                    Id = id,
                    Width = GlobalSettings.Instance.Global_x_width,
                    Height = GlobalSettings.Instance.Global_y_height,
                    ExposeOutput = false
                };
                RenderSessions[id] = session;
            }
            return session;
        }

        /// <summary>
        /// This and the Find methods below throw InvalidParams for an empty id and NotFound for an
        /// unknown one, so they never return null.
        /// </summary>
        public AppApiShared.RenderPlayer FindRenderPlayer(string playerId)
        {
            if (string.IsNullOrEmpty(playerId))
                throw SynapseAppApiException.InvalidParams("playerId is required");
            if (!RenderPlayers.TryGetValue(playerId, out var player))
                throw SynapseAppApiException.NotFound($"Render player not found: {playerId}");
            return player;
        }

        public AppApiShared.RenderMixer FindRenderMixer(string mixerId)
        {
            if (string.IsNullOrEmpty(mixerId))
                throw SynapseAppApiException.InvalidParams("mixerId is required");
            if (!RenderMixers.TryGetValue(mixerId, out var mixer))
                throw SynapseAppApiException.NotFound($"Render mixer not found: {mixerId}");
            return mixer;
        }

        public AppApiShared.RenderLayer FindRenderLayer(string layerId)
        {
            if (string.IsNullOrEmpty(layerId))
                throw SynapseAppApiException.InvalidParams("layerId is required");
            if (!RenderLayers.TryGetValue(layerId, out var layer))
                throw SynapseAppApiException.NotFound($"Render layer not found: {layerId}");
            return layer;
        }

        public AppApiShared.RenderStack FindRenderStack(string stackId)
        {
            if (string.IsNullOrEmpty(stackId))
                throw SynapseAppApiException.InvalidParams("stackId is required");
            if (!RenderStacks.TryGetValue(stackId, out var stack))
                throw SynapseAppApiException.NotFound($"Render stack not found: {stackId}");
            return stack;
        }

        public AppApiShared.RenderText FindRenderText(string textId)
        {
            if (string.IsNullOrEmpty(textId))
                throw SynapseAppApiException.InvalidParams("textId is required");
            if (!RenderTexts.TryGetValue(textId, out var text))
                throw SynapseAppApiException.NotFound($"Render text not found: {textId}");
            return text;
        }

        public AppApiShared.RenderChain FindRenderChain(string chainId)
        {
            if (string.IsNullOrEmpty(chainId))
                throw SynapseAppApiException.InvalidParams("chainId is required");
            if (!RenderChains.TryGetValue(chainId, out var chain))
                throw SynapseAppApiException.NotFound($"Render chain not found: {chainId}");
            return chain;
        }

        public AppApiShared.RenderShaderFx FindRenderShaderFx(string shaderFxId)
        {
            if (string.IsNullOrEmpty(shaderFxId))
                throw SynapseAppApiException.InvalidParams("shaderFxId is required");
            if (!RenderShaderFxs.TryGetValue(shaderFxId, out var shaderFx))
                throw SynapseAppApiException.NotFound($"Render shaderfx not found: {shaderFxId}");
            return shaderFx;
        }

        public AppApiShared.RenderTextureSource EnsurePortBackedTextureSource(string textureId)
        {
            // A cached entry is reused only if it still has a module and a port name; otherwise a
            // new module is built below.
            if (RenderTextureSources.TryGetValue(textureId, out var source))
            {
                if (source?.Module != null && !string.IsNullOrEmpty(source.OutputPortName))
                    return source;
            }

            // Requires a provider registered on the instance under this id, since the new module
            // reads its texture through that provider.
            if (Instance == null || !Instance.HasTextureProvider(textureId))
                throw SynapseAppApiException.NotFound($"Render texture source not found: {textureId}");

            // The new module's provider resolves the texture through the instance on every call,
            // yielding null when it cannot, rather than holding one fixed texture.
            var localId = textureId;
            CreateTextureSourceModule(textureId, () => Instance.TryResolveTexture(localId, out var tex) ? tex : null, textureId);
            // CreateTextureSourceModule stores an entry with a module and a port name under this
            // id, which this recheck picks up.
            if (RenderTextureSources.TryGetValue(textureId, out source))
            {
                if (source?.Module != null && !string.IsNullOrEmpty(source.OutputPortName))
                    return source;
            }
            throw new SynapseAppApiException("internal", $"Render texture source is not connectable: {textureId}");
        }

        public AppTextureSourceModule CreateTextureSourceModule(string textureId, Func<RenderTexture> provider, string sourceName)
        {
            if (ModuleFactory.instance == null)
                throw new SynapseAppApiException("internal", "ModuleFactory is not available");

            AppTextureSourceModule moduleInstance;
            // Creation runs inside the instance scope. The node position comes from the handle
            // count before this module is cached.
            using (EnterScope())
            {
                moduleInstance = ModuleFactory.instance.CreateModule(typeof(AppTextureSourceModule), NextAppNodePosition()) as AppTextureSourceModule;
            }

            if (moduleInstance == null)
                throw new SynapseAppApiException("internal", "Failed to create AppTextureSource module");

            // Labels the node and wires the provider, then registers the module as a resource and
            // records it as connectable through its Render Texture port.
            moduleInstance.UserLabel = $"App Texture {sourceName}";
            moduleInstance.SetTextureProvider(provider, sourceName);
            RegisterModuleHandle(moduleInstance);
            RenderTextureSources[textureId] = new AppApiShared.RenderTextureSource
            {
                Module = moduleInstance,
                OutputPortName = "Render Texture"
            };
            return moduleInstance;
        }

        /// <summary>
        /// Reuses the keyed texture source module this instance already holds and
        /// rewires it to the given provider; otherwise creates a new one, applies a
        /// persisted guid if one is pending, and registers it as a keyed resource.
        /// </summary>
        public AppTextureSourceModule GetOrCreateKeyedTextureSourceModule(string textureId, Func<RenderTexture> provider, string sourceName)
        {
            // Reuse path: GetKeyedModule has already claimed the resource and cached the module,
            // so only the provider and the lookup entry are refreshed.
            if (GetKeyedModule(AppResourceKind.TextureSource, textureId)?.Module is AppTextureSourceModule existing)
            {
                existing.SetTextureProvider(provider, sourceName);
                Instance?.RegisterTextureProvider(textureId, provider);
                RenderTextureSources[textureId] = new AppApiShared.RenderTextureSource
                {
                    Module = existing,
                    OutputPortName = "Render Texture"
                };
                return existing;
            }

            if (ModuleFactory.instance == null)
                throw new SynapseAppApiException("internal", "ModuleFactory is not available");

            AppTextureSourceModule moduleInstance;
            using (EnterScope())
            {
                moduleInstance = ModuleFactory.instance.CreateModule(typeof(AppTextureSourceModule), NextAppNodePosition()) as AppTextureSourceModule;
            }

            if (moduleInstance == null)
                throw new SynapseAppApiException("internal", "Failed to create AppTextureSource module");

            // Applied before the module is cached or registered, because both of those key on the
            // guid.
            SeedModuleGuidIfRestored(textureId, moduleInstance);
            moduleInstance.UserLabel = $"App Texture {sourceName}";
            moduleInstance.SetTextureProvider(provider, sourceName);
            Instance?.RegisterTextureProvider(textureId, provider);
            // Only cached here, because the keyed resource registered next holds the module and
            // removes the texture provider on release.
            TrackModuleHandle(moduleInstance);
            // The id is captured in a local for use by the release callback.
            var capturedId = textureId;
            Resources?.Register(new KeyedModuleResource(AppResourceKind.TextureSource, textureId, moduleInstance,
                () => Instance?.RemoveTextureProvider(capturedId)));
            RenderTextureSources[textureId] = new AppApiShared.RenderTextureSource
            {
                Module = moduleInstance,
                OutputPortName = "Render Texture"
            };
            return moduleInstance;
        }

        public Vector2 NextAppNodePosition()
        {
            // Each cached module shifts the next node diagonally. Example: with 2 cached handles
            // the position is (192, 156).
            var index = ModuleHandles.Count;
            return new Vector2(120 + (index * 36), 100 + (index * 28));
        }

        /// <summary>
        /// Applies the guid persisted with this instance for the resource key, if
        /// one is pending; otherwise the module keeps its generated guid.
        /// </summary>
        public void SeedModuleGuidIfRestored(string resourceKey, Module module)
        {
            // Asks the instance once for a guid under this key. An empty result leaves the
            // module's generated guid untouched.
            if (module?.moduleData == null || Instance == null) return;
            var guid = Instance.ConsumeSeededOutputGuid(resourceKey);
            if (!string.IsNullOrEmpty(guid)) module.moduleData.guidStr = guid;
        }

        /// <summary>
        /// Falls back to the shared no-op disposable when there is no instance or no scope.
        /// </summary>
        public IDisposable EnterScope() => Instance?.Scope?.Enter() ?? NoScope.Instance;

        public JObject AttachSurfaceTracked(JObject parameters)
        {
            // The surface id is read from surfaceId, or from id when that is absent. Without an
            // id, or without a resource registry, the surface is attached but not tracked.
            var result = SurfaceHost.AttachSurface(parameters);
            var surfaceId = result?.Value<string>("surfaceId") ?? result?.Value<string>("id");
            if (!string.IsNullOrEmpty(surfaceId) && Resources != null)
            {
                // The host is captured so the release callback can detach the surface using only
                // its id.
                var host = SurfaceHost;
                Resources.Register(new SurfaceResource(surfaceId,
                    () => host.DetachSurface(new JObject { ["surfaceId"] = surfaceId })));
            }
            return result;
        }

        public JObject SetControlValue(string controlId, JToken value, string origin)
        {
            if (string.IsNullOrEmpty(controlId))
                throw SynapseAppApiException.InvalidParams("controlId is required");
            if (!Controls.TryGetValue(controlId, out var control))
                throw SynapseAppApiException.NotFound($"Control not found: {controlId}");

            // The stored control is updated in place: a null value becomes an explicit JSON null,
            // a null origin becomes host, and updatedAt is set to the current Unix time in
            // milliseconds.
            control["value"] = value ?? JValue.CreateNull();
            control["origin"] = origin ?? "host";
            control["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The event and the return value use a new JObject built from the control rather than
            // the stored object itself.
            var payload = new JObject(control);
            EventSink?.Invoke(new JObject
            {
                ["type"] = "control.update",
                ["controlId"] = controlId,
                ["value"] = payload["value"],
                ["origin"] = payload["origin"],
                ["control"] = payload
            });
            return payload;
        }
    }

    /// <summary>
    /// Maps method names to async handlers. Names are compared ordinally, so they are
    /// case-sensitive.
    /// </summary>
    public sealed class AppApiRegistry
    {
        /// <summary>
        /// Upper bound on the number of names offered in an unknown-method hint.
        /// </summary>
        private const int MaxSuggestions = 3;
        private readonly Dictionary<string, Func<AppApiContext, JObject, UniTask<JToken>>> handlers =
            new Dictionary<string, Func<AppApiContext, JObject, UniTask<JToken>>>(StringComparer.Ordinal);

        // Methods that may write files of their own.
        private static readonly HashSet<string> fileWritingMethods = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Registering an existing name replaces its handler.
        /// </summary>
        public void Register(string method, Func<AppApiContext, JObject, UniTask<JToken>> handler)
        {
            if (string.IsNullOrEmpty(method)) throw new ArgumentException("method is required", nameof(method));
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            handlers[method] = handler;
        }

        /// <summary>
        /// Synchronous handlers are wrapped in an already-completed UniTask, so an exception they
        /// throw surfaces directly from Invoke.
        /// </summary>
        public void Register(string method, Func<AppApiContext, JObject, JToken> handler)
        {
            Register(method, (context, parameters) => UniTask.FromResult(handler(context, parameters)));
        }

        /// <summary>
        /// The set is static, so a method marked by any registry counts as file-writing for all of
        /// them.
        /// </summary>
        public static bool WritesFiles(string method)
        {
            return !string.IsNullOrEmpty(method) && fileWritingMethods.Contains(method);
        }

        /// <summary>
        /// The handler is registered first, so an invalid name throws before the method is marked.
        /// </summary>
        public void RegisterFileWriting(string method, Func<AppApiContext, JObject, UniTask<JToken>> handler)
        {
            Register(method, handler);
            fileWritingMethods.Add(method);
        }

        public void RegisterFileWriting(string method, Func<AppApiContext, JObject, JToken> handler)
        {
            Register(method, handler);
            fileWritingMethods.Add(method);
        }

        public UniTask<JToken> Invoke(AppApiContext context, string method, JObject parameters)
        {
            // An empty or unregistered name throws unknown_method with a suggestion hint. Null
            // parameters reach the handler as an empty JObject.
            if (string.IsNullOrEmpty(method) || !handlers.TryGetValue(method, out var handler))
                throw new SynapseAppApiException("unknown_method", $"Unknown Synapse API method: {method}", BuildUnknownMethodHint(method));
            return handler(context, parameters ?? new JObject());
        }

        /// <summary>
        /// Returns a snapshot array, so later registrations do not change a list already taken.
        /// </summary>
        public IReadOnlyCollection<string> MethodNames => handlers.Keys.ToArray();

        private string BuildUnknownMethodHint(string method)
        {
            if (handlers.Count == 0)
                return "No API methods are registered.";
            if (string.IsNullOrEmpty(method))
                return "method name is required";

            // Ranks every registered name by edit distance to the request, breaks ties by ordinal
            // name order, and keeps the closest three.
            var candidates = handlers.Keys
                .Select(name => new { Name = name, Distance = LevenshteinDistance(method, name) })
                .OrderBy(entry => entry.Distance)
                .ThenBy(entry => entry.Name, StringComparer.Ordinal)
                .Take(MaxSuggestions)
                .Select(entry => entry.Name)
                .ToList();

            return candidates.Count > 0
                ? $"Did you mean: {string.Join(", ", candidates)}?"
                : "No similar method names found.";
        }

        /// <summary>
        /// Dynamic-programming edit distance. Each cell holds the fewest inserts, deletes and
        /// substitutions needed to turn the first row characters of a into the first col characters
        /// of b.
        /// </summary>
        private static int LevenshteinDistance(string a, string b)
        {
            var rows = a.Length;
            var cols = b.Length;
            var distance = new int[rows + 1, cols + 1];
            // The first column and the first row are the cost of deleting or inserting every
            // character.
            for (var row = 0; row <= rows; row++) distance[row, 0] = row;
            for (var col = 0; col <= cols; col++) distance[0, col] = col;

            for (var row = 1; row <= rows; row++)
            {
                for (var col = 1; col <= cols; col++)
                {
                    // Example with a = ab and b = b. Cell [1,1] compares a with b at cost 1 and
                    // takes min(2, 2, 1) = 1. Cell [2,1] matches b with b at cost 0 and takes the
                    // diagonal value 1, so the distance is 1.
                    var cost = a[row - 1] == b[col - 1] ? 0 : 1;
                    distance[row, col] = Math.Min(
                        Math.Min(distance[row - 1, col] + 1, distance[row, col - 1] + 1),
                        distance[row - 1, col - 1] + cost);
                }
            }
            return distance[rows, cols];
        }
    }
}
