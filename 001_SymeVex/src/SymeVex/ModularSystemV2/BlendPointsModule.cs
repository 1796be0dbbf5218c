/*
 * Produces a point cloud that mixes two input clouds, either by interpolating every attribute or
 * by choosing per point which source to copy. Serialized settings flow into the mode, T and Seed
 * wrappers through ApplyDataToWrappers on load, setup and refresh, and flow back out through
 * GetDerivedModuleData on save. SetupEvent publishes one reusable output cloud once. Update then
 * rewrites that same instance in place, and LateUpdate renders it into the node preview
 * afterwards.
 */
using System;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "BlendPoints", "Morph/mix two point clouds", 34, "BlendPoints")]
    public class BlendPointsModule : Module
    {
        /// <summary>
        /// Stored as an int in the data and clamped to 0..1 on load, so only these two members can
        /// ever be selected.
        /// </summary>
        public enum BlendMode
        {
            Lerp,
            RandomPick,
        }

        // ─────────────────────────────────────────────
        // Ports
        // ─────────────────────────────────────────────
        [InputPort("A", "Points A", 0)]
        public PointCloudInput pointsAInput = new PointCloudInput();

        [InputPort("B", "Points B", 1)]
        public PointCloudInput pointsBInput = new PointCloudInput();

        [InputPort("T", "Blend", 2)]
        public FloatInput tInput = new FloatInput(true);

        [InputPort("Seed", "Seed", 3)]
        public IntInput seedInput = new IntInput(true);

        [OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        public ReactiveProperty<BlendMode> currentMode = new ReactiveProperty<BlendMode>(BlendMode.Lerp);

        [Serializable]
        public class BlendPointsModuleData : PolymorphicModuleData
        {
            public int mode;
            public float t = 0.5f;
            public int seed = 1;
        }

        [SerializeField] private BlendPointsModuleData blendData;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            blendData = new BlendPointsModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return blendData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<BlendPointsModuleData>(baseData, rawJson, out var md))
            {
                blendData = md;
                // Points the base field and the typed field at the same object before the wrappers
                // are filled from it.
                moduleData = blendData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            pointsOutput.OnNext(output); // empty until sources arrive
        }

        private void ApplyDataToWrappers()
        {
            if (blendData == null) return;
            // An out-of-range stored mode is clamped, not rejected: 5 becomes RandomPick and -2
            // becomes Lerp.
            currentMode.Value = (BlendMode)Mathf.Clamp(blendData.mode, 0, 1);
            tInput.Value = blendData.t;
            seedInput.Value = blendData.seed;
        }

        /// <summary>
        /// Published once in SetupEvent and never replaced; Update only resizes and overwrites it,
        /// so consumers holding the reference see each new result.
        /// </summary>
        private readonly PointCloud output = new PointCloud();

        // Deterministic per-index hash (no System.Random allocation)
        private static float Hash01(int i, int seed)
        {
            // The multiplies are allowed to wrap, and the result depends only on i and seed, so it
            // repeats identically on every frame.
            unchecked
            {
                int h = i * 374761393 + seed * 668265263;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                // Keeps the low 24 bits and divides by their maximum, giving a value from 0 to 1
                // inclusive.
                return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
            }
        }

        private void Update()
        {
            PointCloud a = pointsAInput.Value;
            PointCloud b = pointsBInput.Value;
            bool aNone = a == null || a.Count == 0;
            bool bNone = b == null || b.Count == 0;

            // A null or zero-length source counts as absent. With both absent the output is
            // emptied; with only one absent, T and the mode play no part.
            if (aNone && bNone) { output.Count = 0; return; }
            if (aNone) { output.CopyFrom(b); return; }   // pass the other source through
            if (bNone) { output.CopyFrom(a); return; }

            // T outside 0..1 is clamped, so 1.4 acts as fully B and -0.3 as fully A.
            float t = Mathf.Clamp01(tInput.Value);
            int seed = seedInput.Value;
            BlendMode mode = currentMode.Value;

            int n = Mathf.Max(a.Count, b.Count);   // longest wins
            // Grows the output buffers to hold n points before the loop writes indices 0..n-1.
            output.EnsureCapacity(n);

            for (int i = 0; i < n; i++)
            {
                // Resample both clouds to the output length by normalized index.
                float u = n > 1 ? i / (float)(n - 1) : 0f;
                // Example: A has 3 points and B has 5, so n is 5; at i = 3, u = 0.75, so ai =
                // round(1.5) = 2 and bi = 3. The clamp keeps each index inside its own cloud.
                int ai = Mathf.Clamp(Mathf.RoundToInt(u * (a.Count - 1)), 0, a.Count - 1);
                int bi = Mathf.Clamp(Mathf.RoundToInt(u * (b.Count - 1)), 0, b.Count - 1);

                if (mode == BlendMode.RandomPick)
                {
                    // t is the probability of taking B for this point (stable, seeded).
                    bool takeB = Hash01(i, seed) < t;
                    // With t = 0 the test is never true, so every point comes from A. Because the
                    // hash ignores time, each index keeps its source until i, seed or t changes.
                    int idx = takeB ? bi : ai;
                    PointCloud src = takeB ? b : a;
                    output.Positions[i] = src.Positions[idx];
                    output.Rotations[i] = src.Rotations[idx];
                    output.Scales[i] = src.Scales[idx];
                    output.Colors[i] = src.Colors[idx];
                    output.TimeOffset[i] = src.TimeOffset[idx];
                    output.Weight[i] = src.KeyAt(idx);
                }
                else
                {
                    output.Positions[i] = Vector3.Lerp(a.Positions[ai], b.Positions[bi], t);
                    // Per-axis angle lerp in Euler space.
                    Vector3 ra = a.Rotations[ai], rb = b.Rotations[bi];
                    // LerpAngle takes the short way around each axis, so blending 350 and 10
                    // degrees passes through 0 rather than sweeping through 180.
                    output.Rotations[i] = new Vector3(
                        Mathf.LerpAngle(ra.x, rb.x, t),
                        Mathf.LerpAngle(ra.y, rb.y, t),
                        Mathf.LerpAngle(ra.z, rb.z, t));
                    output.Scales[i] = Vector3.Lerp(a.Scales[ai], b.Scales[bi], t);
                    output.Colors[i] = Vector4.Lerp(a.Colors[ai], b.Colors[bi], t);
                    output.TimeOffset[i] = Mathf.Lerp(a.TimeOffset[ai], b.TimeOffset[bi], t);
                    output.Weight[i] = Mathf.Lerp(a.KeyAt(ai), b.KeyAt(bi), t);
                }
            }
            // The blended cloud carries weights when either source does.
            output.HasWeight = a.HasWeight || b.HasWeight;
            // Count is set only after every slot below n has been written.
            output.Count = n;
        }

        public override void InitCustomUI()
        {
            // The dropdown is bound to currentMode, so a change made in the UI takes effect on the
            // next Update.
            GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentMode, this));
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private UnityEngine.UIElements.VisualElement previewContainer;
        private MiniPreviewRenderer preview;

        private void LateUpdate()
        {
            // Nothing is drawn until InitCustomUI has built the container, or while NodePreviewUI
            // says not to tick. The renderer is created on the first tick and reused after that.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            (preview ??= new MiniPreviewRenderer()).RenderPoints(output, 0.3f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast assumes md is a BlendPointsModuleData; any other type throws.
            blendData = (BlendPointsModuleData)md;
            blendData.mode = (int)currentMode.Value;
            blendData.t = tInput.Value;
            blendData.seed = seedInput.Value;
            return blendData;
        }

        protected override void OnModuleDestroy()
        {
            // preview stays null if the node never ticked, hence the null-conditional.
            preview?.Dispose();
        }
    }
}
