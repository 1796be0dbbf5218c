/*
 * Turns each incoming blob into one point of a shared PointCloud. Update rebuilds the cloud only
 * when the blob data's Version moves or the scale parameter changes. The scale is kept in step
 * across three places: the saved data, the Scale port and currentScale, each clamped to 0..10.
 * SetupEvent wires the port and the property to each other, applies the stored data and publishes
 * the cloud object once; later rebuilds fill that same object in place.
 */
using System;
using SymeVex.UIToolkit;
using SymeVex.Render3D;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// Converts the blob centers into a PointCloud — one point per blob.
    /// center.x / center.y are mapped into a -10..10 world box; y is divided by the
    /// frame's aspect ratio.
    [NodeCategory("Blob", "Blob To Points", "Blob centers → PointCloud", 3, "BlobToPoints")]
    public class BlobToPointsModule : Module
    {
        /// <summary>
        /// Width of the world box the 0..1 blob coordinates are spread over, so 0 maps to -10 and 1
        /// maps to +10.
        /// </summary>
        private const float PointCloudWorldSize = 20f;

        [Serializable]
        public class BlobToPointsModuleData : PolymorphicModuleData
        {
            public float scale = 1f;
        }

        [SerializeField] private BlobToPointsModuleData pointsData;

        #region port

        [InputPort("Blobs", "Blobs", 0)]
        public BlobInput blobsInput = new BlobInput();

        [InputPort("Scale", "Scale", 1)]
        public FloatInput scaleInput = new FloatInput(true);

        [OutputPort("PointCloud", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        #endregion

        #region Parameter

        /// Multiplier on every point's size, 0..10.
        public readonly ReactiveProperty<float> currentScale = new ReactiveProperty<float>(1f);

        #endregion

        /// <summary>
        /// Single cloud instance filled in place by Rebuild; its Count marks how many leading
        /// entries are valid.
        /// </summary>
        private readonly PointCloud points = new PointCloud();
        /// <summary>
        /// Version of the BlobData last turned into points, compared in Update to skip unchanged
        /// frames.
        /// </summary>
        private int builtVersion = -1;
        /// <summary>
        /// Set when the scale changes so Update rebuilds even if the blob Version is unchanged;
        /// starts true so the first data is built.
        /// </summary>
        private bool rebuildRequested = true;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            pointsData = new BlobToPointsModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(pointsData);
            return pointsData;
        }

        /// <summary>
        /// A mismatched data type returns false and leaves the current data untouched; otherwise
        /// the stored scale goes through the Apply clamp.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<BlobToPointsModuleData>(baseData, rawJson, out var resolved))
                return false;

            pointsData = resolved;
            Apply(pointsData);
            moduleData = pointsData;
            return true;
        }

        /// <summary>
        /// Clamps the stored scale into 0..10, so a saved 14 becomes 10, and mirrors it onto the
        /// Scale port.
        /// </summary>
        private void Apply(BlobToPointsModuleData value)
        {
            currentScale.Value = Mathf.Clamp(value.scale, 0f, 10f);
            scaleInput.Value = currentScale.Value;
        }

        protected override void SetupEvent()
        {
            blobsInput.OnDisconnect.Subscribe(_ =>
            {
                points.Count = 0;
                builtVersion = -1;
            }).AddTo(this);

            // Port values are clamped before they reach currentScale, and the port is rewritten
            // only when clamping changed the value.
            scaleInput.OnFloatChanged.Subscribe(value =>
            {
                float clamped = Mathf.Clamp(value, 0f, 10f);
                currentScale.Value = clamped;
                if (!Mathf.Approximately(clamped, value)) scaleInput.Value = clamped;
            }).AddTo(this);

            currentScale.Subscribe(value =>
            {
                float clamped = Mathf.Clamp(value, 0f, 10f);
                // An out-of-range write is replaced by its clamped value and this pass returns;
                // the notification for the clamped value then syncs the port and flags the
                // rebuild.
                if (!Mathf.Approximately(clamped, value)) { currentScale.Value = clamped; return; }
                scaleInput.Value = value;
                rebuildRequested = true;
            }).AddTo(this);

            Apply(pointsData);
            // Published once; downstream modules see later rebuilds through this same instance.
            pointsOutput.OnNext(points);
        }

        private void Update()
        {
            BlobData blobs = blobsInput.Value;
            // With no blob data the cloud is emptied and builtVersion forgotten, so the same data
            // coming back with an unchanged version is built again.
            if (blobs == null) { points.Count = 0; builtVersion = -1; return; }
            // Unchanged measurements still need a rebuild if a module parameter changed
            if (!rebuildRequested && blobs.Version == builtVersion) return;
            rebuildRequested = false;
            builtVersion = blobs.Version;
            Rebuild(blobs);
        }

        private void Rebuild(BlobData blobs)
        {
            // Capacity stays at least one even with no blobs; in that case the loop writes nothing
            // and Count becomes 0.
            points.EnsureCapacity(Mathf.Max(1, blobs.Count));
            // Width over height, with height floored at 1 and the ratio at 0.01, so no division
            // here or below can hit zero.
            float frameAspect = Mathf.Max(0.01f,
                (float)GlobalSettings.Instance.Global_x_width / Mathf.Max(1, GlobalSettings.Instance.Global_y_height));
            float scale = Mathf.Clamp(currentScale.Value, 0f, 10f);

            for (int i = 0; i < blobs.Count; i++)
            {
                BlobData.Blob b = blobs.Blobs[i];
                // With a 1920x1080 frame, center (0.75, 0.75) becomes (5, 2.8125, 0): 0.25 × 20 =
                // 5, and 5 / 1.78 on y.
                points.Positions[i] = new Vector3(
                    (b.center.x - 0.5f) * PointCloudWorldSize,
                    (b.center.y - 0.5f) * PointCloudWorldSize / frameAspect,
                    0f);
                points.Rotations[i] = Vector3.zero;
                // Each point is sized from the blob's height, times the scale parameter
                points.Scales[i] = Vector3.one * (b.size.y * PointCloudWorldSize * 0.5f * scale);
                points.Colors[i] = Vector4.one;
                points.TimeOffset[i] = 0f;
            }
            points.Count = blobs.Count;
        }

        public override void InitCustomUI()
        {
            VisualElement root = new VisualElement();
            Slider scaleSlider = ModuleUIHelper.CreateSlider(currentScale, this, 0f, 10f);
            scaleSlider.label = "Scale";
            root.Add(scaleSlider);
            // MIDI values are clamped to 0..1 and spread linearly over the scale range, so 0.25
            // gives 2.5.
            RegisterMidiControl("scale", v => currentScale.Value = Mathf.Lerp(0f, 10f, Mathf.Clamp01(v)), scaleSlider);

            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData() => Apply(pointsData);

        /// <summary>
        /// Copies the live scale into the data object before it is saved.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            pointsData = (BlobToPointsModuleData)md;
            pointsData.scale = currentScale.Value;
            return pointsData;
        }

        protected override void OnModuleDestroy()
        {
            blobsInput.Dispose();
            scaleInput.Dispose();
        }
    }
}
