/*
 * Exposes three groups of JSON request handlers for apps: layer inspection and edits, module-graph
 * creation and wiring, and publishing textures as media or Syphon/Spout outputs. Each group's
 * Register binds method names to static handlers that take the AppApiContext and a JObject of
 * parameters and return JSON, usually a fresh snapshot of the affected layer or module. Layer
 * handlers look the layer up by "layerId" on every call and throw a not-found error when it is
 * absent. Module and output handlers create nodes through ModuleFactory inside
 * context.EnterScope() and then record them on the context (handles, texture providers, resources)
 * so later calls can find them. Publish calls given an id reuse their live output module and
 * rewire its input only when the source changes, while calls without an id create a new module
 * under a generated id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.ModularSystemV2;
using Module = SymeVex.ModularSystemV2.Module;

namespace SymeVex.SynapseApps
{
    public sealed class LayersApi : IAppApiGroup
    {
        public void Register(AppApiRegistry registry)
        {
            registry.Register("layers.list", List);
            registry.Register("layers.selected", Selected);
            registry.Register("layers.setOpacity", SetOpacity);
            registry.Register("layers.setRotation", SetRotation);
            registry.Register("layers.setRotationZ", SetRotationZ);
            registry.Register("layers.play", Play);
            registry.Register("layers.createTextureSource", CreateLayerTextureSource);
        }

        /// <summary>
        /// The reply holds one entry per layer returned by GetLayers, in that order, each converted
        /// by ToLayerJson.
        /// </summary>
        private static JToken List(AppApiContext context, JObject parameters) =>
            new JArray(AppApiShared.GetLayers().Select(AppApiShared.ToLayerJson));

        private static JToken Selected(AppApiContext context, JObject parameters) =>
            AppApiShared.ToLayerJson(AppApiShared.GetSelectedLayer());

        /// <summary>
        /// The helper applies the change first and throws if the layer is missing; the layer is
        /// then looked up again by the same "layerId", so the reply reflects its state after the
        /// change.
        /// </summary>
        private static JToken SetOpacity(AppApiContext context, JObject parameters)
        {
            SetLayerOpacity(parameters);
            return AppApiShared.ToLayerJson(AppApiShared.FindLayer(parameters.Value<string>("layerId")));
        }

        private static JToken SetRotation(AppApiContext context, JObject parameters)
        {
            SetLayerRotation(parameters);
            return AppApiShared.ToLayerJson(AppApiShared.FindLayer(parameters.Value<string>("layerId")));
        }

        private static JToken SetRotationZ(AppApiContext context, JObject parameters)
        {
            SetLayerRotationZ(parameters);
            return AppApiShared.ToLayerJson(AppApiShared.FindLayer(parameters.Value<string>("layerId")));
        }

        /// <summary>
        /// The reply is built only after PlayAsync completes, and any exception it throws
        /// propagates through the await to the caller.
        /// </summary>
        private static async UniTask<JToken> Play(AppApiContext context, JObject parameters)
        {
            await PlayAsync(context, parameters);
            return AppApiShared.ToLayerJson(AppApiShared.FindLayer(parameters.Value<string>("layerId")));
        }

        private static JToken CreateLayerTextureSource(AppApiContext context, JObject parameters)
        {
            var layer = AppApiShared.FindLayer(parameters.Value<string>("layerId"));
            if (layer == null)
                throw SynapseAppApiException.NotFound("Layer not found");
            // With no "id" the key defaults to layer:<guid>:texture, so repeated calls for one
            // layer resolve to the same key; e.g. guid abc gives "layer:abc:texture" before
            // QualifyTextureId is applied.
            string requestedId = parameters.Value<string>("id");
            string targetId = context.QualifyTextureId(string.IsNullOrEmpty(requestedId)
                ? "layer:" + layer.CurrentGuid + ":texture"
                : requestedId);
            // The name falls back from the "name" parameter to the layer's name and then to
            // "Layer".
            string name = parameters.Value<string>("name") ?? layer.CurrentLayerName ?? "Layer";
            // The delegate reads layer.GetOutputTexture() when it is invoked rather than at
            // registration time, and yields null when that call returns null.
            var provider = context.GetOrCreateKeyedTextureSourceModule(
                targetId,
                () => layer.GetOutputTexture()?.Value,
                name);
            // id, textureId and source all carry the same qualified id; moduleId and nodeId become
            // empty strings when the provider or its moduleData is null.
            return new JObject
            {
                ["id"] = targetId,
                ["textureId"] = targetId,
                ["source"] = targetId,
                ["type"] = "layer",
                ["layer"] = AppApiShared.ToLayerJson(layer),
                ["moduleId"] = provider?.moduleData?.guidStr ?? "",
                ["nodeId"] = provider?.moduleData?.guidStr ?? "",
                ["nodeType"] = "AppTextureSource"
            };
        }

        private static void SetLayerOpacity(JObject parameters)
        {
            var layer = AppApiShared.FindLayer(parameters.Value<string>("layerId"));
            if (layer == null)
                throw SynapseAppApiException.NotFound("Layer not found");
            // A missing or null "value" keeps the current opacity, and the result is clamped to
            // 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
            layer.SetOpacity(UnityEngine.Mathf.Clamp01(parameters.Value<float?>("value") ?? layer.GetOpacity().Value));
        }

        private static void SetLayerRotation(JObject parameters)
        {
            var layer = AppApiShared.FindLayer(parameters.Value<string>("layerId"));
            if (layer == null)
                throw SynapseAppApiException.NotFound("Layer not found");
            // "rotation" must be a JSON object, otherwise the call throws invalid params. Each
            // missing axis keeps its current value: with a current rotation of (10,20,30),
            // {"z":90} gives (10,20,90).
            var rotation = parameters["rotation"] as JObject
                ?? throw SynapseAppApiException.InvalidParams("rotation is required");
            float x = rotation.Value<float?>("x") ?? layer.GetRotation().Value.x;
            float y = rotation.Value<float?>("y") ?? layer.GetRotation().Value.y;
            float z = rotation.Value<float?>("z") ?? layer.GetRotation().Value.z;
            layer.SetRotation(new UnityEngine.Vector3(x, y, z));
        }

        private static void SetLayerRotationZ(JObject parameters)
        {
            var layer = AppApiShared.FindLayer(parameters.Value<string>("layerId"));
            if (layer == null)
                throw SynapseAppApiException.NotFound("Layer not found");
            // Vector3 is a struct, so this is a copy; the edited copy has to be passed back to
            // SetRotation for the change to apply. A missing "z" writes the same rotation back.
            var rotation = layer.GetRotation().Value;
            rotation.z = parameters.Value<float?>("z") ?? rotation.z;
            layer.SetRotation(rotation);
        }

        private static async UniTask PlayAsync(AppApiContext context, JObject parameters)
        {
            // The layer lookup and TryRenderContent run on the main thread, whatever thread the
            // request arrived on.
            await UniTask.SwitchToMainThread();
            var layer = AppApiShared.FindLayer(parameters.Value<string>("layerId"));
            if (layer == null)
                throw SynapseAppApiException.NotFound("Layer not found");
            string assetId = parameters.Value<string>("assetId");
            if (string.IsNullOrEmpty(assetId))
                throw SynapseAppApiException.InvalidParams("assetId is required");
            // The asset must already be in this context's ImportedAssets under exactly this key.
            if (!context.ImportedAssets.TryGetValue(assetId, out var asset))
                throw SynapseAppApiException.NotFound("Asset not found: " + assetId);
            // The return value of TryRenderContent is discarded, so a render that does not happen
            // raises no error here.
            layer.TryRenderContent(asset);
        }
    }

    public sealed class ModulesApi : IAppApiGroup
    {
        public void Register(AppApiRegistry registry)
        {
            registry.Register("modules.create", CreateModule);
            registry.Register("modules.get", Get);
            registry.Register("modules.set", SetModuleValue);
            registry.Register("modules.connect", ConnectModules);
            registry.Register("modules.list", List);
            registry.Register("modules.types", Types);
        }

        private static JToken Types(AppApiContext context, JObject parameters) =>
            NodeCatalog.ToJson();

        private static JToken CreateModule(AppApiContext context, JObject parameters)
        {
            if (ModuleFactory.instance == null)
                throw new SynapseAppApiException("internal", "ModuleFactory is not available");
            // The type is read from "type", then "moduleType", then "id". Only null falls through
            // the chain, so an empty "type" stops it and fails the empty check below.
            string nodeType = parameters.Value<string>("type")
                ?? parameters.Value<string>("moduleType")
                ?? parameters.Value<string>("id");
            if (string.IsNullOrEmpty(nodeType))
                throw SynapseAppApiException.InvalidParams("module type is required");
            var nodeInfo = AppApiShared.FindNodeInfo(nodeType);
            // A catalog entry counts as creatable only if it has a NodeType, is an FX shader, or
            // has a shader FX bundle directory; any other entry is reported as not found.
            if (nodeInfo == null || (nodeInfo.NodeType == null
                && !nodeInfo.IsFxShader && string.IsNullOrEmpty(nodeInfo.ShaderFxBundleDirectory)))
                throw SynapseAppApiException.NotFound("Module type not found: " + nodeType);
            if (nodeInfo.IsPreset)
                throw SynapseAppApiException.InvalidParams("Preset groups cannot be created via the Apps SDK: " + nodeType);

            // An explicit "position" object is used when ReadPosition returns a value; otherwise
            // the context supplies the next app node position.
            var position = AppApiShared.ReadPosition(parameters["position"] as JObject)
                ?? context.NextAppNodePosition();
            UIToolkit.NodeBehaviour nodeView;
            // The using block disposes the scope even if CreateModuleFromNodeInfo throws.
            using (context.EnterScope())
            {
                nodeView = ModuleFactory.instance.CreateModuleFromNodeInfo(nodeInfo, position);
            }
            if (!(nodeView is Module module))
                throw new SynapseAppApiException("internal", "Created node is not a module: " + nodeType);

            // The label is read from "label", then "name"; an empty or missing label leaves the
            // module's existing label unchanged.
            string label = parameters.Value<string>("label") ?? parameters.Value<string>("name");
            if (!string.IsNullOrEmpty(label))
                module.UserLabel = label;
            // The handle is registered before values are applied, so if a SetModuleMember call
            // throws, the module stays created and registered while the request fails.
            context.RegisterModuleHandle(module);

            // Each property of "values" is applied as a member path and value, in the object's
            // property order.
            if (parameters["values"] is JObject values)
            {
                foreach (var pair in values)
                    AppApiShared.SetModuleMember(module, pair.Key, pair.Value);
            }

            return AppApiShared.ToModuleJson(module);
        }

        /// <summary>
        /// The module is resolved by "moduleId" or "id" through the context's handles only, so
        /// modules created outside this context are not reachable.
        /// </summary>
        private static JToken Get(AppApiContext context, JObject parameters) =>
            AppApiShared.ToModuleJson(context.FindModuleHandle(
                parameters.Value<string>("moduleId") ?? parameters.Value<string>("id")));

        private static JToken SetModuleValue(AppApiContext context, JObject parameters)
        {
            var module = context.FindModuleHandle(
                parameters.Value<string>("moduleId") ?? parameters.Value<string>("id"));
            // The property path is read from "path", then "name", then "property". A missing
            // "value" passes null through to SetModuleMember.
            string path = parameters.Value<string>("path")
                ?? parameters.Value<string>("name")
                ?? parameters.Value<string>("property");
            if (string.IsNullOrEmpty(path))
                throw SynapseAppApiException.InvalidParams("module property path is required");
            AppApiShared.SetModuleMember(module, path, parameters["value"]);
            return AppApiShared.ToModuleJson(module);
        }

        private static JToken ConnectModules(AppApiContext context, JObject parameters)
        {
            var from = context.FindModuleHandle(
                parameters.Value<string>("fromModuleId") ?? parameters.Value<string>("from"));
            var to = context.FindModuleHandle(
                parameters.Value<string>("toModuleId") ?? parameters.Value<string>("to"));
            // Ports default to "Out" and "In" when neither key is given for them, e.g.
            // {"from":"a","to":"b"} connects a.Out to b.In.
            string fromPort = parameters.Value<string>("fromPort")
                ?? parameters.Value<string>("output")
                ?? "Out";
            string toPort = parameters.Value<string>("toPort")
                ?? parameters.Value<string>("input")
                ?? "In";
            using (context.EnterScope())
            {
                AppApiShared.ConnectModulePorts(from, fromPort, to, toPort);
            }
            // The reply echoes the resolved port names, defaults included, and empty ids where
            // moduleData is null.
            return new JObject
            {
                ["connected"] = true,
                ["fromModuleId"] = from.moduleData?.guidStr ?? "",
                ["fromPort"] = fromPort,
                ["toModuleId"] = to.moduleData?.guidStr ?? "",
                ["toPort"] = toPort
            };
        }

        /// <summary>
        /// Only non-null entries of the context's module handles are listed.
        /// </summary>
        private static JToken List(AppApiContext context, JObject parameters) =>
            new JArray(context.ModuleHandles.Values
                .Where(module => module != null)
                .Select(AppApiShared.ToModuleJson));
    }

    public sealed class OutputApi : IAppApiGroup
    {
        public void Register(AppApiRegistry registry)
        {
            registry.Register("output.publish", PublishOutput);
            registry.Register("output.publishSyphon", PublishSyphonOutput);
            // Both protocol names map to one handler; the reply's "protocol" field is chosen by
            // the running platform.
            registry.Register("output.publishSpout", PublishSyphonOutput);
        }

        internal static JToken PublishOutput(AppApiContext context, JObject parameters)
        {
            string source = parameters.Value<string>("source");
            if (string.IsNullOrEmpty(source))
                throw SynapseAppApiException.InvalidParams("source is required");
            // Both the reuse path and the creation path wire their input from the module and
            // output port resolved here.
            var upstream = context.EnsurePortBackedTextureSource(source);
            string requestedId = parameters.Value<string>("id");
            // A generated id has the form "output:" followed by 32 hex digits ("N" format, no
            // hyphens). The slot key is "published:" plus the id.
            string id = string.IsNullOrEmpty(requestedId) ? $"output:{Guid.NewGuid():N}" : requestedId;
            string name = context.SlotDisplayName(parameters.Value<string>("name") ?? source);
            string slotKey = "published:" + id;

            // Reuse needs a caller-given id whose keyed output is still backed by a
            // MediaOutModule; otherwise a new module is created below.
            if (!string.IsNullOrEmpty(requestedId)
                && context.GetKeyedOutput(slotKey) is { Module: MediaOutModule liveMediaOut } published)
            {
                liveMediaOut.mediaName.Value = name;
                // Retarget the live output in place, preserving the Module instance and the
                // published texture provider; only the upstream feeding the input changes.
                if (published.CurrentSource != source)
                {
                    using (context.EnterScope())
                    {
                        AppModuleTeardown.RewireInput(liveMediaOut, published.InputPortName,
                            upstream.Module, upstream.OutputPortName);
                    }
                    published.CurrentSource = source;
                }
                // The texture id recorded in the previous result is preferred; without one, the
                // same qualified id+":texture" that the creation path uses is rebuilt.
                string publishedTextureId = published.LastResult?.Value<string>("textureId")
                    ?? context.QualifyTextureId(id + ":texture");
                // The texture id is pointed back at this live module's OutputTexture, and its
                // render-texture source entry is reset to it.
                context.ReclaimTextureProvider(publishedTextureId, () => liveMediaOut.OutputTexture);
                context.RenderTextureSources[publishedTextureId] =
                    new AppApiShared.RenderTextureSource { Module = liveMediaOut, OutputPortName = null };
                // The copy keeps fields from the first publish, such as moduleId and publishedAt,
                // while source and name are overwritten.
                var publishedResult = published.LastResult == null
                    ? new JObject { ["id"] = id, ["textureId"] = publishedTextureId }
                    : new JObject(published.LastResult);
                publishedResult["source"] = source;
                publishedResult["name"] = name;
                published.LastResult = publishedResult;
                context.PublishedOutputs[id] = published.LastResult;
                // A copy is returned, so callers cannot change the stored LastResult.
                return new JObject(published.LastResult);
            }

            MediaOutModule mediaOut;
            using (context.EnterScope())
            {
                mediaOut = ModuleFactory.instance.CreateModule(typeof(MediaOutModule), context.NextAppNodePosition())
                    as MediaOutModule;
                if (mediaOut == null)
                    throw new SynapseAppApiException("internal", "Failed to create MediaOut module");
                context.SeedModuleGuidIfRestored(slotKey, mediaOut);
                mediaOut.UserLabel = "App Output " + name;
                mediaOut.mediaName.Value = name;
                // The input port name "Render Texture" is also recorded in the keyed resource
                // below, and later rewires target it through InputPortName.
                AppApiShared.ConnectModulePorts(upstream.Module, upstream.OutputPortName, mediaOut, "Render Texture");
            }
            // For id "main" this qualifies "main:texture"; the reuse path falls back to the same
            // value.
            string textureId = context.QualifyTextureId(id + ":texture");
            context.RegisterTextureProvider(textureId, () => mediaOut.OutputTexture);
            context.RenderTextureSources[textureId] = new AppApiShared.RenderTextureSource
            {
                Module = mediaOut,
                OutputPortName = null
            };
            var result = new JObject
            {
                ["id"] = id,
                ["source"] = source,
                ["name"] = name,
                ["moduleId"] = mediaOut.moduleData?.guidStr ?? "",
                ["nodeId"] = mediaOut.moduleData?.guidStr ?? "",
                ["nodeType"] = "MediaOut",
                ["textureId"] = textureId,
                ["publishedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            context.PublishedOutputs[id] = result;
            // With a caller-given id, the module is tracked and a KeyedOutputResource stores
            // source and result so GetKeyedOutput can find it on the next call. Without one, only
            // a handle and an OutputResource are registered. Both resources remove the
            // PublishedOutputs entry through their callback, and nothing is registered when
            // Resources is null.
            if (!string.IsNullOrEmpty(requestedId))
            {
                context.TrackModuleHandle(mediaOut);
                context.Resources?.Register(new KeyedOutputResource(
                    slotKey,
                    mediaOut,
                    "Render Texture",
                    () => context.PublishedOutputs.Remove(id)) { CurrentSource = source, LastResult = result });
            }
            else
            {
                context.RegisterModuleHandle(mediaOut);
                context.Resources?.Register(new OutputResource(slotKey,
                    () => context.PublishedOutputs.Remove(id)));
            }
            return new JObject(result);
        }

        /// <summary>
        /// Follows the same keyed-reuse and create pattern as PublishOutput, but uses a
        /// SpoutSenderModule under the slot key "syphon:"+id. It registers no texture provider and
        /// no PublishedOutputs entry.
        /// </summary>
        private static JToken PublishSyphonOutput(AppApiContext context, JObject parameters)
        {
            string source = parameters.Value<string>("source");
            if (string.IsNullOrEmpty(source))
                throw SynapseAppApiException.InvalidParams("source is required");
            var upstream = context.EnsurePortBackedTextureSource(source);
            if (ModuleFactory.instance == null)
                throw new SynapseAppApiException("internal", "ModuleFactory is not available");

            string idValue = parameters.Value<string>("id");
            string id = string.IsNullOrEmpty(idValue) ? $"syphon:{Guid.NewGuid():N}" : idValue;
            // The name comes from "name", then "serverName", then the source, and is passed
            // through SlotDisplayName.
            string name = context.SlotDisplayName(
                parameters.Value<string>("name")
                ?? parameters.Value<string>("serverName")
                ?? source);
            string slotKey = "syphon:" + id;

            if (!string.IsNullOrEmpty(idValue)
                && context.GetKeyedOutput(slotKey) is { Module: SpoutSenderModule live } keyed)
            {
                // The send name is updated on every call, even when the source is unchanged.
                live.currentSendName.Value = name;
                // Retarget sender source in place, preserving the Module instance.
                if (keyed.CurrentSource != source)
                {
                    using (context.EnterScope())
                    {
                        AppModuleTeardown.RewireInput(live, keyed.InputPortName,
                            upstream.Module, upstream.OutputPortName);
                    }
                    keyed.CurrentSource = source;
                }
                // Without a stored result, the reply carries only id, source, name and serverName.
                var keyedResult = keyed.LastResult == null
                    ? new JObject { ["id"] = id }
                    : new JObject(keyed.LastResult);
                keyedResult["source"] = source;
                keyedResult["name"] = name;
                keyedResult["serverName"] = name;
                keyed.LastResult = keyedResult;
                return new JObject(keyed.LastResult);
            }

            SpoutSenderModule sender;
            using (context.EnterScope())
            {
                sender = ModuleFactory.instance.CreateModule(typeof(SpoutSenderModule), context.NextAppNodePosition())
                    as SpoutSenderModule;
                if (sender == null)
                    throw new SynapseAppApiException("internal", "Failed to create SpoutSender module");
                context.SeedModuleGuidIfRestored(slotKey, sender);
                sender.UserLabel = "App Syphon " + name;
                sender.currentSendName.Value = name;
                AppApiShared.ConnectModulePorts(upstream.Module, upstream.OutputPortName, sender, "RenderTexture Input");
            }
            // "protocol" is "Syphon" on macOS player or editor, "Spout" on Windows player or
            // editor, and "Unsupported" on any other platform.
            var result = new JObject
            {
                ["id"] = id,
                ["source"] = source,
                ["name"] = name,
                ["serverName"] = name,
                ["moduleId"] = sender.moduleData?.guidStr ?? "",
                ["nodeId"] = sender.moduleData?.guidStr ?? "",
                ["nodeType"] = "SpoutSender",
                ["protocol"] = UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer
                               || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXEditor ? "Syphon"
                              : UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer
                                || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor ? "Spout"
                              : "Unsupported"
            };
            // The keyed resource is registered with a null removal callback because this output
            // never enters PublishedOutputs; calls without an id register only a module handle and
            // no resource.
            if (!string.IsNullOrEmpty(idValue))
            {
                context.TrackModuleHandle(sender);
                context.Resources?.Register(new KeyedOutputResource(
                    slotKey,
                    sender,
                    "RenderTexture Input",
                    null) { CurrentSource = source, LastResult = result });
            }
            else
            {
                context.RegisterModuleHandle(sender);
            }
            return new JObject(result);
        }
    }
}
