/*
 * Static helpers for the app API layer. They find scene layers through the LayerStructureManager
 * and resolve node types from NodeLibrary. They wire module ports through EdgeManager, convert
 * incoming JSON tokens to CLR values, and turn layers, assets, modules, ports and render objects
 * into JObjects. The nested Render* classes are plain records that pair string ids (session,
 * module guid, output texture) with a live module reference, and each has a matching To*Json
 * method. Blend modes and alignments are stored as integer indexes into their name arrays.
 * Failures are raised as SynapseAppApiException with invalid-params, not-found or "internal"
 * kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    public static class AppApiShared
    {
        /// <summary>
        /// Searches the scene for the first LayerStructureManager on every call. Returns an empty
        /// list when there is none, and drops null entries so callers can use every element without
        /// a null check.
        /// </summary>
        public static List<LayerAbstract> GetLayers()
        {
            var manager = UnityEngine.Object.FindFirstObjectByType<LayerStructureManager>();
            if (manager == null) return new List<LayerAbstract>();
            return manager.GetLayerList().Where(layer => layer != null).ToList();
        }

        /// <summary>
        /// Only a concrete Layer.Layer whose isPreviewSelect value is true can count as selected,
        /// and the first such one in manager order wins. Otherwise it falls back to the first layer
        /// of any subtype, or to null when the list is empty.
        /// </summary>
        public static LayerAbstract GetSelectedLayer()
        {
            var layers = GetLayers();
            var selected = layers.OfType<Layer.Layer>().FirstOrDefault(layer => layer.isPreviewSelect.Value);
            return selected != null ? selected : layers.FirstOrDefault();
        }

        /// <summary>
        /// A null or empty id, or the literal "selected", resolves to the selected layer. Any other
        /// id must equal CurrentGuid exactly, case included, or the result is null.
        /// </summary>
        public static LayerAbstract FindLayer(string id)
        {
            if (string.IsNullOrEmpty(id) || id == "selected") return GetSelectedLayer();
            return GetLayers().FirstOrDefault(layer => layer.CurrentGuid == id);
        }

        /// <summary>
        /// A null layer yields a stub with exists false instead of a JSON null, so clients can test
        /// one flag. Scale is written with only x and y, while rotation and position also carry z.
        /// </summary>
        public static JObject ToLayerJson(LayerAbstract layer)
        {
            if (layer == null)
                return new JObject { ["id"] = "", ["name"] = "", ["exists"] = false };

            var rot = layer.GetRotation().Value;
            var pos = layer.GetPosition().Value;
            var scale = layer.GetScale().Value;
            return new JObject
            {
                ["id"] = layer.CurrentGuid,
                ["name"] = layer.CurrentLayerName,
                ["type"] = layer.CurrentLayerType.ToString(),
                ["exists"] = true,
                ["opacity"] = layer.GetOpacity().Value,
                ["rotation"] = Vector3Json(rot),
                ["position"] = Vector3Json(pos),
                ["scale"] = new JObject { ["x"] = scale.x, ["y"] = scale.y },
                ["texture"] = new JObject { ["width"] = layer.CurrentResolutionX, ["height"] = layer.CurrentResolutionY },
            };
        }

        public static JObject Vector3Json(Vector3 value)
        {
            return new JObject { ["x"] = value.x, ["y"] = value.y, ["z"] = value.z };
        }

        /// <summary>
        /// The id is the content's uniqueName. The name is the file name part of the path, so
        /// content without a path gets an empty name.
        /// </summary>
        public static JObject ToAssetJson(PolymorphicContentData content)
        {
            var path = GetAssetPath(content);
            return new JObject
            {
                ["id"] = content.uniqueName,
                ["name"] = Path.GetFileName(path),
                ["type"] = content.contentType.ToString(),
                ["path"] = path,
            };
        }

        /// <summary>
        /// Only these five content subtypes supply a file path. Any other subtype returns an empty
        /// string rather than null, so ToAssetJson can pass the result to Path.GetFileName
        /// directly.
        /// </summary>
        public static string GetAssetPath(PolymorphicContentData content)
        {
            switch (content)
            {
                case ImageContent image: return image.filePath;
                case VideoContent video: return video.filePath;
                case HapContent hap: return hap.filePath;
                case VLCContent vlc: return vlc.filePath;
                case ShaderContent shader: return shader.filePath;
                default: return "";
            }
        }

        /// <summary>
        /// Tries the direct ID lookup first. On a miss it scans each category in the enumeration
        /// order of NodeLibrary.Categories and returns the first entry that matches
        /// case-insensitively on name, canonical name, any search alias, the node's CLR type name
        /// or its ID. When several entries share a name, the earliest in that order wins; null
        /// means nothing matched.
        /// </summary>
        public static NodeInfo FindNodeInfo(string typeOrId)
        {
            var info = NodeLibrary.GetNodeInfoByID(typeOrId);
            if (info != null) return info;
            foreach (var category in NodeLibrary.Categories.Values)
            {
                info = category.FirstOrDefault(i =>
                    string.Equals(i.Name, typeOrId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(i.CanonicalNameOrName, typeOrId, StringComparison.OrdinalIgnoreCase) ||
                    i.SearchAliases.Any(alias => string.Equals(alias, typeOrId, StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals(i.NodeType?.Name, typeOrId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(i.ID, typeOrId, StringComparison.OrdinalIgnoreCase));
                if (info != null) return info;
            }
            return null;
        }

        /// <summary>
        /// The output port is looked up on the source module's GeneratedNode and the input port on
        /// the target's. A module without a generated node yields a null port and so the same
        /// not-found error as a wrong port name. A false result from CreateConnectionPublic becomes
        /// an "internal" error, so the method either connects or throws.
        /// </summary>
        public static void ConnectModulePorts(Module fromModule, string fromPortName, Module toModule, string toPortName)
        {
            if (fromModule == null || toModule == null)
                throw SynapseAppApiException.InvalidParams("Both modules are required");

            var from = fromModule.GeneratedNode?.FindPort(fromPortName, isOutput: true);
            var to = toModule.GeneratedNode?.FindPort(toPortName, isOutput: false);
            if (from == null)
                throw SynapseAppApiException.NotFound("Output port not found: " + fromModule.NodeTitle + "." + fromPortName);
            if (to == null)
                throw SynapseAppApiException.NotFound("Input port not found: " + toModule.NodeTitle + "." + toPortName);
            if (!EdgeManager.instance.CreateConnectionPublic(from, to, false))
                throw new SynapseAppApiException("internal", "Failed to connect " + fromPortName + " -> " + toPortName);
        }

        /// <summary>
        /// Path resolution and the typed assignment are both left to ModuleSetterCache. Whatever it
        /// throws for an unknown path or a bad value reaches the caller unchanged.
        /// </summary>
        public static void SetModuleMember(Module module, string path, JToken value)
        {
            var info = ModuleSetterCache.Resolve(module, path);
            info.SetToken(module, value);
        }

        /// <summary>
        /// A missing token or JSON null gives null for reference types and the type's default for
        /// value types, so null requested as int gives 0 and as bool gives false. The six common
        /// primitives are read with Value&lt;T&gt;, and every other type goes through ToObject.
        /// </summary>
        public static object ConvertToken(JToken value, Type type)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                if (!type.IsValueType) return null;
                return Activator.CreateInstance(type);
            }
            // Only format, cast, overflow and Json.NET exceptions are rewritten as the
            // invalid-params error. For example, the string "abc" requested as float fails to
            // parse and is reported with its JSON type; any other exception type passes through.
            try
            {
                if (type == typeof(float)) return value.Value<float>();
                if (type == typeof(int)) return value.Value<int>();
                if (type == typeof(bool)) return value.Value<bool>();
                if (type == typeof(string)) return value.Value<string>();
                if (type == typeof(double)) return value.Value<double>();
                if (type == typeof(long)) return value.Value<long>();
                return value.ToObject(type);
            }
            catch (FormatException) { throw ConversionFailed(value, type); }
            catch (InvalidCastException) { throw ConversionFailed(value, type); }
            catch (OverflowException) { throw ConversionFailed(value, type); }
            catch (Newtonsoft.Json.JsonException) { throw ConversionFailed(value, type); }
        }

        /// <summary>
        /// Builds the exception but does not throw it, which is why the catch blocks use throw on
        /// its result.
        /// </summary>
        private static SynapseAppApiException ConversionFailed(JToken value, Type type)
        {
            var shown = value.ToString(Newtonsoft.Json.Formatting.None);
            // Caps the echoed value at 80 characters plus "...", so a 200-character string is
            // shown as its first 80 characters.
            if (shown.Length > 80) shown = shown.Substring(0, 80) + "...";
            return SynapseAppApiException.InvalidParams(
                $"Cannot use the value {shown} ({value.Type}) where a {type.Name} is expected.",
                $"Pass a JSON number for float/int, true or false for bool, and a quoted string for string.");
        }

        /// <summary>
        /// Unlike ToLayerJson, a null module gives null rather than a stub. The same moduleData
        /// guid is written under id, moduleId and nodeId, and is empty when moduleData is missing.
        /// In that case nodeType falls back to the module's CLR type name.
        /// </summary>
        public static JObject ToModuleJson(Module module)
        {
            if (module == null) return null;
            var generated = module.GeneratedNode;
            return new JObject
            {
                ["id"] = module.moduleData?.guidStr ?? "",
                ["moduleId"] = module.moduleData?.guidStr ?? "",
                ["nodeId"] = module.moduleData?.guidStr ?? "",
                ["nodeType"] = module.moduleData?.moduleID ?? module.GetType().Name,
                ["typeName"] = module.GetType().Name,
                ["title"] = module.NodeTitle,
                ["label"] = module.UserLabel ?? "",
                ["inputs"] = new JArray(generated?.GetInputPorts()?.Select(ToPortJson) ?? Array.Empty<JObject>()),
                ["outputs"] = new JArray(generated?.GetOutputPorts()?.Select(ToPortJson) ?? Array.Empty<JObject>()),
            };
        }

        /// <summary>
        /// The name falls back to PortID and then to an empty string. The type becomes "object"
        /// when the port has no DataType.
        /// </summary>
        public static JObject ToPortJson(Port port)
        {
            return new JObject
            {
                ["id"] = port.PortID ?? "",
                ["name"] = port.GetPortName() ?? port.PortID ?? "",
                ["direction"] = port.Direction.ToString(),
                ["type"] = port.DataType?.Name ?? "object",
            };
        }

        /// <summary>
        /// A null object returns null, so callers can tell that no position was given. A present
        /// object with an axis missing uses 0 for it, so {"x":5} reads as (5, 0).
        /// </summary>
        public static Vector2? ReadPosition(JObject position)
        {
            if (position == null) return null;
            return new Vector2(position.Value<float?>("x") ?? 0f, position.Value<float?>("y") ?? 0f);
        }

        public static JObject ToRenderSessionJson(RenderSession session)
        {
            return new JObject
            {
                ["id"] = session.Id,
                ["width"] = session.Width,
                ["height"] = session.Height,
                ["exposeOutput"] = session.ExposeOutput,
            };
        }

        /// <summary>
        /// The module guid is written under both moduleId and nodeId, and nodeType is always the
        /// fixed string "AppMediaPlayer". The Module reference and EndEventSubscribed are not
        /// written.
        /// </summary>
        public static JObject ToRenderPlayerJson(RenderPlayer player)
        {
            return new JObject
            {
                ["id"] = player.Id,
                ["sessionId"] = player.SessionId,
                ["assetId"] = player.AssetId ?? "",
                ["moduleId"] = player.ModuleGuid ?? "",
                ["nodeId"] = player.ModuleGuid ?? "",
                ["nodeType"] = "AppMediaPlayer",
                ["output"] = player.OutputTextureId,
            };
        }

        /// <summary>
        /// Input texture ids are copied in list order, and nodeType is always "CrossFade".
        /// </summary>
        public static JObject ToRenderMixerJson(RenderMixer mixer)
        {
            return new JObject
            {
                ["id"] = mixer.Id,
                ["sessionId"] = mixer.SessionId,
                ["type"] = mixer.Type,
                ["value"] = mixer.Value,
                ["moduleId"] = mixer.ModuleGuid ?? "",
                ["nodeId"] = mixer.ModuleGuid ?? "",
                ["nodeType"] = "CrossFade",
                ["output"] = mixer.OutputTextureId,
                ["inputs"] = new JArray(mixer.InputTextureIds),
            };
        }

        /// <summary>
        /// nodeType is always "AppOffscreenLayer", and the module guid appears under both moduleId
        /// and nodeId.
        /// </summary>
        public static JObject ToRenderLayerJson(RenderLayer layer)
        {
            return new JObject
            {
                ["id"] = layer.Id,
                ["sessionId"] = layer.SessionId ?? "",
                ["moduleId"] = layer.ModuleGuid ?? "",
                ["nodeId"] = layer.ModuleGuid ?? "",
                ["nodeType"] = "AppOffscreenLayer",
                ["output"] = layer.OutputTextureId,
                ["width"] = layer.Width,
                ["height"] = layer.Height,
            };
        }

        /// <summary>
        /// Holds a render session's id, its output size and whether its output is exposed;
        /// ToRenderSessionJson writes all four fields.
        /// </summary>
        public sealed class RenderSession
        {
            public string Id;
            public int Width;
            public int Height;
            public bool ExposeOutput;
        }

        /// <summary>
        /// The string ids are what ToRenderPlayerJson serialises. Module holds the live module,
        /// which is not written to JSON.
        /// </summary>
        public sealed class RenderPlayer
        {
            public string Id;
            public string SessionId;
            public string AssetId;
            public string ModuleGuid;
            public string OutputTextureId;

            public AppMediaPlayerModule Module;
            public bool EndEventSubscribed;
        }

        public sealed class RenderMixer
        {
            public string Id;
            public string SessionId;
            public string Type;
            public string ModuleGuid;
            public string OutputTextureId;
            public float Value;
            /// <summary>
            /// Readonly fixes the list reference only; its contents can still be added to and
            /// cleared.
            /// </summary>
            public readonly List<string> InputTextureIds = new List<string>();

            public CrossFadeModule Module;
        }

        public sealed class RenderLayer
        {
            public string Id;
            public string SessionId;
            public string ModuleGuid;
            public string OutputTextureId;
            public int Width;
            public int Height;

            public AppOffscreenLayerModule Module;
        }

        /// <summary>
        /// Blend is an index into BlendModeNames. Opacity starts at 1, so an input with no opacity
        /// set is fully opaque.
        /// </summary>
        public sealed class RenderStackInput
        {
            public string Source;
            public int Blend;
            public float Opacity = 1f;
        }

        public sealed class RenderStack
        {
            public string Id;
            public string SessionId;
            public string ModuleGuid;
            public string OutputTextureId;
            public readonly List<RenderStackInput> Inputs = new List<RenderStackInput>();

            public AppStackMixerModule Module;
        }

        public sealed class RenderText
        {
            public string Id;
            public string SessionId;
            public string ModuleGuid;
            public string OutputTextureId;
            public int Width;
            public int Height;

            public AppTextRenderModule Module;
        }

        /// <summary>
        /// Params is keyed by parameter name and holds raw JSON tokens; ToRenderChainJson does not
        /// write it.
        /// </summary>
        public sealed class RenderChainEffect
        {
            public string Fx;
            public FxShaderModule Module;
            public string ModuleGuid;
            public readonly Dictionary<string, JToken> Params = new Dictionary<string, JToken>();
        }

        public sealed class RenderChain
        {
            public string Id;
            public string SessionId;
            public string ModuleGuid;
            public string OutputTextureId;
            public string Source;
            public readonly List<RenderChainEffect> Effects = new List<RenderChainEffect>();

            public AppFxChainModule Module;

            /// <summary>
            /// Lists the effects' Fx names in chain order, with a null Fx written as an empty
            /// string. Two chains with the same effects in the same order therefore give
            /// element-wise equal lists.
            /// </summary>
            public List<string> EffectSignature()
            {
                var signature = new List<string>(Effects.Count);
                foreach (var effect in Effects) signature.Add(effect.Fx ?? "");
                return signature;
            }
        }

        /// <summary>
        /// Carries two guids: ModuleGuid for the effect module itself and HostModuleGuid for the
        /// AppFxChainModule that hosts it. ToRenderShaderFxJson exposes them under different keys.
        /// </summary>
        public sealed class RenderShaderFx
        {
            public string Id;
            public string SessionId;
            public string ModuleGuid;
            public string HostModuleGuid;
            public string OutputTextureId;
            public string Bundle;
            public string BundleDirectory;
            public string BundleHash;
            public string Source;

            public ShaderFxModule Module;
            public AppFxChainModule Host;
            public readonly Dictionary<string, JToken> Params = new Dictionary<string, JToken>();
        }

        /// <summary>
        /// Names a texture producer as a module plus the name of one of its output ports.
        /// </summary>
        public sealed class RenderTextureSource
        {
            public Module Module;
            public string OutputPortName;
        }

        /// <summary>
        /// Array position is the integer code for each name (0 normal, 1 add, 2 multiply, 3
        /// screen). Reordering either array changes what stored codes mean.
        /// </summary>
        public static readonly string[] BlendModeNames = { "normal", "add", "multiply", "screen" };
        public static readonly string[] AlignmentNames = { "left", "center", "right" };

        /// <summary>
        /// An empty or null name means 0 ("normal"). Matching ignores case, so "Screen" gives 3. An
        /// unknown name throws with the list of valid names.
        /// </summary>
        public static int ParseBlendMode(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            for (var i = 0; i < BlendModeNames.Length; i++)
                if (string.Equals(BlendModeNames[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            throw SynapseAppApiException.InvalidParams(
                "Unknown blend mode: '" + name + "'",
                "Valid blend modes are: " + string.Join(", ", BlendModeNames) + ".");
        }

        /// <summary>
        /// An out-of-range code reads as "normal" instead of throwing, so 7 or -1 both give
        /// "normal".
        /// </summary>
        public static string BlendModeName(int code)
        {
            if (code < 0 || code >= BlendModeNames.Length) return BlendModeNames[0];
            return BlendModeNames[code];
        }

        /// <summary>
        /// Each input's integer blend code is written back as its name through BlendModeName.
        /// </summary>
        public static JObject ToRenderStackJson(RenderStack stack)
        {
            var inputs = new JArray();
            foreach (var input in stack.Inputs)
                inputs.Add(new JObject
                {
                    ["source"] = input.Source ?? "",
                    ["opacity"] = input.Opacity,
                    ["blend"] = BlendModeName(input.Blend),
                });
            return new JObject
            {
                ["id"] = stack.Id,
                ["sessionId"] = stack.SessionId ?? "",
                ["type"] = "stack",
                ["moduleId"] = stack.ModuleGuid ?? "",
                ["nodeId"] = stack.ModuleGuid ?? "",
                ["nodeType"] = "AppStackMixer",
                ["output"] = stack.OutputTextureId,
                ["inputs"] = inputs,
            };
        }

        /// <summary>
        /// An empty or null name defaults to 1 ("center"), unlike blend modes, which default to
        /// index 0. Matching ignores case, so "RIGHT" gives 2.
        /// </summary>
        public static int ParseAlignment(string name)
        {
            if (string.IsNullOrEmpty(name)) return 1;
            for (var i = 0; i < AlignmentNames.Length; i++)
                if (string.Equals(AlignmentNames[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            throw SynapseAppApiException.InvalidParams(
                "Unknown alignment: '" + name + "'",
                "Valid alignments are: " + string.Join(", ", AlignmentNames) + ".");
        }

        /// <summary>
        /// An out-of-range code falls back to "center", matching the default used by
        /// ParseAlignment.
        /// </summary>
        public static string AlignmentName(int code)
        {
            if (code < 0 || code >= AlignmentNames.Length) return AlignmentNames[1];
            return AlignmentNames[code];
        }

        /// <summary>
        /// Text, size, colour and alignment are read live from the module's values rather than
        /// stored on the record. With no module the result is an empty string, size 0, opaque white
        /// and centre alignment.
        /// </summary>
        public static JObject ToRenderTextJson(RenderText text)
        {
            var module = text.Module;
            return new JObject
            {
                ["id"] = text.Id,
                ["sessionId"] = text.SessionId ?? "",
                ["type"] = "text",
                ["moduleId"] = text.ModuleGuid ?? "",
                ["nodeId"] = text.ModuleGuid ?? "",
                ["nodeType"] = "AppTextRender",
                ["output"] = text.OutputTextureId,
                ["text"] = module != null ? module.text.Value ?? "" : "",
                ["size"] = module != null ? module.fontSize.Value : 0f,
                ["color"] = new JObject
                {
                    ["r"] = module != null ? module.colorR.Value : 1f,
                    ["g"] = module != null ? module.colorG.Value : 1f,
                    ["b"] = module != null ? module.colorB.Value : 1f,
                    ["a"] = module != null ? module.colorA.Value : 1f,
                },
                ["align"] = module != null ? AlignmentName(module.alignment.Value) : AlignmentNames[1],
                ["width"] = text.Width,
                ["height"] = text.Height,
            };
        }

        /// <summary>
        /// Each effect is written with its fx name and its module guid. Per-effect Params are not
        /// written.
        /// </summary>
        public static JObject ToRenderChainJson(RenderChain chain)
        {
            var effects = new JArray();
            foreach (var effect in chain.Effects)
                effects.Add(new JObject
                {
                    ["fx"] = effect.Fx ?? "",
                    ["moduleId"] = effect.ModuleGuid ?? "",
                    ["nodeId"] = effect.ModuleGuid ?? "",
                });
            return new JObject
            {
                ["id"] = chain.Id,
                ["sessionId"] = chain.SessionId ?? "",
                ["type"] = "chain",
                ["moduleId"] = chain.ModuleGuid ?? "",
                ["nodeId"] = chain.ModuleGuid ?? "",
                ["nodeType"] = "AppFxChain",
                ["output"] = chain.OutputTextureId,
                ["source"] = chain.Source ?? "",
                ["effects"] = effects,
            };
        }

        /// <summary>
        /// The params array is filled only when the effect module exists. Type defaults to "float",
        /// and the label falls back to the name, then to an empty string.
        /// </summary>
        public static JObject ToRenderShaderFxJson(RenderShaderFx shaderFx)
        {
            var paramsArray = new JArray();
            if (shaderFx.Module != null)
                foreach (var param in shaderFx.Module.Parameters)
                    paramsArray.Add(new JObject
                    {
                        ["name"] = param.Name ?? "",
                        ["type"] = param.Type ?? "float",
                        ["label"] = param.Label ?? param.Name ?? "",
                        ["default"] = param.Default,
                        ["min"] = param.Min,
                        ["max"] = param.Max,
                        ["step"] = param.Step,
                    });
            // moduleId and nodeId carry the host chain's guid, and effectModuleId carries the
            // effect's own guid. ready is false whenever the module is missing.
            return new JObject
            {
                ["id"] = shaderFx.Id,
                ["sessionId"] = shaderFx.SessionId ?? "",
                ["type"] = "shaderfx",
                ["moduleId"] = shaderFx.HostModuleGuid ?? "",
                ["nodeId"] = shaderFx.HostModuleGuid ?? "",
                ["effectModuleId"] = shaderFx.ModuleGuid ?? "",
                ["nodeType"] = "ShaderFx",
                ["output"] = shaderFx.OutputTextureId,
                ["source"] = shaderFx.Source ?? "",
                ["bundle"] = shaderFx.Bundle ?? "",
                ["name"] = shaderFx.Module != null ? shaderFx.Module.EffectName ?? "" : "",
                ["ready"] = shaderFx.Module != null && shaderFx.Module.IsEffectReady,
                ["params"] = paramsArray,
            };
        }
    }
}
