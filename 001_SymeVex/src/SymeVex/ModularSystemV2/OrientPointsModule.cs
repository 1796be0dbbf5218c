/*
 * Sets per-point rotations on an incoming point cloud each frame, using one of five modes chosen
 * from a dropdown bound to currentMode. In Set and Add, X, Y and Z are Euler angles. FaceCenter2D
 * reads X and Y as a center point and Z as an added offset, while AlongOrder2D and RandomZ use
 * only Z as an offset, and RandomZ also feeds Seed into a deterministic hash. SetupEvent publishes
 * one owned output cloud once, Update rewrites it in place, and LateUpdate draws it into an
 * optional preview. The mode is saved as an int with the inputs and clamped back into the enum on
 * load.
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

    [UIToolkit.NodeCategory("3D", "OrientPoints", "Per-point orientation control", 33, "OrientPoints", false, null)]
    public class OrientPointsModule : Module
    {
        /// <summary>
        /// Saved data stores each member's index, so reordering or inserting members changes what
        /// existing saves select.
        /// </summary>
        public enum OrientMode { Set, Add, FaceCenter2D, AlongOrder2D, RandomZ }

        /// <summary>
        /// Persisted settings, shared with the base moduleData once loaded.
        /// </summary>
        [SerializeField]
        private OrientPointsModuleData orientData;
        
        // ----------------------------- ReactiveProperty ------------------------
        public ReactiveProperty<OrientMode> currentMode = new ReactiveProperty<OrientMode>(OrientMode.Set);

        // ----------------------------- Input Ports ------------------------

        [UIToolkit.InputPort("Points", "PointCloud", 0)]
        public PointCloudInput pointsInput = new PointCloudInput();
        [UIToolkit.InputPort("X", "Euler X / Center X", 1)]
        public FloatInput xInput = new FloatInput(true);
        [UIToolkit.InputPort("Y", "Euler Y / Center Y", 2)]
        public FloatInput yInput = new FloatInput(true);
        [UIToolkit.InputPort("Z", "Euler Z", 3)]
        public FloatInput zInput = new FloatInput(true);
        [UIToolkit.InputPort("Seed", "Seed", 4)]
        public IntInput seedInput = new IntInput(true);


        // ----------------------------- Output Ports ------------------------
        [UIToolkit.OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        // ----------------------------- Private Variables ------------------------
        private readonly Render3D.PointCloud output = new Render3D.PointCloud();
        // ------------------------------ Init and Save Module ------------------------

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A fresh node starts in mode 0 (Set) with seed 1.
            orientData = new OrientPointsModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return orientData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On success both data fields take the loaded object and the inputs and mode are
            // refreshed. On failure nothing changes.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out OrientPointsModuleData data))
            {
                orientData = data;
                moduleData = orientData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            pointsOutput.OnNext(output); // 空でもポートを乗っ取り #CONTRACT
        }

        private void ApplyDataToWrappers()
        {
            if (orientData == null) return;

            // The five members give indices 0..4, so a saved value outside that range becomes Set
            // or RandomZ instead of an undefined enum value.
            currentMode.Value = (OrientMode)Mathf.Clamp(orientData.mode, 0, 4);
            xInput.Value = orientData.x;
            yInput.Value = orientData.y;
            zInput.Value = orientData.z;
            seedInput.Value = orientData.seed;
        }

        // ------------------------------ Update Functions ------------------------

        private static float Hash01(int i, int seed)
        {
            // 整数ハッシュの下位24bitを 0..1 に写す
            unchecked
            {
                // unchecked lets the multiplications wrap instead of throwing in a checked
                // context. The same (i, seed) always gives the same value, so RandomZ angles stay
                // fixed across frames and change only with Seed.
                uint h = (uint)(i * 374761393 + seed * 668265263);
                // XOR with right-shifted copies mixes high bits into the low bits that the result
                // keeps.
                h = (h ^ (h >> 13)) * 1274126177u;
                h = (h ^ (h >> 16));
                // Dividing by 2^24 - 1 makes both 0 and 1 reachable.
                return (h & 0xFFFFFF) / 16777215f;
            }
        }

        private void Update()
        {
            var input = pointsInput.Value;
            // A missing or empty input sets the output count to zero rather than keeping the old
            // rotations.
            if (input == null || input.Count == 0)
            {
                output.Count = 0;
                return;
            }

            // Rotations below are written into output only; mode Add reads the rotations that
            // output holds after this call.
            output.CopyFrom(input);
            float x = xInput.Value, y = yInput.Value, z = zInput.Value;
            int seed = seedInput.Value;
            // n is at least 1 here, which the modulo in AlongOrder2D depends on.
            int n = output.Count;

            switch (currentMode.Value)
            {
                case OrientMode.Set:
                    // Set ignores the incoming rotations and gives every point the same Euler
                    // angles.
                    for (int i = 0; i < n; i++)
                        output.Rotations[i] = new Vector3(x, y, z);
                    break;

                case OrientMode.Add:
                    // Add keeps each incoming rotation. For example, (0, 0, 30) plus Z 15 becomes
                    // (0, 0, 45).
                    for (int i = 0; i < n; i++)
                        output.Rotations[i] += new Vector3(x, y, z);
                    break;

                case OrientMode.FaceCenter2D:
                    // Z軸回転のみで (x,y) 中心からの放射方向へ向ける
                    for (int i = 0; i < n; i++)
                    {
                        // For a point at (1, 1) with center (0, 0), Atan2 gives 45°, and Z is then
                        // added. X and Y rotations are reset to zero.
                        float dx = output.Positions[i].x - x;
                        float angle = Mathf.Atan2(output.Positions[i].y - y, dx) * Mathf.Rad2Deg;
                        output.Rotations[i] = new Vector3(0f, 0f, angle + z);
                    }
                    break;

                case OrientMode.AlongOrder2D:
                    // 次のインデックスへ向ける(Z回転のみ)
                    for (int i = 0; i < n; i++)
                    {
                        // The wrap makes the last point face the first. With a single point the
                        // direction is zero and Atan2(0, 0) is 0, so the rotation is just Z.
                        int next = (i + 1) % n;
                        Vector3 dir = output.Positions[next] - output.Positions[i];
                        // The angle is in degrees, like the other modes, measured from +X toward
                        // +Y.
                        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                        output.Rotations[i] = new Vector3(0f, 0f, angle + z);
                    }
                    break;

                // A hash in 0..1 scales to 0..360 degrees per point, and Z is added as a shared
                // offset.
                case OrientMode.RandomZ:
                    // Z回転のみランダム(2DはZ軸のみ)
                    for (int i = 0; i < n; i++)
                        output.Rotations[i] = new Vector3(0f, 0f, Hash01(i, seed) * 360f + z);
                    break;
            }
        }

        // ------------------------------ Preview ------------------------

        public override void InitCustomUI()
        {
            // The dropdown is bound to currentMode, and Update reads currentMode.Value each frame,
            // so a change takes effect on the next frame.
            GeneratedNode.AddContent(UIToolkit.ModuleUIHelper.CreateEnumDropdown<OrientMode>(currentMode, this));
            previewContainer = Render3D.NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private VisualElement previewContainer;
        private Render3D.MiniPreviewRenderer preview;

        /// <summary>
        /// Unity runs LateUpdate after every Update, so the preview shows the rotations written
        /// this frame. It runs only when a container exists and ShouldTick allows it.
        /// </summary>
        private void LateUpdate()
        {
            if (previewContainer == null || !Render3D.NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new Render3D.MiniPreviewRenderer();
            preview.RenderPoints(output, 0.3f);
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
            orientData = (OrientPointsModuleData)md;

            // The enum is stored as its index, matching the clamp on load.
            orientData.mode = (int)currentMode.Value;
            orientData.x = xInput.Value;
            orientData.y = yInput.Value;
            orientData.z = zInput.Value;
            orientData.seed = seedInput.Value;
            return orientData;
        }

        // Module data class for persistence
        [Serializable]
        public class OrientPointsModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Index into OrientMode; 0 is Set.
            /// </summary>
            public int mode = 0;
            public float x = 0, y = 0, z = 0;
            public int seed = 1;
        }
    }
}
