/*
 * Tracks everything a running App creates (modules, outputs, surfaces, controls, storage, texture
 * sources and windows) under a (kind, key) identity, and tears it down in a fixed kind order. The
 * registry also runs a mark-and-sweep cycle: BeginEpoch marks every registered entry as unclaimed,
 * pipeline execution then calls Claim or Register for what it still wants, and SweepUnclaimedAsync
 * disposes whatever was left unmarked. DisposeAllAsync ends everything at once. Module-backed
 * resources go through AppModuleTeardown, which strips a module's edges from every project the
 * EdgeManager holds before destroying it; it also rewires or clears a single input port.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Not thread-safe: the dictionary, the set and the flag are read and written without locks, so
    /// all calls are expected on one thread.
    /// </summary>
    public sealed class AppResourceRegistry
    {
        /// <summary>Teardown order for the collections sweep: consumers before
        /// producers (surface/control -> binding -> storage -> output -> module
        /// -> texture/window).</summary>
        private static readonly AppResourceKind[] DisposeOrder =
        {
            AppResourceKind.Surface,
            AppResourceKind.Control,
            AppResourceKind.Binding,
            AppResourceKind.Storage,
            AppResourceKind.Output,
            AppResourceKind.Module,
            AppResourceKind.TextureSource,
            AppResourceKind.Window
        };

        /// <summary>
        /// One entry per (kind, key); the same key may exist under two different kinds without
        /// clashing.
        /// </summary>
        private readonly Dictionary<(AppResourceKind Kind, string Key), IAppResource> resources = new Dictionary<(AppResourceKind, string), IAppResource>();
        /// <summary>
        /// Identities still waiting to be claimed in the current epoch; only meaningful while
        /// epochActive is true.
        /// </summary>
        private readonly HashSet<(AppResourceKind Kind, string Key)> unclaimed = new HashSet<(AppResourceKind, string)>();
        private bool epochActive;

        public IReadOnlyCollection<IAppResource> All => resources.Values;

        public void Register(IAppResource resource)
        {
            if (resource == null)
            {
                throw new ArgumentNullException(nameof(resource));
            }
            if (string.IsNullOrEmpty(resource.Key))
            {
                throw new ArgumentException("Resource key is required", nameof(resource));
            }

            (AppResourceKind Kind, string Key) identity = (resource.Kind, resource.Key);
            // A second Register with the same identity replaces the stored entry without disposing
            // the previous one, so the caller owns the old instance from then on.
            resources[identity] = resource;
            // Creating a resource mid-epoch (e.g. a keyed output activation
            // opening a new window) claims it outright.
            if (epochActive)
            {
                unclaimed.Remove(identity);
            }
        }

        /// <summary>
        /// An empty or null key never matches and returns false with resource set to null.
        /// </summary>
        public bool TryGet(AppResourceKind kind, string key, out IAppResource resource)
        {
            resource = null;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            return resources.TryGetValue((kind, key), out resource);
        }

        /// <summary>
        /// Only forgets the entry; the resource is not disposed. Its identity may remain in
        /// unclaimed, but the sweep skips identities no longer in the dictionary.
        /// </summary>
        public bool Remove(AppResourceKind kind, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            return resources.Remove((kind, key));
        }

        public async UniTask DisposeAllAsync()
        {
            // The disposal order is captured before the maps are cleared, so the registry is
            // already empty while the resources are being disposed.
            List<IAppResource> ordered = OrderForDisposal(resources.Values);
            resources.Clear();
            unclaimed.Clear();
            // Closing the epoch here makes later Claim calls no-ops until the next BeginEpoch.
            epochActive = false;
            await DisposeOrderedAsync(ordered);
        }

        /// <summary>Opens a claim epoch: every currently registered resource is
        /// considered unclaimed until the next pipeline execution claims it.</summary>
        public void BeginEpoch()
        {
            // Snapshot of the keys at this moment; anything registered afterwards is claimed by
            // Register and so survives the sweep.
            unclaimed.Clear();
            foreach ((AppResourceKind Kind, string Key) identity in resources.Keys)
            {
                unclaimed.Add(identity);
            }
            epochActive = true;
        }

        /// <summary>Marks a resource as part of the current desired graph. Only
        /// resources registered BEFORE the current BeginEpoch are tracked
        /// against it; everything else (pre-existing singletons, mid-epoch
        /// creations) always survives the sweep.</summary>
        public void Claim(AppResourceKind kind, string key)
        {
            // Outside an epoch there is nothing to mark. Claiming an identity that was not
            // registered at BeginEpoch has no effect.
            if (!epochActive || string.IsNullOrEmpty(key))
            {
                return;
            }
            unclaimed.Remove((kind, key));
        }

        /// <summary>Closes the epoch and disposes every resource still unclaimed,
        /// in dispose order (consumers before producers). This catches both
        /// instance entries dropped by a graph rebuild and keyed outputs/chains
        /// whose targets left the desired graph.</summary>
        public async UniTask SweepUnclaimedAsync()
        {
            // Without a preceding BeginEpoch nothing is swept, so a stray call cannot dispose live
            // resources.
            if (!epochActive)
            {
                return;
            }
            epochActive = false;

            List<IAppResource> candidates = new List<IAppResource>(unclaimed.Count);
            foreach ((AppResourceKind Kind, string Key) identity in unclaimed)
            {
                // Identities removed through Remove during the epoch are no longer in the
                // dictionary and are skipped here.
                if (resources.TryGetValue(identity, out IAppResource resource))
                {
                    candidates.Add(resource);
                }
            }
            unclaimed.Clear();

            List<IAppResource> ordered = OrderForDisposal(candidates);
            foreach (IAppResource resource in ordered)
            {
                // Entries leave the dictionary before any disposal is awaited, so TryGet no longer
                // finds them while teardown runs.
                resources.Remove((resource.Kind, resource.Key));
            }
            await DisposeOrderedAsync(ordered);
        }

        /// <summary>
        /// Groups by kind in DisposeOrder and keeps the subset's own order within a kind. For
        /// example [Window w, Module m, Surface s, Module n] becomes [s, m, n, w]. A kind missing
        /// from DisposeOrder is not returned, so a new AppResourceKind has to be added there.
        /// </summary>
        private static List<IAppResource> OrderForDisposal(IEnumerable<IAppResource> subset)
        {
            List<IAppResource> all = new List<IAppResource>(subset);
            List<IAppResource> ordered = new List<IAppResource>(all.Count);
            foreach (AppResourceKind kind in DisposeOrder)
            {
                foreach (IAppResource resource in all)
                {
                    if (resource.Kind == kind)
                    {
                        ordered.Add(resource);
                    }
                }
            }
            return ordered;
        }

        /// <summary>
        /// Disposals run one at a time, each awaited before the next, so the consumer-first order
        /// holds even for asynchronous teardown.
        /// </summary>
        private static async UniTask DisposeOrderedAsync(List<IAppResource> ordered)
        {
            foreach (IAppResource resource in ordered)
            {
                try
                {
                    await resource.DisposeAsync();
                }
                catch (Exception ex)
                {
                    // A failing resource is logged and the loop moves on, so one bad dispose does
                    // not leave the rest alive.
                    Debug.LogError($"[SynapseApp] Failed to dispose resource {resource.Kind}:{resource.Key}: {ex}");
                }
            }
        }
    }

    public sealed class ModuleResource : IAppResource
    {
        private readonly Module module;

        public ModuleResource(string key, Module module)
        {
            Key = key;
            this.module = module;
        }

        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.Module;

        /// <summary>
        /// A null module still completes, so the registry can dispose an entry whose module was
        /// never created.
        /// </summary>
        public UniTask DisposeAsync()
        {
            if (module == null)
            {
                return UniTask.CompletedTask;
            }
            // Without an EdgeManager instance only the Unity object is destroyed; no project lists
            // or edges are touched.
            EdgeManager edgeManager = EdgeManager.instance;
            if (edgeManager != null)
            {
                // Remove the module everywhere, not only in the active project.
                foreach (NodeProject project in edgeManager.GetAllProjects())
                {
                    RemoveModuleFromProject(edgeManager, project);
                }
            }
            // Object.Destroy is deferred by Unity until the end of the frame, so the module object
            // still exists for the rest of this frame.
            UnityEngine.Object.Destroy(module);
            return UniTask.CompletedTask;
        }

        private void RemoveModuleFromProject(EdgeManager edgeManager, NodeProject project)
        {
            if (project == null)
            {
                return;
            }
            // Non-interactive removal can leave dangling edges; remove its
            // connections explicitly before the node disappears.
            foreach (EdgeConnection connection in new List<EdgeConnection>(System.Linq.Enumerable.Where(project.connections, conn => conn != null
                && (PortExtensions.GetBehaviour(conn.FromPort) == module
                    || PortExtensions.GetBehaviour(conn.ToPort) == module))))
            {
                edgeManager.RemoveConnection(connection);
            }
            project.modules.Remove(module);
        }
    }

    public sealed class TextureProviderResource : IAppResource
    {
        private readonly Action onDispose;

        public TextureProviderResource(string key, Action onDispose)
        {
            Key = key;
            this.onDispose = onDispose;
        }

        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.TextureSource;

        /// <summary>
        /// The callback is optional; with a null callback disposal does nothing. The same holds for
        /// the other callback-only resources below.
        /// </summary>
        public UniTask DisposeAsync()
        {
            onDispose?.Invoke();
            return UniTask.CompletedTask;
        }
    }

    public sealed class OutputResource : IAppResource
    {
        private readonly Action onDispose;

        public OutputResource(string key, Action onDispose)
        {
            Key = key;
            this.onDispose = onDispose;
        }

        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.Output;

        public UniTask DisposeAsync()
        {
            onDispose?.Invoke();
            return UniTask.CompletedTask;
        }
    }

    public sealed class SurfaceResource : IAppResource
    {
        private readonly Action onDispose;

        public SurfaceResource(string key, Action onDispose)
        {
            Key = key;
            this.onDispose = onDispose;
        }

        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.Surface;

        public UniTask DisposeAsync()
        {
            onDispose?.Invoke();
            return UniTask.CompletedTask;
        }
    }

    public sealed class ControlResource : IAppResource
    {
        private readonly Action onDispose;

        public ControlResource(string key, Action onDispose)
        {
            Key = key;
            this.onDispose = onDispose;
        }

        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.Control;

        public UniTask DisposeAsync()
        {
            onDispose?.Invoke();
            return UniTask.CompletedTask;
        }
    }

    public sealed class StorageResource : IAppResource
    {
        private readonly Action onDispose;

        public StorageResource(string key, Action onDispose)
        {
            Key = key;
            this.onDispose = onDispose;
        }

        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.Storage;

        public UniTask DisposeAsync()
        {
            onDispose?.Invoke();
            return UniTask.CompletedTask;
        }
    }

    /// <summary>
    /// Besides the window, keeps the last HTML, URL and texture id it was given, so the caller can
    /// skip reloading identical content.
    /// </summary>
    public sealed class WindowResource : IAppResource
    {
        public WindowResource(string key, SynapseAppWindow window)
        {
            Key = key;
            Window = window;
        }

        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.Window;
        public SynapseAppWindow Window { get; }
        public string TextureId { get; set; }
        public string Html { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Ordinal comparison of both values; null and empty count as different, so changing Url
        /// from null to "" reports a change.
        /// </summary>
        public bool HasContentChanged(string html, string url)
        {
            return !string.Equals(Html, html, StringComparison.Ordinal)
                || !string.Equals(Url, url, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only records the values for the next comparison; it does not push anything to the
        /// window.
        /// </summary>
        public void UpdateContent(string html, string url)
        {
            Html = html;
            Url = url;
        }

        public UniTask DisposeAsync()
        {
            if (Window != null)
            {
                UnityEngine.Object.Destroy(Window);
            }
            return UniTask.CompletedTask;
        }
    }

    internal static class AppModuleTeardown
    {
        /// <summary>
        /// Same teardown as ModuleResource: for each loaded project, removes every connection whose
        /// from or to port resolves to this module, then drops the module from the project's list,
        /// then destroys it.
        /// </summary>
        public static void Destroy(Module module)
        {
            if (module == null)
            {
                return;
            }
            EdgeManager edgeManager = EdgeManager.instance;
            if (edgeManager != null)
            {
                // Non-interactive removal can leave dangling edges; remove the
                // node from every loaded project, not only the active one.
                foreach (NodeProject project in edgeManager.GetAllProjects())
                {
                    if (project == null)
                    {
                        continue;
                    }
                    foreach (EdgeConnection connection in new System.Collections.Generic.List<EdgeConnection>(System.Linq.Enumerable.Where(project.connections, conn => conn != null
                        && (PortExtensions.GetBehaviour(conn.FromPort) == module
                            || PortExtensions.GetBehaviour(conn.ToPort) == module))))
                    {
                        edgeManager.RemoveConnection(connection);
                    }
                    project.modules.Remove(module);
                }
            }
            UnityEngine.Object.Destroy(module);
        }

        /// <summary>
        /// Makes newSource's named port the only connection into the sink's input. If the input is
        /// fed from A, rewiring to B removes A's edge and creates B's; rewiring to B again returns
        /// true with no change. Returns false when either module or port cannot be found, or when
        /// there is no EdgeManager.
        /// </summary>
        public static bool RewireInput(Module sink, string inputPortName, Module newSource, string newSourcePortName)
        {
            if (sink == null || newSource == null)
            {
                return false;
            }
            Port port = sink.GeneratedNode?.FindPort(inputPortName, false);
            Port fromPort = newSource.GeneratedNode?.FindPort(newSourcePortName, true);
            if (port == null || fromPort == null)
            {
                return false;
            }
            EdgeManager edgeManager = EdgeManager.instance;
            if (edgeManager == null)
            {
                return false;
            }
            // Copied first because the connections are removed from the port while the loop runs.
            var existing = new List<EdgeConnection>(port.Connections);
            if (System.Linq.Enumerable.Any(existing, conn => conn != null && conn.FromPort == fromPort))
            {
                return true;
            }
            foreach (EdgeConnection connection in existing)
            {
                edgeManager.RemoveConnection(connection);
            }
            // The result of creating the new edge is returned as is, so false can mean the old
            // edges were removed but the new one was not made.
            return edgeManager.CreateConnectionPublic(fromPort, port, false);
        }

        /// <summary>
        /// Removes every edge into the named input. Returns true even when the port had no
        /// connections; false only when the module, port or EdgeManager is missing.
        /// </summary>
        public static bool DisconnectInput(Module sink, string inputPortName)
        {
            if (sink == null)
            {
                return false;
            }
            Port port = sink.GeneratedNode?.FindPort(inputPortName, false);
            if (port == null)
            {
                return false;
            }
            EdgeManager edgeManager = EdgeManager.instance;
            if (edgeManager == null)
            {
                return false;
            }
            foreach (EdgeConnection connection in new List<EdgeConnection>(port.Connections))
            {
                if (connection != null)
                {
                    edgeManager.RemoveConnection(connection);
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The caller chooses the kind, which decides where this entry falls in DisposeOrder.
    /// </summary>
    public sealed class KeyedModuleResource : IAppResource
    {
        private readonly Action onDispose;

        public KeyedModuleResource(AppResourceKind kind, string key, Module module, Action onDispose = null)
        {
            Kind = kind;
            Key = key;
            Module = module;
            this.onDispose = onDispose;
        }

        public string Key { get; }
        public AppResourceKind Kind { get; }
        public Module Module { get; }
        public object State { get; set; }
        public Newtonsoft.Json.Linq.JObject LastResult { get; set; }

        /// <summary>
        /// The callback runs before the module is torn down, while its edges still exist.
        /// </summary>
        public UniTask DisposeAsync()
        {
            onDispose?.Invoke();
            AppModuleTeardown.Destroy(Module);
            return UniTask.CompletedTask;
        }
    }

    /// <summary>
    /// A chain module plus an ordered list of effect modules; the whole chain sorts as a Module in
    /// disposal.
    /// </summary>
    public sealed class ChainResource : IAppResource
    {
        private readonly Action onDispose;
        public readonly List<Module> Effects = new List<Module>();

        public ChainResource(string key, AppFxChainModule chainModule, Action onDispose = null)
        {
            Key = key;
            ChainModule = chainModule;
            this.onDispose = onDispose;
        }

        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.Module;
        public AppFxChainModule ChainModule { get; }
        public object State { get; set; }
        public Newtonsoft.Json.Linq.JObject LastResult { get; set; }

        public UniTask DisposeAsync()
        {
            onDispose?.Invoke();
            // Effects are destroyed from the last one back to the first, and the chain module
            // itself only after all of them.
            for (int i = Effects.Count - 1; i >= 0; i--)
            {
                AppModuleTeardown.Destroy(Effects[i]);
            }
            Effects.Clear();
            AppModuleTeardown.Destroy(ChainModule);
            return UniTask.CompletedTask;
        }
    }

    public sealed class KeyedOutputResource : IAppResource
    {
        private readonly Action onDispose;

        public KeyedOutputResource(string key, Module module, string inputPortName, Action onDispose)
        {
            Key = key;
            Module = module;
            InputPortName = inputPortName;
            this.onDispose = onDispose;
        }

        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.Output;
        public Module Module { get; }
        public string InputPortName { get; }
        public string CurrentSource { get; set; }
        public Newtonsoft.Json.Linq.JObject LastResult { get; set; }

        /// <summary>
        /// Callback first, then the output module and all its edges are removed.
        /// </summary>
        public UniTask DisposeAsync()
        {
            onDispose?.Invoke();
            AppModuleTeardown.Destroy(Module);
            return UniTask.CompletedTask;
        }
    }
}
