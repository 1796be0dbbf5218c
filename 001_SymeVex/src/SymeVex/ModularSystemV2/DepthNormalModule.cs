/*
 * Refines a depth estimate into a normal-map G-Buffer and a remapped depth texture, guided by a
 * color input, using three passes of the SRDepthNormal shader. If only Depth is connected it
 * serves as the source, and if only In is connected the shader receives In itself in the depth
 * slot. Each Update refines depth into a temporary texture and copies it into refinedDepthTexture,
 * which doubles as next frame's history; normals and placed depth are then derived from it. The
 * historyValid flag, shared by Update, EnsureOutputs and ClearOutputs, marks whether that history
 * may be used. Saved settings are clamped into reactive properties, mirrored onto ports, and
 * written back by GetDerivedModuleData.
 */
#nullable enable
using System;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // 深度復元ノード
    // 入力: In (カラー, ガイド), Depth (任意, 低解像度深度, 無接続なら In から疑似深度)
    // 処理: 復元(深度) -> 時間平滑化 -> 法線 -> 距離配置 の 3 パス
    // 出力: Normal (法線 G-Buffer), Depth (配置後の深度)
    [NodeCategory("Fx", "Depth Normal", "Refine estimated depth into a G-Buffer (guided upsample, temporal smoothing, normals)", 44, "DepthNormal", false, null)]
    public class DepthNormalModule : Module
    {
        

        /// <summary>シリアライズ用 Data</summary>
        [Serializable]
        public class DepthNormalModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Saved values are clamped on load by ApplyDataToState; for example, temporal 1.0
            /// becomes 0.95 and strength 10 becomes 8.
            /// </summary>
            public float temporal = 0.6f;
            public float edge = 0.5f;
            public float strength = 3f;
            public float near = 1f;
            public float far = 0f;

            public DepthNormalModuleData()
            {
                // moduleType, moduleID は生成側の初期化に任せる
            }
        }

        [SerializeField]
        private DepthNormalModuleData depthNormalData = null;

        [InputPort("In", "In", 0)] public RenderTextureInput textureInput = new();
        [InputPort("Depth", "Depth", 1)] public RenderTextureInput depthInput = new();
        /// <summary>
        /// Only strength, near and far have ports; temporal and edge change only through saved data
        /// and the sliders.
        /// </summary>
        [InputPort("Strength", "Strength", 2)] public FloatInput strengthInput = new(exposeField: true);
        [InputPort("Near", "Near", 3)] public FloatInput nearInput = new(exposeField: true);
        [InputPort("Far", "Far", 4)] public FloatInput farInput = new(exposeField: true);

        [OutputPort("Normal", "Normal", 0)] public RenderTextureOutput normalOutput = new();
        [OutputPort("Depth", "Depth", 1)] public RenderTextureOutput depthOutput = new();

        /// <summary>
        /// The initial values mirror the DepthNormalModuleData defaults, so state and data agree
        /// before any data is applied.
        /// </summary>
        public readonly ReactiveProperty<float> currentTemporal = new ReactiveProperty<float>(0.6f);
        public readonly ReactiveProperty<float> currentEdge = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<float> currentStrength = new ReactiveProperty<float>(3f);
        public readonly ReactiveProperty<float> currentNear = new ReactiveProperty<float>(1f);
        public readonly ReactiveProperty<float> currentFar = new ReactiveProperty<float>(0f);

        private const float TemporalMin = 0f;
        private const float TemporalMax = 0.95f;
        private const float EdgeMin = 0f;
        private const float EdgeMax = 1f;
        private const float StrengthMin = 0f;
        private const float StrengthMax = 8f;
        /// <summary>
        /// Near and far share one 0..1 range and are clamped independently; nothing requires one to
        /// be larger than the other.
        /// </summary>
        private const float PlacementMin = 0f;
        private const float PlacementMax = 1f;
        private const float EdgeSharpnessScale = 120f;
        /// <summary>
        /// With no Depth input, the texel step sent as _SrcTexel spans two source pixels: a
        /// 1920x1080 source gives (2/1920, 2/1080), while a connected 256x144 depth gives (1/256,
        /// 1/144). Mathf.Max(..., 1) keeps a zero size from dividing by zero.
        /// </summary>
        private const float PseudoDepthTexelScale = 2f;

        private static readonly int DepthTexId = Shader.PropertyToID("_DepthTex");
        private static readonly int UseDepthId = Shader.PropertyToID("_UseDepth");
        private static readonly int HistoryTexId = Shader.PropertyToID("_HistoryTex");
        private static readonly int HistoryValidId = Shader.PropertyToID("_HistoryValid");
        private static readonly int TemporalId = Shader.PropertyToID("_Temporal");
        private static readonly int EdgeSharpnessId = Shader.PropertyToID("_EdgeSharpness");
        private static readonly int NormalStrengthId = Shader.PropertyToID("_NormalStrength");
        private static readonly int SrcTexelId = Shader.PropertyToID("_SrcTexel");
        private static readonly int NearId = Shader.PropertyToID("_Near");
        private static readonly int FarId = Shader.PropertyToID("_Far");

        /// <summary>
        /// Pass indices in SRDepthNormal: the refine pass writes depth, and the normal and
        /// placement passes both read the refined result.
        /// </summary>
        private const int RefinePass = 0;
        private const int NormalPass = 1;
        private const int PlacementPass = 2;

        private Material material;
        private RenderTexture normalTexture;
        /// <summary>
        /// refinedDepthTexture keeps the previous frame's refined depth between Updates and is also
        /// the input to the normal and placement passes; it is never published on a port.
        /// </summary>
        private RenderTexture refinedDepthTexture;
        private RenderTexture placedDepthTexture;

        // 入力ソースが変わったら履歴を無効化する
        private bool historyValid;
        /// <summary>
        /// Compared by reference each Update; switching either input, including connecting or
        /// disconnecting Depth, makes the refine pass run with _HistoryValid 0 on that frame.
        /// </summary>
        private RenderTexture lastGuide;
        private RenderTexture lastDepth;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            depthNormalData = new DepthNormalModuleData()
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            // Applying right away keeps the reactive properties and ports in step with the new
            // data.
            ApplyDataToState(depthNormalData);
            return depthNormalData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // A type mismatch returns false and leaves the existing state unchanged.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out DepthNormalModuleData data))
                return false;
            depthNormalData = data;
            ApplyDataToState(depthNormalData);
            moduleData = depthNormalData;
            return true;
        }

        private void ApplyDataToState(DepthNormalModuleData value)
        {
            // Each value is clamped, then strength, near and far are copied to their ports so the
            // exposed fields match the sliders.
            currentTemporal.Value = Mathf.Clamp(value.temporal, TemporalMin, TemporalMax);
            currentEdge.Value = Mathf.Clamp(value.edge, EdgeMin, EdgeMax);
            currentStrength.Value = Mathf.Clamp(value.strength, StrengthMin, StrengthMax);
            currentNear.Value = Mathf.Clamp(value.near, PlacementMin, PlacementMax);
            currentFar.Value = Mathf.Clamp(value.far, PlacementMin, PlacementMax);
            strengthInput.Value = currentStrength.Value;
            nearInput.Value = currentNear.Value;
            farInput.Value = currentFar.Value;
        }

        protected override void SetupEvent()
        {
            // A missing shader is logged and leaves material null; Update then renders nothing,
            // while the bindings below still run.
            Shader shader = Resources.Load<Shader>("SRDepthNormal");
            if (shader == null)
            {
                Debug.LogError("[DepthNormal] Resources/SRDepthNormal shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            ClampedFloatBinding.Bind(this, strengthInput, currentStrength, StrengthMin, StrengthMax);
            ClampedFloatBinding.Bind(this, nearInput, currentNear, PlacementMin, PlacementMax);
            ClampedFloatBinding.Bind(this, farInput, currentFar, PlacementMin, PlacementMax);
        }

        private void Update()
        {
            // Without a material there is no rendering and no change to the outputs or the
            // history.
            if (material == null) return;
            RenderTexture guide = textureInput.Value;
            RenderTexture depth = depthInput.Value;
            // ガイド = In が無ければ Depth をガイドにする
            RenderTexture source = guide != null ? guide : depth;
            // Reached only when both In and Depth are empty; ClearOutputs also invalidates the
            // history.
            if (source == null)
            {
                // 入力未接続 → 出力なし
                ClearOutputs();
                return;
            }

            // 出力はソースの解像度
            EnsureOutputs(source.width, source.height);

            // The comparison runs before the new references are stored, so a change is caught on
            // the first frame it happens.
            if (guide != lastGuide || depth != lastDepth)
            {
                historyValid = false;
            }
            lastGuide = guide;
            lastDepth = depth;

            // Depth 未接続ならソース自身を疑似深度として使う
            Vector2 depthTexel = depth != null
                ? new Vector2(1f / Mathf.Max(depth.width, 1), 1f / Mathf.Max(depth.height, 1))
                : new Vector2(PseudoDepthTexelScale / Mathf.Max(source.width, 1), PseudoDepthTexelScale / Mathf.Max(source.height, 1));
            // Without Depth, the source itself is bound as _DepthTex and _UseDepth is set to 0.
            material.SetTexture(DepthTexId, depth != null ? (Texture)depth : (Texture)source);
            material.SetFloat(UseDepthId, depth != null ? 1f : 0f);
            // refinedDepthTexture still holds last frame's result here and is bound as history
            // before it is overwritten below.
            material.SetTexture(HistoryTexId, refinedDepthTexture);
            material.SetFloat(HistoryValidId, historyValid ? 1f : 0f);
            material.SetFloat(TemporalId, currentTemporal.Value);
            float edge = currentEdge.Value;
            // Edge is squared and scaled: edge 0.5 gives 0.25 × 120 = 30 and edge 1 gives 120, so
            // low slider values change sharpness more gently.
            material.SetFloat(EdgeSharpnessId, edge * edge * EdgeSharpnessScale);
            material.SetFloat(NormalStrengthId, currentStrength.Value);
            material.SetVector(SrcTexelId, depthTexel);
            material.SetFloat(NearId, currentNear.Value);
            material.SetFloat(FarId, currentFar.Value);

            // 復元深度を一時テクスチャに描き、次フレームの履歴として残す
            // 法線と距離配置は同じ復元深度を共有する
            RenderTexture refined = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.RFloat);
            // The refine pass writes to a separate temporary target because it reads
            // refinedDepthTexture as history; only after the pass is the result copied over the
            // history. The finally block returns the temporary to Unity's pool even if a Blit
            // throws.
            try
            {
                Graphics.Blit(source, refined, material, RefinePass);
                Graphics.Blit(refined, refinedDepthTexture);
            }
            finally
            {
                RenderTexture.ReleaseTemporary(refined);
            }

            // Normals and placed depth both come from this frame's refined depth, so they match
            // each other and the history kept for the next frame.
            Graphics.Blit(refinedDepthTexture, normalTexture, material, NormalPass);
            Graphics.Blit(refinedDepthTexture, placedDepthTexture, material, PlacementPass);

            // Set only after a full render, so the next frame may blend with history unless a
            // source change, reallocation or clear resets the flag first.
            historyValid = true;
        }

        private void EnsureOutputs(int width, int height)
        {
            // Only normalTexture is checked, since all three targets are created and released
            // together; a change from 1920x1080 to 1280x720 rebuilds all three and drops the
            // history.
            if (normalTexture != null && normalTexture.width == width && normalTexture.height == height) return;
            ReleaseOutputs();

            // Normals use half-float ARGB; both depth targets use single-channel RFloat.
            normalTexture = CreateTexture(width, height, RenderTextureFormat.ARGBHalf, "DepthNormal Normal");
            refinedDepthTexture = CreateTexture(width, height, RenderTextureFormat.RFloat, "DepthNormal History");
            placedDepthTexture = CreateTexture(width, height, RenderTextureFormat.RFloat, "DepthNormal Depth");
            historyValid = false;

            // Clearing and publishing happen only when new targets are made; downstream nodes
            // receive the placed depth, not the refined history texture.
            ClearOutputs();
            normalOutput.OnNext(normalTexture);
            depthOutput.OnNext(placedDepthTexture);
        }

        private static RenderTexture CreateTexture(int width, int height, RenderTextureFormat format, string name)
        {
            // No depth buffer is requested; filtering and wrap mode are set before Create
            // allocates the GPU memory.
            RenderTexture texture = new RenderTexture(width, height, 0, format)
            {
                name = name
            };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Create();
            return texture;
        }

        private void ClearOutputs()
        {
            // 法線はニュートラル (0.5, 0.5, 1) で埋め、深度と履歴はリセットする
            ClearTexture(normalTexture, new Color(0.5f, 0.5f, 1f, 1f));
            // Clearing the history also resets historyValid, so a reconnected input starts without
            // blending against the old depth.
            ClearTexture(refinedDepthTexture, Color.black);
            ClearTexture(placedDepthTexture, Color.black);
            historyValid = false;
        }

        private static void ClearTexture(RenderTexture texture, Color color)
        {
            if (texture == null) return;
            // The active render target is saved and restored around GL.Clear, so the caller's
            // bound target is unchanged.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = texture;
            GL.Clear(true, true, color);
            RenderTexture.active = previous;
        }

        private void ReleaseOutputs()
        {
            ReleaseTexture(ref normalTexture);
            ReleaseTexture(ref refinedDepthTexture);
            ReleaseTexture(ref placedDepthTexture);
        }

        private void ReleaseTexture(ref RenderTexture texture)
        {
            // Passed by ref so the field itself becomes null, which the null checks in
            // EnsureOutputs and ClearTexture rely on.
            if (texture == null) return;
            texture.Release();
            UnityEngine.Object.Destroy(texture);
            texture = null;
        }

        public override void InitCustomUI()
        {
            VisualElement container = new VisualElement();

            AddMidiSlider(container, "Temporal", currentTemporal, TemporalMin, TemporalMax, "temporal");
            AddMidiSlider(container, "Edge", currentEdge, EdgeMin, EdgeMax, "edge");
            AddMidiSlider(container, "Strength", currentStrength, StrengthMin, StrengthMax, "strength");
            AddMidiSlider(container, "Near", currentNear, PlacementMin, PlacementMax, "near");
            AddMidiSlider(container, "Far", currentFar, PlacementMin, PlacementMax, "far");

            // プレビューは法線の G-Buffer
            container.Add(ModuleUIHelper.CreateTexturePreview(() => normalTexture));

            // The preview added above reads normalTexture through a lambda at each call, so it
            // follows reallocations made by EnsureOutputs.
            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            // No-op before any data exists; otherwise it re-clamps and re-applies the stored
            // values, overwriting live edits not yet written back by GetDerivedModuleData.
            if (depthNormalData == null) return;
            ApplyDataToState(depthNormalData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be a DepthNormalModuleData or the cast throws; the field is re-pointed to md
            // and filled from the live properties.
            depthNormalData = (DepthNormalModuleData)md;
            depthNormalData.temporal = currentTemporal.Value;
            depthNormalData.edge = currentEdge.Value;
            depthNormalData.strength = currentStrength.Value;
            depthNormalData.near = currentNear.Value;
            depthNormalData.far = currentFar.Value;
            return depthNormalData;
        }

        protected override void OnModuleDestroy()
        {
            // The GPU targets and the material are destroyed first, then each input port is
            // disposed.
            ReleaseOutputs();
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
            textureInput.Dispose();
            depthInput.Dispose();
            strengthInput.Dispose();
            nearInput.Dispose();
            farInput.Dispose();
        }
    }
}
