/*
 * Generates a centered 3D grid of points as a point cloud source, rebuilding only when a count or
 * spacing input changes rather than every frame. SetupEvent connects the four input streams to
 * Rebuild, applies the saved values, and publishes the single owned cloud once; Rebuild then
 * refills that same instance. Per-axis counts are clamped to 1..256 and the total to
 * MaxTotalPoints, with a warning when the cap cuts the grid short. Update only redraws the
 * optional node preview.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lasp;
using SymeVex;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace SymeVex.ModularSystemV2
{
    //ノード名に一致させて自動生成されるModule

    [UIToolkit.NodeCategory("3D", "PointGrid", "Grid point cloud source", 11, "PointGrid", false, null)]
    public class PointGridModule : Module
    {
        /// <summary>
        /// Persisted settings, shared with the base moduleData once loaded.
        /// </summary>
        [SerializeField]
        private PointGridModuleData gridData;

        // ----------------------------- Const ------------------------
        // 総数クランプ: 生成側で点数の上限を固定する
        private const int MaxTotalPoints = 65536;

        // ----------------------------- Input Ports ------------------------

        [UIToolkit.InputPort("X", "CountX", 0)]
        public IntInput countXInput = new IntInput(true);
        [UIToolkit.InputPort("Y", "CountY", 1)]
        public IntInput countYInput = new IntInput(true);
        [UIToolkit.InputPort("Z", "CountZ", 2)]
        public IntInput countZInput = new IntInput(true);
        [UIToolkit.InputPort("Spacing", "Spacing", 3)]
        public FloatInput spacingInput = new FloatInput(true);


        // ----------------------------- Output Ports ------------------------
        [UIToolkit.OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        // ----------------------------- Private Variables ------------------------
        private readonly Render3D.PointCloud points = new Render3D.PointCloud();

        // ------------------------------ Init and Save Module ------------------------

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A fresh node uses the data class defaults, a 20×20×20 grid with spacing 1.5.
            gridData = new PointGridModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return gridData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On success both data fields take the loaded object and the inputs are updated, which
            // can in turn trigger Rebuild. On failure nothing changes.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out PointGridModuleData data))
            {
                gridData = data;
                moduleData = gridData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // CombineLatest waits until each of the four streams has emitted at least once. After
            // that it calls Rebuild with the latest values of all four whenever any one of them
            // changes.
            Observable.CombineLatest(
                    countXInput.OnIntChanged,
                    countYInput.OnIntChanged,
                    countZInput.OnIntChanged,
                    spacingInput.OnFloatChanged,
                    (x, y, z, s) => (x, y, z, s)
                )
                .Subscribe(p => Rebuild(p.x, p.y, p.z, p.s))
                .AddTo(this);

            // Running after the subscription means the values assigned here can reach Rebuild
            // through the change streams.
            ApplyDataToWrappers();
            // Published once; every later Rebuild changes this same instance.
            pointsOutput.OnNext(points);
        }

        private void ApplyDataToWrappers()
        {
            if (gridData == null) return;

            countXInput.Value = gridData.countX;
            countYInput.Value = gridData.countY;
            countZInput.Value = gridData.countZ;
            spacingInput.Value = gridData.spacing;
        }

        // ------------------------------ Update Functions ------------------------

        private void Rebuild(int cx, int cy, int cz, float spacing)
        {
            // Zero or negative counts still give one layer on that axis.
            cx = Mathf.Clamp(cx, 1, 256);
            cy = Mathf.Clamp(cy, 1, 256);
            cz = Mathf.Clamp(cz, 1, 256);
            // The product is computed as a long so the cap check compares the full requested
            // count.
            long total = (long)cx * cy * cz;
            if (total > MaxTotalPoints)
                Debug.LogWarning($"[PointGrid] {total} points exceeds cap, clamped to {MaxTotalPoints}");
            // Capacity is limited to the cap even when the request is larger.
            points.EnsureCapacity((int)Math.Min(total, MaxTotalPoints));

            // The origin centers the grid on zero. With 20 points and spacing 1.5, X runs from
            // -14.25 to 14.25.
            Vector3 origin = new Vector3(
                -(cx - 1) * spacing * 0.5f,
                -(cy - 1) * spacing * 0.5f,
                -(cz - 1) * spacing * 0.5f
            );

            int i = 0;
            // X varies fastest, then Y, then Z, and every loop stops at the cap. For example,
            // 256×256×256 fills only the z = 0 layer, because 256×256 is exactly 65536.
            for (int z = 0; z < cz && i < MaxTotalPoints; z++)
                for (int y = 0; y < cy && i < MaxTotalPoints; y++)
                    for (int x = 0; x < cx && i < MaxTotalPoints; x++, i++)
                    {
                        points.Positions[i] = origin + new Vector3(x * spacing, y * spacing, z * spacing);
                        // Each rebuilt point gets zero rotation, unit scale and white color, so
                        // nothing from an earlier grid survives.
                        points.Rotations[i] = Vector3.zero;
                        points.Scales[i] = Vector3.one;
                        points.Colors[i] = Vector4.one;
                    }
            // The count is the number of points actually written, which may be fewer than the
            // requested product.
            points.Count = i;
        }

        // ------------------------------ Preview ------------------------

        private VisualElement previewContainer;
        private Render3D.MiniPreviewRenderer preview;

        public override void InitCustomUI()
        {
            previewContainer = Render3D.NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        /// <summary>
        /// Only the preview runs per frame; the grid itself changes only through Rebuild.
        /// </summary>
        private void Update()
        {
            if (previewContainer == null || !Render3D.NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new Render3D.MiniPreviewRenderer();
            preview.RenderPoints(points, 0.3f);
            Render3D.NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        protected override void OnModuleDestroy()
        {
            // The null-conditional covers a preview that was never created.
            preview?.Dispose();
        }


        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws InvalidCastException for another data type, and the current input
            // values then overwrite the stored ones.
            gridData = (PointGridModuleData)md;

            gridData.countX = countXInput.Value;
            gridData.countY = countYInput.Value;
            gridData.countZ = countZInput.Value;
            gridData.spacing = spacingInput.Value;
            return gridData;
        }

        // Module data class for persistence
        [Serializable]
        public class PointGridModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// The defaults give 8000 points, well under the cap.
            /// </summary>
            public int countX = 20, countY = 20, countZ = 20;
            public float spacing = 1.5f;
        }
    }
}
