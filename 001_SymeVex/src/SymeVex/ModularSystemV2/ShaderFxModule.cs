/*
 * Inserts a native shader effect, loaded from a bundle directory, as one step of a node-graph FX
 * chain, and exposes each effect parameter as an input port on the node.
 * ResolveSavedBundleDirectory turns saved data into a directory. TryLoadBundle then checks
 * binding.json and the graphics API before creating the FxEffect. BuildParamPorts needs the node
 * UI from InitCustomUI and creates one port per parameter; each port's change events push the
 * value into the effect and into the serialized lists. Until the effect exists, placeholder ports
 * built from saved names hold incoming edges, which are moved onto the real ports once those are
 * created. Frames reach the effect through NativeFxChainStep.Blit and RenderStep, and the node
 * preview in Update uses the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GaltaLia;
using SymeVex;
using SymeVex.Content;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using SymeVex.ModularSystemV2;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// FxStudio シェーダー FX を FX チェーンに挿し込むモジュール (Preview)。
    /// FX チェーン契約 (<see cref="IFxChainStepProvider"/>) を実装し、
    /// パラメータ ゲートで有効/無効を切り替えた上でネイティブシェーダー FX（<see cref="GaltaLia.FxEffect"/>）を
    /// 流れへ挿入する。
    /// </summary>
    [NodeCategory(category0: "Fx", category1: "Shader FX", tooltip: "Run an FxStudio shader effect bundle in an FX chain (Preview)", order: 7, nodeName: "ShaderFx", registerNode: true)]
    public class ShaderFxModule : Module, IFxChainStepProvider
    {
        /// <summary>
        /// Serialized state of the node. Scalar and vector values are stored in pairs of parallel
        /// lists, and the entries at one index belong together. Names are stored next to values so
        /// that BuildParamPorts can match saved values by parameter name, even when the effect
        /// reports its parameters in a different order.
        /// </summary>
        [Serializable]
        public class ShaderFxModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// <see cref="ShaderNodeLibrary"/> 上のバンドル ID。解決できなければ <see cref="bundlePath"/> を使う。
            /// </summary>
            public string bundleId = "";
            /// <summary>対象バンドルのディレクトリ。</summary>
            [NotPackageDependency("ShaderFx はノードの種類 ID ごと付け替えるので、SynapsePackageExporter が専用に扱う")]
            public string bundlePath;
            /// <summary>ノード本体の有効/無効。</summary>
            public bool isEnable = true;
            /// <summary>スカラー パラメーターの保存値。<see cref="paramNames"/> と同じ並び。</summary>
            public List<float> paramValues = new List<float>();
            /// <summary>
            /// Index-aligned with paramValues and read by SnapshotSavedScalarsByName. When no name
            /// is stored at all, ResolveScalarInitial falls back to matching paramValues by
            /// position.
            /// </summary>
            public List<string> paramNames = new List<string>();
            /// <summary>ベクトル パラメーターの同じ組。</summary>
            public List<string> vecNames = new List<string>();
            /// <summary>
            /// Every vector is stored as a Vector4 whatever its component count. A vec2 uses x and
            /// y and leaves the rest as saved, and VecToComponents drops the unused components when
            /// the value is applied.
            /// </summary>
            public List<Vector4> vecValues = new List<Vector4>();
        }

        /// <summary>
        /// TryLoadBundle accepts a binding.json only when its schema_version equals one of these
        /// strings exactly, through Array.IndexOf. For example, "1.10" or "1.1.0" is rejected.
        /// </summary>
        public static readonly string[] SupportedSchemaVersions = { "1.0", "1.1" };

        /// <summary>
        /// Joins the versions for error text, for example "1.0 / 1.1".
        /// </summary>
        public static string SupportedSchemaVersion => string.Join(" / ", SupportedSchemaVersions);

        /// <summary>
        /// Any constant buffer that binding.json declares as larger than this rejects the bundle
        /// before the native loader runs. The check is inclusive: size 128 passes and 144 fails.
        /// </summary>
        private const int MaxConstantBufferBytes = 128;

        [SerializeField]
        private ShaderFxModuleData data;

        // --- IFxChainStepProvider ---

        private FxEffect effect;

        /// <summary>
        /// Created once in the constructor. The chain handlers add and remove this exact instance,
        /// so OnRemove can find the entry that an earlier OnAdd put in.
        /// </summary>
        private readonly NativeFxChainStep chainStep;

        /// <summary>
        /// Created lazily by EnsureFallbackBuffer, only when the chain asks to render to a null
        /// destination. It is released in OnModuleDestroy.
        /// </summary>
        private RenderTexture fallbackBuffer;

        private string bundleDirectory;
        /// <summary>
        /// Set by ComputeBundleHash after a successful load, and set to null when binding.json is
        /// missing.
        /// </summary>
        private string bundleHash;
        /// <summary>
        /// Set to true once ports have been created. From then on, BuildParamPorts only pushes the
        /// existing port values into the current effect and creates no ports again. Nothing in this
        /// class sets it back to false.
        /// </summary>
        private bool paramPortsBuilt;
        private Label titleLabel;
        /// <summary>
        /// A non-null loadError means the node is in an error state. It holds the short summary
        /// used for the title prefix and the banner. loadErrorDetail holds the full text, which is
        /// used for the tooltip and for deduplicating log output in TryLoadModuleData.
        /// </summary>
        private string loadError;
        private string loadErrorDetail;
        private Label errorBadge;
        private Label errorBanner;

        [InputPort("In", "FxIn", 0)]
        public FxChainInput fxChainInput = new FxChainInput();
        /// <summary>
        /// Its changes drive enableValue through the subscription in SetupEvent. When it is false,
        /// ChainStep reports null.
        /// </summary>
        [InputPort("Enable", "Enable", 1)]
        public BoolInput enableInput = new BoolInput(true);
        [OutputPort("Out", "FxOut", 0)]
        public FxChainOutput fxChainOutput = new FxChainOutput();

        private bool enableValue = true;

        /// <summary>
        /// A binding's position in this list equals its scalar index in data.paramValues, which
        /// lets RefreshFromData restore values by position. The dictionaries give exact,
        /// case-sensitive name lookup for TrySetParam and TryGetParam.
        /// </summary>
        private readonly List<ScalarBinding> scalarBindings = new List<ScalarBinding>();
        private readonly Dictionary<string, ScalarBinding> scalarByName = new Dictionary<string, ScalarBinding>(StringComparer.Ordinal);
        private readonly List<VecBinding> vecBindings = new List<VecBinding>();
        private readonly Dictionary<string, VecBinding> vecByName = new Dictionary<string, VecBinding>(StringComparer.Ordinal);
        /// <summary>
        /// Passthrough placeholder ports created from saved parameter names before any effect has
        /// loaded. They share the "param_" + name IDs of the real ports, so their edges can be
        /// carried over.
        /// </summary>
        private readonly List<DynamicPort<PassthroughWrapper>> stubParamPorts = new List<DynamicPort<PassthroughWrapper>>();

        public ShaderFxModule()
        {
            chainStep = new NativeFxChainStep(this);
        }

        /// <summary>
        /// A disabled node reports no chain step. The step object itself is kept and reused when
        /// the node is enabled again.
        /// </summary>
        public IFxChainStep ChainStep => enableValue ? chainStep : null;

        /// <summary>
        /// Reads the current graphics device on every access and is true only for Direct3D11 and
        /// Metal.
        /// </summary>
        public static bool IsSupportedGraphicsApi =>
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11 ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Metal;

        public string BundleDirectory => bundleDirectory;

        public string BundleHash => bundleHash;

        /// <summary>
        /// When this is false, RenderStep copies the source straight to the destination, so a
        /// missing or failed effect leaves the image unchanged.
        /// </summary>
        public bool IsEffectReady => effect != null && effect.IsReady;

        public string EffectName => effect?.EffectName;

        public override string NodeTitle
        {
            get
            {
                var title = string.IsNullOrEmpty(EffectName) ? "Shader FX" : EffectName;
                // When loading has failed before any effect name is known, this yields "⚠ Shader
                // FX".
                return loadError == null ? title : "⚠ " + title;
            }
        }

        /// <summary>
        /// Returns an empty list while no effect exists, so FindParam and BuildParamPorts can loop
        /// over it without a null check.
        /// </summary>
        public IReadOnlyList<FxEffect.ParamMetadata> Parameters =>
            effect == null ? Array.Empty<FxEffect.ParamMetadata>() : effect.Parameters;

        /// <summary>
        /// Builds a fresh data record from the current runtime state. Ports that already exist are
        /// written back through EnsureSavedSlot and EnsureSavedVecSlot, so the new record holds the
        /// live port values in port order. bundleId becomes an empty string when the library has no
        /// ID for the current directory.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ShaderFxModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                bundlePath = bundleDirectory,
                bundleId = ShaderNodeLibrary.FindBundleId(bundleDirectory) ?? string.Empty,
                isEnable = enableValue
            };
            for (int i = 0; i < scalarBindings.Count; i++)
                EnsureSavedSlot(i, scalarBindings[i].Meta.Name, scalarBindings[i].Get());
            for (int i = 0; i < vecBindings.Count; i++)
                EnsureSavedVecSlot(i, vecBindings[i].Meta.Name, vecBindings[i].Get());
            return data;
        }

        /// <summary>
        /// Returns false only when the data cannot be cast to ShaderFxModuleData. A missing bundle
        /// or a failed load is logged and shown on the node, but still counts as loaded data. A
        /// bundle is loaded again only when no effect exists or the directory differs, compared
        /// case-insensitively.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<ShaderFxModuleData>(baseData, rawJson, out var loaded))
                return false;

            data = loaded;
            moduleData = data;
            enableValue = data.isEnable;
            enableInput.Value = enableValue;

            var directory = ResolveSavedBundleDirectory(data, out var missing);
            if (missing)
            {
                var detail = "Bundle '" + data.bundleId + "' is not installed (its .srfx or package is missing)";
                // Comparing against the previous detail logs a bundle that stays missing once,
                // even when the data is loaded repeatedly.
                if (loadErrorDetail != detail)
                {
                    Debug.LogError("[ShaderFx] " + detail);
                    SetLoadError(detail, "bundle not installed");
                }
            }
            else if (!string.IsNullOrEmpty(directory))
            {
                if (effect == null || !string.Equals(bundleDirectory, directory, StringComparison.OrdinalIgnoreCase))
                {
                    // TryLoadBundle overwrites data.bundleId with the library lookup for the
                    // directory, which can be empty. Restoring the saved ID keeps the original ID
                    // in the data so that later resolution can still try the library.
                    var savedId = data.bundleId;
                    if (!TryLoadBundle(directory, out var error))
                        Debug.LogError("[ShaderFx] Failed to restore bundle '" + directory + "': " + error);
                    if (string.IsNullOrEmpty(data.bundleId))
                        data.bundleId = savedId;
                }
            }
            return true;
        }

        /// <summary>
        /// Resolution order: no saved ID returns bundlePath as is, possibly null, and missing stays
        /// false. An ID known to the library returns the library directory. An unknown ID whose
        /// bundlePath exists on disk returns bundlePath. Otherwise missing is true and null is
        /// returned. Example: ID "a" is not installed and "D:/fx/a" exists, so "D:/fx/a" is
        /// returned with missing false.
        /// </summary>
        internal static string ResolveSavedBundleDirectory(ShaderFxModuleData saved, out bool missing)
        {
            missing = false;
            if (string.IsNullOrEmpty(saved.bundleId))
                return saved.bundlePath;
            if (ShaderNodeLibrary.TryGetBundleDirectory(saved.bundleId, out var directory))
                return directory;
            if (!string.IsNullOrEmpty(saved.bundlePath) && Directory.Exists(saved.bundlePath))
                return saved.bundlePath;
            missing = true;
            return null;
        }

        protected override void SetupEvent()
        {
            // This node's step is removed, then the upstream steps are added, then the step is
            // added again. That keeps this effect after everything upstream in the downstream
            // list.
            fxChainInput.OnStepsAdd.Subscribe(steps =>
            {
                var self = new List<IFxChainStep> { chainStep };
                fxChainOutput.OnRemove(self);
                fxChainOutput.OnAdd(steps);
                fxChainOutput.OnAdd(self);
            }).AddTo(this);

            fxChainInput.OnStepsRemove.Subscribe(steps => fxChainOutput.OnRemove(steps)).AddTo(this);

            fxChainInput.OnFxEnableChanged.Subscribe(enable => fxChainOutput.OnFxEnableChanged(enable)).AddTo(this);

            // Syncs the port with the loaded enable state before the change subscription is
            // attached.
            enableInput.Value = enableValue;
            enableInput.OnBoolChanged.Subscribe(enabled =>
            {
                enableValue = enabled;
                if (data != null)
                    data.isEnable = enabled;
                fxChainOutput.OnFxEnableChanged(enabled);
            }).AddTo(this);

            var outPort = fxChainOutput.Port;
            if (outPort == null)
                return;

            // Pairwise emits only from the second count onward, and only increases pass the
            // filter. When a new downstream edge appears, this step and the current enable state
            // are sent again, so the new consumer learns about them.
            outPort.ActiveConnectionCount
                .Pairwise()
                .Where(pair => pair.Previous < pair.Current)
                .Subscribe(_ =>
                {
                    fxChainOutput.OnAdd(new List<IFxChainStep> { chainStep });
                    fxChainOutput.OnFxEnableChanged(enableInput.Value);
                }).AddTo(this);
        }

        /// <summary>
        /// The directory is recorded in the data even when loading then fails, so saving keeps the
        /// chosen bundle. The old effect is disposed first. After any failure, effect is null or
        /// not ready, and rendering falls back to a plain copy. Each failure sets the node error
        /// and returns a message in error.
        /// </summary>
        public bool TryLoadBundle(string directory, out string error)
        {
            bundleDirectory = directory;
            if (data != null)
            {
                data.bundlePath = directory;
                data.bundleId = ShaderNodeLibrary.FindBundleId(directory) ?? string.Empty;
            }

            effect?.Dispose();
            effect = null;

            var bindingPath = Path.Combine(directory, "binding.json");
            if (!File.Exists(bindingPath))
            {
                bundleHash = null;
                error = "binding.json not found in bundle directory: " + directory;
                SetLoadError(error, "binding.json not found");
                return false;
            }

            BindingHeader header;
            try
            {
                // JsonUtility fills only the fields that BindingHeader declares. Other keys in
                // binding.json are ignored here and read later by FxEffect.LoadFromDirectory.
                header = JsonUtility.FromJson<BindingHeader>(File.ReadAllText(bindingPath));
            }
            catch (Exception ex)
            {
                error = "Failed to read binding.json '" + bindingPath + "': " + ex.Message;
                SetLoadError(error, "binding.json unreadable");
                return false;
            }

            if (header == null || string.IsNullOrEmpty(header.schema_version))
            {
                error = "binding.json has no schema_version: " + bindingPath;
                SetLoadError(error, "binding.json has no schema_version");
                return false;
            }

            if (Array.IndexOf(SupportedSchemaVersions, header.schema_version) < 0)
            {
                error = "Unsupported binding.json schema_version '" + header.schema_version + "' (this runtime supports '" + SupportedSchemaVersion + "')";
                SetLoadError(error, "unsupported schema_version '" + header.schema_version + "'");
                return false;
            }

            if (header.constant_buffers != null)
            {
                // Null entries are skipped, and the first oversized buffer stops loading with that
                // buffer's name in the message.
                foreach (var buffer in header.constant_buffers)
                {
                    if (buffer == null || buffer.size <= MaxConstantBufferBytes)
                        continue;
                    var bufferName = string.IsNullOrEmpty(buffer.name) ? "<unnamed>" : buffer.name;
                    error = $"Constant buffer '{bufferName}' is {buffer.size} bytes; this runtime supports at most {MaxConstantBufferBytes} bytes per buffer";
                    SetLoadError(error, $"cbuffer '{bufferName}' too large ({buffer.size}B > {MaxConstantBufferBytes}B)");
                    return false;
                }
            }

            // Only Direct3D12 is rejected here. This check runs after binding.json is validated,
            // so a bad bundle reports its JSON problem first.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D12)
            {
                error = "ShaderFx requires the Direct3D11 graphics API; the native FxRuntimePlugin does not support Direct3D12. Switch Unity's graphics API to Direct3D11 (Project Settings → Player → Auto Graphics API for Windows → Direct3D11).";
                SetLoadError(error, "Direct3D12 not supported (use Direct3D11)");
                return false;
            }

            effect = new FxEffect();
            bool loaded = effect.LoadFromDirectory(directory);
            // Ports are built before the load result is checked. BuildParamPorts does nothing
            // until GeneratedNode exists and the effect reports a name.
            BuildParamPorts();
            if (!loaded)
            {
                error = effect.CompileError ?? "Unknown shader compile error";
                SetLoadError(error, "shader compile failed");
                return false;
            }

            // The hash is computed only after a successful load. Failure paths other than a
            // missing binding.json do not change it.
            bundleHash = ComputeBundleHash(directory);
            ClearLoadError();
            error = null;
            return true;
        }

        /// <summary>
        /// Hashes only the .json, .hlsl, .metal and .frag files, with the extension compared
        /// case-insensitively. Each file feeds its relative path and then its bytes into SHA-256.
        /// Paths are lowercased, use '/' and are sorted ordinally, so the hash does not depend on
        /// enumeration order or the separator style. Example: "Shaders\Main.HLSL" becomes
        /// "shaders/main.hlsl". The result is 64 lowercase hex characters.
        /// </summary>
        public static string ComputeBundleHash(string directory)
        {
            using (var sha = SHA256.Create())
            {
                var builder = new StringBuilder();
                var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
                var entries = new List<(string relative, string fullPath)>(files.Length);
                foreach (var file in files)
                {
                    var extension = Path.GetExtension(file).ToLowerInvariant();
                    if (extension != ".json" && extension != ".hlsl" && extension != ".metal" && extension != ".frag")
                        continue;
                    // Directory.GetFiles returns paths that start with the given directory, so
                    // cutting its length and trimming the separators leaves the relative part,
                    // whether or not the directory ends in a separator.
                    var relative = file.Substring(directory.Length)
                        .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        .Replace('\\', '/')
                        .ToLowerInvariant();
                    entries.Add((relative, file));
                }
                entries.Sort((x, y) => string.CompareOrdinal(x.relative, y.relative));
                foreach (var entry in entries)
                {
                    var nameBytes = Encoding.UTF8.GetBytes(entry.relative);
                    sha.TransformBlock(nameBytes, 0, nameBytes.Length, null, 0);
                    var content = File.ReadAllBytes(entry.fullPath);
                    sha.TransformBlock(content, 0, content.Length, null, 0);
                }
                // The final block must be processed before sha.Hash can be read.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                builder.Append(BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant());
                return builder.ToString();
            }
        }

        /// <summary>
        /// Tries a scalar binding first, then a vector binding, then a direct effect write. A bound
        /// value is set through its port, so the port's change subscription applies it and saves
        /// it; a direct write is not saved. A wrong value count on a bound name returns false and
        /// does not fall through. Example: for a vec3 parameter, {1,2,3} becomes Vector4(1,2,3,0).
        /// </summary>
        public bool TrySetParam(string name, float[] values)
        {
            if (effect == null || values == null || values.Length == 0)
                return false;

            if (scalarByName.TryGetValue(name, out var scalar))
            {
                var current = FindParam(name);
                // Comparing kinds checks that the current effect still gives the parameter the
                // same port kind as when the binding was made. Ports are not rebuilt after a
                // reload, so a changed type skips the binding and writes to the effect directly.
                if (current != null && ClassifyParamPort(current) == ClassifyParamPort(scalar.Meta))
                {
                    if (values.Length != 1)
                        return false;
                    scalar.Set(values[0]);
                    return true;
                }
            }

            if (vecByName.TryGetValue(name, out var vec))
            {
                var current = FindParam(name);
                if (current != null && ClassifyParamPort(current) == ClassifyParamPort(vec.Meta))
                {
                    if (values.Length != VecComponentCount(current.Type))
                        return false;
                    vec.Set(VecFromComponents(values));
                    return true;
                }
            }

            return ApplyParamToEffect(name, values);
        }

        /// <summary>
        /// The type string is matched case-insensitively. A null or unknown type is treated as
        /// float. Each branch returns false when the value count does not match. An int is rounded
        /// with Mathf.RoundToInt, so 2.5 becomes 2 and 3.5 becomes 4. A bool is true only above
        /// 0.5, so 0.5 gives false.
        /// </summary>
        private bool ApplyParamToEffect(string name, float[] values)
        {
            var param = FindParam(name);
            if (param == null)
                return false;

            switch ((param.Type ?? "float").ToLowerInvariant())
            {
                case "vec2":
                    if (values.Length != 2)
                        return false;
                    effect.SetVector2(name, new Vector2(values[0], values[1]));
                    return true;
                case "vec3":
                    if (values.Length != 3)
                        return false;
                    effect.SetVector3(name, new Vector3(values[0], values[1], values[2]));
                    return true;
                case "vec4":
                    if (values.Length != 4)
                        return false;
                    effect.SetVector4(name, new Vector4(values[0], values[1], values[2], values[3]));
                    return true;
                case "int":
                    if (values.Length != 1)
                        return false;
                    effect.SetInt(name, Mathf.RoundToInt(values[0]));
                    return true;
                case "bool":
                    if (values.Length != 1)
                        return false;
                    effect.SetBool(name, values[0] > 0.5f);
                    return true;
                default:
                    if (values.Length != 1)
                        return false;
                    effect.SetFloat(name, values[0]);
                    return true;
            }
        }

        /// <summary>
        /// A linear, case-sensitive search of the current effect's parameters. It returns null when
        /// no effect is loaded or the name is unknown.
        /// </summary>
        private FxEffect.ParamMetadata FindParam(string name)
        {
            foreach (var param in Parameters)
            {
                if (string.Equals(param.Name, name, StringComparison.Ordinal))
                    return param;
            }
            return null;
        }

        /// <summary>
        /// Every type other than bool, vec2, vec3 and vec4 maps to RangeInput, including int and a
        /// null type. Int parameters therefore get a float slider and are rounded only in
        /// ApplyParamToEffect.
        /// </summary>
        public static Type PortWrapperTypeForParameter(string paramType)
        {
            switch ((paramType ?? "float").ToLowerInvariant())
            {
                case "bool":
                    return typeof(BoolInput);
                case "vec4":
                    return typeof(ColorInput);
                case "vec2":
                case "vec3":
                    return typeof(Vector4Input);
                default:
                    return typeof(RangeInput);
            }
        }

        /// <summary>
        /// Any type other than vec2 or vec3, including null, counts as four components.
        /// </summary>
        private static int VecComponentCount(string paramType)
        {
            switch ((paramType ?? "").ToLowerInvariant())
            {
                case "vec2":
                    return 2;
                case "vec3":
                    return 3;
                default:
                    return 4;
            }
        }

        private static float[] VecToComponents(string paramType, Vector4 v)
        {
            switch (VecComponentCount(paramType))
            {
                case 2:
                    return new[] { v.x, v.y };
                case 3:
                    return new[] { v.x, v.y, v.z };
                default:
                    return new[] { v.x, v.y, v.z, v.w };
            }
        }

        /// <summary>
        /// Components that are not given stay zero, and values beyond the fourth are ignored.
        /// Example: {0.5} gives (0.5, 0, 0, 0).
        /// </summary>
        private static Vector4 VecFromComponents(float[] values)
        {
            var result = Vector4.zero;
            if (values == null)
                return result;
            if (values.Length > 0) result.x = values[0];
            if (values.Length > 1) result.y = values[1];
            if (values.Length > 2) result.z = values[2];
            if (values.Length > 3) result.w = values[3];
            return result;
        }

        /// <summary>
        /// Looks only at the buffer named "Params" with metal_buffer_index 1. It returns the
        /// distinct port wrapper types its fields need, in first-seen order. The result is never
        /// null; it is empty when nothing matches.
        /// </summary>
        public static IReadOnlyList<Type> PortWrapperTypesForBinding(FxEffect.BindingJson binding)
        {
            var types = new List<Type>();
            if (binding?.constant_buffers == null)
                return types;

            foreach (var buffer in binding.constant_buffers)
            {
                if (buffer == null || buffer.name != "Params" || buffer.metal_buffer_index != 1 || buffer.fields == null)
                    continue;
                foreach (var field in buffer.fields)
                {
                    var type = PortWrapperTypeForParameter(field?.type);
                    if (type != null && !types.Contains(type))
                        types.Add(type);
                }
            }
            return types;
        }

        /// <summary>
        /// Goes through PortWrapperTypeForParameter so that a parameter's port kind always agrees
        /// with its wrapper type.
        /// </summary>
        private static ParamPortKind ClassifyParamPort(FxEffect.ParamMetadata param)
        {
            var type = PortWrapperTypeForParameter(param?.Type);
            if (type == typeof(BoolInput))
                return ParamPortKind.BoolToggle;
            if (type == typeof(ColorInput))
                return ParamPortKind.ColorPort;
            if (type == typeof(Vector4Input))
                return ParamPortKind.VectorPort;
            return ParamPortKind.FloatRange;
        }

        #region Preview Canvas

        private const int PreviewWidth = 192;
        private const int PreviewHeight = 108;
        /// <summary>
        /// Caps preview renders at 15 per second.
        /// </summary>
        private const float PreviewInterval = 1f / 15f;
        private RenderTexture previewRT;
        private RenderTexture previewSourceRT;
        private VisualElement previewContainer;
        private float previewClock;

        /// <summary>
        /// When the test image resource is absent, both preview textures stay null and Update
        /// returns early, so the preview never draws. The source texture is filled once here and
        /// reused as the input of every preview render.
        /// </summary>
        private void InitializePreview()
        {
            var texture2D = Resources.Load<Texture2D>("FxTestImg");
            if (texture2D == null)
            {
                Debug.LogWarning("[ShaderFxModule] FxTestImg not found in Resources; node preview disabled.");
                return;
            }
            previewRT = new RenderTexture(PreviewWidth, PreviewHeight, 0, RenderTextureFormat.ARGB32);
            previewRT.Create();
            previewSourceRT = new RenderTexture(PreviewWidth, PreviewHeight, 0, RenderTextureFormat.ARGB32);
            previewSourceRT.Create();
            Graphics.Blit(texture2D, previewSourceRT);
        }

        private void CreatePreviewUI(VisualElement parent)
        {
            var previewWrap = new VisualElement();
            previewWrap.style.flexDirection = FlexDirection.Column;
            previewWrap.style.alignItems = Align.Center;
            previewWrap.style.marginTop = 4f;
            previewWrap.style.marginBottom = 4f;
            previewWrap.AddToClassList("non-draggable-node-ui");

            previewContainer = new VisualElement();
            previewContainer.style.width = PreviewWidth;
            previewContainer.style.height = PreviewHeight;
            previewContainer.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f);
            // VisualElement styles don't support the CSS "border" shorthand, so declare each edge in full.
            var borderColor = new Color(0.3f, 0.3f, 0.3f);
            previewContainer.style.borderTopLeftRadius = 4f;
            previewContainer.style.borderTopRightRadius = 4f;
            previewContainer.style.borderBottomLeftRadius = 4f;
            previewContainer.style.borderBottomRightRadius = 4f;
            previewContainer.style.borderTopWidth = 1f;
            previewContainer.style.borderBottomWidth = 1f;
            previewContainer.style.borderLeftWidth = 1f;
            previewContainer.style.borderRightWidth = 1f;
            previewContainer.style.borderTopColor = borderColor;
            previewContainer.style.borderBottomColor = borderColor;
            previewContainer.style.borderLeftColor = borderColor;
            previewContainer.style.borderRightColor = borderColor;

            // The preview is shown or hidden by a shared global switch, and the subscription ends
            // with this module.
            FxShaderModule.GlobalPreviewEnabled.Subscribe(enabled =>
                previewWrap.style.display = enabled ? DisplayStyle.Flex : DisplayStyle.None).AddTo(this);

            previewWrap.Add(previewContainer);
            parent.Add(previewWrap);
        }

        /// <summary>
        /// Preview renders are paced by real time, not by the chain. Frame time accumulates until
        /// it reaches 1/15 s, and then the clock goes back to zero rather than keeping the leftover
        /// time. The clock is reset before the visibility check, so a hidden preview skips that
        /// tick instead of rendering on the next frame.
        /// </summary>
        private void Update()
        {
            if (previewRT == null || previewSourceRT == null || previewContainer == null)
                return;
            if (!FxShaderModule.GlobalPreviewEnabled.Value)
                return;

            previewClock += Time.unscaledDeltaTime;
            if (previewClock < PreviewInterval)
                return;
            previewClock = 0f;

            if (!NodeBehaviour.IsElementShown(previewContainer))
                return;

            // The preview goes through the same RenderStep as the chain, so an effect that is not
            // ready shows the plain test image.
            RenderStep(previewSourceRT, previewRT);
            previewContainer.style.backgroundImage = Background.FromRenderTexture(previewRT);

        }
        #endregion

        #region Render FxEffect

        /// <summary>
        /// The size is taken from the global output settings when the buffer is first created.
        /// Later changes to those settings do not resize it.
        /// </summary>
        private void EnsureFallbackBuffer()
        {
            if (fallbackBuffer != null)
                return;
            fallbackBuffer = new RenderTexture(GlobalSettings.Instance.Global_x_width, GlobalSettings.Instance.Global_y_height, 0, RenderTextureFormat.ARGB32);
            fallbackBuffer.wrapMode = TextureWrapMode.Repeat;
            fallbackBuffer.Create();
        }

        // IFxChainStep.Blit の実体。Update() のプレビューとチェーンの両方から呼ばれる。
        private void RenderStep(RenderTexture source, RenderTexture destination)
        {
            // Without a ready effect the step is a plain copy, so a failed or missing bundle
            // leaves the chain image unchanged.
            if (!IsEffectReady)
            {
                Graphics.Blit(source, destination);
                return;
            }
            if (destination == null)
            {
                // 画面へ直接は描けないので、別バッファに描いてから画面へ転送する。
                EnsureFallbackBuffer();
                // The fallback buffer has the global output size, not the size of the source.
                RenderThroughEffect(source, fallbackBuffer);
                Graphics.Blit(fallbackBuffer, null);
                return;
            }
            RenderThroughEffect(source, destination);
        }

        /// <summary>
        /// One command buffer is created lazily and reused. It is cleared first so that commands
        /// from the previous frame are not executed again, and it is executed at once rather than
        /// queued on a camera.
        /// </summary>
        private void RenderThroughEffect(RenderTexture source, RenderTexture destination)
        {
            if (commandBuffer == null)
                commandBuffer = new CommandBuffer { name = "ShaderFx" };
            commandBuffer.Clear();
            effect.Render(commandBuffer, destination, source);
            Graphics.ExecuteCommandBuffer(commandBuffer);
        }

        private CommandBuffer commandBuffer;

        #endregion

        /// <summary>
        /// The order matters. The badge and banner must exist before RefreshErrorUI, because an
        /// error raised during earlier loading can only appear once they do. BuildParamPorts needs
        /// the GeneratedNode that this method runs under. Placeholder ports are built only when no
        /// real ports were created.
        /// </summary>
        public override void InitCustomUI()
        {
            GeneratedNode.InitDynamicPortContainers();

            var content = new VisualElement();
            content.style.flexDirection = FlexDirection.Column;
            content.AddToClassList("non-draggable-node-ui");

            var titleRow = new VisualElement();
            titleRow.style.flexDirection = FlexDirection.Row;

            errorBadge = new Label("⚠");
            errorBadge.style.color = new Color(1f, 0.75f, 0.3f);
            errorBadge.style.marginRight = 4f;
            errorBadge.style.display = DisplayStyle.None;
            titleRow.Add(errorBadge);

            titleLabel = new Label(string.IsNullOrEmpty(EffectName) ? "Shader FX" : EffectName);
            titleRow.Add(titleLabel);
            content.Add(titleRow);

            errorBanner = new Label();
            errorBanner.style.fontSize = 9f;
            errorBanner.style.whiteSpace = WhiteSpace.Normal;
            errorBanner.style.maxWidth = 180f;
            errorBanner.style.color = new Color(1f, 0.75f, 0.3f);
            errorBanner.style.marginTop = 2f;
            errorBanner.style.display = DisplayStyle.None;
            content.Add(errorBanner);

            InitializePreview();
            CreatePreviewUI(content);
            GeneratedNode.AddContent(content);

            RefreshTitle();
            RefreshErrorUI();
            BuildParamPorts();
            BuildStubParamPortsIfNeeded();
        }

        private void RefreshTitle()
        {
            var title = string.IsNullOrEmpty(EffectName) ? "Shader FX" : EffectName;
            if (titleLabel != null)
                titleLabel.text = title;
            // The node title shows DisplayTitle, while the label inside the content shows the
            // effect name.
            GeneratedNode?.SetTitle(DisplayTitle);
        }

        private void SetLoadError(string fullError, string summary)
        {
            // The summary is preferred for display. When both texts are null or empty, the summary
            // is "load failed".
            loadError = !string.IsNullOrEmpty(summary) ? summary : fullError ?? "load failed";
            loadErrorDetail = fullError;
            RefreshTitle();
            RefreshErrorUI();
        }

        private void ClearLoadError()
        {
            // When there is no error to clear, only the title is refreshed, because a newly loaded
            // effect may have a new name.
            if (loadError == null && loadErrorDetail == null)
            {
                RefreshTitle();
                return;
            }
            loadError = null;
            loadErrorDetail = null;
            RefreshTitle();
            RefreshErrorUI();
        }

        /// <summary>
        /// Does nothing before InitCustomUI has created the labels. The banner shows the short
        /// summary, and the tooltip shows the full text.
        /// </summary>
        private void RefreshErrorUI()
        {
            if (errorBadge == null || errorBanner == null)
                return;

            if (loadError != null)
            {
                errorBadge.style.display = DisplayStyle.Flex;
                errorBanner.text = loadError;
                errorBanner.tooltip = loadErrorDetail ?? loadError;
                errorBanner.style.display = DisplayStyle.Flex;
                return;
            }

            errorBadge.style.display = DisplayStyle.None;
            errorBanner.text = string.Empty;
            errorBanner.tooltip = string.Empty;
            errorBanner.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// On the first successful call, it reads the saved values, clears the saved lists and
        /// creates one port per parameter in effect order. That writes the lists again in the same
        /// order, so saved parameters the effect no longer has drop out. On later calls it only
        /// pushes the current port values into a newly loaded effect.
        /// </summary>
        private void BuildParamPorts()
        {
            if (GeneratedNode == null || effect == null)
                return;

            RefreshTitle();

            if (paramPortsBuilt)
            {
                foreach (var binding in scalarBindings)
                    ApplyParamToEffect(binding.Meta.Name, new[] { binding.Get() });
                foreach (var binding in vecBindings)
                {
                    var paramName = binding.Meta.Name;
                    // The current effect's type decides the component count, so a value is sent in
                    // the shape the reloaded effect expects.
                    ApplyParamToEffect(paramName, VecToComponents(CurrentParamType(paramName, binding.Meta.Type), binding.Get()));
                }
                return;
            }

            if (string.IsNullOrEmpty(EffectName))
                return;

            // Placeholder ports use the same IDs as the real ports, so they are removed first and
            // their incoming edges are remembered. The snapshots are taken before the lists below
            // are cleared.
            var carried = DetachStubParamPorts();
            var savedScalars = SnapshotSavedScalarsByName();
            var savedVecs = SnapshotSavedVecsByName();
            var legacyValues = data != null ? new List<float>(data.paramValues) : null;

            data?.paramValues.Clear();
            data?.paramNames.Clear();
            data?.vecValues.Clear();
            data?.vecNames.Clear();

            int scalarIndex = 0;
            int vecIndex = 0;
            foreach (var param in Parameters)
            {
                var kind = ClassifyParamPort(param);
                if (kind == ParamPortKind.ColorPort || kind == ParamPortKind.VectorPort)
                {
                    // Vectors are matched only by name. A parameter with no saved entry gets its
                    // metadata default.
                    var initial = savedVecs.TryGetValue(param.Name, out var saved) ? saved : DefaultVecOf(param);
                    CreateVecPort(param, vecIndex, initial, kind == ParamPortKind.ColorPort);
                    vecIndex++;
                }
                else
                {
                    var initial = ResolveScalarInitial(param, scalarIndex, savedScalars, legacyValues);
                    CreateScalarPort(param, scalarIndex, initial, kind == ParamPortKind.BoolToggle);
                    scalarIndex++;
                }
            }

            paramPortsBuilt = true;
            // Edges can be reattached only after the real ports exist. The edge manager is then
            // told to pick up the new ports.
            ReconnectCarriedStubEdges(carried);
            EdgeManager.instance?.RefreshPortSubscriptions();
        }

        /// <summary>
        /// Builds placeholder ports only once, only before any real ports exist, and only when
        /// saved names exist. Empty or repeated names are skipped, so a name saved as both scalar
        /// and vector yields a single port.
        /// </summary>
        private void BuildStubParamPortsIfNeeded()
        {
            if (GeneratedNode == null || paramPortsBuilt || stubParamPorts.Count > 0)
                return;

            var names = new List<string>();
            if (data?.paramNames != null)
                names.AddRange(data.paramNames);
            if (data?.vecNames != null)
                names.AddRange(data.vecNames);
            if (data == null || names.Count == 0)
                return;

            GeneratedNode.InitDynamicPortContainers();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var paramName in names)
            {
                if (string.IsNullOrEmpty(paramName) || !seen.Add(paramName))
                    continue;
                var stub = new DynamicPort<PassthroughWrapper>(paramName, "param_" + paramName, PortDirection.Input);
                stubParamPorts.Add(stub);
                GeneratedNode.AddDynamicPortRow(stub.Row, false);
            }

            if (stubParamPorts.Count > 0)
                EdgeManager.instance?.RefreshPortSubscriptions();
        }

        private Dictionary<string, List<(Port fromPort, bool muted)>> DetachStubParamPorts()
        {
            var carried = new Dictionary<string, List<(Port fromPort, bool muted)>>(StringComparer.Ordinal);
            if (stubParamPorts.Count == 0)
                return carried;

            var connectionManager = EdgeManager.instance?.connectionManager;
            foreach (var stub in stubParamPorts)
            {
                var port = stub.Port;
                if (port != null && port.Connections.Count > 0)
                {
                    var sources = new List<(Port fromPort, bool muted)>();
                    // The loop runs over a copy because RemoveConnection can change
                    // port.Connections during the loop. The source port and mute state are kept so
                    // that the edge can be rebuilt on the real port.
                    foreach (var connection in new List<EdgeConnection>(port.Connections))
                    {
                        if (connection.FromPort != null && connection.FromPort != port)
                            sources.Add((connection.FromPort, connection.Muted?.Value ?? false));
                        connectionManager?.RemoveConnection(connection);
                    }
                    if (sources.Count > 0)
                        carried[stub.PortID] = sources;
                }
                // Each placeholder row is removed whether or not it had edges, and the list ends
                // empty.
                GeneratedNode?.RemoveDynamicPortRow(stub.Row);
                stub.Dispose();
            }
            stubParamPorts.Clear();
            return carried;
        }

        private void ReconnectCarriedStubEdges(Dictionary<string, List<(Port fromPort, bool muted)>> carried)
        {
            if (carried == null || carried.Count == 0 || GeneratedNode == null)
                return;

            var connectionManager = EdgeManager.instance?.connectionManager;
            if (connectionManager == null)
                return;

            foreach (var entry in carried)
            {
                // Looks up the input port with the same ID. An edge whose parameter no longer
                // exists in the effect is dropped here.
                var port = GeneratedNode.FindPort(entry.Key, false);
                if (port == null)
                    continue;
                foreach (var (fromPort, muted) in entry.Value)
                {
                    if (fromPort != null)
                        connectionManager.CreateConnectionPublic(fromPort, port, muted);
                }
            }
        }

        /// <summary>
        /// The subscription captures scalarIndex. Every later change is saved to that slot of
        /// data.paramValues, so the slot order must stay as BuildParamPorts laid it out.
        /// </summary>
        private void CreateScalarPort(FxEffect.ParamMetadata param, int scalarIndex, float initial, bool isBool)
        {
            var name = param.Name;
            var label = string.IsNullOrEmpty(param.Label) ? name : param.Label;
            var portId = "param_" + name;
            EnsureSavedSlot(scalarIndex, name, initial);

            ScalarBinding binding;
            if (isBool)
            {
                var port = new DynamicPort<BoolInput>(label, portId, PortDirection.Input);
                // Saved bools are stored as floats and read back as true only above 0.5.
                port.Wrapper.Value = initial > 0.5f;
                binding = new ScalarBinding
                {
                    Meta = param,
                    Get = () => port.Wrapper.Value ? 1f : 0f,
                    Set = v => port.Wrapper.Value = v > 0.5f,
                    PortHandle = port
                };
                port.Wrapper.OnBoolChanged.Subscribe(value =>
                {
                    ApplyParamToEffect(name, new[] { value ? 1f : 0f });
                    SaveScalarValue(scalarIndex, value ? 1f : 0f);
                }).AddTo(this);
                GeneratedNode.AddDynamicPortRow(port.Row, false);
            }
            else
            {
                var port = new DynamicPort<RangeInput>(label, portId, PortDirection.Input);
                // When min and max are equal, the slider range is widened by one so that it is not
                // empty. Example: min 0 and max 0 gives a range of 0 to 1.
                var max = Mathf.Approximately(param.Min, param.Max) ? param.Min + 1f : param.Max;
                port.Wrapper.SetRange(param.Min, max);
                port.Wrapper.Value = initial;
                binding = new ScalarBinding
                {
                    Meta = param,
                    Get = () => port.Wrapper.Value,
                    Set = v => port.Wrapper.Value = v,
                    PortHandle = port
                };
                port.Wrapper.OnFloatChanged.Subscribe(v =>
                {
                    ApplyParamToEffect(name, new[] { v });
                    SaveScalarValue(scalarIndex, v);
                }).AddTo(this);
                GeneratedNode.AddDynamicPortRow(port.Row, false);
            }

            scalarBindings.Add(binding);
            scalarByName[name] = binding;
        }

        /// <summary>
        /// Pads both lists with 0 and null up to the index, then writes both the name and the
        /// value. The two lists therefore stay aligned even if they had different lengths.
        /// </summary>
        private void EnsureSavedSlot(int scalarIndex, string name, float value)
        {
            if (data == null)
                return;
            while (data.paramValues.Count <= scalarIndex)
                data.paramValues.Add(0f);
            while (data.paramNames.Count <= scalarIndex)
                data.paramNames.Add(null);
            data.paramValues[scalarIndex] = value;
            data.paramNames[scalarIndex] = name;
        }

        private Dictionary<string, float> SnapshotSavedScalarsByName()
        {
            var saved = new Dictionary<string, float>(StringComparer.Ordinal);
            if (data == null)
                return saved;
            // Only positions present in both lists count. For a repeated name, the later entry
            // wins.
            int count = Mathf.Min(data.paramNames.Count, data.paramValues.Count);
            for (int i = 0; i < count; i++)
            {
                var paramName = data.paramNames[i];
                if (!string.IsNullOrEmpty(paramName))
                    saved[paramName] = data.paramValues[i];
            }
            return saved;
        }

        /// <summary>
        /// A saved name wins. Positional fallback is used only when no names were saved at all.
        /// Example: no names and paramValues {0.3, 0.7} gives the second scalar 0.7. Once any name
        /// exists, an unmatched parameter gets param.Default.
        /// </summary>
        private static float ResolveScalarInitial(FxEffect.ParamMetadata param, int scalarIndex, Dictionary<string, float> savedByName, List<float> legacyOrdered)
        {
            if (savedByName.TryGetValue(param.Name, out var saved))
                return saved;
            if (savedByName.Count == 0 && legacyOrdered != null && scalarIndex < legacyOrdered.Count)
                return legacyOrdered[scalarIndex];
            return param.Default;
        }

        private void SaveScalarValue(int scalarIndex, float value)
        {
            // A change for an index beyond the list is ignored, for example after the data record
            // has been replaced with shorter lists.
            if (data == null || scalarIndex >= data.paramValues.Count)
                return;
            data.paramValues[scalarIndex] = value;
        }

        /// <summary>
        /// Works like CreateScalarPort but for vec2, vec3 and vec4. Color ports carry vec4 values.
        /// Unlike the scalar path, the initial value is sent to the effect as soon as the port is
        /// created.
        /// </summary>
        private void CreateVecPort(FxEffect.ParamMetadata param, int vecIndex, Vector4 initial, bool isColor)
        {
            var name = param.Name;
            var label = string.IsNullOrEmpty(param.Label) ? name : param.Label;
            var portId = "param_" + name;
            EnsureSavedVecSlot(vecIndex, name, initial);

            VecBinding binding;
            if (isColor)
            {
                var port = new DynamicPort<ColorInput>(label, portId, PortDirection.Input);
                port.Wrapper.Value = initial;
                binding = new VecBinding
                {
                    Meta = param,
                    Get = () => port.Wrapper.Value,
                    Set = v => port.Wrapper.Value = v,
                    PortHandle = port
                };
                port.Wrapper.OnColorChanged.Subscribe(color =>
                {
                    // Color converts implicitly to Vector4 as (r, g, b, a), which is the component
                    // order the effect receives.
                    Vector4 vec = color;
                    ApplyParamToEffect(name, VecToComponents(CurrentParamType(name, param.Type), vec));
                    SaveVecValue(vecIndex, vec);
                }).AddTo(this);
                GeneratedNode.AddDynamicPortRow(port.Row, false);
            }
            else
            {
                var port = new DynamicPort<Vector4Input>(label, portId, PortDirection.Input);
                port.Wrapper.Value = initial;
                binding = new VecBinding
                {
                    Meta = param,
                    Get = () => port.Wrapper.Value,
                    Set = v => port.Wrapper.Value = v,
                    PortHandle = port
                };
                port.Wrapper.OnVector4Changed.Subscribe(v =>
                {
                    ApplyParamToEffect(name, VecToComponents(CurrentParamType(name, param.Type), v));
                    SaveVecValue(vecIndex, v);
                }).AddTo(this);
                GeneratedNode.AddDynamicPortRow(port.Row, false);
            }

            // The metadata type at creation decides the component count for this first write. The
            // change handlers look the type up again on each change.
            ApplyParamToEffect(name, VecToComponents(param.Type, initial));
            vecBindings.Add(binding);
            vecByName[name] = binding;
        }

        private string CurrentParamType(string name, string fallback)
        {
            return FindParam(name)?.Type ?? fallback;
        }

        /// <summary>
        /// Reads from the ports, not from the effect. A parameter that has no binding returns false
        /// even if the effect has it. Scalars always come back as one value, and vectors come back
        /// with the current type's component count.
        /// </summary>
        public bool TryGetParam(string name, out float[] values)
        {
            if (scalarByName.TryGetValue(name, out var scalar))
            {
                values = new[] { scalar.Get() };
                return true;
            }
            if (vecByName.TryGetValue(name, out var vec))
            {
                values = VecToComponents(CurrentParamType(name, vec.Meta.Type), vec.Get());
                return true;
            }
            values = null;
            return false;
        }

        /// <summary>
        /// An explicit default wins. Without one, vec4 defaults to all ones, so colors start white,
        /// while vec2 and vec3 start at zero.
        /// </summary>
        private static Vector4 DefaultVecOf(FxEffect.ParamMetadata param)
        {
            if (param?.DefaultVec != null && param.DefaultVec.Length != 0)
                return VecFromComponents(param.DefaultVec);
            return VecComponentCount(param?.Type) != 4 ? Vector4.zero : Vector4.one;
        }

        /// <summary>
        /// Mirrors EnsureSavedSlot for vectors, padding with zero vectors and null names.
        /// </summary>
        private void EnsureSavedVecSlot(int vecIndex, string name, Vector4 value)
        {
            if (data == null)
                return;
            while (data.vecValues.Count <= vecIndex)
                data.vecValues.Add(Vector4.zero);
            while (data.vecNames.Count <= vecIndex)
                data.vecNames.Add(null);
            data.vecValues[vecIndex] = value;
            data.vecNames[vecIndex] = name;
        }

        private void SaveVecValue(int vecIndex, Vector4 value)
        {
            if (data == null || vecIndex >= data.vecValues.Count)
                return;
            data.vecValues[vecIndex] = value;
        }

        /// <summary>
        /// Same rules as SnapshotSavedScalarsByName: only aligned positions count, and the last
        /// entry for a name wins.
        /// </summary>
        private Dictionary<string, Vector4> SnapshotSavedVecsByName()
        {
            var saved = new Dictionary<string, Vector4>(StringComparer.Ordinal);
            if (data == null)
                return saved;
            int count = Mathf.Min(data.vecNames.Count, data.vecValues.Count);
            for (int i = 0; i < count; i++)
            {
                var paramName = data.vecNames[i];
                if (!string.IsNullOrEmpty(paramName))
                    saved[paramName] = data.vecValues[i];
            }
            return saved;
        }

        /// <summary>
        /// Restores values by position into the existing bindings. This relies on BuildParamPorts
        /// having written the saved lists in binding order. Extra entries on either side are
        /// ignored.
        /// </summary>
        public override void RefreshFromData()
        {
            if (data == null)
                return;
            enableInput.Value = data.isEnable;
            for (int i = 0; i < scalarBindings.Count && i < data.paramValues.Count; i++)
                scalarBindings[i].Set(data.paramValues[i]);
            for (int i = 0; i < vecBindings.Count && i < data.vecValues.Count; i++)
                vecBindings[i].Set(data.vecValues[i]);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // A direct cast, so a record of another type throws InvalidCastException.
            data = (ShaderFxModuleData)md;
            return data;
        }

        /// <summary>
        /// Disposes the port handles, effect and command buffer. Each render texture is released
        /// and then destroyed. The fields are nulled, so rendering and preview code sees them as
        /// absent.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            foreach (var binding in scalarBindings)
                binding.PortHandle?.Dispose();
            scalarBindings.Clear();
            scalarByName.Clear();
            foreach (var binding in vecBindings)
                binding.PortHandle?.Dispose();
            vecBindings.Clear();
            vecByName.Clear();
            foreach (var stub in stubParamPorts)
                stub.Dispose();
            stubParamPorts.Clear();

            effect?.Dispose();
            effect = null;

            if (commandBuffer != null)
            {
                commandBuffer.Dispose();
                commandBuffer = null;
            }
            if (fallbackBuffer != null)
            {
                fallbackBuffer.Release();
                Destroy(fallbackBuffer);
                fallbackBuffer = null;
            }
            if (previewRT != null)
            {
                previewRT.Release();
                Destroy(previewRT);
                previewRT = null;
            }
            if (previewSourceRT != null)
            {
                previewSourceRT.Release();
                Destroy(previewSourceRT);
                previewSourceRT = null;
            }
        }

        /// <summary>
        /// Holds the module rather than the effect, so the chain always renders with whatever
        /// effect is currently loaded.
        /// </summary>
        private sealed class NativeFxChainStep : IFxChainStep
        {
            private readonly ShaderFxModule owner;

            public NativeFxChainStep(ShaderFxModule owner)
            {
                this.owner = owner;
            }

            public void Blit(RenderTexture source, RenderTexture destination)
            {
                owner.RenderStep(source, destination);
            }
        }

        /// <summary>
        /// Connects a parameter to its port wrapper through closures. Bools are read and written as
        /// 1 or 0, with 0.5 as the threshold.
        /// </summary>
        private sealed class ScalarBinding
        {
            public FxEffect.ParamMetadata Meta;
            public Func<float> Get;
            public Action<float> Set;
            public IDisposable PortHandle;
        }

        private sealed class VecBinding
        {
            public FxEffect.ParamMetadata Meta;
            public Func<Vector4> Get;
            public Action<Vector4> Set;
            public IDisposable PortHandle;
        }

        /// <summary>
        /// A minimal view of binding.json, holding only the fields that TryLoadBundle checks before
        /// the native load.
        /// </summary>
        [Serializable]
        private class BindingHeader
        {
            public string schema_version;
            public List<BindingConstantBuffer> constant_buffers;
        }

        [Serializable]
        private class BindingConstantBuffer
        {
            public string name;
            public int size;
        }

        /// <summary>
        /// The port style a parameter gets, as derived by ClassifyParamPort from its type.
        /// ColorPort and VectorPort go to the vector lists; the other kinds go to the scalar lists.
        /// </summary>
        private enum ParamPortKind
        {
            FloatRange,
            BoolToggle,
            ColorPort,
            VectorPort,
        }
    }
}
