/*
 * Represents one runtime instance of an app and drives its lifecycle. ForProject and ForInline fix
 * its identity, StartAsync has the runtime create a window and render the HTML, ReloadAsync reuses
 * that window inside a resource epoch and waits for MarkReady or a timeout before sweeping
 * unclaimed resources, and StopAsync tears everything down. Saved output identities are seeded
 * before resources are declared and consumed one key at a time, while snapshots read the
 * identities back from the resource registry. The bounded console, the texture providers and the
 * State property are shared by logging, diagnostics, texture lookup and the host bridge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// One runtime instance of a SynapseApp: app id, Project snapshot, status,
    /// resource registry, storage, texture providers, console and child windows.
    /// SynapseAppWindow is the window controller, not the app instance.
    /// </summary>
    public sealed class SynapseAppInstance
    {
        /// <summary>
        /// Upper bound for the console list; Log drops the oldest entry once a new one pushes the
        /// count past this, so the list never holds more than 500.
        /// </summary>
        private const int MaxConsoleEntries = 500;

        private readonly SynapseAppRuntime runtime;
        private readonly string title;
        private readonly string windowId;
        /// <summary>
        /// Used as the page content only when Project is null; project instances read their HTML
        /// from the project on every start and reload instead.
        /// </summary>
        private readonly string inlineHtml;
        private readonly string inlineUrl;
        private readonly List<AppConsoleEntry> console = new List<AppConsoleEntry>();
        private readonly List<SynapseAppWindow> childWindows = new List<SynapseAppWindow>();

        /// <summary>
        /// Keyed by texture id. Providers are called at resolve time rather than cached, so each
        /// lookup gets whatever texture the provider currently returns.
        /// </summary>
        private readonly Dictionary<string, Func<RenderTexture>> textureProviders =
            new Dictionary<string, Func<RenderTexture>>();

        /// <summary>
        /// Created on first access through Storage, not in the constructor.
        /// </summary>
        private AppStorage storage;

        /// <summary>Host-wide package app identity, manifest.id, for example "visualsystemshader".</summary>
        public string AppId { get; }

        /// <summary>App instance slot number. Slot one uses the bare app id.</summary>
        public int Slot { get; }

        /// <summary>Runtime package instance id, for example "visualsystemshader#2".</summary>
        public string InstanceId { get; }

        /// <summary>
        /// Built from InstanceId, so each slot gets its own scope; CleanupOwnedResourcesAsync
        /// disposes it on stop.
        /// </summary>
        public AppGraphScope Scope { get; }
        public SynapseAppProject Project { get; }

        public string WindowId => windowId;

        public SynapseAppManifest Manifest => Project?.Manifest;
        public SynapseAppWindow Window { get; private set; }
        public AppResourceRegistry Resources { get; } = new AppResourceRegistry();
        /// <summary>
        /// Lazily creates the storage on first read, keyed by AppId rather than InstanceId.
        /// </summary>
        public AppStorage Storage => storage ?? (storage = new AppStorage(AppId));
        /// <summary>
        /// Starts Stopped; StartAsync, ReloadAsync and StopAsync move it through Starting,
        /// Reloading, Running, Failed and back to Stopped.
        /// </summary>
        public ReactiveProperty<SynapseAppState> State { get; } =
            new ReactiveProperty<SynapseAppState>(SynapseAppState.Stopped);

        public bool HotReloadEnabled { get; set; } = true;

        public event Action<AppConsoleEntry> ConsoleEntryAdded;

        // Saved app state as JSON, and the state waiting to be restored.
        public string StateJson { get; set; }
        public string PendingRestoreJson { get; set; }

        // Falls back to the pending restore state while nothing newer was saved.
        public string StateJsonForSave =>
            string.IsNullOrEmpty(StateJson) ? PendingRestoreJson : StateJson;

        /// <summary>
        ///  Output key→moduleGuid identities parsed from the session's persisted
        ///  outputIdentities[]. Live declarations that present the same key adopt
        ///  the saved module guid instead of inventing a new lineage.
        /// </summary>
        private readonly Dictionary<string, string> outputIdentitySeed = new Dictionary<string, string>();

        public IReadOnlyDictionary<string, string> OutputIdentitySeed => outputIdentitySeed;

        /// <summary>
        /// Clearing first makes a second call replace the seed instead of merging into it. A null
        /// sequence leaves the seed empty, entries missing a key or guid are skipped, and a
        /// repeated key keeps the last guid seen.
        /// </summary>
        public void SeedOutputIdentities(IEnumerable<OutputIdentity> identities)
        {
            outputIdentitySeed.Clear();
            if (identities == null) return;
            foreach (var identity in identities)
            {
                if (identity == null || string.IsNullOrEmpty(identity.key) || string.IsNullOrEmpty(identity.moduleGuid))
                    continue;
                outputIdentitySeed[identity.key] = identity.moduleGuid;
            }
        }

        /// <summary>
        ///  Adopt (and consume) the persisted module guid for an output/module resource key.
        /// </summary>
        public string ConsumeSeededOutputGuid(string resourceKey)
        {
            if (string.IsNullOrEmpty(resourceKey)) return null;
            if (!outputIdentitySeed.TryGetValue(resourceKey, out var guid)) return null;
            // Removing the entry makes adoption one-shot: a second declaration with the same key
            // gets null, so two live resources cannot both take the same saved guid.
            outputIdentitySeed.Remove(resourceKey);
            return guid;
        }

        /// <summary>Current output identities for serialization, from owned outputs only.</summary>
        public List<OutputIdentity> SnapshotOutputIdentities()
        {
            // Only keyed outputs, keyed modules and chains with live module data are written; a
            // chain contributes its head module under its key but not its effects, unlike
            // OwnedModuleGuids.
            var list = new List<OutputIdentity>();
            foreach (var resource in Resources.All)
            {
                switch (resource)
                {
                    case KeyedOutputResource output when output.Module?.moduleData != null:
                        list.Add(new OutputIdentity(output.Key, output.Module.moduleData.guidStr));
                        break;
                    case KeyedModuleResource module when module.Module?.moduleData != null:
                        list.Add(new OutputIdentity(module.Key, module.Module.moduleData.guidStr));
                        break;
                    case ChainResource chain when chain.ChainModule?.moduleData != null:
                        list.Add(new OutputIdentity(chain.Key, chain.ChainModule.moduleData.guidStr));
                        break;
                }
            }
            return list;
        }

        /// <summary>
        ///  Module guids this instance owns, for process-run ownership stamping
        ///  (Module.InstantiatedRun). Output resources carry the guid; the chain
        ///  resource owns its head and its effects.
        /// </summary>
        public HashSet<string> OwnedModuleGuids()
        {
            // Ordinal set, so a guid reached through more than one resource is stored once.
            var guids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var resource in Resources.All)
            {
                switch (resource)
                {
                    case KeyedOutputResource output when output.Module?.moduleData != null:
                        guids.Add(output.Module.moduleData.guidStr);
                        break;
                    case KeyedModuleResource module when module.Module?.moduleData != null:
                        guids.Add(module.Module.moduleData.guidStr);
                        break;
                    case ChainResource chain:
                        if (chain.ChainModule?.moduleData != null)
                            guids.Add(chain.ChainModule.moduleData.guidStr);
                        // Effects count as owned here even though SnapshotOutputIdentities does
                        // not persist them.
                        foreach (var effect in chain.Effects)
                        {
                            if (effect?.moduleData != null) guids.Add(effect.moduleData.guidStr);
                        }
                        break;
                }
            }
            return guids;
        }

        // True once the app reports ready; reset on every start and reload.
        public bool IsReady { get; private set; }
        public event Action Ready;

        public void MarkReady()
        {
            // Idempotent: Ready fires at most once per start or reload, because StartAsync and
            // ReloadCoreAsync reset IsReady before the page loads.
            if (IsReady) return;
            IsReady = true;
            Log("log", $"app '{AppId}' ready");
            Ready?.Invoke();
        }

        public static string ComposeInstanceId(string appId, int slot)
        {
            // Slot 1 or lower yields the bare id, so ("viz", 1) gives "viz", while ("viz", 2)
            // gives "viz#2".
            return slot > 1 ? $"{appId}#{slot}" : appId;
        }

        private SynapseAppInstance(SynapseAppRuntime runtime, string appId, int slot, SynapseAppProject project,
            string title, string windowId, string inlineHtml, string inlineUrl)
        {
            this.runtime = runtime;
            AppId = appId;
            // Clamped so slot 0 or -3 behaves as slot one. InstanceId, title and windowId all
            // derive from the clamped value: slot 3 turns title "Viz" into "Viz (3)" and window id
            // "w" into "w#3".
            Slot = slot < 1 ? 1 : slot;
            InstanceId = ComposeInstanceId(appId, Slot);
            Project = project;
            Scope = new AppGraphScope(InstanceId);
            this.title = Slot > 1 ? $"{title} ({Slot})" : title;
            this.windowId = Slot > 1 ? $"{windowId}#{Slot}" : windowId;
            this.inlineHtml = inlineHtml;
            this.inlineUrl = inlineUrl;
        }

        public static SynapseAppInstance ForProject(SynapseAppRuntime runtime, SynapseAppProject project, int slot = 1)
        {
            if (project == null) throw new ArgumentNullException(nameof(project));
            // A project instance takes its identity from the project's Id, Name and WindowId and
            // carries no inline HTML or URL.
            return new SynapseAppInstance(runtime, project.Id, slot, project, project.Name, project.WindowId, null, null);
        }

        public static SynapseAppInstance ForInline(SynapseAppRuntime runtime, string appId, string title,
            string windowId, string html, string url = null)
        {
            // Inline instances are always slot one and have no Project, so Manifest is null and
            // the api version check does nothing for them.
            return new SynapseAppInstance(runtime, appId, 1, null, title, windowId, html, url);
        }

        public IReadOnlyList<AppConsoleEntry> Console => console;

        public void Log(string severity, string message)
        {
            // Timestamps use local time.
            var entry = new AppConsoleEntry(DateTime.Now, severity, message);
            console.Add(entry);
            // Each add removes at most one entry, which is enough to hold the cap because entries
            // only arrive one at a time; RemoveAt(0) shifts the whole list.
            if (console.Count > MaxConsoleEntries)
                console.RemoveAt(0);
            // Subscribers are notified after the trim, so Console already reflects the cap when
            // the event fires.
            ConsoleEntryAdded?.Invoke(entry);
        }

        public void RegisterTextureProvider(string textureId, Func<RenderTexture> provider)
        {
            // Invalid registrations are ignored without error; registering an id again replaces
            // the earlier provider.
            if (string.IsNullOrEmpty(textureId) || provider == null) return;
            textureProviders[textureId] = provider;
        }

        public void RemoveTextureProvider(string textureId)
        {
            if (string.IsNullOrEmpty(textureId)) return;
            textureProviders.Remove(textureId);
        }

        public bool HasTextureProvider(string textureId)
        {
            return !string.IsNullOrEmpty(textureId) && textureProviders.ContainsKey(textureId);
        }

        /// <summary>
        ///  Resolve the window that owns the WindowResource producing a texture id.
        /// </summary>
        public bool TryResolveTextureWindow(string textureId, out SynapseAppWindow window)
        {
            window = null;
            if (string.IsNullOrEmpty(textureId)) return false;
            // Linear scan in registry order; the first WindowResource with a live window and an
            // ordinally equal texture id wins.
            foreach (var resource in Resources.All)
            {
                if (resource is WindowResource windowResource && windowResource.Window != null
                    && string.Equals(windowResource.TextureId, textureId, StringComparison.Ordinal))
                {
                    window = windowResource.Window;
                    return true;
                }
            }
            return false;
        }

        public bool TryResolveTexture(string textureId, out RenderTexture texture)
        {
            texture = null;
            if (string.IsNullOrEmpty(textureId)) return false;
            if (!textureProviders.TryGetValue(textureId, out var provider) || provider == null)
                return false;
            // The provider runs on every call, and a null result counts as failure, so
            // HasTextureProvider can be true while this returns false.
            texture = provider();
            return texture != null;
        }

        /// <summary>Enter instantiate, render panel, maybe show window, arm ready.</summary>
        public async UniTask StartAsync()
        {
            // A second call while Starting also lands here; Window may still be null then, and the
            // call just returns.
            if (State.Value == SynapseAppState.Running || State.Value == SynapseAppState.Starting)
            {
                // Already live: the launch request just asks for the window, so
                // surface it instead of silently ignoring the call.
                Window?.Show();
                return;
            }

            // Set before the first await so overlapping StartAsync or ReloadAsync calls see the
            // instance as live.
            State.Value = SynapseAppState.Starting;
            IsReady = false;
            Log("log", $"starting app '{AppId}'");
            WarnIfApiVersionMismatch();

            try
            {
                // Project HTML is re-read on each start, so edits on disk are picked up.
                var html = Project != null
                    ? SynapseAppHtmlLoader.ReadProjectHtml(Project)
                    : inlineHtml;

                if (Window != null)
                {
                    // A leftover Window with a dead runtime (e.g., state desync)
                    // would never instantiate a second one; replace it.
                    UnityEngine.Object.Destroy(Window);
                    Window = null;
                }

                // Any throw from window creation or OpenInstance ends in Failed, a console error
                // and a rethrow to the caller.
                Window = runtime.CreateAppWindow(this);
                await Window.OpenInstance(this, html, title, windowId, inlineUrl);
                // Only advance to Running after the panel has been rendered;
                // IsReady waits for msa.ready().
                State.Value = SynapseAppState.Running;
                Log("log", $"app '{AppId}' running");
            }
            catch (Exception ex)
            {
                State.Value = SynapseAppState.Failed;
                Log("error", $"start failed: {ex.Message}");
                Debug.LogError($"[SynapseApp] Failed to start app '{AppId}': {ex}");
                throw;
            }
        }

        /// <summary>Full teardown: owned resources, registry, child windows, close window.</summary>
        public async UniTask StopAsync()
        {
            // Only Stopped short-circuits, so a Failed or Starting instance still gets a full
            // cleanup.
            if (State.Value == SynapseAppState.Stopped) return;
            Log("log", $"stopping app '{AppId}'");
            // Resources are released before the state flips, so State observers see Stopped only
            // after teardown.
            await CleanupOwnedResourcesAsync();
            State.Value = SynapseAppState.Stopped;
            Log("log", $"app '{AppId}' stopped");
        }

        /// <summary>
        /// Coalescing flags: any number of calls arriving during a reload set reloadQueued once,
        /// which yields exactly one extra reload afterwards.
        /// </summary>
        private bool reloadInProgress;
        private bool reloadQueued;
        /// <summary>
        /// Fifteen seconds, measured by UniTask.Delay with ignoreTimeScale set, so Unity time scale
        /// does not stretch it.
        /// </summary>
        private const int ReloadSettleTimeoutMs = 15000;

        /// <summary>
        ///  Fast reload of a running app: marks every owned resource stale
        ///  (preserving graph connections), re-runs the app, and sweeps whatever
        ///  the app never re-declared. Overlapping calls coalesce into one extra
        ///  run; an app that is not running is started instead.
        /// </summary>
        public async UniTask ReloadAsync()
        {
            if (reloadInProgress || State.Value == SynapseAppState.Reloading)
            {
                reloadQueued = true;
                return;
            }
            // Stopped, Failed and Starting instances go through StartAsync; for Starting, that
            // only shows the window.
            if (State.Value != SynapseAppState.Running)
            {
                await StartAsync();
                return;
            }

            reloadInProgress = true;
            try
            {
                await ReloadCoreAsync();
            }
            finally
            {
                reloadInProgress = false;
            }
            if (reloadQueued)
            {
                reloadQueued = false;
                // State is Running again at this point, so the recursive call performs a real
                // reload rather than starting.
                await ReloadAsync();
            }
        }

        private async UniTask ReloadCoreAsync()
        {
            State.Value = SynapseAppState.Reloading;
            IsReady = false;
            Log("log", $"reloading app '{AppId}'");
            WarnIfApiVersionMismatch();

            try
            {
                // The epoch opens before the page reloads, so resources the app re-declares during
                // this run are claimed and SweepUnclaimedAsync removes only the rest.
                Resources.BeginEpoch();

                // The handler is attached before the content loads, so a ready signal raised
                // during loading is not missed.
                var readyTcs = new UniTaskCompletionSource();
                void OnReady() => readyTcs.TrySetResult();
                Ready += OnReady;
                try
                {
                    var html = Project != null
                        ? SynapseAppHtmlLoader.ReadProjectHtml(Project)
                        : inlineHtml;
                    if (Window != null)
                    {
                        // An existing window is reloaded in place; only a missing window is
                        // recreated.
                        Window.LoadContentPublic(html, inlineUrl);
                    }
                    else
                    {
                        Window = runtime.CreateAppWindow(this);
                        await Window.OpenInstance(this, html, title, windowId, inlineUrl);
                    }
                    // Covers readiness reached before this point; TrySetResult ignores a second
                    // completion, so this is harmless if OnReady already ran.
                    if (IsReady) readyTcs.TrySetResult();

                    var settled = await UniTask.WhenAny(readyTcs.Task,
                        UniTask.Delay(ReloadSettleTimeoutMs, true));
                    // WhenAny returns the index of the first task to finish, so 1 means the delay
                    // finished before ready.
                    if (settled == 1)
                        Log("warn", $"app '{AppId}' did not call app.ready() within {ReloadSettleTimeoutMs}ms of " +
                            "reload; sweeping unclaimed resources on the timeout fallback.");
                }
                finally
                {
                    // Detached in finally so handlers do not pile up across reloads or survive a
                    // failed one.
                    Ready -= OnReady;
                }

                // The sweep runs whether ready arrived or the timeout fired.
                await Resources.SweepUnclaimedAsync();
                State.Value = SynapseAppState.Running;
                Log("log", $"app '{AppId}' reloaded");
            }
            catch (Exception ex)
            {
                State.Value = SynapseAppState.Failed;
                Log("error", $"reload failed: {ex.Message}");
                Debug.LogError($"[SynapseApp] Failed to reload app '{AppId}': {ex}");
                throw;
            }
        }

        public void RegisterChildWindow(SynapseAppWindow child)
        {
            // Ignores null and already-registered windows; all registered children are destroyed
            // on stop.
            if (child != null && !childWindows.Contains(child))
                childWindows.Add(child);
        }

        // Manifests predating versioning leave apiVersion==0 and skip the check.
        private void WarnIfApiVersionMismatch()
        {
            var manifest = Manifest;
            // No manifest, as for inline instances, means no check.
            if (manifest == null) return;
            if (manifest.apiVersion != 0)
                Log("warn", $"manifest apiVersion {manifest.apiVersion} does not match host bridge apiVersion " +
                    $"{0}; the app may rely on behavior that has since changed.");
        }

        private async UniTask CleanupOwnedResourcesAsync()
        {
            // Order matters: resources are disposed first, then the graph scope, then MIDI binds
            // keyed by InstanceId, then child windows, and the main window last.
            await Resources.DisposeAllAsync();
            Scope.Dispose();
            // Safety net: unmap any scripted MIDI binds left behind.
            SymeVex.UIToolkit.MidiMappingManager.instance?.UnregisterByGuid(InstanceId);
            foreach (var child in childWindows)
            {
                // Unity's overloaded null check also skips children that were already destroyed.
                if (child != null) UnityEngine.Object.Destroy(child);
            }
            childWindows.Clear();
            if (Window != null)
            {
                UnityEngine.Object.Destroy(Window);
                Window = null;
            }
        }

        public IReadOnlyDictionary<AppResourceKind, int> ResourceCounts()
        {
            var counts = new Dictionary<AppResourceKind, int>();
            foreach (var resource in Resources.All)
            {
                // TryGetValue leaves existing at 0 for a new kind, so the first resource of a kind
                // counts 1; kinds with no resources are absent from the result.
                counts.TryGetValue(resource.Kind, out var existing);
                counts[resource.Kind] = existing + 1;
            }
            return counts;
        }

        /// <summary>Host-facing JS entry for the host↔window bridge; throws when there is no window.</summary>
        public UniTask<Newtonsoft.Json.Linq.JToken> InvokeHostApiAsync(string method,
            Newtonsoft.Json.Linq.JObject parameters)
        {
            // Throws synchronously instead of returning a faulted task, so callers see the error
            // at the call site.
            if (Window == null)
                throw SynapseAppApiException.NotFound(
                    $"app '{AppId}' has no live window (state {State.Value}); cannot invoke '{method}'",
                    "start the app first");
            return Window.InvokeHostApiAsync(method, parameters);
        }

        public string Diagnostics()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine($"App: {AppId}");
            builder.AppendLine($"State: {State.Value}");
            builder.AppendLine($"Project: {(Project != null ? Project.FolderPath : "(inline)")}");
            builder.AppendLine($"Window: {windowId} ({(Window != null ? "alive" : "none")})");
            builder.AppendLine($"Child windows: {childWindows.Count}");
            builder.AppendLine($"Console entries: {console.Count}");
            builder.AppendLine("--- console tail ---");
            // Prints at most the last 30 entries: with 12 entries it starts at 0, with 500 it
            // starts at 470.
            for (var i = Math.Max(0, console.Count - 30); i < console.Count; i++)
                builder.AppendLine(console[i].ToString());
            return builder.ToString();
        }
    }
}
