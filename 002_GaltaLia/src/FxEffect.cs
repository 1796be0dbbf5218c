/*
 * Loads a shader effect described by a binding.json, compiles it through a native rendering plugin
 * and queues it into a Unity CommandBuffer as plugin events that draw into a destination texture.
 * Load parses the binding and lays out the Builtins and Params constant buffers as byte arrays. It
 * then compiles the main effect and one extra effect per declared pass, and allocates an unmanaged
 * ring of event records. Each Render refreshes the built-in values, then issues one event per pass
 * and then the final event, each in its own ring slot with inline copies of both buffers and up to
 * four auxiliary texture pointers. Pass outputs and the final back-buffer live in render textures
 * cached per destination size and format; persistent passes swap a pair of textures each frame so
 * the next frame reads the previous result.
 */
#pragma warning disable 414

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaltaLia
{
    public class FxEffect : IDisposable
    {
        /// <summary>
        /// Library name used by every DllImport below; the native library must be resolvable under
        /// this name on each platform.
        /// </summary>
        private const string PluginName = "FxRuntimePlugin";

        // Native API
        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern IntPtr CreateEffect(string mslSource, int builtinsBufferSize, int paramsBufferSize);

        /// <summary>
        /// Releases a handle returned by CreateEffect; Dispose calls it for the main effect and for
        /// each pass handle, including a pass whose compile failed.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall)]
        private static extern void DestroyEffect(IntPtr handle);

        /// <summary>
        /// Nonzero once the effect compiled; zero makes Load and CreatePassEffects read the message
        /// from GetEffectError instead.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall)]
        private static extern int IsEffectReady(IntPtr handle);

        /// <summary>
        /// Returns a pointer to an ANSI string read with Marshal.PtrToStringAnsi; a zero pointer is
        /// reported as an unknown compile error.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetEffectError(IntPtr handle);

        /// <summary>
        /// Callback pointer passed to CommandBuffer.IssuePluginEventAndData; Load fails if the
        /// plugin returns zero.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetRenderEventFunc();

        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall)]
        private static extern int IsInitialized();

        /// <summary>
        /// Called at most once per successful attempt on Direct3D 11 and 12, with the native
        /// pointer of a temporary render texture, before the first CreateEffect.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall)]
        private static extern void SetDeviceFromTexture(IntPtr texturePtr);

        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall)]
        private static extern int IsDeviceReady();

        /// <summary>
        /// Together with GetRenderCallCount, queried only on the tenth Render counted across all
        /// instances, to log native diagnostics.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetLastRenderStatus();

        [DllImport(PluginName, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetRenderCallCount();

        // Instance
        private IntPtr _nativeHandle;
        /// <summary>
        /// Cached from GetRenderEventFunc in Load and passed as the callback of every plugin event
        /// this instance issues.
        /// </summary>
        private IntPtr _renderEventFunc;
        /// <summary>
        /// Start of an unmanaged block of RenderEventRingSize records; zero before a successful
        /// Load and after Dispose, which sends Render down its plain-blit path.
        /// </summary>
        private IntPtr _renderEventDataPtr;

        // Ring buffer to avoid use-after-free: each Render call needs its own struct
        // that won't be overwritten by subsequent calls before the GPU command is executed
        private const int RenderEventRingSize = 8;
        /// <summary>
        /// Next ring slot to fill; each IssueRender advances it modulo 8, so the ninth event issued
        /// reuses slot 0.
        /// </summary>
        private int _renderEventRingIndex = 0;
        /// <summary>
        /// Guards Dispose against running twice; Load clears it so a reloaded instance can be
        /// disposed again.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Set only at the very end of a successful Load and cleared by Dispose; Render checks it
        /// first.
        /// </summary>
        private bool _isReady;
        /// <summary>
        /// Last failure message from LoadFromDirectory, Load or pass compilation; a later
        /// successful Load leaves it unchanged.
        /// </summary>
        private string _compileError;
        private BindingJson _binding;
        private string _effectName;

        // When non-negative, this auxiliary slot receives a copy of the destination
        // render target between render events. FX can sample it to build history-based
        // motion, trails, feedback, etc.
        private int _backBufferAuxIndex = -1;

        // Dedicated back-buffers keyed by (width, height, format), so nested render
        // passes (e.g. reflection probe) don't share one back-buffer per instance.
        // Capped to avoid multi-MB leaks when dimensions keep changing.
        private readonly Dictionary<(int, int, UnityEngine.Experimental.Rendering.GraphicsFormat), RenderTexture> _backBuffers =
            new Dictionary<(int, int, UnityEngine.Experimental.Rendering.GraphicsFormat), RenderTexture>();

        // Multi-pass runtime. Persistent compute-pass textures must survive
        // across frames (fluid velocity/pressure state); render passes are one-shot and
        // must not share a buffer with the final blit, which OVERWRITES its target
        // wholesale (ordering contract A) and would clobber a persistent buffer living in
        // the same slot. So each pass gets its own buffer set, keyed by target
        // (width, height, format) like the back-buffer above.
        public const int MaxAuxTextures = 4;

        // Single buffer for one-shot passes; two textures, ping-ponged, only for
        // persistent passes.
        private sealed class PassRuntime
        {
            /// <summary>
            /// Matched with StringComparison.Ordinal against the pass names in texture references;
            /// with duplicate names FindIndex resolves to the first.
            /// </summary>
            public string Name;
            /// <summary>
            /// True gives the pass two ping-pong textures swapped at the end of every Render; false
            /// gives one texture.
            /// </summary>
            public bool Persistent;
            /// <summary>
            /// Native effect compiled from this pass's own source; zero only for a pass whose
            /// CreateEffect returned nothing.
            /// </summary>
            public IntPtr Handle;
            public int BackBufferAux = -1; // compiled texture[[user(BackBuffer)]] slot
            /// <summary>
            /// Aux slot and producing pass name for each PASS-role texture in this pass's
            /// textures[], resolved every frame in BindPassRefs.
            /// </summary>
            public readonly List<(int aux, string pass)> PassRefs = new List<(int aux, string pass)>();
        }

        /// <summary>
        /// Kept in binding order, which is also the order pass events are issued and the index into
        /// each buffer set.
        /// </summary>
        private readonly List<PassRuntime> _passes = new List<PassRuntime>();

        // [set][aux textures] per (w,h,format) of the final target.
        private readonly Dictionary<(int, int, UnityEngine.Experimental.Rendering.GraphicsFormat), RenderTexture[][]>
            _passBuffers = new Dictionary<(int, int, UnityEngine.Experimental.Rendering.GraphicsFormat), RenderTexture[][]>();

        // final-pass texture[[user(pass ...)]] refs (resolved against frame state).
        private readonly List<(int aux, string pass)> _finalPassRefs = new List<(int aux, string pass)>();

        // Built-in parameters
        private List<BuiltinField> _builtinFields = new List<BuiltinField>();
        /// <summary>
        /// Sized to _builtinsSize in Load and rewritten by UpdateBuiltins on each Render; its bytes
        /// are copied inline into every event.
        /// </summary>
        private byte[] _builtinsBuffer;
        /// <summary>
        /// At least 16 when the binding declares Builtins at Metal buffer index 0, otherwise 128;
        /// Load rejects any value above 128.
        /// </summary>
        private int _builtinsSize;

        // Parameters
        private List<ParamMetadata> _params = new List<ParamMetadata>();
        /// <summary>
        /// Parameter name to byte offset in _paramsBuffer; a later field with the same name
        /// overwrites the earlier offset.
        /// </summary>
        private Dictionary<string, int> _paramOffsets = new Dictionary<string, int>();
        /// <summary>
        /// Holds the defaults from ApplyParamDefaults plus whatever the Set methods write; the same
        /// bytes go to the main effect and to every pass.
        /// </summary>
        private byte[] _paramsBuffer;
        /// <summary>
        /// Same sizing rule as _builtinsSize, using the Params buffer at Metal index 1.
        /// </summary>
        private int _paramsSize;

        // Runtime control
        public float Speed { get; set; } = 1.0f;
        /// <summary>
        /// Written to an HSV built-in as x, y, z; the default (0, 1, 1) is what the shader sees
        /// when nobody sets it.
        /// </summary>
        public Vector3 HSV { get; set; } = new Vector3(0, 1, 1);
        /// <summary>
        /// When null, UpdateBuiltins reads Unity's Time.time instead.
        /// </summary>
        private Func<float> _timeSource;

        public bool IsReady => _isReady;
        public string CompileError => _compileError;
        public string EffectName => _effectName;

        /// <summary>
        /// The parsed Params fields in binding order, with their UI ranges and defaults.
        /// </summary>
        public IReadOnlyList<ParamMetadata> Parameters => _params;

        public Func<float> TimeSource
        {
            get => _timeSource;
            set => _timeSource = value;
        }

        // Static flag to track if D3D11 device is initialized
        private static bool s_D3D11DeviceInitialized = false;

        // Frame counter for debugging
        private static int s_RenderFrameCount = 0;

        /// <summary>
        /// Reads binding.json from the folder, picks the MSL file on Metal or the HLSL file on
        /// Direct3D 11/12, reads each pass's file for the same API and hands the texts to Load.
        /// Every failure before that sets CompileError, logs it and returns false. File names from
        /// binding.json are combined relative to the folder.
        /// </summary>
        public bool LoadFromDirectory(string directoryPath)
        {
            string bindingPath = System.IO.Path.Combine(directoryPath, "binding.json");

            if (!System.IO.File.Exists(bindingPath))
            {
                _compileError = $"binding.json not found in {directoryPath}";
                Debug.LogError($"[FxEffect] {_compileError}");
                return false;
            }

            string json = System.IO.File.ReadAllText(bindingPath);

            // Parse binding to get shader file info
            BindingJson binding;
            try
            {
                // Parsed here only to choose shader files; Load parses the same JSON text again
                // for everything else.
                binding = JsonUtility.FromJson<BindingJson>(json);
            }
            catch (Exception ex)
            {
                _compileError = $"Failed to parse binding.json: {ex.Message}";
                Debug.LogError($"[FxEffect] {_compileError}");
                return false;
            }

            // Determine which shader file to load based on current graphics API
            var graphicsApi = SystemInfo.graphicsDeviceType;
            string shaderFile;

            // Any API other than Metal, Direct3D 11 and Direct3D 12 reaches the else branch and
            // fails the load.
            if (graphicsApi == GraphicsDeviceType.Metal)
            {
                if (binding.targets?.msl?.file == null)
                {
                    _compileError = $"No MSL shader specified in binding.json";
                    Debug.LogError($"[FxEffect] {_compileError}");
                    return false;
                }
                shaderFile = binding.targets.msl.file;
                Debug.Log($"[FxEffect] Using Metal shader: {shaderFile}");
            }
            else if (graphicsApi == GraphicsDeviceType.Direct3D11 || graphicsApi == GraphicsDeviceType.Direct3D12)
            {
                if (binding.targets?.hlsl?.file == null)
                {
                    _compileError = $"No HLSL shader specified in binding.json";
                    Debug.LogError($"[FxEffect] {_compileError}");
                    return false;
                }
                shaderFile = binding.targets.hlsl.file;
                Debug.Log($"[FxEffect] Using HLSL shader: {shaderFile}");
            }
            else
            {
                _compileError = $"Unsupported graphics API: {graphicsApi}";
                Debug.LogError($"[FxEffect] {_compileError}");
                return false;
            }

            string shaderPath = System.IO.Path.Combine(directoryPath, shaderFile);

            if (!System.IO.File.Exists(shaderPath))
            {
                _compileError = $"Shader file not found: {shaderPath}";
                Debug.LogError($"[FxEffect] {_compileError}");
                return false;
            }

            string shaderSource = System.IO.File.ReadAllText(shaderPath);

            // Multi-pass: a binding with passes[] ships one shader file per pass
            // for the current graphics API.
            System.Collections.Generic.List<string> passSources = null;
            // A missing or empty passes list leaves passSources null, which Load treats as a
            // single-pass effect.
            if (binding.passes != null && binding.passes.Count > 0)
            {
                passSources = new System.Collections.Generic.List<string>(binding.passes.Count);
                foreach (var p in binding.passes)
                {
                    // The non-Metal branch can only be Direct3D here, since other APIs already
                    // returned above.
                    string perPassFile = graphicsApi == GraphicsDeviceType.Metal
                        ? p?.targets?.msl?.file
                        : p?.targets?.hlsl?.file;
                    // IsNullOrEmpty rejects an empty file name as well as a null one, while the
                    // main-shader check above tests only for null.
                    if (string.IsNullOrEmpty(perPassFile))
                    {
                        _compileError = $"Pass '{p?.name}' has no shader for {graphicsApi} in binding.json";
                        Debug.LogError($"[FxEffect] {_compileError}");
                        return false;
                    }
                    string perPassPath = System.IO.Path.Combine(directoryPath, perPassFile);
                    if (!System.IO.File.Exists(perPassPath))
                    {
                        _compileError = $"Pass shader file not found: {perPassPath}";
                        Debug.LogError($"[FxEffect] {_compileError}");
                        return false;
                    }
                    // Sources are kept in binding order so CreatePassEffects can pair source i
                    // with passes[i].
                    passSources.Add(System.IO.File.ReadAllText(perPassPath));
                }
            }

            return Load(json, shaderSource, passSources);
        }

        /// <summary>
        /// Single-pass overload; a binding that declares passes fails in CreatePassEffects because
        /// no pass sources are supplied.
        /// </summary>
        public bool Load(string bindingJson, string shaderSource)
        {
            return Load(bindingJson, shaderSource, null);
        }

        /// <summary>
        /// Parses the binding, sizes and fills the constant-buffer images, compiles the main effect
        /// and then each pass, and allocates the event ring last. The order matters because the
        /// native effects are created with the buffer sizes found first. Any failure sets
        /// CompileError and returns false with IsReady still false.
        /// </summary>
        public bool Load(string bindingJson, string shaderSource,
                         System.Collections.Generic.IReadOnlyList<string> passSources)
        {
            // A handle left by an earlier Load, including one that failed after CreateEffect
            // succeeded, must be released with Dispose before loading again.
            if (_nativeHandle != IntPtr.Zero)
            {
                Debug.LogWarning($"[FxEffect] Already loaded, call Dispose first");
                return false;
            }
            // Re-arms Dispose for this load.
            _disposed = false;

            // Parse binding
            try
            {
                // JsonUtility fills only fields whose names match the serializable classes below,
                // such as constant_buffers and metal_buffer_index.
                _binding = JsonUtility.FromJson<BindingJson>(bindingJson);
                _effectName = _binding.name ?? "Unknown";
            }
            catch (Exception ex)
            {
                _compileError = $"Failed to parse binding.json: {ex.Message}";
                Debug.LogError($"[FxEffect] {_compileError}");
                return false;
            }

            // Both must run before the size check and allocation below, since they set
            // _builtinsSize, _paramsSize, the field tables and the texture slot assignments.
            ProcessConstantBuffers();
            ProcessTextures();

            // The render event carries 128-byte inline copies of both constant buffers.
            if (_builtinsSize > 128 || _paramsSize > 128)
            {
                // Example: a Params buffer declared with size 144 stops the load here instead of
                // making Buffer.MemoryCopy throw later in IssueRender.
                _compileError = $"Constant buffer too large (Builtins {_builtinsSize}, Params {_paramsSize}); at most 128 bytes supported";
                Debug.LogError($"[FxEffect] {_compileError}");
                return false;
            }

            // Allocate buffers
            _builtinsBuffer = new byte[_builtinsSize];
            _paramsBuffer = new byte[_paramsSize];

            // Apply default parameter values
            ApplyParamDefaults();

            // Get render event function
            _renderEventFunc = GetRenderEventFunc();
            // Checked before any native effect is created, so this failure leaves no handle
            // behind.
            if (_renderEventFunc == IntPtr.Zero)
            {
                _compileError = "Failed to get render event function";
                Debug.LogError($"[FxEffect] {_compileError}");
                return false;
            }

            // Initialize D3D11 device from Unity's render texture (one-time only)
            // This MUST be done before creating the shader
            if (!s_D3D11DeviceInitialized)
            {
                // The static flag makes this run once per process for all instances, on Direct3D
                // 12 as well as 11. It is set only when a nonzero texture pointer was obtained, so
                // the next Load retries after a failed attempt.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11 ||
                    SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D12)
                {
                    // Create a small temporary render texture to get device from
                    var tempRT = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32);
                    // Create makes sure the native resource exists before its pointer is read.
                    tempRT.Create();
                    IntPtr tempPtr = tempRT.GetNativeTexturePtr();
                    Debug.Log($"[FxEffect] D3D11 texture ptr: {tempPtr}");
                    if (tempPtr != IntPtr.Zero)
                    {
                        SetDeviceFromTexture(tempPtr);
                        s_D3D11DeviceInitialized = true;
                        Debug.Log($"[FxEffect] D3D11 SetDeviceFromTexture called");
                    }
                    else
                    {
                        Debug.LogError($"[FxEffect] D3D11 texture ptr is zero!");
                    }
                    // The texture goes back to Unity's temporary pool once its pointer has been
                    // handed to the plugin.
                    RenderTexture.ReleaseTemporary(tempRT);
                }
            }

            // Create native effect
            _nativeHandle = CreateEffect(shaderSource, _builtinsSize, _paramsSize);
            // From here on a failure leaves _nativeHandle set, and Dispose releases it.
            if (_nativeHandle == IntPtr.Zero)
            {
                _compileError = "Failed to create native effect";
                Debug.LogError($"[FxEffect] {_compileError}");
                return false;
            }

            // Check compile status
            if (IsEffectReady(_nativeHandle) == 0)
            {
                IntPtr errorPtr = GetEffectError(_nativeHandle);
                _compileError = errorPtr != IntPtr.Zero
                    ? Marshal.PtrToStringAnsi(errorPtr)
                    : "Unknown compile error";
                Debug.LogError($"[FxEffect] Shader compile failed: {_compileError}");
                return false;
            }

            // Multi-pass: one native effect per compute pass, compiled from its own linked
            // shader file. Handles feed the RenderEventData of every event; ordering
            // contract B holds within a frame because Unity processes plugin events in
            // issue order.
            if (!CreatePassEffects(passSources))
            {
                // The main handle and any pass handles created so far stay allocated until
                // Dispose.
                return false;
            }

            // Unmanaged ring of RenderEventData slots handed to the native render event
            _renderEventDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<RenderEventData>() * RenderEventRingSize);
            // Allocated last, so a failed Load never holds ring memory; AllocHGlobal leaves the
            // bytes uninitialised until IssueRender writes a slot.
            _renderEventRingIndex = 0;

            _isReady = true;
            Debug.Log($"[FxEffect] Loaded '{_effectName}' successfully");
            return true;
        }

        /// <summary>
        /// Only queues work into cmd; the texture pointers and ring slots filled here are read when
        /// Unity executes the command buffer. src is the source of every pass and of the final
        /// event, dst receives the final output, and pass buffers come from the cache for dst's
        /// width, height and format.
        /// </summary>
        public void Render(CommandBuffer cmd, RenderTexture dst, RenderTexture src)
        {
            // When the effect is not loaded, failed to load or was disposed, it is skipped and src
            // is copied straight to dst if both exist.
            if (!_isReady || _nativeHandle == IntPtr.Zero || _renderEventDataPtr == IntPtr.Zero)
            {
                // Still blit source even if effect not ready
                if (dst != null && src != null)
                {
                    cmd.Blit(src, dst);
                }
                return;
            }

            // Ensure destination is created
            if (dst == null)
            {
                // A loaded effect given no destination issues nothing, not even the fallback blit.
                return;
            }
            if (!dst.IsCreated())
            {
                // GetNativeTexturePtr below needs a real resource, so an uncreated dst is created
                // first.
                dst.Create();
            }

            // Static, so the count spans every FxEffect instance; it drives only the diagnostic
            // logging.
            s_RenderFrameCount++;

            if (s_RenderFrameCount <= 5)
            {
                IntPtr dstNativePtr = dst.GetNativeTexturePtr();
                IntPtr srcNativePtr = src != null ? src.GetNativeTexturePtr() : IntPtr.Zero;
                Debug.Log($"[FxEffect] Render frame {s_RenderFrameCount}: dst={dstNativePtr}, src={srcNativePtr}, handle={_nativeHandle}");
            }

            // Debug: check native render status once, at frame 10
            if (s_RenderFrameCount == 10)
            {
                int status = GetLastRenderStatus();
                int count = GetRenderCallCount();
                Debug.Log($"[FxEffect] Native render status: {status}, call count: {count}");
            }

            // Update built-ins
            UpdateBuiltins(dst.width, dst.height);

            // Multi-pass: every pass event gets its own ring slot (see IssueRender).
            // Placeholders bind to the current buffer set for their slot: pass
            // writers alias the pass target, pass readers get that pass's last-frame
            // buffer (persistent) or its partially-current buffer (ordering contract B).
            RenderTexture[][] buffers = _passes.Count > 0 ? GetPassBuffersFor(dst) : null;
            // Every pass and the final event sample the same src; passes read each other only
            // through aux slots.
            IntPtr passSrcPtr = src != null ? src.GetNativeTexturePtr() : IntPtr.Zero;
            for (int i = 0; i < _passes.Count; i++)
            {
                var pass = _passes[i];
                // Index 0 is the texture written this frame; for a persistent pass index 1 holds
                // the previous frame's output until the swap at the end of Render.
                RenderTexture passTarget = buffers[i][0];
                var passData = NewRenderEventData(pass.Handle, passTarget, passSrcPtr);
                if (pass.BackBufferAux >= 0)
                {
                    // A pass's own BackBuffer = its own previous output (persistent sets
                    // have two, ↔ cross-frame; transient is single = frame copy).
                    RenderTexture bb = pass.Persistent ? buffers[i][1] : buffers[i][0];
                    // For a one-shot pass this binds the very texture the pass is writing.
                    SetAux(ref passData, pass.BackBufferAux, bb.GetNativeTexturePtr());
                    // auxCount covers the highest slot used; e.g. BackBufferAux 2 gives at least
                    // 3, with unbound lower slots left as zero pointers.
                    passData.auxCount = Mathf.Max(passData.auxCount, pass.BackBufferAux + 1);
                }
                // Passing i tells BindPassRefs which passes have already been issued this frame.
                BindPassRefs(ref passData, pass.PassRefs, buffers, i);
                IssueRender(cmd, ref passData);
            }

            // Final user-visible pass. Single build-copy aux: BackBuffer = last frame
            // (copied from this pass's output at frame end).
            var data = NewRenderEventData(_nativeHandle, dst, passSrcPtr);

            // The final event reads a back-buffer only when the binding declared a BACKBUFFER
            // texture in a usable slot.
            RenderTexture backBuffer = _backBufferAuxIndex >= 0 ? GetBackBufferFor(dst) : null;
            if (backBuffer != null)
            {
                SetAux(ref data, _backBufferAuxIndex, backBuffer.GetNativeTexturePtr());
                data.auxCount = Mathf.Max(data.auxCount, _backBufferAuxIndex + 1);
            }
            // Passing _passes.Count marks every pass as already issued, so the final event reads
            // each pass's current buffer.
            BindPassRefs(ref data, _finalPassRefs, buffers, _passes.Count);

            IssueRender(cmd, ref data);

            if (backBuffer != null)
            {
                // Queued after the final event, so the copy holds this frame's output and the next
                // Render reads it as the previous frame.
                cmd.CopyTexture(dst, backBuffer);
            }

            // End of frame: persistent passes swap the ping-pong pair (↔ cross-frame).
            if (buffers != null)
            {
                for (int i = 0; i < _passes.Count; i++)
                {
                    if (_passes[i].Persistent)
                    {
                        // Example: frame 1 writes texture A and reads B; after the swap frame 2
                        // writes B and reads A, the frame-1 result.
                        var pair = buffers[i];
                        (pair[0], pair[1]) = (pair[1], pair[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Fills an event record for one draw: effect handle, target pointer and size, shared
        /// source pointer and both buffer sizes. Aux slots start as zero pointers, and IssueRender
        /// fills the inline buffers.
        /// </summary>
        private RenderEventData NewRenderEventData(IntPtr handle, RenderTexture target, IntPtr srcPtr) => new RenderEventData
        {
            effectHandle = handle,
            dstTexture = target.GetNativeTexturePtr(),
            srcTexture = srcPtr,
            width = target.width,
            height = target.height,
            builtinsSize = _builtinsSize,
            paramsSize = _paramsSize,
        };

        /// <summary>
        /// Copies the current built-in and parameter bytes into the record, writes it into the next
        /// ring slot and queues the plugin event with that slot's address. Because the bytes are
        /// copied per event, values changed after this call do not reach events already queued.
        /// </summary>
        private unsafe void IssueRender(CommandBuffer cmd, ref RenderEventData data)
        {
            // Copy managed byte[] data into the fixed inline buffers before marshaling
            fixed (byte* builtins = _builtinsBuffer)
            fixed (byte* pms = _paramsBuffer)
            fixed (float* bdst = &data.builtinsData.FixedElementField)
            fixed (float* pdst = &data.paramsData.FixedElementField)
            {
                // Buffer.MemoryCopy throws when the source size exceeds the 128-byte destination,
                // so Load rejects a binding whose Builtins or Params size is above 128.
                Buffer.MemoryCopy(builtins, bdst, 128, _builtinsSize);
                Buffer.MemoryCopy(pms, pdst, 128, _paramsSize);
            }

            // Use ring buffer to avoid use-after-free: each Render call gets its own slot
            // so earlier slots aren't overwritten before the GPU command executes
            IntPtr dataPtr = IntPtr.Add(_renderEventDataPtr, _renderEventRingIndex * Marshal.SizeOf<RenderEventData>());
            // The slot address comes from the old index before it advances; e.g. index 7 writes
            // slot 7 and the next call starts at 0.
            _renderEventRingIndex = (_renderEventRingIndex + 1) % RenderEventRingSize;
            // fDeleteOld is false because the record holds only pointers and numbers, so the
            // marshaller has nothing to free first.
            Marshal.StructureToPtr(data, dataPtr, false);

            // Event id 0 is passed to the native callback together with the slot pointer.
            cmd.IssuePluginEventAndData(_renderEventFunc, 0, dataPtr);
        }

        /// <summary>
        /// Binds each PASS-role reference to a texture of the named pass. Example with passes A
        /// (persistent, index 0) and B (one-shot, index 1): while B renders, a reference to A gets
        /// A's current texture because 0 &lt; 1. While A renders, a reference to B gets B's single
        /// texture, and a reference to A itself gets A's last-frame texture.
        /// </summary>
        private void BindPassRefs(ref RenderEventData data, List<(int aux, string pass)> refs,
                                  RenderTexture[][] passBuffers, int renderingIndex)
        {
            if (refs == null || refs.Count == 0 || passBuffers == null) return;
            foreach (var (aux, passName) in refs)
            {
                int pi = _passes.FindIndex(
                    p => string.Equals(p.Name, passName, StringComparison.Ordinal));
                // An unknown pass name is skipped, and its slot stays unbound.
                if (pi < 0) continue;
                var pair = passBuffers[pi];
                // Referenced pass already ran this frame: its current buffer.
                // Otherwise its still-unwritten last-frame buffer (persistent), or the
                // single buffer of a one-shot pass.
                RenderTexture rb = pi < renderingIndex ? pair[0]
                                 : _passes[pi].Persistent ? pair[1] : pair[0];
                SetAux(ref data, aux, rb.GetNativeTexturePtr());
                data.auxCount = Mathf.Max(data.auxCount, aux + 1);
            }
        }

        /// <summary>
        /// Frees resources in this order: the event ring, cached back-buffers, pass effects, pass
        /// buffers and finally the main effect. Afterwards Render takes its fallback path because
        /// IsReady is false and the pointers are zero.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (_renderEventDataPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_renderEventDataPtr);
                _renderEventDataPtr = IntPtr.Zero;
            }

            foreach (var backBuffer in _backBuffers.Values)
            {
                if (backBuffer == null) continue;
                backBuffer.Release();
                UnityEngine.Object.Destroy(backBuffer);
            }
            _backBuffers.Clear();

            foreach (var pass in _passes)
            {
                if (pass.Handle != IntPtr.Zero)
                {
                    DestroyEffect(pass.Handle);
                    pass.Handle = IntPtr.Zero;
                }
            }
            _passes.Clear();
            ReleasePassBuffers();

            if (_nativeHandle != IntPtr.Zero)
            {
                DestroyEffect(_nativeHandle);
                _nativeHandle = IntPtr.Zero;
            }

            _isReady = false;
            Debug.Log($"[FxEffect] Disposed '{_effectName}'");
        }

        /// <summary>
        /// Writes 4 bytes at the parameter's offset. An unknown name is ignored, and the declared
        /// type is not checked, so an int parameter would receive float bits.
        /// </summary>
        public void SetFloat(string name, float value)
        {
            if (!_paramOffsets.TryGetValue(name, out int offset)) return;
            WriteFloat(_paramsBuffer, offset, value);
        }

        /// <summary>
        /// Components go to consecutive 4-byte offsets, and each write is bounds-checked on its
        /// own, so a component that would run past the buffer is dropped while earlier ones are
        /// kept.
        /// </summary>
        public void SetVector2(string name, Vector2 value)
        {
            if (!_paramOffsets.TryGetValue(name, out int offset)) return;
            WriteFloat(_paramsBuffer, offset, value.x);
            WriteFloat(_paramsBuffer, offset + 4, value.y);
        }

        public void SetVector3(string name, Vector3 value)
        {
            if (!_paramOffsets.TryGetValue(name, out int offset)) return;
            WriteFloat(_paramsBuffer, offset, value.x);
            WriteFloat(_paramsBuffer, offset + 4, value.y);
            WriteFloat(_paramsBuffer, offset + 8, value.z);
        }

        public void SetVector4(string name, Vector4 value)
        {
            if (!_paramOffsets.TryGetValue(name, out int offset)) return;
            WriteFloat(_paramsBuffer, offset, value.x);
            WriteFloat(_paramsBuffer, offset + 4, value.y);
            WriteFloat(_paramsBuffer, offset + 8, value.z);
            WriteFloat(_paramsBuffer, offset + 12, value.w);
        }

        /// <summary>
        /// Stores raw int bits, the same form ApplyParamDefaults uses for int and bool defaults.
        /// </summary>
        public void SetInt(string name, int value)
        {
            if (!_paramOffsets.TryGetValue(name, out int offset)) return;
            WriteInt(_paramsBuffer, offset, value);
        }

        public void SetBool(string name, bool value)
        {
            // Booleans are stored as the int 1 or 0.
            SetInt(name, value ? 1 : 0);
        }

        /// <summary>
        /// Picks out the buffer named Builtins at Metal index 0 and the one named Params at Metal
        /// index 1, and ignores any other entry. Example: a Builtins size of 8 becomes 16, while a
        /// binding with no Params entry leaves _paramsSize at 0, which then becomes 128.
        /// </summary>
        private void ProcessConstantBuffers()
        {
            if (_binding.constant_buffers == null) return;

            foreach (var cb in _binding.constant_buffers)
            {
                if (cb.name == "Builtins" && cb.metal_buffer_index == 0)
                {
                    _builtinsSize = Math.Max(cb.size, 16);
                    ProcessBuiltinFields(cb.fields);
                }
                else if (cb.name == "Params" && cb.metal_buffer_index == 1)
                {
                    _paramsSize = Math.Max(cb.size, 16);
                    ProcessParamFields(cb.fields);
                }
            }

            if (_builtinsSize == 0) _builtinsSize = 128;
            if (_paramsSize == 0) _paramsSize = 128;
        }

        /// <summary>
        /// Records each field's role, offset, size and type; an unrecognised role becomes Unknown,
        /// which UpdateBuiltins skips.
        /// </summary>
        private void ProcessBuiltinFields(List<FieldInfo> fields)
        {
            if (fields == null) return;

            foreach (var field in fields)
            {
                var builtinField = new BuiltinField
                {
                    Role = ParseRole(field.role),
                    Offset = field.offset,
                    Size = field.size,
                    Type = field.type
                };
                _builtinFields.Add(builtinField);
            }
        }

        /// <summary>
        /// True when the final binding declared a BACKBUFFER texture with a usable slot.
        /// </summary>
        public bool HasBackBuffer => _backBufferAuxIndex >= 0;

        /// <summary>
        /// Final-pass references are cleared and rebuilt on each Load.
        /// </summary>
        private void ProcessTextures()
        {
            _finalPassRefs.Clear();
            _backBufferAuxIndex = ParseTextureSlots(_binding?.textures, _finalPassRefs, "final");
        }

        // Shared by binding-level (final) and pass-level textures[] parsing: BackBuffer
        // claims its set's aux slot (return), user(<pass>) is recorded for
        // frame-time resolution. Other roles are ignored.
        private static int ParseTextureSlots(List<TextureBinding> textures,
                                             List<(int aux, string pass)> passRefs, string owner)
        {
            int backBufferAux = -1;
            if (textures == null) return backBufferAux;

            foreach (var binding in textures)
            {
                if (binding == null) continue;

                // Roles are compared in upper case, so backbuffer or Pass are accepted too.
                string role = (binding.role ?? string.Empty).ToUpperInvariant();
                if (role != "BACKBUFFER" && role != "PASS") continue;

                // Slots 1 to 4 map to aux 0 to 3; e.g. metal_texture_index 3 becomes aux 2, while
                // 0 or 5 is warned about and skipped.
                int auxIndex = binding.metal_texture_index - 1; // slot → aux placeholder
                if (auxIndex < 0 || auxIndex >= MaxAuxTextures)
                {
                    Debug.LogWarning($"[FxEffect] {role} texture '{binding.name}' ({owner}) has unsupported slot {binding.metal_texture_index}; ignored");
                    continue;
                }

                if (role == "BACKBUFFER")
                {
                    // With several BACKBUFFER entries the last one wins.
                    backBufferAux = auxIndex;
                }
                else
                {
                    // Names are resolved at render time, so a pass may refer to one declared after
                    // it.
                    passRefs.Add((auxIndex, binding.pass));
                }
            }
            return backBufferAux;
        }

        // Compile one native FX effect per pass (own linked shader source). Returns
        // false (with _compileError set) when any pass fails to compile.
        private bool CreatePassEffects(System.Collections.Generic.IReadOnlyList<string> passSources)
        {
            // A new Load starts without pass entries; Dispose releases handles from an earlier
            // load and also empties this list.
            _passes.Clear();
            var passBindings = _binding?.passes;
            if (passBindings == null || passBindings.Count == 0)
                return true;

            // Sources pair with passes by position, so the two counts must match exactly.
            if (passSources == null || passSources.Count != passBindings.Count)
            {
                _compileError = $"binding.json declares {passBindings.Count} pass(es) but {(passSources?.Count ?? 0)} shader source(s) were supplied";
                Debug.LogError($"[FxEffect] {_compileError}");
                return false;
            }

            for (int i = 0; i < passBindings.Count; i++)
            {
                var pb = passBindings[i];
                var pass = new PassRuntime
                {
                    Name = pb?.name,
                    Persistent = pb?.persistent ?? false,
                };
                pass.BackBufferAux = ParseTextureSlots(pb?.textures, pass.PassRefs, $"pass {pass.Name}");

                // Every pass is created with the same Builtins and Params sizes as the main
                // effect, since each event carries the same buffer bytes.
                pass.Handle = CreateEffect(passSources[i], _builtinsSize, _paramsSize);
                if (pass.Handle == IntPtr.Zero || IsEffectReady(pass.Handle) == 0)
                {
                    IntPtr errPtr = pass.Handle != IntPtr.Zero
                        ? GetEffectError(pass.Handle) : IntPtr.Zero;
                    string err = errPtr != IntPtr.Zero
                        ? Marshal.PtrToStringAnsi(errPtr) : "Unknown compile error";
                    _compileError = $"Pass '{pass.Name}' failed to compile: {err}";
                    Debug.LogError($"[FxEffect] {_compileError}");
                    // The failed pass is still listed so that Dispose destroys its handle when
                    // CreateEffect returned one.
                    _passes.Add(pass);
                    return false;
                }
                _passes.Add(pass);
            }
            return true;
        }

        // Buffer set for each pass at the final target's geometry. Capped at four
        // geometries, like the back-buffers below.
        private RenderTexture[][] GetPassBuffersFor(RenderTexture dst)
        {
            // Keyed on dst's geometry and format, so passes always render at the final output
            // size.
            var key = (dst.width, dst.height, dst.graphicsFormat);
            if (_passBuffers.TryGetValue(key, out var set) && set != null)
                return set;

            // When a fifth key appears, every cached set is destroyed, persistent pass state
            // included, and the new set starts cleared.
            if (_passBuffers.Count >= 4)
                ReleasePassBuffers();

            var sets = new RenderTexture[_passes.Count][];
            for (int i = 0; i < _passes.Count; i++)
            {
                int count = _passes[i].Persistent ? 2 : 1;
                sets[i] = new RenderTexture[count];
                for (int j = 0; j < count; j++)
                    sets[i][j] = CreateBufferLike(dst, $"FxEffect Pass {_effectName}.{_passes[i].Name}[{j}] {dst.width}x{dst.height}");
            }
            _passBuffers[key] = sets;
            return sets;
        }

        /// <summary>
        /// Destroys every cached pass texture and empties the cache; the next GetPassBuffersFor
        /// builds fresh, cleared sets.
        /// </summary>
        private void ReleasePassBuffers()
        {
            foreach (var set in _passBuffers.Values)
            {
                if (set == null) continue;
                foreach (var pair in set)
                {
                    if (pair == null) continue;
                    foreach (var rt in pair)
                    {
                        if (rt == null) continue;
                        rt.Release();
                        UnityEngine.Object.Destroy(rt);
                    }
                }
            }
            _passBuffers.Clear();
        }

        /// <summary>
        /// Copies dst's descriptor without depth or multisampling, giving a single-sample colour
        /// texture of the same size and format.
        /// </summary>
        private static RenderTexture CreateBufferLike(RenderTexture dst, string name)
        {
            var descriptor = dst.descriptor;
            descriptor.depthBufferBits = 0;
            descriptor.msaaSamples = 1;
            var rt = new RenderTexture(descriptor) { name = name };
            rt.Create();

            // Must start out blank: a fresh GPU texture carries stale memory, so a
            // reader before the first write would see random residue.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(false, true, Color.clear);
            // Restoring the previous active target keeps the clear from changing where later
            // immediate rendering goes.
            RenderTexture.active = prev;

            return rt;
        }

        /// <summary>
        /// Maps aux index 0 to 3 onto the four pointer fields; any other index is ignored, matching
        /// MaxAuxTextures.
        /// </summary>
        private static void SetAux(ref RenderEventData data, int index, IntPtr texture)
        {
            switch (index)
            {
                case 0:
                    data.aux0 = texture;
                    break;
                case 1:
                    data.aux1 = texture;
                    break;
                case 2:
                    data.aux2 = texture;
                    break;
                case 3:
                    data.aux3 = texture;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the cached back-buffer for dst's size and format. It recreates the texture when
        /// the cached one is missing or no longer created, and clears all cached back-buffers first
        /// when a fifth key is needed.
        /// </summary>
        private RenderTexture GetBackBufferFor(RenderTexture dst)
        {
            var key = (dst.width, dst.height, dst.graphicsFormat);
            if (_backBuffers.TryGetValue(key, out RenderTexture backBuffer) && backBuffer != null && backBuffer.IsCreated())
            {
                return backBuffer;
            }

            // Cap the number of cached back-buffers to avoid unbounded memory growth
            // (e.g. when dimensions keep changing).
            if (_backBuffers.Count >= 4)
            {
                foreach (var rt in _backBuffers.Values)
                {
                    if (rt == null) continue;
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
                _backBuffers.Clear();
            }

            var descriptor = dst.descriptor;
            descriptor.depthBufferBits = 0;
            descriptor.msaaSamples = 1;
            var rtNew = new RenderTexture(descriptor)
            {
                name = $"FxEffect BackBuffer {_effectName} {dst.width}x{dst.height}"
            };
            rtNew.Create();

            // Must start out blank. A fresh GPU texture carries stale memory, so a
            // BackBuffer nobody has written yet would read random residue as the
            // "previous frame". Content only materializes once the frame-end copy
            // from the main target has run.
            var prevRT = RenderTexture.active;
            RenderTexture.active = rtNew;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = prevRT;
            _backBuffers[key] = rtNew;
            return rtNew;
        }

        /// <summary>
        /// Builds the public metadata and the name-to-offset table. When ui is null the label falls
        /// back to the field name, the default to 0, the range to 0 to 1 and the step to 0.01.
        /// </summary>
        private void ProcessParamFields(List<FieldInfo> fields)
        {
            if (fields == null) return;

            foreach (var field in fields)
            {
                var param = new ParamMetadata
                {
                    Name = field.name,
                    Type = field.type,
                    Offset = field.offset,
                    Size = field.size,
                    Label = field.ui?.label ?? field.name,
                    Default = field.ui?.@default ?? 0f,
                    DefaultVec = field.ui?.default_vec,
                    Min = field.ui?.min ?? 0f,
                    Max = field.ui?.max ?? 1f,
                    Step = field.ui?.step ?? 0.01f
                };
                _params.Add(param);
                _paramOffsets[field.name] = field.offset;
            }
        }

        /// <summary>
        /// Case-insensitive; DELTA and TIMEDELTA both map to Delta, and null, empty or unknown
        /// roles give Unknown.
        /// </summary>
        private BuiltinRole ParseRole(string role)
        {
            if (string.IsNullOrEmpty(role)) return BuiltinRole.Unknown;

            switch (role.ToUpperInvariant())
            {
                case "RENDERSIZE": return BuiltinRole.RenderSize;
                case "TIME": return BuiltinRole.Time;
                case "FRAME": return BuiltinRole.Frame;
                case "DELTA":
                case "TIMEDELTA": return BuiltinRole.Delta;
                case "MOUSE": return BuiltinRole.Mouse;
                case "DATE": return BuiltinRole.Date;
                case "SPEED": return BuiltinRole.Speed;
                case "HSV": return BuiltinRole.HSV;
                default: return BuiltinRole.Unknown;
            }
        }

        /// <summary>
        /// Writes each parameter's scalar Default at its offset. Int and bool types get the rounded
        /// value as int bits; every other type, including a missing one, gets float bits. Example:
        /// Default 0.6 on a bool stores 1. DefaultVec is not written here, so a vector parameter
        /// gets Default only in its first component.
        /// </summary>
        private void ApplyParamDefaults()
        {
            foreach (var param in _params)
            {
                string type = (param.Type ?? "float").ToLowerInvariant();
                if (type == "int" || type == "bool")
                {
                    WriteInt(_paramsBuffer, param.Offset, Mathf.RoundToInt(param.Default));
                }
                else
                {
                    WriteFloat(_paramsBuffer, param.Offset, param.Default);
                }
            }
        }

        /// <summary>
        /// Rewrites every recognised built-in field from the render size, clock, input, date and
        /// runtime controls. It runs once per Render, so all passes and the final event see the
        /// same values.
        /// </summary>
        private void UpdateBuiltins(int width, int height)
        {
            float time = _timeSource != null ? _timeSource() : Time.time;

            foreach (var field in _builtinFields)
            {
                switch (field.Role)
                {
                    case BuiltinRole.RenderSize:
                        // Width and height are stored as floats, e.g. 1920 and 1080 at offsets +0
                        // and +4.
                        WriteFloat(_builtinsBuffer, field.Offset, width);
                        WriteFloat(_builtinsBuffer, field.Offset + 4, height);
                        break;

                    case BuiltinRole.Time:
                        // Scales the whole elapsed time by the current Speed; e.g. time 10 s at
                        // Speed 0.5 writes 5.
                        WriteFloat(_builtinsBuffer, field.Offset, time * Speed);
                        break;

                    case BuiltinRole.Frame:
                        // The frame count is written as int bits rather than as a float.
                        WriteInt(_builtinsBuffer, field.Offset, Time.frameCount);
                        break;

                    case BuiltinRole.Delta:
                        WriteFloat(_builtinsBuffer, field.Offset, Time.deltaTime);
                        break;

                    case BuiltinRole.Mouse:
                        // Pattern: mouse_x, mouse_y, click_x, click_y
                        // The click pair follows the cursor while the left button is held
                        // and is zero otherwise.
                        try
                        {
                            Vector2 pos = Vector2.zero;
                            Vector2 last = Vector2.zero;
                            Vector3 mp = Input.mousePosition;
                            pos = new Vector2(mp.x, mp.y);
                            last = Input.GetMouseButton(0)
                                ? new Vector2(mp.x, mp.y)
                                : Vector2.zero;
                            WriteFloat(_builtinsBuffer, field.Offset, pos.x);
                            WriteFloat(_builtinsBuffer, field.Offset + 4, pos.y);
                            WriteFloat(_builtinsBuffer, field.Offset + 8, last.x);
                            WriteFloat(_builtinsBuffer, field.Offset + 12, last.y);
                        }
                        catch
                        {
                            // If reading fails, write zeros to be safe
                            WriteFloat(_builtinsBuffer, field.Offset, 0f);
                            WriteFloat(_builtinsBuffer, field.Offset + 4, 0f);
                            WriteFloat(_builtinsBuffer, field.Offset + 8, 0f);
                            WriteFloat(_builtinsBuffer, field.Offset + 12, 0f);
                        }
                        break;

                    case BuiltinRole.Date:
                        var now = DateTime.Now;
                        WriteFloat(_builtinsBuffer, field.Offset, now.Year);
                        WriteFloat(_builtinsBuffer, field.Offset + 4, now.Month);
                        WriteFloat(_builtinsBuffer, field.Offset + 8, now.Day);
                        // Seconds since midnight; e.g. 13:05:07.250 gives 13*3600 + 5*60 + 7 +
                        // 0.25 = 47107.25.
                        WriteFloat(_builtinsBuffer, field.Offset + 12,
                            now.Hour * 3600 + now.Minute * 60 + now.Second + now.Millisecond / 1000f);
                        break;

                    case BuiltinRole.Speed:
                        WriteFloat(_builtinsBuffer, field.Offset, Speed);
                        break;

                    case BuiltinRole.HSV:
                        WriteFloat(_builtinsBuffer, field.Offset, HSV.x);
                        WriteFloat(_builtinsBuffer, field.Offset + 4, HSV.y);
                        WriteFloat(_builtinsBuffer, field.Offset + 8, HSV.z);
                        break;
                }
            }
        }

        /// <summary>
        /// Copies the value's 4 bytes in machine byte order; a write that would start before 0 or
        /// end past the buffer is dropped, e.g. offset 124 fits a 128-byte buffer but 126 does not.
        /// </summary>
        private static void WriteFloat(byte[] buffer, int offset, float value)
        {
            if (offset < 0 || offset + 4 > buffer.Length) return;
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, buffer, offset, 4);
        }

        /// <summary>
        /// Same bounds rule as WriteFloat, storing the int's own bit pattern.
        /// </summary>
        private static void WriteInt(byte[] buffer, int offset, int value)
        {
            if (offset < 0 || offset + 4 > buffer.Length) return;
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, buffer, offset, 4);
        }

        #region Data Structures

        /// <summary>
        /// Shape of binding.json as read by JsonUtility; field names must match the JSON keys
        /// exactly.
        /// </summary>
        [Serializable]
        public class BindingJson
        {
            public string schema_version;
            public string name;
            public TargetsInfo targets;
            public List<ConstantBuffer> constant_buffers;
            public List<TextureBinding> textures;
            public OutputInfo output;
            public List<PassBinding> passes;
        }

        // One compute pass = one entry filter over a linked library. The runtime
        // takes pass texture slots from textures[], not from names.
        [Serializable]
        public class PassBinding
        {
            public string name;
            public bool persistent;          // ↔ cross-frame history → double aux
            public TargetsInfo targets;      // → per-pass shader file (msl/hlsl)
            public List<TextureBinding> textures; // user(<pass>) providers + BackBuffer
        }

        /// <summary>
        /// Set in BuiltinField.Role by ParseRole and switched on by UpdateBuiltins.
        /// </summary>
        public enum BuiltinRole
        {
            Unknown = 0,
            RenderSize = 1,
            Time = 2,
            Frame = 3,
            Delta = 4,
            Mouse = 5,
            Date = 6,
            Speed = 7,
            HSV = 8
        }

        /// <summary>
        /// UpdateBuiltins writes by Role alone; e.g. a Mouse field always receives 16 bytes from
        /// Offset.
        /// </summary>
        private class BuiltinField
        {
            public BuiltinRole Role;
            public int Offset;
            public int Size;
            public string Type;
        }

        [Serializable]
        public class TargetsInfo
        {
            public TargetInfo msl;
            public TargetInfo hlsl;
        }

        [Serializable]
        public class TargetInfo
        {
            public string file;
            public string entry;
        }

        [Serializable]
        public class ConstantBuffer
        {
            public string name;
            /// <summary>
            /// ProcessConstantBuffers recognises only 0 for Builtins and 1 for Params.
            /// </summary>
            public int metal_buffer_index;
            /// <summary>
            /// Byte size, raised to at least 16; it must not exceed 128 for Load to succeed.
            /// </summary>
            public int size;
            public string update;
            public List<FieldInfo> fields;
        }

        [Serializable]
        public class FieldInfo
        {
            public string name;
            public string type;
            /// <summary>
            /// Byte offset into the owning buffer image, used directly by WriteFloat and WriteInt.
            /// </summary>
            public int offset;
            public int size;
            public string role;
            public ParamUI ui;
        }

        [Serializable]
        public class ParamUI
        {
            public string label;
            /// <summary>
            /// The @ lets the field be named default, a C# keyword, so JsonUtility matches the JSON
            /// key default.
            /// </summary>
            public float @default;
            public float[] default_vec;
            public float min;
            public float max;
            public float step;
        }

        [Serializable]
        public class TextureBinding
        {
            public string name;
            public string role;
            /// <summary>
            /// Texture slot index; for the BACKBUFFER and PASS roles, values 1 to 4 map to aux 0 to
            /// 3.
            /// </summary>
            public int metal_texture_index;
            public int metal_sampler_index;
            public string source;
            public string pass; // role "PASS": producing pass name (fully user-facing)
        }

        [Serializable]
        public class OutputInfo
        {
            public string kind;
            public string color_space;
            public string format;
        }

        /// <summary>
        /// Exposed through Parameters; changing Offset here does not change the name-to-offset
        /// table used by the Set methods.
        /// </summary>
        public class ParamMetadata
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string Label { get; set; }
            public float Default { get; set; }
            public float[] DefaultVec { get; set; }
            public float Min { get; set; }
            public float Max { get; set; }
            public float Step { get; set; }
            public int Offset { get; set; }
            public int Size { get; set; }
        }

        // Per-event data passed to the native render event; one copy per ring slot.
        private struct RenderEventData
        {
            /// <summary>
            /// StructureToPtr lays the fields out in declaration order, so reordering or resizing
            /// them changes the bytes the native callback receives.
            /// </summary>
            public IntPtr effectHandle;
            public IntPtr dstTexture;
            public IntPtr srcTexture;
            public int width;
            public int height;
            /// <summary>
            /// Its 128 bytes are filled from _builtinsBuffer in IssueRender; builtinsSize says how
            /// many of them are meaningful.
            /// </summary>
            public BuiltinsBlock builtinsData;
            public int builtinsSize;
            public ParamsBlock paramsData;
            public int paramsSize;
            /// <summary>
            /// Aux pointers start at zero; SetAux fills them, and auxCount records one past the
            /// highest filled slot.
            /// </summary>
            public IntPtr aux0;
            public IntPtr aux1;
            public IntPtr aux2;
            public IntPtr aux3;
            public int auxCount;

            // 128-byte inline copy of the built-ins constant buffer
            [StructLayout(LayoutKind.Sequential, Size = 128)]
            public struct BuiltinsBlock
            {
                /// <summary>
                /// Only the address of this float is used, as the start of the 128-byte block that
                /// the Size attribute reserves.
                /// </summary>
                public float FixedElementField;
            }

            // 128-byte inline copy of the params constant buffer
            [StructLayout(LayoutKind.Sequential, Size = 128)]
            public struct ParamsBlock
            {
                /// <summary>
                /// Used the same way as the built-ins block, receiving the bytes of _paramsBuffer.
                /// </summary>
                public float FixedElementField;
            }
        }

        #endregion
    }
}
