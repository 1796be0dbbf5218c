/*
 * Draws one textured quad per blob into a RenderTexture sized to the global output resolution.
 * Each frame that has something to draw, and once more after stamps disappear so the target is
 * cleared, Update records a command buffer. That buffer clears the target, sets an orthographic
 * view spanning 0..aspect by 0..1, and queues one transform per blob into a fixed matrix buffer
 * that Flush turns into instanced draws. Fit, scale, rotation and tint live in reactive properties
 * kept in step with the input ports and the serialized data, with scale and rotation clamped.
 * SetupEvent must run first: it creates the material, command buffer, property block, quad and
 * output texture, and Update does nothing while the material or command buffer is missing.
 */
using SymeVex.Render3D;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Blobs + Texture → RT. Stamps a texture at every blob's center and size. Stamps are drawn
    /// instanced, in chunks of up to 1023, through a single command buffer per frame.
    ///
    /// The output RT follows the global output resolution and is recreated when it changes.
    /// </summary>
    [NodeCategory("Blob", "Blob Stamp", "Stamp a texture at each blob → RT", 5, "BlobStamp", false, null)]
    public class BlobStampModule : Module
    {
        /// <summary>
        /// Uniform takes the height from the blob and the width from the texture's aspect; Stretch
        /// takes both from the blob.
        /// </summary>
        public enum StampFit
        {
            Uniform = 0,
            Stretch = 1,
        }

        [System.Serializable]
        public class BlobStampModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Persisted as an int; Apply maps any undefined value to Uniform.
            /// </summary>
            public int fit;
            /// <summary>
            /// Apply clamps rotation to ±360 degrees and scale to 0–5; tint is used as stored.
            /// </summary>
            public float rotation;
            public float scale = 1f;
            public Color tint = Color.white;
        }

        /// <summary>
        /// Unity's DrawMeshInstanced accepts at most 1023 instances per call.
        /// </summary>
        private const int ChunkSize = 1023;

        /// <summary>
        /// Property ids are looked up once per type, so per-frame calls avoid string lookups.
        /// </summary>
        private static readonly int InstanceColorId = Shader.PropertyToID("_InstanceColor");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int TintId = Shader.PropertyToID("_Tint");

        [SerializeField] private BlobStampModuleData stampData;

        [InputPort("Blobs", "Blobs", 0)]
        public BlobInput blobsInput = new BlobInput();

        [InputPort("Texture", "Texture", 1)]
        public RenderTextureInput textureInput = new RenderTextureInput();

        [InputPort("Scale", "Scale", 2)]
        public FloatInput scaleInput = new FloatInput(true);

        [InputPort("Rot", "Rotation", 3)]
        public FloatInput rotationInput = new FloatInput(true);

        [InputPort("Tint", "Tint", 4)]
        public ColorInput tintInput = new ColorInput(true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        /// <summary>
        /// Stays null when the shader is missing, which keeps Update from drawing anything.
        /// </summary>
        private Material material;
        private CommandBuffer cmd;
        private MaterialPropertyBlock propertyBlock;
        private RenderTexture outputTexture;
        /// <summary>
        /// Set by texture port events and cleared on disconnect; no stamps are drawn while it is
        /// null.
        /// </summary>
        private RenderTexture stampTexture;
        private Mesh quad;
        /// <summary>
        /// True means the next Update must draw even with no stamps. After each draw it becomes
        /// whether stamps were drawn, so an empty frame clears the target once and later empty
        /// frames skip drawing.
        /// </summary>
        private bool needsRedraw = true;

        public readonly ReactiveProperty<StampFit> currentFit = new ReactiveProperty<StampFit>(StampFit.Uniform);
        public readonly ReactiveProperty<float> currentScale = new ReactiveProperty<float>(1.0f);
        public readonly ReactiveProperty<float> currentRotation = new ReactiveProperty<float>(0.0f);
        public readonly ReactiveProperty<Color> currentTint = new ReactiveProperty<Color>(Color.white);

        // Reused instancing buffers, refilled once per Flush — not reallocated per frame.
        private readonly Matrix4x4[] chunkMatrices = new Matrix4x4[ChunkSize];
        /// <summary>
        /// Filled with white once in SetupEvent and never changed afterwards.
        /// </summary>
        private readonly Vector4[] chunkColors = new Vector4[ChunkSize];
        /// <summary>
        /// Matrices queued in chunkMatrices since the last Flush.
        /// </summary>
        private int chunkFill = 0;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            stampData = new BlobStampModuleData()
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(stampData);
            return stampData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BlobStampModuleData loaded)) return false;

            stampData = loaded;
            Apply(stampData);
            moduleData = stampData;
            return true;
        }

        /// <summary>
        /// For example, a stored scale of 7 becomes 5 and a rotation of -400 becomes -360; the
        /// clamped values are mirrored onto the ports.
        /// </summary>
        private void Apply(BlobStampModuleData value)
        {
            currentFit.Value = System.Enum.IsDefined(typeof(StampFit), value.fit) ? (StampFit)value.fit : StampFit.Uniform;
            currentScale.Value = Mathf.Clamp(value.scale, 0.0f, 5.0f);
            currentRotation.Value = Mathf.Clamp(value.rotation, -360f, 360f);
            currentTint.Value = value.tint;
            scaleInput.Value = currentScale.Value;
            rotationInput.Value = currentRotation.Value;
            tintInput.Value = currentTint.Value;
        }

        protected override void SetupEvent()
        {
            // If the shader lookup fails, an error is logged and the module never draws.
            Shader shader = Resources.Load<Shader>("SRSprite");
            if (shader == null)
                Debug.LogError("[BlobStamp] Resources/SRSprite shader was not found.");
            else
                material = new Material(shader) { name = "Blob Stamp (Runtime)", enableInstancing = true };

            cmd = new CommandBuffer { name = "SR_BlobStamp_" + moduleData.guidStr };
            propertyBlock = new MaterialPropertyBlock();
            quad = BuiltinMeshUtil.Get("Quad.fbx", PrimitiveType.Quad);

            // Per-instance colors are left white, so each stamp keeps the texture's own RGBA.
            for (int i = 0; i < ChunkSize; i++) chunkColors[i] = Vector4.one;
            // Uploaded once; every instanced draw passes this same block, so all instances get
            // white.
            propertyBlock.SetVectorArray(InstanceColorId, chunkColors);

            textureInput.OnRenderTextureChanged
                .Subscribe(rt =>
                {
                    // A new stamp texture forces a redraw even if it turns out there is nothing to
                    // stamp.
                    stampTexture = rt;
                    needsRedraw = true;
                })
                .AddTo(this);

            textureInput.OnDisconnect
                .Subscribe(_ =>
                {
                    stampTexture = null;
                    needsRedraw = true;
                })
                .AddTo(this);

            // A blob disconnect forces one redraw, which clears the output.
            blobsInput.OnDisconnect
                .Subscribe(_ => needsRedraw = true)
                .AddTo(this);

            // Inspector ⇄ automation sync.
            scaleInput.OnFloatChanged
                .Subscribe(v =>
                {
                    // An out-of-range port value is written back clamped, and the repeated event
                    // then arrives in range.
                    float c = Mathf.Clamp(v, 0.0f, 5.0f);
                    currentScale.Value = c;
                    if (!Mathf.Approximately(c, v)) scaleInput.Value = c;
                })
                .AddTo(this);

            rotationInput.OnFloatChanged
                .Subscribe(v =>
                {
                    float c = Mathf.Clamp(v, -360f, 360f);
                    currentRotation.Value = c;
                    if (!Mathf.Approximately(c, v)) rotationInput.Value = c;
                })
                .AddTo(this);

            // Tint passes through unclamped.
            tintInput.OnColorChanged
                .Subscribe(v => currentTint.Value = v)
                .AddTo(this);

            // Unlike the fit handler, no redraw flag is needed: Update redraws every frame while
            // stamps exist.
            currentScale
                .Subscribe(v =>
                {
                    float c = Mathf.Clamp(v, 0.0f, 5.0f);
                    if (!Mathf.Approximately(c, v))
                    {
                        currentScale.Value = c;
                        return;
                    }
                    scaleInput.Value = v;
                })
                .AddTo(this);

            currentRotation
                .Subscribe(v =>
                {
                    float c = Mathf.Clamp(v, -360f, 360f);
                    if (!Mathf.Approximately(c, v))
                    {
                        currentRotation.Value = c;
                        return;
                    }
                    rotationInput.Value = v;
                })
                .AddTo(this);

            currentFit
                .Subscribe(v =>
                {
                    // Resetting to Uniform re-enters this handler with a defined value.
                    if (!System.Enum.IsDefined(typeof(StampFit), v)) currentFit.Value = StampFit.Uniform;
                })
                .AddTo(this);

            currentTint
                .Subscribe(v => tintInput.Value = v)
                .AddTo(this);

            // Loaded values pass through the handlers now that they exist; EnsureOutput then
            // creates and emits the target.
            Apply(stampData);
            EnsureOutput();
        }

        private void Update()
        {
            if (material == null || cmd == null) return;
            // Checking every frame lets the target follow changes to the global resolution.
            EnsureOutput();

            BlobData blobs = blobsInput.Value;
            float scale = Mathf.Clamp(currentScale.Value, 0.0f, 5.0f);
            // A scale of 0, a missing texture, or an absent or empty blob set all count as nothing
            // to stamp.
            bool hasStamps = scale > 0f && stampTexture != null && blobs != null && blobs.Count > 0;

            // Nothing to stamp → clear once, then idle.
            if (!hasStamps && !needsRedraw) return;
            // A frame with stamps draws and keeps the flag true. The first frame without stamps
            // still draws (the flag is true), clears the target and sets it false, and later empty
            // frames return early.
            needsRedraw = hasStamps;

            // At 1920×1080 the aspect is about 1.778. Blob x coordinates are multiplied by it, so
            // a blob at x 0.5 lands at 0.889, the horizontal middle.
            float aspect = (float)outputTexture.width / outputTexture.height;

            cmd.Clear();
            cmd.SetRenderTarget(outputTexture);
            cmd.ClearRenderTarget(true, true, Color.clear);
            // The visible area is x 0..aspect, y 0..1 and z -1..1. GetGPUProjectionMatrix converts
            // it to the graphics API's clip-space convention.
            cmd.SetViewProjectionMatrices(Matrix4x4.identity,
                GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0, aspect, 0, 1, -1, 1), false));

            if (hasStamps)
            {
                // Texture and tint are set on the shared material, so every stamp in a frame uses
                // them.
                material.SetTexture(MainTexId, stampTexture);
                material.SetColor(TintId, currentTint.Value);
                PushStamps(blobs, aspect, scale);
            }

            // Submits the last partial chunk; with no stamps nothing is queued, and only the clear
            // is recorded.
            Flush();
            Graphics.ExecuteCommandBuffer(cmd);
        }

        private void PushStamps(BlobData blobs, float aspect, float scale)
        {
            StampFit fit = currentFit.Value;
            float rotation = currentRotation.Value;
            // Falls back to 1 when the texture height is 0, avoiding a division by zero.
            float texAspect = stampTexture.height > 0 ? (float)stampTexture.width / stampTexture.height : 1f;
            // Render-texture UVs are flipped on APIs that start at the top (D3D, Metal). Mirror the
            // stamp's own height so a stamp reads right-side up everywhere.
            float flipY = SystemInfo.graphicsUVStartsAtTop ? -1f : 1f;

            for (int i = 0; i < blobs.Count; i++)
            {
                BlobData.Blob b = blobs.Blobs[i];
                float w, h;
                if (fit == StampFit.Stretch)
                {
                    // Width is scaled by aspect like the centers, so a blob of size (0.5, 0.5) on
                    // a 16:9 output covers half the width and half the height.
                    w = b.size.x * aspect * scale;
                    h = b.size.y * scale;
                }
                else
                {
                    // Uniform: the height follows the blob, and the width keeps the texture's own
                    // aspect instead of stretching to the blob.
                    h = b.size.y * scale;
                    // For a blob height of 0.2 at scale 1 and a 512×256 texture, texAspect is 2
                    // and w is 0.4 in the aspect-wide space; the blob's own width is ignored.
                    w = h * texAspect;
                }
                if (w <= 0f || h <= 0f) continue;

                // Translates the quad to the aspect-scaled center, rotates it about z by the
                // rotation in degrees, and scales it to w by h. The y scale is negated when flipY
                // applies.
                Matrix4x4 matrix = Matrix4x4.TRS(
                    new Vector3(b.center.x * aspect, b.center.y, 0f),
                    Quaternion.Euler(0f, 0f, rotation),
                    new Vector3(w, h * flipY, 1f));

                Push(matrix);
            }
        }

        /// <summary>
        /// Flushing when the buffer is full keeps each draw within ChunkSize; 2500 blobs become
        /// draws of 1023, 1023 and 454.
        /// </summary>
        private void Push(Matrix4x4 matrix)
        {
            if (chunkFill >= ChunkSize) Flush();
            chunkMatrices[chunkFill] = matrix;
            chunkFill++;
        }

        private void Flush()
        {
            // An empty chunk or a missing quad mesh records no draw.
            if (chunkFill == 0 || quad == null) return;

            // Instances the first chunkFill matrices only; the remaining array entries are
            // ignored.
            cmd.DrawMeshInstanced(quad, 0, material, -1, chunkMatrices, chunkFill, propertyBlock);
            chunkFill = 0;
        }

        private void EnsureOutput()
        {
            // Each dimension is at least 1, which keeps the texture valid and the aspect division
            // finite.
            int width = Mathf.Max(1, GlobalSettings.Instance.Global_x_width);
            int height = Mathf.Max(1, GlobalSettings.Instance.Global_y_height);

            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;

            // The old target is released before its replacement is created, so the two are never
            // held together.
            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Blob Stamp Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            outputTexture.Create();

            // The new target is cleared to transparent right away, and the previous active target
            // is restored afterwards.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;

            // Forces a redraw into the new target and emits it to downstream modules.
            needsRedraw = true;
            output.OnNext(outputTexture);
        }

        /// <summary>
        /// The MIDI value 0–1 maps linearly onto 0–5 for scale and -360–360 for rotation, so 0.5
        /// gives 2.5 and 0 degrees. The preview reads outputTexture through a lambda, so it follows
        /// recreated targets.
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();

            container.Add(ModuleUIHelper.CreateEnumDropdown(currentFit, this));

            var scaleSlider = ModuleUIHelper.CreateSlider(currentScale, this, 0.0f, 5.0f);
            scaleSlider.label = "Scale";
            container.Add(scaleSlider);
            RegisterMidiControl("scale", v => currentScale.Value = Mathf.Lerp(0.0f, 5.0f, Mathf.Clamp01(v)), scaleSlider);

            var rotationSlider = ModuleUIHelper.CreateSlider(currentRotation, this, -360f, 360f);
            rotationSlider.label = "Rotation";
            container.Add(rotationSlider);
            RegisterMidiControl("rotation", v => currentRotation.Value = Mathf.Lerp(-360f, 360f, Mathf.Clamp01(v)), rotationSlider);

            container.Add(ModuleUIHelper.CreateTexturePreview(() => outputTexture));
            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            Apply(stampData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast assumes md is this module's data type; all four live values are copied into
            // it for saving.
            stampData = (BlobStampModuleData)md;
            stampData.fit = (int)currentFit.Value;
            stampData.scale = currentScale.Value;
            stampData.rotation = currentRotation.Value;
            stampData.tint = currentTint.Value;
            return stampData;
        }

        /// <summary>
        /// Frees the GPU memory, destroys the texture object and nulls the field; it does nothing
        /// when no target exists.
        /// </summary>
        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            // Releases the target, the command buffer and the runtime material, then disposes the
            // ports; the subscriptions end through AddTo(this).
            ReleaseOutput();
            cmd?.Release();
            cmd = null;
            if (material != null) Destroy(material);

            blobsInput.Dispose();
            textureInput.Dispose();
            scaleInput.Dispose();
            rotationInput.Dispose();
            tintInput.Dispose();
        }
    }
}
