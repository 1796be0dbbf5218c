using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Cysharp.Threading.Tasks;
using SymeVex;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Singleton orchestrator for Synapse Apps. Tracks discovered app projects and live instances,
    /// starts/stops/reloads instances, and gives node modules/chords a lookup that auto-routes to
    /// the right app at use time via globally unique texture ids.
    /// </summary>
    public sealed class SynapseAppRuntime : MonoBehaviour
    {
        /// <summary>
        /// Live instances keyed by InstanceId. A single-instance project, an inline app and each
        /// slot of a multi-instance project each get their own entry.
        /// </summary>
        private readonly Dictionary<string, SynapseAppInstance> instances = new Dictionary<string, SynapseAppInstance>();
        /// <summary>Discovered/added projects keyed by folder path.</summary>
        private readonly Dictionary<string, SynapseAppProject> projects = new Dictionary<string, SynapseAppProject>();
        /// <summary>One file watcher per project folder path (dedupes when several instances share a folder).</summary>
        private readonly Dictionary<string, AppFileWatcher> fileWatchers = new Dictionary<string, AppFileWatcher>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set in Awake by the first runtime that wakes. Any later copy destroys itself, so this
        /// always points at the surviving one.
        /// </summary>
        public static SynapseAppRuntime Instance { get; private set; }

        /// <summary>
        /// A live view over the dictionary. Callers must not hold it across a start or stop, which
        /// changes the collection underneath them.
        /// </summary>
        public IReadOnlyCollection<SynapseAppInstance> Instances => instances.Values;

        /// <summary>
        /// A fresh copy on every read, so callers can iterate it while a scan adds or removes
        /// projects.
        /// </summary>
        public IReadOnlyList<SynapseAppProject> Projects => new List<SynapseAppProject>(projects.Values);

        /// <summary>The Synapse Apps library service, created on Awake and disposed on destroy.</summary>
        public AppLibrary Library => library;

        /// <summary>Fired when the set of live instances changes (start/stop/reload) so UI can refresh.</summary>
        public event Action InstancesChanged;

        /// <summary>
        /// Null before Awake and after OnDestroy. Methods that touch it check for null first.
        /// </summary>
        private AppLibrary library;
        /// <summary>
        /// Created lazily on the first OpenAppHub and reused after that.
        /// </summary>
        private SynapseAppHubWindow appHubWindow;

        /// <summary>
        /// How long <see cref="RestoreOneInstanceAsync"/> waits for a restored app to signal
        /// <c>app.ready()</c> before reconnecting its edges anyway. Generous enough to cover a heavy
        /// renderer's first load; on timeout the edge replay still runs (the app stays auto-started and
        /// will still be controllable once it does come up).
        /// </summary>
        private const int RestoreReadyTimeoutMs = 15000;

        private void Awake()
        {
            // A second runtime, for example one placed in a loaded scene, removes itself so only
            // one set of instances and watchers exists.
            if (Instance != null && Instance != this)
            {
                // Destroy is deferred, so the return is needed to stop this duplicate from taking
                // over Instance or creating its own library.
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Kept across scene loads so live apps and their watchers survive a scene change.
            DontDestroyOnLoad(gameObject);

            // Init the library BEFORE discovery so the scan below has a library to read from.
            library = new AppLibrary();
            library.Initialize();

            // Registers the projects that already exist, so the hub shows them without waiting for
            // the first rescan request.
            ScanLibraryIntoProjects();
        }

        private void OnDestroy()
        {
            // On a duplicate destroyed in Awake the library was never created, so the
            // null-conditional makes this a no-op.
            library?.Dispose();
            library = null;
        }

        private void Update()
        {
            // Apply any pending library change without a manual refresh.
            if (library != null && library.ConsumePendingRescan())
            {
                // Polled once per frame. Library change notifications are only acted on here, on
                // the main thread.
                ScanLibraryIntoProjects();
            }
        }

        /// <summary>
        /// Rescans the library and registers every newly found project. Projects that are no longer
        /// found are dropped when their folder is gone from disk and no instance of them is live.
        /// Raises <see cref="InstancesChanged"/> when the set changed. Safe to call repeatedly.
        /// </summary>
        public void ScanLibraryIntoProjects()
        {
            // Does nothing after OnDestroy has cleared the library.
            if (library == null) return;

            // The returned list is compared against the registry rather than replacing it.
            List<SynapseAppProject> fresh = library.ScanProjects();
            bool changed = false;

            // Case-insensitive, so a path reported with different casing still counts as found.
            HashSet<string> freshFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SynapseAppProject project in fresh)
            {
                freshFolders.Add(project.FolderPath);
                // Projects that are already registered are kept as they are. Only new folders
                // count as a change.
                if (!projects.ContainsKey(project.FolderPath))
                {
                    projects[project.FolderPath] = project;
                    changed = true;
                }
            }

            // Drop library projects whose folder disappeared from disk...
            List<string> stalePaths = new List<string>();
            // A project is dropped only when all three checks fail: it was not rescanned, its
            // folder is gone, and no instance uses it.
            foreach (KeyValuePair<string, SynapseAppProject> entry in projects)
            {
                string folderPath = entry.Key;
                if (freshFolders.Contains(folderPath)) continue;
                // ...UNLESS they are still live: pruning a project while its instance is alive
                // would pull the live app out from under the session.
                if (Directory.Exists(folderPath)) continue;
                if (HasInstanceForFolder(entry.Value)) continue;
                // Collected first and removed afterwards, because removing during the foreach
                // would invalidate the dictionary enumerator.
                stalePaths.Add(folderPath);
            }
            foreach (string folderPath in stalePaths)
            {
                projects.Remove(folderPath);
                changed = true;
            }

            // Fires only when something was added or removed, so a no-change rescan every frame
            // does not refresh the UI.
            if (changed)
            {
                InstancesChanged?.Invoke();
            }
        }

        /// <summary>True when an instance of this project is still registered (alive session state).</summary>
        private bool HasInstanceForFolder(SynapseAppProject project)
        {
            // The match is by AppId, not by folder. Any instance of the same app id keeps the
            // project registered.
            if (project == null) return false;
            foreach (SynapseAppInstance instance in instances.Values)
            {
                if (instance != null && instance.AppId == project.Id) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the existing runtime instance, or creates a standalone one.
        /// </summary>
        public static SynapseAppRuntime Ensure()
        {
            // Reuses the singleton when there is one. Otherwise AddComponent runs Awake
            // immediately, which sets Instance and initializes the library.
            if (Instance != null) return Instance;
            GameObject go = new GameObject("[SynapseAppRuntime]");
            return go.AddComponent<SynapseAppRuntime>();
        }

        public SynapseAppInstance GetInstance(string instanceId)
        {
            // Null or empty ids return null rather than throwing from the dictionary lookup.
            if (string.IsNullOrEmpty(instanceId)) return null;
            return instances.TryGetValue(instanceId, out SynapseAppInstance instance) ? instance : null;
        }

        public List<SynapseAppInstance> InstancesForApp(string appId)
        {
            List<SynapseAppInstance> result = new List<SynapseAppInstance>();
            // Returns an empty list, never null, for a blank app id.
            if (string.IsNullOrEmpty(appId)) return result;
            foreach (SynapseAppInstance instance in instances.Values)
            {
                if (instance != null && instance.AppId == appId) result.Add(instance);
            }
            // Ordered by slot, so slot 1 comes first no matter the dictionary's enumeration order.
            result.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            return result;
        }

        /// <summary>
        /// Returns the lowest slot from 1 upward that this app is not using. Gaps left by stopped
        /// instances are refilled.
        /// </summary>
        private int NextFreeSlot(string appId)
        {
            HashSet<int> usedSlots = new HashSet<int>();
            foreach (SynapseAppInstance instance in instances.Values)
            {
                if (instance != null && instance.AppId == appId) usedSlots.Add(instance.Slot);
            }
            // For example, with slots {1, 3} in use this returns 2. With {1, 2} it returns 3. With
            // none in use it returns 1.
            int slot = 1;
            while (usedSlots.Contains(slot)) slot++;
            return slot;
        }

        /// <summary>
        /// Resolves a globally-unique texture id across all running app instances.
        /// Used by core nodes (TextureBasic/TextureRandom/TextureChord) instead of holding
        /// per-instance texture references themselves.
        /// </summary>
        public bool ResolveTexture(string textureId, out RenderTexture texture)
        {
            // The out value is null whenever this returns false.
            texture = null;
            if (string.IsNullOrEmpty(textureId)) return false;

            foreach (SynapseAppInstance instance in instances.Values)
            {
                // The first instance that claims the id wins. Lookup relies on texture ids being
                // unique across all instances.
                if (instance.TryResolveTexture(textureId, out texture)) return true;
            }
            return false;
        }

        public SynapseAppProject AddProject(string folderPath)
        {
            // Any exception from Load propagates to the caller, and nothing is registered in that
            // case.
            SynapseAppProject project = SynapseAppProject.Load(folderPath);
            AddProject(project);
            return project;
        }

        public void AddProject(SynapseAppProject project)
        {
            // Keyed by filesystem folder (projects of one id may live in different parents).
            projects[project.FolderPath] = project;
        }

        /// <summary>
        /// Removes a project from the runtime registry. Refuses a project that still backs an
        /// active instance so closing a project can never orphan a running app.
        /// </summary>
        /// <returns>True when the project was present and removed.</returns>
        public bool ForgetProject(SynapseAppProject project)
        {
            if (project == null) return false;
            if (!projects.ContainsKey(project.FolderPath)) return false;
            // Refused while any instance with this project's id is registered, matching the rule
            // used when pruning stale projects.
            if (HasInstanceForFolder(project)) return false;
            projects.Remove(project.FolderPath);
            // Fires only after an actual removal. The refusal paths return false without raising
            // the event.
            InstancesChanged?.Invoke();
            return true;
        }

        public async UniTask<SynapseAppInstance> StartProjectAsync(SynapseAppProject project)
        {
            // Registering first means a project started directly, without a scan, still appears in
            // Projects.
            AddProject(project);

            SynapseAppInstance instance;
            // Multi-instance projects always get a new instance in the next free slot.
            // Single-instance projects reuse an existing registered instance when one is found.
            if (project.MultiInstance)
            {
                int slot = NextFreeSlot(project.Id);
                instance = SynapseAppInstance.ForProject(this, project, slot);
                // Registered before StartAsync, so the slot is already taken if another start runs
                // while this one awaits.
                instances[instance.InstanceId] = instance;
            }
            else
            {
                instance = GetInstance(project.Id);
                if (instance == null)
                {
                    int slot = 1;
                    instance = SynapseAppInstance.ForProject(this, project, slot);
                    instances[instance.InstanceId] = instance;
                }
            }

            await instance.StartAsync();

            // One watcher per folder. Later instances from the same folder reuse it, and
            // StopInstanceAsync removes it only after the last of them stops.
            if (!fileWatchers.ContainsKey(project.FolderPath))
            {
                fileWatchers[project.FolderPath] = AppFileWatcher.AttachForFolder(this, project.FolderPath);
            }
            InstancesChanged?.Invoke();
            return instance;
        }

        /// <summary>
        /// Launches the built-in demo app bound to this runtime, so UI can prove the full
        /// app-window/runtime path without a project folder.
        /// </summary>
        public async UniTask<SynapseAppInstance> StartDemoAsync()
        {
            // The fixed id means repeated calls restart the same demo instance instead of stacking
            // copies.
            SynapseAppInstance instance = GetInstance("synapse-app-demo");
            if (instance == null)
            {
                // This is an interpolated verbatim string. CSS and JS braces are doubled as {{ }},
                // and HTML attribute quotes are doubled as "". A single brace or quote here would
                // break compilation.
                string html = $@"<!doctype html>
<html>
<head>
  <meta charset=""utf-8"">
  <style>
    :root {{ color-scheme: dark; font-family: Inter, -apple-system, BlinkMacSystemFont, sans-serif; }}
    body {{ margin: 0; background: #101114; color: #f2f3f5; }}
    main {{ display: grid; grid-template-columns: 320px 1fr; gap: 14px; height: 100vh; padding: 14px; box-sizing: border-box; }}
    section {{ background: #1a1c22; border: 1px solid #2b2f3a; border-radius: 8px; padding: 14px; box-sizing: border-box; }}
    h1 {{ font-size: 18px; margin: 0 0 14px; }}
    h2 {{ font-size: 13px; margin: 18px 0 8px; color: #b9bfca; font-weight: 600; }}
    button, input {{ font: inherit; }}
    button {{ height: 32px; border: 0; border-radius: 5px; background: #4d7cff; color: white; padding: 0 12px; cursor: pointer; }}
    button.secondary {{ background: #2b2f3a; }}
    input {{ width: 100%; height: 32px; box-sizing: border-box; border-radius: 5px; border: 1px solid #363b49; background: #111319; color: #f2f3f5; padding: 0 9px; }}
    .row {{ display: flex; gap: 8px; align-items: center; }}
    .stack {{ display: grid; gap: 8px; }}
    .layer {{ display: flex; justify-content: space-between; gap: 10px; padding: 8px; border-radius: 5px; background: #111319; margin-bottom: 6px; }}
    .muted {{ color: #8b93a3; font-size: 12px; }}
    pre {{ white-space: pre-wrap; word-break: break-word; margin: 0; color: #aeb6c8; font-size: 12px; }}
    #preview {{ min-height: 260px; border: 1px dashed #485064; border-radius: 8px; display: grid; place-items: center; color: #7d8799; background: #0c0e12; }}
    #preview.native-attached {{ color: transparent; }}
  </style>
</head>
<body>
  <main>
    <section>
      <h1>Synapse App Demo</h1>
      <div class=""stack"">
        <button id=""ping"">Ping Synapse</button>
        <button id=""refresh"" class=""secondary"">Refresh Layers</button>
      </div>

      <h2>Import Path</h2>
      <div class=""stack"">
        <input id=""path"" placeholder=""/path/to/movie.mp4 or image.png"">
        <button id=""importPlay"">Import & Play Selected</button>
      </div>

      <h2>Download URL</h2>
      <div class=""stack"">
        <input id=""url"" placeholder=""https://example.com/movie.mp4"">
        <button id=""downloadPlay"">Download & Play Selected</button>
      </div>

      <h2>Selected Layer</h2>
      <div class=""row"">
        <button id=""rotLeft"" class=""secondary"">-15deg</button>
        <button id=""rotRight"" class=""secondary"">+15deg</button>
      </div>

      <h2>Mappable Web Control</h2>
      <div class=""stack"">
        <input id=""opacityControl"" type=""range"" min=""0"" max=""1"" step=""0.001"" value=""1"">
      </div>
    </section>

    <section>
      <h2>Native Preview Placeholder</h2>
      <div id=""preview"">preview.attach() compositor surface will mount here</div>
      <h2>Layers</h2>
      <div id=""layers""></div>
      <h2>Log</h2>
      <pre id=""log""></pre>
    </section>
  </main>

  <script>
    const logEl = document.querySelector('#log')
    const layersEl = document.querySelector('#layers')
    const previewEl = document.querySelector('#preview')
    let selectedLayer = null
    let unsubscribeSurfacePointer = null
    let opacityControl = null

    function log(value) {{
      logEl.textContent = typeof value === 'string' ? value : JSON.stringify(value, null, 2)
    }}

    async function refreshLayers() {{
      const layers = await synapse.layers.list()
      selectedLayer = (await synapse.layers.selected()).id || (layers[0] && layers[0].id)
      layersEl.innerHTML = ''
      for (const layer of layers) {{
        const item = document.createElement('div')
        item.className = 'layer'
        item.innerHTML = `<span>${{layer.name}}</span><span class=""muted"">${{Math.round(layer.opacity * 100)}}%</span>`
        item.onclick = async () => {{ selectedLayer = layer.id; log(layer); await attachPreview() }}
        layersEl.appendChild(item)
      }}
      log({{ selectedLayer, layers }})
    }}

    async function attachPreview() {{
      const attached = await synapse.surface.attach(previewEl, {{
        surfaceId: 'demo-preview',
        type: 'layer-preview',
        layerId: selectedLayer || 'selected',
        pointer: 'both'
      }})
      if (unsubscribeSurfacePointer) unsubscribeSurfacePointer()
      unsubscribeSurfacePointer = synapse.surface.onPointer(attached.surfaceId, event => {{
        if (event.phase === 'down' || event.phase === 'wheel') log({{ surfacePointer: event }})
      }})
      previewEl.classList.add('native-attached')
      return attached
    }}

    async function playAsset(asset) {{
      const layer = selectedLayer || 'selected'
      await synapse.layers.play(layer, asset.id)
      await refreshLayers()
      await attachPreview()
      log({{ played: asset, layer }})
    }}

    document.querySelector('#ping').onclick = async () => log(await synapse.app.ping())
    document.querySelector('#refresh').onclick = refreshLayers
    document.querySelector('#importPlay').onclick = async () => {{
      const asset = await synapse.assets.importPath(document.querySelector('#path').value)
      await playAsset(asset)
    }}
    document.querySelector('#downloadPlay').onclick = async () => {{
      const asset = await synapse.assets.download(document.querySelector('#url').value)
      await playAsset(asset)
    }}
    document.querySelector('#rotLeft').onclick = async () => rotate(-15)
    document.querySelector('#rotRight').onclick = async () => rotate(15)
    document.querySelector('#opacityControl').oninput = async event => {{
      const value = Number(event.currentTarget.value)
      if (opacityControl) await opacityControl.setValue(value)
      await synapse.layers.setOpacity(selectedLayer || 'selected', value)
    }}

    async function rotate(delta) {{
      const layer = await synapse.layers.selected()
      const z = ((layer.rotation && layer.rotation.z) || 0) + delta
      log(await synapse.layers.setRotationZ(layer.id, z))
    }}

    async function boot() {{
      while (!window.synapse) await new Promise(r => setTimeout(r, 30))
      opacityControl = await synapse.controls.register({{
        id: 'demo.selectedLayer.opacity',
        label: 'Selected Layer Opacity',
        type: 'float',
        min: 0,
        max: 1,
        step: 0.001,
        value: 1,
        midi: true
      }})
      opacityControl.onChange(async value => {{
        document.querySelector('#opacityControl').value = value
        await synapse.layers.setOpacity(selectedLayer || 'selected', Number(value))
      }})
      await refreshLayers()
      log(await attachPreview())
    }}
    boot()
  </script>
</body>
</html>";
                // This is an inline instance with no project. It gets no file watcher and is left
                // out of SnapshotForSave.
                instance = SynapseAppInstance.ForInline(
                    this,
                    "synapse-app-demo",
                    "Synapse App Demo",
                    "synapse-app-demo",
                    html,
                    null);
                instances[instance.InstanceId] = instance;
            }

            await instance.StartAsync();
            // Raised even when an already-registered demo was only restarted.
            InstancesChanged?.Invoke();
            return instance;
        }

        /// <summary>
        /// Launches a Synapse App from inline HTML/URL without requiring a project folder.
        /// </summary>
        public async UniTask<SynapseAppInstance> StartInlineAsync(string appId, string title, string windowId, string html, string url = null)
        {
            // The app id is also used as the instance id here. Calling again with the same id
            // restarts the existing instance and ignores the new html and url.
            SynapseAppInstance instance = GetInstance(appId);
            if (instance == null)
            {
                instance = SynapseAppInstance.ForInline(this, appId, title, windowId, html, url);
                instances[instance.InstanceId] = instance;
            }

            await instance.StartAsync();
            InstancesChanged?.Invoke();
            return instance;
        }

        public async UniTask StopInstanceAsync(string instanceId)
        {
            SynapseAppInstance instance = GetInstance(instanceId);
            if (instance == null) return;
            // Read before the stop and the removal, because the folder is needed afterwards to
            // decide whether the watcher can go.
            string folderPath = instance.Project?.FolderPath;
            await instance.StopAsync();
            // Removed only after StopAsync completes. If the stop throws, the instance stays
            // registered.
            instances.Remove(instanceId);

            // Tear the folder watcher down once no surviving instance shares this project folder.
            if (!string.IsNullOrEmpty(folderPath) && fileWatchers.TryGetValue(folderPath, out AppFileWatcher watcher))
            {
                // The folder comparison ignores case, matching the watcher dictionary's comparer.
                bool folderStillRunning = false;
                foreach (SynapseAppInstance remainingInstance in instances.Values)
                {
                    if (remainingInstance?.Project != null
                        && string.Equals(remainingInstance.Project.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase))
                    {
                        folderStillRunning = true;
                        break;
                    }
                }
                if (!folderStillRunning)
                {
                    watcher?.Stop();
                    fileWatchers.Remove(folderPath);
                }
            }
            InstancesChanged?.Invoke();
        }

        public async UniTask ReloadInstanceAsync(string instanceId)
        {
            SynapseAppInstance instance = GetInstance(instanceId);
            // An unknown id is silently ignored. The instance keeps its id and slot across the
            // reload.
            if (instance == null) return;
            await instance.ReloadAsync();
            InstancesChanged?.Invoke();
        }

        /// <summary>
        /// Every live instance backed by the given project folder, ordered by slot.
        /// </summary>
        public List<SynapseAppInstance> InstancesForFolder(string folderPath)
        {
            List<SynapseAppInstance> result = new List<SynapseAppInstance>();
            // Returns an empty list for a blank path. Inline instances have no Project and are
            // never included.
            if (string.IsNullOrEmpty(folderPath)) return result;
            foreach (SynapseAppInstance instance in instances.Values)
            {
                if (instance?.Project != null
                    && string.Equals(instance.Project.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(instance);
                }
            }
            result.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            return result;
        }

        public SynapseAppWindow CreateAppWindow(SynapseAppInstance instance)
        {
            return gameObject.AddComponent<SynapseAppWindow>();
        }

        public SynapseAppWindow CreateChildWindow(SynapseAppInstance instance, string html, string title, string windowId, string url, int width = 0, int height = 0)
        {
            SynapseAppWindow window = gameObject.AddComponent<SynapseAppWindow>();
            // Open runs before registration, so the instance only tracks a window that has already
            // been opened.
            window.Open(instance, html, title, windowId, url, width, height);
            instance?.RegisterChildWindow(window);
            return window;
        }

        // ---------------- Save / Restore ----------------

        /// <summary>
        /// Snapshot of the project-backed app instances for persistence into a .synapse save, each
        /// flagged with whether it was running.
        /// </summary>
        public List<AppInstanceData> SnapshotForSave()
        {
            List<AppInstanceData> snapshot = new List<AppInstanceData>();
            foreach (SynapseAppInstance instance in instances.Values)
            {
                // Only project-backed instances are saved. Inline and demo instances cannot be
                // recreated from a folder.
                if (instance?.Project == null) continue;
                // Reloading counts as running, so a save taken mid-reload still restores the app.
                bool running = instance.State.Value == SynapseAppState.Running
                            || instance.State.Value == SynapseAppState.Reloading;
                AppInstanceData appData = new AppInstanceData
                {
                    appId = instance.AppId,
                    slot = instance.Slot,
                    projectFolder = instance.Project.FolderPath,
                    running = running,
                    stateJson = instance.StateJsonForSave ?? string.Empty,
                    // Last-good output identities, so a restored app's still-connected edges re-bind by
                    // texture id to the restored resource.
                    outputIdentities = instance.SnapshotOutputIdentities()
                };
                // Edges are captured now, while the app's modules still exist in the graph, so
                // restore can replay them by GUID.
                appData.userEdges = CollectUserEdgesTouchingApp(instance.OwnedModuleGuids());
                snapshot.Add(appData);
            }
            return snapshot;
        }

        /// <summary>
        /// Finds every user edge (resolved by module GUID pair) that crosses THIS app's boundary —
        /// exactly one endpoint is one of the app's own modules; the other endpoint is a module
        /// elsewhere. These are replayed on restore. Edges with both endpoints inside the app or both
        /// outside it are excluded.
        /// </summary>
        private static List<AppUserEdgeData> CollectUserEdgesTouchingApp(HashSet<string> appModuleGuids)
        {
            List<AppUserEdgeData> result = new List<AppUserEdgeData>();
            // With no owned modules, no edge can cross the boundary.
            if (appModuleGuids == null || appModuleGuids.Count == 0) return result;

            UIToolkit.NodeProjectManager pm = UIToolkit.EdgeManager.instance?.ProjectManager;
            if (pm == null) return result;

            foreach (UIToolkit.NodeProject project in pm.Projects)
            {
                if (project?.connections == null) continue;
                foreach (UIToolkit.EdgeConnection conn in project.connections)
                {
                    if (conn?.FromPort == null || conn.ToPort == null) continue;

                    // Ports whose behaviour is not a Module are skipped, because edges are
                    // persisted only by module GUID.
                    ModularSystemV2.Module fromModule = UIToolkit.PortExtensions.GetBehaviour(conn.FromPort) as ModularSystemV2.Module;
                    ModularSystemV2.Module toModule = UIToolkit.PortExtensions.GetBehaviour(conn.ToPort) as ModularSystemV2.Module;
                    if (fromModule == null || toModule == null) continue;
                    if (fromModule.moduleData == null || toModule.moduleData == null) continue;

                    string fromGuid = fromModule.moduleData.guidStr;
                    string toGuid = toModule.moduleData.guidStr;

                    bool fromOwned = appModuleGuids.Contains(fromGuid);
                    bool toOwned = appModuleGuids.Contains(toGuid);

                    // Internal (both owned) and fully-unrelated (neither owned) edges are not user-edge
                    // candidates. Only an exactly-one-owned-endpoint edge crosses the app boundary.
                    if (fromOwned == toOwned) continue;

                    result.Add(new AppUserEdgeData
                    {
                        fromNodeGuid = fromGuid,
                        fromPortId = conn.FromPort.PortID,
                        toNodeGuid = toGuid,
                        toPortId = conn.ToPort.PortID,
                        ownerProjectGuid = project.projectGUID,
                        ownerProjectName = project.projectName
                    });
                }
            }
            return result;
        }

        /// <summary>Stops every live app instance (used before a save/load so apps shut down cleanly).</summary>
        public async UniTask StopAllInstancesAsync()
        {
            // The keys are copied because StopInstanceAsync removes entries, which would
            // invalidate a live enumerator over the dictionary.
            List<string> ids = new List<string>(instances.Keys);
            foreach (string id in ids)
            {
                // Stops run one at a time and in order, so each watcher teardown sees the
                // instances that remain.
                await StopInstanceAsync(id);
            }
        }

        /// <summary>
        /// Restores persisted app instances from a .synapse save and reconnects their user wiring. First
        /// stops whatever is live (the new save fully replaces the session), then restores every instance
        /// that was running when saved (see <see cref="RestoreOneInstanceAsync"/>). A missing or unloadable
        /// project folder is skipped with a warning so it cannot poison the whole restore.
        /// </summary>
        public async UniTask RestoreFromSave(List<AppInstanceData> savedInstances)
        {
            if (instances.Count > 0)
            {
                // Runs before the empty check, so loading a save with no apps still clears the
                // current session.
                await StopAllInstancesAsync();
            }

            if (savedInstances == null || savedInstances.Count == 0) return;

            foreach (AppInstanceData data in savedInstances)
            {
                // Instances saved as stopped are not recreated at all.
                if (data == null || !data.running) continue;
                // Restores run one at a time in save order. Each waits for readiness before the
                // next starts, so slots and edges are rebuilt in order.
                await RestoreOneInstanceAsync(data);
            }
        }

        /// <summary>Restores a single persisted app instance; see <see cref="RestoreFromSave"/>.</summary>
        private async UniTask RestoreOneInstanceAsync(AppInstanceData data)
        {
            // An app that CANNOT come back is not auto-started AT ALL — auto-starting it regardless would
            // leave a node in the graph with no module behind it and no live instance, and its persisted
            // edges would silently drop with no explanation.
            if (string.IsNullOrEmpty(data.projectFolder) || !Directory.Exists(data.projectFolder))
            {
                Debug.LogWarning($"[SynapseApp] Skipping restore of app '{data.appId}': project folder not found ('{data.projectFolder}'). The app is not auto-started; its saved wiring will not reconnect.");
                return;
            }

            try
            {
                SynapseAppProject project;
                try
                {
                    // Only a failure to load the project is reported as a skip. Later failures
                    // fall through to the outer catch.
                    project = SynapseAppProject.Load(data.projectFolder);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[SynapseApp] Skipping restore of app '{data.appId}': failed to load project at '{data.projectFolder}': {ex.Message}");
                    return;
                }

                AddProject(project);

                // Honor the persisted slot: a multi-instance app's saved instance keeps its slot.
                int slot = data.slot < 1 ? 1 : data.slot;
                // The id is built from the project id and slot, so a restore that runs twice
                // reuses the same instance.
                string instanceId = SynapseAppInstance.ComposeInstanceId(project.Id, slot);
                SynapseAppInstance instance = GetInstance(instanceId);
                if (instance == null)
                {
                    instance = SynapseAppInstance.ForProject(this, project, slot);
                    instances[instance.InstanceId] = instance;
                }

                // Apply the last-successful output identities and saved state BEFORE start.
                instance.SeedOutputIdentities(data.outputIdentities);
                // An empty saved state is treated as none, so the app starts fresh rather than
                // receiving an empty string.
                instance.PendingRestoreJson = string.IsNullOrEmpty(data.stateJson) ? null : data.stateJson;

                // Subscribing to READY BEFORE StartAsync closes the start-ordering race: a fast app can
                // call app.ready() during start; the IsReady check after start plus this subscription
                // cover both orderings. Bounded wait with fallback: an app whose script fails to start
                // shouldn't hang the whole restore — user edges replay after the timeout.
                UniTaskCompletionSource readyTcs = new UniTaskCompletionSource();
                // A named local function gives the same delegate instance to both the subscribe
                // and the unsubscribe calls.
                void onReady() => readyTcs.TrySetResult();
                instance.Ready += onReady;
                try
                {
                    await instance.StartAsync();

                    if (!fileWatchers.ContainsKey(project.FolderPath))
                    {
                        fileWatchers[project.FolderPath] = AppFileWatcher.AttachForFolder(this, project.FolderPath);
                    }
                    // Raised before waiting for readiness, so the UI shows the instance while the
                    // restore waits.
                    InstancesChanged?.Invoke();

                    // If ready already fired, complete immediately; otherwise wait for the signal or the timeout.
                    if (instance.IsReady)
                    {
                        // TrySetResult tolerates being called twice, so a ready event that already
                        // fired is harmless here.
                        readyTcs.TrySetResult();
                    }
                    // WhenAny returns the index of the first task to finish. Index 0 means
                    // readiness came before the 15 s delay. The delay ignores time scale, so a
                    // paused or slowed scene does not stretch it.
                    bool gotReady = await UniTask.WhenAny(
                        readyTcs.Task,
                        UniTask.Delay(RestoreReadyTimeoutMs, ignoreTimeScale: true)) == 0;
                    if (!gotReady)
                    {
                        Debug.LogWarning($"[SynapseApp] App '{data.appId}' did not call app.ready() within {RestoreReadyTimeoutMs}ms of restore; attempting edge reconnect anyway.");
                    }
                }
                finally
                {
                    // Unsubscribed even when start throws, so a later ready event cannot complete
                    // this finished source or keep the instance holding the closure.
                    instance.Ready -= onReady;
                }

                // Runs after both a ready signal and a timeout. It is skipped only when start or
                // setup throws.
                ReplayUserEdges(data);
            }
            catch (Exception restoreError)
            {
                // Catches every failure for this one app, so the loop in RestoreFromSave goes on
                // to the next saved instance.
                Debug.LogError($"[SynapseApp] Failed to restore app '{data.appId}': {restoreError}");
            }
        }

        /// <summary>
        /// Rebuilds a restored app instance's persisted user wiring by resolving each saved edge's two
        /// endpoints (by persisted module GUID) and connecting them through
        /// <see cref="UIToolkit.ConnectionManager.TryConnectByGuid"/>. A skip (e.g. an endpoint module no
        /// longer exists) is logged as a warning but never fails the restore. See
        /// <see cref="CollectUserEdgesTouchingApp"/> for the capture predicate matching this.
        /// </summary>
        private static void ReplayUserEdges(AppInstanceData data)
        {
            // Null and empty edge lists are both treated as nothing to replay.
            if (data.userEdges == null || data.userEdges.Count == 0) return;

            UIToolkit.ConnectionManager connMgr = UIToolkit.EdgeManager.instance?.connectionManager;
            if (connMgr == null)
            {
                Debug.LogWarning($"[SynapseApp] Cannot reconnect app '{data.appId}' user edges: ConnectionManager unavailable.");
                return;
            }

            // Read separately because focusing the owner is optional. If it is null, edges are
            // still attempted in whatever canvas is active.
            UIToolkit.EdgeManager edgeMgr = UIToolkit.EdgeManager.instance;

            foreach (AppUserEdgeData edge in data.userEdges)
            {
                if (edge == null) continue;

                // Resolve the OWNING project first and focus it for the attempt, then clear the override.
                UIToolkit.NodeProject ownerSource = FindOwnerProject(edge);
                if (ownerSource != null && edgeMgr != null)
                {
                    // The override is set only when an owner was found. Otherwise the current
                    // active project is left unchanged.
                    edgeMgr.SetActiveProjectOverride(ownerSource);
                }
                bool replayed;
                try
                {
                    replayed = connMgr.TryConnectByGuid(edge.fromNodeGuid, edge.fromPortId, edge.toNodeGuid, edge.toPortId);
                }
                finally
                {
                    // Cleared in finally, so an exception from the connect attempt does not leave
                    // a stale active project for later edits.
                    if (ownerSource != null && edgeMgr != null)
                    {
                        edgeMgr.ClearActiveProjectOverride();
                    }
                }
                // A failed edge is logged and skipped. The remaining edges are still attempted.
                if (!replayed)
                {
                    Debug.LogWarning($"[SynapseApp] App '{data.appId}': could not reconnect user edge {edge.fromNodeGuid}:{edge.fromPortId} -> {edge.toNodeGuid}:{edge.toPortId} (endpoint or port not resolvable). The app output is restored, but this wiring was not.");
                }
            }
        }

        /// <summary>
        /// Resolves the non-app <see cref="UIToolkit.NodeProject"/> which should be focused before
        /// replaying an edge captured from it. Matches by GUID first, then falls back to the first name
        /// match. A blank or unmatched owner returns <see langword="null"/> so callers leave the active
        /// context alone.
        /// </summary>
        private static UIToolkit.NodeProject FindOwnerProject(AppUserEdgeData edge)
        {
            // With neither a GUID nor a name saved, there is nothing to match.
            if (string.IsNullOrEmpty(edge.ownerProjectGuid) && string.IsNullOrEmpty(edge.ownerProjectName))
            {
                return null;
            }
            UIToolkit.NodeProjectManager pm = UIToolkit.EdgeManager.instance?.ProjectManager;
            if (pm == null) return null;
            UIToolkit.NodeProject byName = null;
            foreach (UIToolkit.NodeProject project in pm.Projects)
            {
                // App-scoped canvases are excluded, so a name shared with an app canvas cannot be
                // picked as the owner.
                if (project == null || project.IsAppScope) continue; // an owner is never an app canvas
                // A GUID match returns immediately, even when an earlier project already matched
                // by name.
                if (!string.IsNullOrEmpty(edge.ownerProjectGuid)
                    && string.Equals(project.projectGUID, edge.ownerProjectGuid, StringComparison.Ordinal))
                {
                    return project;
                }
                // Only the first name match is kept. It is used only when no GUID match turns up
                // in the whole list.
                if (byName == null
                    && !string.IsNullOrEmpty(edge.ownerProjectName)
                    && string.Equals(project.projectName, edge.ownerProjectName, StringComparison.Ordinal))
                {
                    byName = project;
                }
            }
            return byName;
        }

        public void OpenAppHub()
        {
            // Rescans first, so the hub reflects disk changes that the per-frame poll has not
            // picked up yet.
            ScanLibraryIntoProjects();
            if (appHubWindow == null)
            {
                // Added to this runtime's GameObject, so it survives scene loads together with the
                // runtime.
                appHubWindow = gameObject.AddComponent<SynapseAppHubWindow>();
            }
            appHubWindow.Open(this);
        }
    }
}
