/*
 * Four API groups each register named handlers into an AppApiRegistry; every handler receives the
 * calling app's AppApiContext plus a JSON parameter object and returns a JToken, reporting
 * failures as SynapseAppApiException. The app group answers handshakes, marks readiness, hands
 * back any pending restored state as an app.restore event and stores opaque app state as JSON
 * text. The assets group opens a single shared file picker, or imports a local path or downloaded
 * URL through ContentClassifier and records the result in context.ImportedAssets. The bindings
 * group creates, updates and removes MIDI, LFO and Follow bindings tracked as resources in
 * context.Resources, while the controls group keeps JSON control descriptors in context.Controls.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// app.* handlers: handshake, readiness with one-time state restore, and state storage.
    /// </summary>
    public sealed class AppApi : IAppApiGroup
    {
        public void Register(AppApiRegistry registry)
        {
            registry.Register("app.ping", Ping);
            registry.Register("app.ready", Ready);
            registry.Register("app.setState", SetState);
        }

        /// <summary>
        /// With no running instance the reply still succeeds: apiVersion becomes 0, appId null,
        /// instanceId null and slot 1; with an instance, a null InstanceId falls back to AppId.
        /// </summary>
        private static JToken Ping(AppApiContext context, JObject parameters)
        {
            return JObject.FromObject(new
            {
                pong = "pong",
                unity = UnityEngine.Application.unityVersion,
                platform = UnityEngine.Application.platform.ToString(),
                protocol = 0,
                apiVersion = context.Instance?.Manifest?.apiVersion ?? 0,
                appId = context.Instance?.AppId,
                instanceId = context.Instance?.InstanceId ?? context.Instance?.AppId,
                slot = context.Instance?.Slot ?? 1,
            });
        }

        /// <summary>
        /// Marks the instance ready, then delivers any pending restore payload once, as an
        /// app.restore event through the context's event sink.
        /// </summary>
        private static JToken Ready(AppApiContext context, JObject parameters)
        {
            var instance = context.Instance;
            instance?.MarkReady();
            if (instance != null && !string.IsNullOrEmpty(instance.PendingRestoreJson))
            {
                var restoreJson = instance.PendingRestoreJson;
                // Cleared before the event is sent, so a second app.ready finds nothing pending
                // and does not restore again; if EventSink is null the payload is still consumed
                // and simply dropped.
                instance.PendingRestoreJson = null;
                // The restored text only seeds StateJson when the app has not already stored state
                // of its own.
                if (string.IsNullOrEmpty(instance.StateJson))
                    instance.StateJson = restoreJson;
                JToken restoredState;
                // Invalid JSON is not an error here: it is logged and sent as a JSON string value
                // holding the raw text.
                try { restoredState = JToken.Parse(restoreJson); }
                catch (Newtonsoft.Json.JsonException)
                {
                    instance.Log("warn", "restored app state was not valid JSON; delivering it as a raw string.");
                    restoredState = new JValue(restoreJson);
                }
                context.EventSink?.Invoke(new JObject
                {
                    ["type"] = "app.restore",
                    ["state"] = restoredState,
                });
            }
            return new JObject { ["ready"] = true };
        }

        /// <summary>
        /// A missing state key or an explicit JSON null clears StateJson; anything else is stored
        /// as compact JSON text, e.g. { "a": 1 } becomes {"a":1}, so Ready can parse it back later.
        /// </summary>
        private static JToken SetState(AppApiContext context, JObject parameters)
        {
            var instance = context.Instance ?? throw new SynapseAppApiException(
                "internal", "app.setState requires a running app instance");
            var state = parameters["state"];
            instance.StateJson = state == null || state.Type == JTokenType.Null
                ? null
                : state.ToString(Newtonsoft.Json.Formatting.None);
            return new JObject { ["ok"] = true };
        }
    }

    /// <summary>assets.* — file selection and media import.</summary>
    public sealed class AssetsApi : IAppApiGroup
    {
        /// <summary>Only one picker may be open at a time — crosstales fires a single global callback.</summary>
        private static bool pickerOpen;

        /// <summary>
        /// Import and download are registered through RegisterFileWriting, picking through plain
        /// Register.
        /// </summary>
        public void Register(AppApiRegistry registry)
        {
            registry.RegisterFileWriting("assets.importPath", ImportPath);
            registry.RegisterFileWriting("assets.download", Download);
            registry.Register("assets.pickFile", PickFile);
        }

        /// <summary>
        /// Throws InvalidParams when a picker is already open. Extensions are normalised by
        /// dropping empty entries and leading dots, so [".png", "", "jpg"] becomes png and jpg; an
        /// absent or empty list falls back to the built-in video and image set.
        /// </summary>
        private static async Cysharp.Threading.Tasks.UniTask<JToken> PickFile(AppApiContext context, JObject parameters)
        {
            if (pickerOpen)
                throw SynapseAppApiException.InvalidParams("a file picker is already open; wait for it to resolve before opening another");
            var title = parameters.Value<string>("title") ?? "Select media";
            var extensions = (parameters["extensions"] as Newtonsoft.Json.Linq.JArray)?.Values<string>()
                .Where(ext => !string.IsNullOrEmpty(ext)).Select(ext => ext.TrimStart('.')).ToArray();
            if (extensions == null || extensions.Length == 0)
                extensions = new[] { "mp4", "mov", "webm", "avi", "mkv", "hap", "png", "jpg", "jpeg", "gif", "bmp" };

            // The file browser is driven from the main thread, so the switch happens before the
            // flag is set or the browser is touched.
            await Cysharp.Threading.Tasks.UniTask.SwitchToMainThread();
            pickerOpen = true;
            var completion = new Cysharp.Threading.Tasks.UniTaskCompletionSource<string>();
            // Picks the path in order: the browser's CurrentOpenSingleFile, then singleFile, then
            // the first entry of files; a cancelled dialog resolves to null.
            Crosstales.FB.FileBrowser.OpenFilesComplete callback = (selected, singleFile, files) =>
            {
                string chosen = Crosstales.FB.FileBrowser.Instance.CurrentOpenSingleFile;
                if (string.IsNullOrEmpty(chosen))
                    chosen = string.IsNullOrEmpty(singleFile) ? (files != null ? files.FirstOrDefault() : null) : singleFile;
                // TrySetResult ignores any later callbacks after the first completion.
                completion.TrySetResult(selected ? chosen : null);
            };
            try
            {
                // Subscribing before opening means a completion raised during OpenSingleFileAsync
                // is not missed.
                Crosstales.FB.FileBrowser.Instance.OnOpenFilesComplete += callback;
                Crosstales.FB.FileBrowser.Instance.OpenSingleFileAsync(title, "", "", extensions);
                string chosenPath = await completion.Task;
                // Null or empty result maps to picked false with an empty path rather than an
                // error.
                return string.IsNullOrEmpty(chosenPath)
                    ? new JObject { ["picked"] = false, ["path"] = "" }
                    : new JObject { ["picked"] = true, ["path"] = chosenPath };
            }
            finally
            {
                // Runs even if the await throws, so the handler is detached and the next pickFile
                // call is not blocked.
                Crosstales.FB.FileBrowser.Instance.OnOpenFilesComplete -= callback;
                pickerOpen = false;
            }
        }

        /// <summary>
        /// Requires an existing file path; classifier read failures become InvalidParams with a
        /// hint, and a null classification means the media type is unsupported.
        /// </summary>
        private static async Cysharp.Threading.Tasks.UniTask<JToken> ImportPath(AppApiContext context, JObject parameters)
        {
            var path = parameters.Value<string>("path");
            if (string.IsNullOrEmpty(path))
                throw SynapseAppApiException.InvalidParams("path is required");
            if (!System.IO.File.Exists(path))
                throw SynapseAppApiException.NotFound("File not found: " + path);
            SymeVex.Content.PolymorphicContentData asset;
            try
            {
                asset = await SymeVex.Content.ContentClassifier.ClassifyAsync(path, "Synapse Apps");
            }
            catch (InvalidOperationException e)
            {
                throw SynapseAppApiException.InvalidParams("Could not read media file: " + path + " (" + e.Message + ")",
                    "the file may be corrupt, or use an unsupported codec/container");
            }
            if (asset == null)
                throw SynapseAppApiException.InvalidParams("Unsupported media path: " + path,
                    "supported: video containers (mp4/mov/avi/mkv/webm/...), .hap, images, .hlsl shaders");
            // Keyed by uniqueName, so importing an asset with the same uniqueName replaces the
            // earlier entry.
            context.ImportedAssets[asset.uniqueName] = asset;
            return AppApiShared.ToAssetJson(asset);
        }

        /// <summary>
        /// Downloads into the persistent Downloads folder, then classifies and records the file
        /// exactly as ImportPath does.
        /// </summary>
        private static async Cysharp.Threading.Tasks.UniTask<JToken> Download(AppApiContext context, JObject parameters)
        {
            var url = parameters.Value<string>("url");
            if (string.IsNullOrEmpty(url))
                throw SynapseAppApiException.InvalidParams("url is required");
            // The file name is the last segment of the URL's path, ignoring any query; a URL whose
            // path is /media/clip.mp4 saves as clip.mp4. A string that is not an absolute URI
            // makes new Uri throw, which is not mapped to an API error.
            var name = System.IO.Path.GetFileName(new Uri(url).LocalPath);
            if (string.IsNullOrEmpty(name))
                name = $"download_{DateTime.UtcNow:yyyyMMdd_HHmmss}";
            var downloadsDir = System.IO.Path.Combine(SymeVex.Content.ContentPathManager.RunTimeSymeVexPersistentDataPath, "Downloads");
            System.IO.Directory.CreateDirectory(downloadsDir);
            // WriteAllBytes replaces any earlier download that produced the same name.
            var destination = System.IO.Path.Combine(downloadsDir, name);
            using (var request = UnityEngine.Networking.UnityWebRequest.Get(url))
            {
                var operation = request.SendWebRequest();
                // Polls the request once per frame until it finishes.
                while (!operation.isDone)
                    await Cysharp.Threading.Tasks.UniTask.Yield();
                // Any non-success result, such as a connection or HTTP error, is reported as an
                // internal error carrying the request's error text.
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                    throw new SynapseAppApiException("internal", request.error);
                // The whole response body is held in memory before it is written to disk.
                System.IO.File.WriteAllBytes(destination, request.downloadHandler.data);
            }
            SymeVex.Content.PolymorphicContentData asset;
            try
            {
                asset = await SymeVex.Content.ContentClassifier.ClassifyAsync(destination, "Synapse Apps");
            }
            catch (InvalidOperationException e)
            {
                throw SynapseAppApiException.InvalidParams("Downloaded file could not be read as media: " + destination + " (" + e.Message + ")",
                    "the URL may not point at a media file, or the codec/container is unsupported");
            }
            if (asset == null)
                throw SynapseAppApiException.InvalidParams("Downloaded file is not a supported media type: " + destination);
            context.ImportedAssets[asset.uniqueName] = asset;
            return AppApiShared.ToAssetJson(asset);
        }
    }

    /// <summary>bindings.* — MIDI / LFO / Follow sources driving parameters.</summary>
    public sealed class BindingsApi : IAppApiGroup
    {
        /// <summary>
        /// Resolved on each access via AppBindingEngine.Ensure with the runtime instance; Follow
        /// bindings and every BindingResource receive it.
        /// </summary>
        private static AppBindingEngine Engine => AppBindingEngine.Ensure(SymeVex.SynapseApps.SynapseAppRuntime.Instance);

        public void Register(AppApiRegistry registry)
        {
            registry.Register("bindings.midi", Midi);
            registry.Register("bindings.lfo", Lfo);
            registry.Register("bindings.follow", Follow);
            registry.Register("bindings.remove", Remove);
            registry.Register("bindings.list", List);
            registry.Register("bindings.midiSelect", MidiSelect);
            registry.Register("bindings.midiState", MidiState);
        }

        /// <summary>
        /// Create-or-update: a MIDI binding already under the resolved id is updated in place and
        /// re-claimed; otherwise a new one is registered, replacing any other resource with that
        /// id.
        /// </summary>
        private static JToken Midi(AppApiContext context, JObject parameters)
        {
            var target = BindingTarget.Resolve(context, parameters);
            // Without an explicit id, repeated calls for the same target resolve to the same id
            // and therefore update one binding.
            var id = ResolveId(parameters, "midi", target);
            // If the id exists but holds a different binding kind, this test fails and
            // RegisterBinding disposes and replaces it.
            if (TryGetBinding(context, id, out var resource) && resource.Binding is MidiBinding existing)
            {
                existing.Apply(parameters);
                context.Resources.Claim(AppResourceKind.Binding, id);
                return existing.Describe();
            }
            // Only MIDI bindings are constructed with the caller's InstanceId.
            var binding = new MidiBinding(id, target, context.InstanceId, parameters);
            RegisterBinding(context, id, binding);
            return binding.Describe();
        }

        /// <summary>
        /// Same create-or-update flow as Midi, with ids defaulting to the lfo prefix.
        /// </summary>
        private static JToken Lfo(AppApiContext context, JObject parameters)
        {
            var target = BindingTarget.Resolve(context, parameters);
            var id = ResolveId(parameters, "lfo", target);
            if (TryGetBinding(context, id, out var resource) && resource.Binding is LfoBinding existing)
            {
                existing.Apply(parameters);
                context.Resources.Claim(AppResourceKind.Binding, id);
                return existing.Describe();
            }
            var binding = new LfoBinding(id, target, parameters);
            RegisterBinding(context, id, binding);
            return binding.Describe();
        }

        /// <summary>
        /// Same create-or-update flow as Midi, with ids defaulting to the follow prefix; the
        /// binding is also given the engine.
        /// </summary>
        private static JToken Follow(AppApiContext context, JObject parameters)
        {
            var target = BindingTarget.Resolve(context, parameters);
            var id = ResolveId(parameters, "follow", target);
            if (TryGetBinding(context, id, out var resource) && resource.Binding is FollowBinding existing)
            {
                existing.Apply(parameters);
                context.Resources.Claim(AppResourceKind.Binding, id);
                return existing.Describe();
            }
            var binding = new FollowBinding(id, target, Engine, parameters);
            RegisterBinding(context, id, binding);
            return binding.Describe();
        }

        /// <summary>
        /// An unknown id, or a context without Resources, returns removed false instead of
        /// throwing; only a missing id is an error.
        /// </summary>
        private static JToken Remove(AppApiContext context, JObject parameters)
        {
            var id = parameters.Value<string>("id");
            if (string.IsNullOrEmpty(id))
                throw SynapseAppApiException.InvalidParams("binding id is required");
            if (context.Resources != null && context.Resources.TryGet(AppResourceKind.Binding, id, out var resource))
            {
                // Disposal is started but not awaited, so the entry is removed before disposal
                // completes.
                resource.DisposeAsync().Forget();
                context.Resources.Remove(AppResourceKind.Binding, id);
                return new JObject { ["id"] = id, ["removed"] = true };
            }
            return new JObject { ["id"] = id, ["removed"] = false };
        }

        /// <summary>
        /// Includes only BindingResource entries from the context's resources; returns an empty
        /// array when there are none.
        /// </summary>
        private static JToken List(AppApiContext context, JObject parameters)
        {
            if (context.Resources == null)
                return new JArray();
            return new JArray(context.Resources.All.OfType<BindingResource>().Select(resource => resource.Binding.Describe()));
        }

        /// <summary>
        /// Toggles MIDI learn selection for the binding's target: with no manager or learn mode off
        /// nothing changes and learnMode is false; reselecting the target already selected clears
        /// the selection instead.
        /// </summary>
        private static JToken MidiSelect(AppApiContext context, JObject parameters)
        {
            var id = parameters.Value<string>("id");
            if (string.IsNullOrEmpty(id))
                throw SynapseAppApiException.InvalidParams("binding id is required");
            if (!TryGetBinding(context, id, out var resource) || !(resource.Binding is MidiBinding binding))
                throw SynapseAppApiException.NotFound("MIDI binding not found: " + id);

            var manager = SymeVex.UIToolkit.MidiMappingManager.instance;
            if (manager == null || !manager.IsAssignMode)
                return new JObject { ["learnMode"] = false, ["selected"] = false };
            if (manager.SelectedTargetId == binding.TargetId)
            {
                manager.ClearSelection();
                return new JObject { ["learnMode"] = true, ["selected"] = false };
            }
            manager.SelectTarget(binding.TargetId);
            return new JObject { ["learnMode"] = true, ["selected"] = true, ["targetId"] = binding.TargetId };
        }

        /// <summary>
        /// Reports learn mode as false and selectedTargetId as null when no MidiMappingManager
        /// instance exists.
        /// </summary>
        private static JToken MidiState(AppApiContext context, JObject parameters)
        {
            var manager = SymeVex.UIToolkit.MidiMappingManager.instance;
            return new JObject
            {
                ["learnMode"] = manager != null && manager.IsAssignMode,
                ["selectedTargetId"] = manager?.SelectedTargetId,
            };
        }

        /// <summary>
        /// An explicit id wins; otherwise the id is the kind, a colon and the target's
        /// DescriptorKey, e.g. kind lfo with key k gives lfo:k.
        /// </summary>
        private static string ResolveId(JObject parameters, string kind, BindingTarget target)
        {
            var id = parameters.Value<string>("id");
            return string.IsNullOrEmpty(id) ? kind + ":" + target.DescriptorKey : id;
        }

        /// <summary>
        /// Returns false both when nothing is stored under the id and when the stored resource is
        /// not a BindingResource.
        /// </summary>
        private static bool TryGetBinding(AppApiContext context, string id, out BindingResource resource)
        {
            resource = null;
            if (context.Resources != null && context.Resources.TryGet(AppResourceKind.Binding, id, out var existing) && existing is BindingResource bindingResource)
            {
                resource = bindingResource;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any existing resource under the id is disposed without awaiting and removed before the
        /// new one is registered; with no Resources nothing is registered.
        /// </summary>
        private static void RegisterBinding(AppApiContext context, string id, IAppBinding binding)
        {
            if (context.Resources != null && context.Resources.TryGet(AppResourceKind.Binding, id, out var existing))
            {
                existing.DisposeAsync().Forget();
                context.Resources.Remove(AppResourceKind.Binding, id);
            }
            context.Resources?.Register(new BindingResource(id, binding, Engine));
        }
    }

    /// <summary>controls.* — named, addressable parameters.</summary>
    public sealed class ControlsApi : IAppApiGroup
    {
        public void Register(AppApiRegistry registry)
        {
            registry.Register("controls.register", RegisterControl);
            registry.Register("controls.setValue", SetValue);
            registry.Register("controls.list", List);
        }

        /// <summary>
        /// Builds the control descriptor with defaults (label = id, type float, value null, midi
        /// false), stamps origin register and updatedAt in Unix milliseconds, then stores it and
        /// ties a resource to it.
        /// </summary>
        private static JToken RegisterControl(AppApiContext context, JObject parameters)
        {
            var id = parameters.Value<string>("id");
            if (string.IsNullOrEmpty(id))
                throw SynapseAppApiException.InvalidParams("control id is required");
            var control = new JObject
            {
                ["id"] = id,
                ["label"] = parameters.Value<string>("label") ?? id,
                ["type"] = parameters.Value<string>("type") ?? "float",
                ["value"] = parameters["value"] ?? JValue.CreateNull(),
                ["midi"] = parameters.Value<bool?>("midi") ?? false,
                ["origin"] = "register",
                ["updatedAt"] = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            CopyOptional(parameters, control, "min");
            CopyOptional(parameters, control, "max");
            CopyOptional(parameters, control, "step");
            CopyOptional(parameters, control, "group");
            CopyOptional(parameters, control, "path");
            // Registering an existing id overwrites its descriptor.
            context.Controls[id] = control;
            // Disposing the control:id resource removes the control from context.Controls.
            context.Resources?.Register(new ControlResource("control:" + id, () => context.Controls.Remove(id)));
            return new JObject(control);
        }

        private static JToken SetValue(AppApiContext context, JObject parameters)
        {
            // controlId takes precedence over id, and origin defaults to host; validation and the
            // update itself are left to context.SetControlValue.
            return context.SetControlValue(parameters.Value<string>("controlId") ?? parameters.Value<string>("id"), parameters["value"], parameters.Value<string>("origin") ?? "host");
        }

        private static JToken List(AppApiContext context, JObject parameters)
        {
            // Each stored control is wrapped in a new JObject for the reply.
            return new JArray(context.Controls.Values.Select(control => new JObject(control)));
        }

        /// <summary>
        /// Copies a key whenever it is present, including an explicit JSON null; absent keys are
        /// left out of the descriptor.
        /// </summary>
        private static void CopyOptional(JObject source, JObject destination, string key)
        {
            if (source.TryGetValue(key, out var value))
                destination[key] = value;
        }
    }
}
