/*
 * Crops and zooms an incoming render texture around a normalized rectangle, and publishes the
 * cropped texture and the zoom factor it used. SetupEvent builds the material and wires the
 * subscriptions. After that, Update runs each frame: it sizes the output from the chosen aspect,
 * derives a target crop height from the box size, padding and max zoom, and eases center and
 * height toward their targets over time. It can then keep the crop inside the frame, and it blits
 * shader pass 5 with a canvas matrix. Saved settings move into the input ports through Apply and
 * back out through GetDerivedModuleData.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Fx", "Zoom Crop", "Zoom into a rect of a video (follow a person's bbox)",
                  46, "ZoomCrop")]
    public class ZoomCropModule : Module
    {
        /// <summary>
        /// Source keeps the source width; every other value sets the width to the source height
        /// times the ratio from AspectRatio.
        /// </summary>
        public enum OutputAspect
        {
            Source,
            Wide16x9,
            Square,
            Portrait3x4,
            Portrait9x16
        }

        [InputPort("In", "In", 0)]
        public RenderTextureInput textureInput = new RenderTextureInput();

        /// <summary>
        /// Update treats center, width and height as fractions of the source frame, where 1 spans
        /// the whole frame.
        /// </summary>
        [InputPort("CenterX", "CenterX", 1)]
        public FloatInput centerXInput = new FloatInput(isInputFixed: true);

        [InputPort("CenterY", "CenterY", 2)]
        public FloatInput centerYInput = new FloatInput(isInputFixed: true);

        [InputPort("Width", "Width", 3)]
        public FloatInput widthInput = new FloatInput(isInputFixed: true);

        [InputPort("Height", "Height", 4)]
        public FloatInput heightInput = new FloatInput(isInputFixed: true);

        /// <summary>
        /// Stored raw, but Update clamps it to PaddingMin..PaddingMax before it multiplies the box
        /// size.
        /// </summary>
        [InputPort("Padding", "Padding", 5)]
        public FloatInput paddingInput = new FloatInput(isInputFixed: true);

        [InputPort("Max Zoom", "MaxZoom", 6)]
        public FloatInput maxZoomInput = new FloatInput(isInputFixed: true);

        /// <summary>
        /// Seconds for the exponential ease; values at or near zero snap to the target each frame.
        /// </summary>
        [InputPort("Smooth", "Smooth", 7)]
        public FloatInput smoothInput = new FloatInput(isInputFixed: true);

        [InputPort("Keep Inside", "KeepInside", 8)]
        public BoolInput keepInsideInput = new BoolInput(isInputFixed: true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        /// <summary>
        /// Equals fitScale divided by the visible height fraction, so 1 means the crop is as wide
        /// as it can get.
        /// </summary>
        [OutputPort("Zoom", "Zoom", 1)]
        public FloatOutput zoomOutput = new FloatOutput();

        /// <summary>
        /// Bound to the dropdown in InitCustomUI and saved as an int in cropData.aspect.
        /// </summary>
        public readonly ReactiveProperty<OutputAspect> currentAspect =
            new ReactiveProperty<OutputAspect>(OutputAspect.Source);

        [Serializable]
        public class ZoomCropModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as an int; Apply maps any undefined value to Source.
            /// </summary>
            public int aspect;
            public float centerX = 0.5f;
            public float centerY = 0.5f;
            public float width = 1f;
            public float height = 1f;
            public float padding = 1.3f;
            public float maxZoom = 6f;
            public float smooth = 0.25f;
            public bool keepInside = true;
        }

        [SerializeField]
        private ZoomCropModuleData cropData;

        private Material material;
        private RenderTexture outputTexture;
        /// <summary>
        /// Smoothing state; height is kept as a log, so zooming in and out by the same factor takes
        /// the same time.
        /// </summary>
        private Vector2 smoothCenter;
        private float smoothLogHeight;
        /// <summary>
        /// False on the first frame and after a disconnect, which forces blend to 0 so the crop
        /// snaps to the target.
        /// </summary>
        private bool hasSmoothState;
        /// <summary>
        /// Starts as NaN so the first PublishZoom always emits: Approximately never matches NaN.
        /// </summary>
        private float publishedZoom = float.NaN;
        private VisualElement previewContainer;

        private const float PaddingMin = 1f;
        private const float PaddingMax = 4f;
        private const float MaxZoomMin = 1f;
        private const float MaxZoomMax = 20f;
        private const float SmoothMax = 5f;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // New data carries the field defaults (full frame, centered), and Apply pushes them
            // into the ports.
            cropData = new ZoomCropModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(cropData);
            return cropData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a failed cast, returns false and leaves cropData and the ports unchanged.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out ZoomCropModuleData data))
                return false;
            cropData = data;
            Apply(cropData);
            moduleData = cropData;
            return true;
        }

        private void Apply(ZoomCropModuleData value)
        {
            // Guards against an out-of-range int from saved data.
            currentAspect.Value = Enum.IsDefined(typeof(OutputAspect), value.aspect)
                ? (OutputAspect)value.aspect
                : OutputAspect.Source;
            centerXInput.Value = value.centerX;
            centerYInput.Value = value.centerY;
            widthInput.Value = value.width;
            heightInput.Value = value.height;
            paddingInput.Value = value.padding;
            maxZoomInput.Value = value.maxZoom;
            smoothInput.Value = value.smooth;
            keepInsideInput.Value = value.keepInside;
        }

        protected override void SetupEvent()
        {
            // Without the shader, material stays null and Update returns at once, so no output
            // texture is ever made.
            var shader = Shader.Find("SymeVex/SRTexFx");
            if (shader == null)
            {
                Debug.LogError("[ZoomCrop] Shader 'SymeVex/SRTexFx' not found");
            }
            else
            {
                material = new Material(shader);
            }

            // Reverts any undefined value set on currentAspect back to Source.
            currentAspect.Subscribe(v =>
            {
                if (!Enum.IsDefined(typeof(OutputAspect), v))
                    currentAspect.Value = OutputAspect.Source;
            }).AddTo(this);

            // Clears stale pixels and drops the smoothing state, so the next source starts
            // unsmoothed.
            textureInput.OnDisconnect.Subscribe(_ =>
            {
                ClearOutput();
                hasSmoothState = false;
            }).AddTo(this);

            // Re-applies the data to the ports and emits an initial zoom of 1.
            Apply(cropData);
            PublishZoom(1f);
        }

        private void Update()
        {
            if (material == null)
                return;
            RenderTexture source = textureInput.Value;
            if (source == null || source.width <= 0 || source.height <= 0)
            {
                // No source: clear the output so downstream consumers do not keep
                // showing the last frame. Source reconnect resumes rendering normally.
                ClearOutput();
                return;
            }

            int height = source.height;
            // Example: a 1080-high source with Wide16x9 gives width round(1080 × 16/9) = 1920.
            int width = currentAspect.Value == OutputAspect.Source
                ? source.width
                : Mathf.Max(1, Mathf.RoundToInt(height * AspectRatio(currentAspect.Value)));
            EnsureOutput(width, height);

            float textureAspect = source.width / (float)source.height;
            float outputAspect = width / (float)height;
            // scaleU is output aspect over source aspect, and fitScale is the largest height
            // fraction whose width still fits. Example: a 16:9 source with Square output gives
            // scaleU 0.5625 and fitScale 1; a 9:16 source with Wide16x9 gives scaleU about 3.16
            // and fitScale about 0.316.
            float scaleU = outputAspect / textureAspect;
            float fitScale = Mathf.Min(1f, 1f / scaleU);

            float padding = Mathf.Clamp(paddingInput.Value, PaddingMin, PaddingMax);
            float maxZoom = Mathf.Clamp(maxZoomInput.Value, MaxZoomMin, MaxZoomMax);
            // Fit the whole bbox (with context padding) in the output: zoom adapts to
            // the crop rectangle size.
            float targetHeight = Mathf.Max(
                Mathf.Abs(heightInput.Value) * padding,
                Mathf.Abs(widthInput.Value) * padding / scaleU);
            // Example: a box 0.2 wide and 0.3 high, padding 1.3, Square output from a 16:9 source
            // gives max(0.39, 0.462) = 0.462. With maxZoom 6 the clamp range is 0.167..1, so the
            // value stays 0.462.
            targetHeight = Mathf.Clamp(targetHeight, Mathf.Min(fitScale / maxZoom, fitScale), fitScale);

            Vector2 targetCenter = new Vector2(centerXInput.Value, centerYInput.Value);

            // Frame-rate independent exponential smoothing.
            float smooth = Mathf.Clamp(smoothInput.Value, 0f, SmoothMax);
            // Example: smooth 0.25 at 60 fps gives exp(−0.0667) ≈ 0.935, so each frame moves about
            // 6.5% of the way to the target, whatever the frame rate.
            float blend = !hasSmoothState || smooth <= 0.0001f
                ? 0f
                : Mathf.Exp(-Time.deltaTime / smooth);
            smoothCenter = Vector2.Lerp(targetCenter, smoothCenter, blend);
            smoothLogHeight = Mathf.Lerp(Mathf.Log(targetHeight), smoothLogHeight, blend);
            // Re-clamped because fitScale can change when the source or aspect changes, so the old
            // smoothed value may fall outside the new range.
            smoothLogHeight = Mathf.Clamp(
                smoothLogHeight, Mathf.Log(fitScale / maxZoom), Mathf.Log(fitScale));
            hasSmoothState = true;

            // visibleWidth is the visible fraction of the source width: the height fraction times
            // scaleU.
            float scaleV = Mathf.Exp(smoothLogHeight);
            float visibleWidth = scaleV * scaleU;
            Vector2 center = smoothCenter;
            if (keepInsideInput.Value)
            {
                // Shifts the center so the crop's half-extent stays within 0..1, which avoids
                // showing clamped edge pixels.
                center.x = Mathf.Clamp(center.x, visibleWidth * 0.5f, 1f - visibleWidth * 0.5f);
                center.y = Mathf.Clamp(center.y, scaleV * 0.5f, 1f - scaleV * 0.5f);
            }

            // Diagonal entries set the scale and the m02/m12 entries set the offset from the frame
            // center. They go to the shader through CanvasModule's property ids.
            Matrix4x4 canvasMat = Matrix4x4.identity;
            canvasMat.m00 = visibleWidth / outputAspect;
            canvasMat.m02 = center.x - 0.5f;
            canvasMat.m11 = scaleV;
            canvasMat.m12 = center.y - 0.5f;
            material.SetMatrix(CanvasModule.CanvasMatId, canvasMat);
            material.SetVector(CanvasModule.PosId, Vector4.zero);
            material.SetFloat(CanvasModule.OutAspectId, outputAspect);

            // Pass 5 of the SRTexFx shader; the zoom is then published from the smoothed height,
            // e.g. 1 / 0.462 ≈ 2.16.
            Graphics.Blit(source, outputTexture, material, 5);
            PublishZoom(fitScale / scaleV);

            // The preview is updated only when NodePreviewUI says this node should tick.
            if (NodePreviewUI.ShouldTick(this))
                NodePreviewUI.SetTexture(previewContainer, outputTexture);
        }

        private static float AspectRatio(OutputAspect aspect)
        {
            switch (aspect)
            {
                case OutputAspect.Wide16x9: return 16f / 9f;
                case OutputAspect.Square: return 1f;
                case OutputAspect.Portrait3x4: return 3f / 4f;
                case OutputAspect.Portrait9x16: return 9f / 16f;
                // Reached only for Source, which Update never passes because the Source branch
                // uses the source width directly.
                default: return 1f;
            }
        }

        private void PublishZoom(float zoom)
        {
            // Skips emitting when the zoom has not changed in a meaningful way.
            if (Mathf.Approximately(publishedZoom, zoom))
                return;
            publishedZoom = zoom;
            zoomOutput.OnNext(zoom);
        }

        private void EnsureOutput(int width, int height)
        {
            // Reuses the texture while its size is unchanged; a size or aspect change causes a
            // reallocation.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
                return;

            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Zoom Crop Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            outputTexture.Create();
            // A new texture is cleared and then announced downstream; a reused texture is not
            // announced again.
            ClearOutput();
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null)
                return;
            // Saves and restores the active target so the clear does not redirect other rendering.
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null)
                return;
            // Releases the GPU memory before the object is destroyed and the reference nulled, so
            // ClearOutput and EnsureOutput see no texture.
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            // The dropdown edits currentAspect directly; the aspect reaches cropData only when
            // GetDerivedModuleData runs.
            GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentAspect, this));
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData()
        {
            // Overwrites the current port values with the stored data.
            Apply(cropData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live port values and aspect into the passed data object, which also
            // becomes cropData.
            cropData = (ZoomCropModuleData)md;
            cropData.aspect = (int)currentAspect.Value;
            cropData.centerX = centerXInput.Value;
            cropData.centerY = centerYInput.Value;
            cropData.width = widthInput.Value;
            cropData.height = heightInput.Value;
            cropData.padding = paddingInput.Value;
            cropData.maxZoom = maxZoomInput.Value;
            cropData.smooth = smoothInput.Value;
            cropData.keepInside = keepInsideInput.Value;
            return cropData;
        }

        /// <summary>
        /// Frees the owned texture and material, then disposes every input port.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            if (material != null)
                Destroy(material);
            textureInput.Dispose();
            centerXInput.Dispose();
            centerYInput.Dispose();
            widthInput.Dispose();
            heightInput.Dispose();
            paddingInput.Dispose();
            maxZoomInput.Dispose();
            smoothInput.Dispose();
            keepInsideInput.Dispose();
        }
    }
}
