/*
 * Runs a per-point spring simulation so that an output point cloud trails its source. Each point
 * is pulled toward its source position and damped. On a kick trigger, each point is also pushed
 * once along a fixed pseudo-random direction of its own. The state lives in position and velocity
 * arrays that reset whenever the source point count changes, and all other attributes are copied
 * from the source every frame. SetupEvent subscribes the trigger and publishes the single output
 * cloud. Update advances the simulation, and LateUpdate draws the mini preview.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// PointCloud にバネ物理を加える行動ノード。
    /// 各点はソース位置へバネで追従し、キックで点ごとに決まった方向へ跳ねてから戻る。
    /// 位置は保持型の状態を持つ（トポロジーは不変）。
    /// 速度に応じて Z スケールを伸ばす（ジェリー的な伸び）。強度 0 で伸びなし。
    /// </summary>
    [NodeCategory("3D", "SpringPoints", "Spring physics follow (behavior)", 20, "SpringPoints")]
    public class SpringPointsModule : Module
    {
        [SymeVex.UIToolkit.InputPort("Points", "PointCloud", 0)]
        public PointCloudInput pointsInput = new PointCloudInput();
        [SymeVex.UIToolkit.InputPort("Stiff", "Stiffness", 1)]
        public FloatInput stiffnessInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Damp", "Damping", 2)]
        public FloatInput dampingInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Kick", "Kick Trigger", 3)]
        public TriggerInput kickTrigger = new TriggerInput();
        [SymeVex.UIToolkit.InputPort("Force", "Kick Force", 4)]
        public FloatInput kickForceInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Stretch", "Velocity Stretch", 5)]
        public FloatInput stretchInput = new FloatInput(true);
        [SymeVex.UIToolkit.OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        [System.Serializable]
        public class SpringPointsModuleData : PolymorphicModuleData
        {
            public float stiffness = 60f;
            public float damping = 6f;
            public float kickForce = 3f;
            public float stretch;
        }

        [SerializeField] SpringPointsModuleData springData;

        readonly PointCloud output = new PointCloud();
        /// <summary>
        /// Simulation state indexed like the source points. The arrays only grow, and only the
        /// first simCount entries are live.
        /// </summary>
        Vector3[] positions = System.Array.Empty<Vector3>();
        Vector3[] velocities = System.Array.Empty<Vector3>();
        int simCount;
        /// <summary>
        /// Set by the trigger subscription and consumed by the next Update, so several triggers
        /// within one frame give a single kick.
        /// </summary>
        bool kickPending;

        VisualElement previewContainer;
        MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            springData = new SpringPointsModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return springData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out SpringPointsModuleData d))
            {
                springData = d;
                moduleData = springData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            kickTrigger.OnTriggerChanged.Subscribe(_ => kickPending = true).AddTo(this);
            ApplyDataToWrappers();
            pointsOutput.OnNext(output);
        }

        void ApplyDataToWrappers()
        {
            if (springData == null) return;
            stiffnessInput.Value = springData.stiffness;
            dampingInput.Value = springData.damping;
            kickForceInput.Value = springData.kickForce;
            stretchInput.Value = springData.stretch;
        }

        /// <summary>決定論的な方向（時間シードを使わず再現性を保つ）。</summary>
        static Vector3 HashDir(int i)
        {
            unchecked
            {
                // The index is hashed, so each point gets the same kick direction every time.
                uint s = (uint)i * 374761393u + 668265263u;
                s = (s ^ (s >> 13)) * 1274126177u;
                s = s ^ (s >> 16);
                // The low 16 bits pick an angle around Z, and the high 16 bits pick a z value in
                // -1..1. Scaling the XY part by sqrt(1 - z²) makes the result a unit vector.
                float a = (s & 0xFFFF) / 65535f * Mathf.PI * 2f;
                float b = ((s >> 16) & 0xFFFF) / 65535f * 2f - 1f;
                float r = Mathf.Sqrt(Mathf.Max(0f, 1f - b * b));
                return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, b);
            }
        }

        void Update()
        {
            PointCloud src = pointsInput.Value;
            // Zeroing simCount here makes the next non-empty input restart from its source
            // positions.
            if (src == null || src.Count == 0) { output.Count = 0; simCount = 0; return; }

            // Any change in point count snaps every point to its source and zeroes the velocities,
            // so the simulation restarts at rest.
            if (simCount != src.Count)
            {
                if (positions.Length < src.Count)
                {
                    System.Array.Resize(ref positions, src.Count);
                    System.Array.Resize(ref velocities, src.Count);
                }
                for (int i = 0; i < src.Count; i++) { positions[i] = src.Positions[i]; velocities[i] = Vector3.zero; }
                simCount = src.Count;
            }

            // Frame time is capped at 0.05 s. A 0.2 s hitch is therefore integrated as a single
            // 0.05 s step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float stretch = Mathf.Max(0f, stretchInput.Value);
            float stiff = Mathf.Max(0f, stiffnessInput.Value);
            // Damping is exponential per frame. Damping 6 at dt = 1/60 keeps exp(-0.1), about
            // 0.905, of the velocity.
            float decay = Mathf.Exp(-Mathf.Max(0f, dampingInput.Value) * dt);
            // The kick is read and the flag cleared in the same frame, so the kick lasts exactly
            // one Update.
            float kick = kickPending ? Mathf.Max(0f, kickForceInput.Value) : 0f;
            kickPending = false;

            // All source attributes are copied first. The positions, and with stretch also the
            // rotations and scales, are then overwritten.
            output.CopyFrom(src);
            for (int i = 0; i < simCount; i++)
            {
                Vector3 target = src.Positions[i];
                Vector3 v = velocities[i];
                // This is semi-implicit Euler. The velocity takes the spring pull, the kick
                // impulse and the damping before the position advances with the new velocity.
                v += (target - positions[i]) * (stiff * dt);
                if (kick > 0f) v += HashDir(i) * kick;
                v *= decay;
                positions[i] += v * dt;
                velocities[i] = v;

                output.Positions[i] = positions[i];
                if (stretch > 0f)
                {
                    float sp = v.magnitude;
                    // Below a speed of 0.05 the source rotation and scale are kept, which avoids
                    // taking a look direction from a near-zero vector.
                    if (sp > 0.05f)
                    {
                        // The point is turned to face its velocity, stored as Euler degrees.
                        output.Rotations[i] = Quaternion.LookRotation(v / sp).eulerAngles;
                        Vector3 s = output.Scales[i];
                        // The Z scale grows with speed. For example, speed 2 with stretch 0.5
                        // doubles it.
                        s.z *= 1f + sp * stretch;
                        output.Scales[i] = s;
                    }
                }
            }
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        void LateUpdate()
        {
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            // This runs after Update, so the preview shows this frame's simulated positions.
            preview.RenderPoints(output, 0.3f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            springData = (SpringPointsModuleData)md;
            springData.stiffness = stiffnessInput.Value;
            springData.damping = dampingInput.Value;
            springData.kickForce = kickForceInput.Value;
            springData.stretch = stretchInput.Value;
            return springData;
        }

        protected override void OnModuleDestroy() { preview?.Dispose(); }
    }
}
