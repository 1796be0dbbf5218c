/*
 * Offsets every point of an incoming point cloud by a repeatable pseudo-random amount, and can
 * also scale each point, writing the result into one reused output cloud. The output object is
 * emitted once during setup, and Update then rewrites it in place every frame, so downstream
 * consumers keep the same reference. Amount, scale jitter and seed live in the serialized data
 * record. ApplyDataToWrappers pushes them into the input wrappers on load, setup and refresh, and
 * GetDerivedModuleData copies the wrapper values back for saving.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Render3D;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // Deterministic random offset per point, synthesized from index + seed.
    [NodeCategory("3D", "Jitter", "Deterministic random offset per point", 16, "Jitter")]
    public class JitterModule : Module
    {
        [SerializeField] JitterModuleData jitterData;

        [InputPort("Points", "PointCloud", 0)]
        public PointCloudInput pointsInput = new PointCloudInput();
        [InputPort("Amount", "Position Jitter", 1)]
        public FloatInput amountInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Scale±", "Scale Jitter", 2)]
        public FloatInput scaleJitterInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Seed", "Seed", 3)]
        public IntInput seedInput = new IntInput(isConnectionOptional: true);

        [OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        /// <summary>
        /// The single cloud handed downstream through pointsOutput; it is never replaced, only
        /// refilled.
        /// </summary>
        readonly PointCloud output = new PointCloud();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            jitterData = new JitterModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return jitterData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out JitterModuleData data))
            {
                jitterData = data;
                moduleData = jitterData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            pointsOutput.OnNext(output);
        }

        void ApplyDataToWrappers()
        {
            if (jitterData == null) return;
            amountInput.Value = jitterData.amount;
            scaleJitterInput.Value = jitterData.scaleJitter;
            seedInput.Value = jitterData.seed;
        }

        /// <summary>
        /// Mixes point index, seed and axis into an unsigned integer with unchecked wraparound, so
        /// the same triple always gives the same value. Masking keeps 24 bits, putting r in
        /// 0..16777215. Dividing by half of that and subtracting 1 maps 0 to -1 and 16777215 to 1.
        /// </summary>
        static float Hash(int i, int seed, int axis)
        {
            uint h = unchecked((uint)(i * 374761393 + seed * 668265263 + axis * 2246822519));
            h = (h ^ (h >> 13)) * 1274126177u;
            uint r = (h ^ (h >> 16)) & 0xFFFFFF;
            return r / 8388607.5f - 1f;  // [-1, 1]
        }

        // Jitter every frame from the current input points.
        void Update()
        {
            var input = pointsInput.Value;
            if (input == null || input.Count == 0) { output.Count = 0; return; }
            // Copying from the input every frame keeps offsets from piling up over frames; each
            // emitted point is the current input plus one offset.
            output.CopyFrom(input);
            float amount = amountInput.Value;
            float scaleJ = Mathf.Clamp01(scaleJitterInput.Value);
            int seed = seedInput.Value;
            for (int i = 0; i < output.Count; i++)
            {
                // Axes 0 to 2 give independent x, y and z draws, and axis 3 is kept for scale, so
                // a point's scale change does not follow its position offset.
                output.Positions[i] += new Vector3(Hash(i, seed, 0), Hash(i, seed, 1), Hash(i, seed, 2)) * amount;
                if (scaleJ > 0f)
                {
                    // With scaleJ clamped to 0..1 and Hash in -1..1, s spans 0..2. For example,
                    // scaleJ 1 and a hash of -1 give 0, which the 0.01 floor keeps from collapsing
                    // the point.
                    float s = 1f + Hash(i, seed, 3) * scaleJ;
                    output.Scales[i] *= Mathf.Max(0.01f, s);
                }
            }
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            jitterData = (JitterModuleData)md;
            jitterData.amount = amountInput.Value;
            jitterData.scaleJitter = scaleJitterInput.Value;
            jitterData.seed = seedInput.Value;
            return jitterData;
        }

        [System.Serializable]
        public class JitterModuleData : PolymorphicModuleData
        {
            public float amount = 0.5f;
            public float scaleJitter = 0f;
            public int seed = 1;
        }
    }
}
