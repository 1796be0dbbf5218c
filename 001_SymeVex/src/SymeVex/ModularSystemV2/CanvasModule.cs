/*
 * Places an input render texture on an output canvas sized to the master resolution, applying an
 * aspect policy, scale, rotation and position, and exposes the result as a render texture output.
 * SetupEvent creates the material, subscribes to the input and to the master resolution, and
 * allocates the output buffer through EnsureBuffer. Update then builds a transform matrix each
 * frame and blits through one shader pass. Saved settings move into the float input wrappers and
 * the mode property through ApplyDataToWrappers and back out in GetDerivedModuleData, so the
 * wrappers hold the live values between loads and saves.
 */
using System;
using UniRx;
using SymeVex.Layer;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Fx", "Canvas", "Fit RT onto output canvas (pos/scale/rot + aspect policy)", 40, "Canvas")]
    public class CanvasModule : Module
    {
        public enum FitMode { Stretch, Fit, Fill }

        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new();
        [InputPort("PosX", "Position X", 1)]
        public FloatInput posXInput = new(canConnect: true);
        [InputPort("PosY", "Position Y", 2)]
        public FloatInput posYInput = new(canConnect: true);
        [InputPort("ScaleX", "Scale X", 3)]
        public FloatInput scaleXInput = new(canConnect: true);
        [InputPort("ScaleY", "Scale Y", 4)]
        public FloatInput scaleYInput = new(canConnect: true);
        [InputPort("RotX", "Rotation X", 5)]
        public FloatInput rotXInput = new(canConnect: true);
        [InputPort("RotY", "Rotation Y", 6)]
        public FloatInput rotYInput = new(canConnect: true);
        [InputPort("RotZ", "Rotation Z", 7)]
        public FloatInput rotZInput = new(canConnect: true);
        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new();

        [Serializable]
        public class CanvasModuleData : PolymorphicModuleData
        {
            public int mode = (int)FitMode.Fit;
            public float posX;
            public float posY;
            public float scaleX = 1f;
            public float scaleY = 1f;
            public float rotX;
            public float rotY;
            public float rotZ;
        }

        [SerializeField] private CanvasModuleData canvasData;

        private RenderTexture inTex;
        private RenderTexture outputBuffer;
        private Material material;
        private VisualElement previewContainer;

        internal const int CanvasPass = 5;

        /// <summary>
        /// Current aspect policy, bound to the dropdown and written back to mode when data is
        /// gathered.
        /// </summary>
        public ReactiveProperty<FitMode> currentMode = new(FitMode.Fit);
        /// <summary>
        /// Last known output resolution; each axis is updated on its own, so EnsureBuffer always
        /// receives both current values.
        /// </summary>
        private readonly ReactiveProperty<int> resX = new();
        private readonly ReactiveProperty<int> resY = new();

        internal static readonly int CanvasMatId = Shader.PropertyToID("_CanvasMat");
        internal static readonly int PosId = Shader.PropertyToID("_Pos");
        internal static readonly int OutAspectId = Shader.PropertyToID("_OutAspect");

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            canvasData = new CanvasModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return canvasData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<CanvasModuleData>(baseData, rawJson, out var d)) return false;
            canvasData = d;
            moduleData = canvasData;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            var shader = Shader.Find("SymeVex/SRTexFx");
            // Without the shader the method returns before any subscription or buffer is made, so
            // Update exits at its first check and nothing is ever published.
            if (shader == null) { Debug.LogError("[Canvas] Shader 'SymeVex/SRTexFx' not found"); return; }
            material = new Material(shader);

            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                // Update stops blitting once inTex is null, so the last frame is overwritten with
                // black here.
                if (outputBuffer != null) Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            }).AddTo(this);

            // The buffer starts at the global resolution and then follows the master output, not
            // the input's size.
            resX.Value = GlobalSettings.Instance.Global_x_width;
            resY.Value = GlobalSettings.Instance.Global_y_height;
            EnsureBuffer(resX.Value, resY.Value);

            var master = FindFirstObjectByType<MasterOutput>();
            if (master != null)
            {
                master.OnMasterResolutionX.Subscribe(x =>
                {
                    resX.Value = x;
                    EnsureBuffer(resX.Value, resY.Value);
                }).AddTo(this);
                master.OnMasterResolutionY.Subscribe(y =>
                {
                    resY.Value = y;
                    EnsureBuffer(resX.Value, resY.Value);
                }).AddTo(this);
            }

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (canvasData == null) return;
            // A stored mode outside 0..2 is clamped into Stretch..Fill instead of being cast to an
            // undefined enum value.
            currentMode.Value = (FitMode)Mathf.Clamp(canvasData.mode, 0, 2);
            posXInput.Value = canvasData.posX;
            posYInput.Value = canvasData.posY;
            scaleXInput.Value = canvasData.scaleX;
            scaleYInput.Value = canvasData.scaleY;
            rotXInput.Value = canvasData.rotX;
            rotYInput.Value = canvasData.rotY;
            rotZInput.Value = canvasData.rotZ;
        }

        private void Update()
        {
            if (material == null || outputBuffer == null) return;
            // A non-positive height would divide by zero in the aspect ratio below.
            if (inTex == null || inTex.height <= 0) return;

            float inAspect = (float)inTex.width / inTex.height;
            float outAspect = (float)outputBuffer.width / outputBuffer.height;
            // Ratio of input aspect to output aspect: a 1920×1080 input on a 1080×1080 canvas
            // gives 1.778 / 1.0 = 1.778.
            float aspect = inAspect / outAspect;

            float sx, sy;
            switch (currentMode.Value)
            {
                case FitMode.Stretch: sx = 1f; sy = 1f; break;
                case FitMode.Fill:
                    // Fill enlarges the shorter side so the image covers the canvas: with aspect
                    // 1.778, sx = 1.778 and sy = 1, so the sides overflow.
                    if (aspect >= 1f) { sx = aspect; sy = 1f; } else { sx = 1f; sy = 1f / aspect; }
                    break;
                default:
                    // Fit, also used for any other mode value, shrinks the longer side so the
                    // whole image fits: with aspect 1.778, sx = 1 and sy = 1 / 1.778 = 0.5625.
                    if (aspect >= 1f) { sx = 1f; sy = 1f / aspect; } else { sx = aspect; sy = 1f; }
                    break;
            }
            sx *= scaleXInput.Value;
            sy *= scaleYInput.Value;
            // A near-zero scale is held at ±0.0001 with its sign, so a column of M is never zeroed
            // and a mirrored scale stays mirrored; an exact 0 becomes +0.0001.
            if (Mathf.Abs(sx) < 0.0001f) sx = sx < 0f ? -0.0001f : 0.0001f;
            if (Mathf.Abs(sy) < 0.0001f) sy = sy < 0f ? -0.0001f : 0.0001f;

            // Only X carries the output aspect, which is also passed to the shader as _OutAspect.
            float mapX = sx * outAspect;
            float mapY = sy;

            var rotM = Matrix4x4.Rotate(Quaternion.Euler(rotXInput.Value, rotYInput.Value, rotZInput.Value));
            // Only the rotation's first two columns are used, and M's third column stays the unit
            // Z axis, so rotation only changes where the X and Y axes point.
            var rotX = rotM.GetColumn(0);
            var rotY = rotM.GetColumn(1);

            var M = Matrix4x4.identity;
            M.SetColumn(0, new Vector4(mapX * rotX.x, mapX * rotX.y, mapX * rotX.z, 0f));
            M.SetColumn(1, new Vector4(mapY * rotY.x, mapY * rotY.y, mapY * rotY.z, 0f));
            M.SetColumn(2, new Vector4(0, 0, 1f, 0));
            M.SetColumn(3, new Vector4(0, 0, 0, 1f));

            // The material receives the inverse of the placement matrix, while position goes
            // separately in _Pos.
            material.SetMatrix(CanvasMatId, M.inverse);
            material.SetVector(PosId, new Vector4(posXInput.Value, posYInput.Value, 0f, 0f));
            material.SetFloat(OutAspectId, outAspect);

            Graphics.Blit(inTex, outputBuffer, material, CanvasPass);

            if (NodePreviewUI.ShouldTick(this))
                NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        private void EnsureBuffer(int width, int height)
        {
            // Non-positive sizes are ignored and the current buffer is kept.
            if (width <= 0 || height <= 0) return;
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height) return;
            if (outputBuffer != null) { outputBuffer.Release(); Destroy(outputBuffer); }
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf);
            outputBuffer.Create();
            // The new buffer is cleared to black and announced downstream, so consumers move off
            // the texture that was just destroyed.
            Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            renderOutput.OnNext(outputBuffer);
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentMode, this));
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        /// <summary>
        /// Copies the live wrapper values into the given data object, which also becomes
        /// canvasData; md must be a CanvasModuleData or the cast throws.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            canvasData = (CanvasModuleData)md;
            canvasData.mode = (int)currentMode.Value;
            canvasData.posX = posXInput.Value;
            canvasData.posY = posYInput.Value;
            canvasData.scaleX = scaleXInput.Value;
            canvasData.scaleY = scaleYInput.Value;
            canvasData.rotX = rotXInput.Value;
            canvasData.rotY = rotYInput.Value;
            canvasData.rotZ = rotZInput.Value;
            return canvasData;
        }

        protected override void OnModuleDestroy()
        {
            if (outputBuffer != null) { outputBuffer.Release(); Destroy(outputBuffer); }
            if (material != null) Destroy(material);
        }
    }
}
