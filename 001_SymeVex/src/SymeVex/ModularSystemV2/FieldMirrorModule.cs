/*
 * Mirrors a flow field into kaleidoscope segments. Each frame it runs pass 16 of the SRField
 * shader from the incoming field texture into an RGHalf output of the same size. The pass receives
 * the segment count (1–8), the rotation in radians, and the aspect ratio of the global output
 * size. The segment count has no port and comes from an int field or saved data. The angle is a
 * fraction of a turn in 0..1 and can come from the port, slider, MIDI or saved data; it is
 * mirrored among them. The output is announced downstream when recreated and zeroed on disconnect.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Mirrors a flow field into Segments kaleidoscope segments, rotated by Angle.
    /// Its output is another flow field for the next node of a field chain.
    /// </summary>
    [UIToolkit.NodeCategory("Field", "Field Mirror", "Mirrors a flow field (kaleidoscope, vector-correct)", 16, "FieldMirror")]
    public class FieldMirrorModule : Module
    {
        /// <summary>
        /// Pass index within the SRField shader. Blit selects the pass by this number.
        /// </summary>
        const int FieldMirrorPass = 16;
        const int MinSegments = 1;
        /// <summary>
        /// Every path that sets or uses the segment count clamps it to MinSegments..MaxSegments.
        /// </summary>
        const int MaxSegments = 8;

        [SerializeField] FieldMirrorModuleData data;
        Material material;
        RenderTexture outputTexture;

        static readonly int SegmentsId = Shader.PropertyToID("_Segments");
        static readonly int PhaseRadId = Shader.PropertyToID("_PhaseRad");
        static readonly int AspectId = Shader.PropertyToID("_Aspect");

        public RenderTexture OutputTexture => outputTexture;

        [UIToolkit.InputPort("Flow", "Flow", 0)]
        public UIToolkit.FlowFieldInput flowInput = new UIToolkit.FlowFieldInput();
        [UIToolkit.InputPort("Angle", "Angle", 1)]
        public UIToolkit.FloatInput angleInput = new UIToolkit.FloatInput(true);
        [UIToolkit.OutputPort("Out", "Out", 0)]
        public UIToolkit.FlowFieldOutput flowOutput = new UIToolkit.FlowFieldOutput();

        public readonly ReactiveProperty<int> currentSegments = new ReactiveProperty<int>(2);
        /// <summary>
        /// Rotation as a fraction of a full turn in 0..1. Update converts it to radians.
        /// </summary>
        public readonly ReactiveProperty<float> currentAngle = new ReactiveProperty<float>(0f);

        [Serializable]
        public class FieldMirrorModuleData : PolymorphicModuleData
        {
            public int segments = 2;
            public float angle;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldMirrorModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FieldMirrorModuleData casted))
                return false;

            data = casted;
            Apply(data);
            moduleData = data;
            return true;
        }

        void Apply(FieldMirrorModuleData value)
        {
            // Out-of-range saved values are pulled in: 12 segments become 8, and angle 1.3 becomes
            // 1.
            currentSegments.Value = Mathf.Clamp(value.segments, MinSegments, MaxSegments);
            currentAngle.Value = Mathf.Clamp01(value.angle);
            angleInput.Value = currentAngle.Value;
        }

        protected override void SetupEvent()
        {
            var sr = Resources.Load<Shader>("SRField");
            if (sr == null)
                Debug.LogError("[FieldMirror] Resources/SRField shader was not found.");
            else
                material = new Material(sr);

            // Clamps port values to 0..1. If clamping changed a value, the clamped value is
            // written back to the port.
            angleInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentAngle.Value = clamped;
                if (!Mathf.Approximately(clamped, v))
                    angleInput.Value = clamped;
            }).AddTo(this);
            currentAngle.Subscribe(v => angleInput.Value = v).AddTo(this);

            // Corrects values typed into the int field, for example 0 becomes 1. The reassignment
            // re-enters this handler, finds the value in range, and stops.
            currentSegments.Subscribe(v =>
            {
                int clamped = Mathf.Clamp(v, MinSegments, MaxSegments);
                if (clamped != v)
                    currentSegments.Value = clamped;
            }).AddTo(this);

            // A disconnect fills the output with zeros but keeps it allocated and published.
            flowInput.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        void Update()
        {
            FlowField field = flowInput.Value;
            if (material == null || field == null || field.Texture == null)
                return;

            EnsureOutput(field.Width, field.Height);
            // Clamped again here. The shader receives the count as a float.
            material.SetFloat(SegmentsId, Mathf.Clamp(currentSegments.Value, MinSegments, MaxSegments));
            // 0.25 of a turn gives π/2, about 1.571 rad.
            material.SetFloat(PhaseRadId, currentAngle.Value * Mathf.PI * 2f);
            // The aspect ratio comes from the global output size, not from the field texture. For
            // example, 1920×1080 gives about 1.778. Each side is at least 1, so a zero setting
            // cannot divide by zero.
            material.SetFloat(AspectId, Mathf.Max(1, GlobalSettings.Instance.Global_x_width) / (float)Mathf.Max(1, GlobalSettings.Instance.Global_y_height));
            // The output matches the field's size, with no downscaling.
            Graphics.Blit(field.Texture, outputTexture, material, FieldMirrorPass);
        }

        void EnsureOutput(int width, int height)
        {
            // Reallocates only on a size change, so downstream sees a new FlowField only then.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
                return;

            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "FieldMirror Output",
            };
            outputTexture.Create();
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        void ClearOutput()
        {
            if (outputTexture == null)
                return;
            // Restores the previous active target after the clear.
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            root.Add(new Label("Segments"));
            root.Add(UIToolkit.ModuleUIHelper.CreateIntField(currentSegments, this));

            var angleSlider = UIToolkit.ModuleUIHelper.CreateSlider(currentAngle, this, 0f, 1f);
            angleSlider.label = "Angle";
            root.Add(angleSlider);
            // MIDI 0..1 maps straight to the angle, clamped.
            RegisterMidiControl("angle", v => currentAngle.Value = Mathf.Clamp01(v), angleSlider);

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws if md is not FieldMirrorModuleData. Otherwise it stores the current segments
            // and angle for saving.
            data = (FieldMirrorModuleData)md;
            data.segments = currentSegments.Value;
            data.angle = currentAngle.Value;
            return data;
        }

        void ReleaseOutput()
        {
            if (outputTexture == null)
                return;

            // Frees the GPU storage before destroying the object and dropping the reference.
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseOutput();
            // The material exists only if SetupEvent found the shader.
            if (material != null)
                Destroy(material);
            flowInput.Dispose();
            angleInput.Dispose();
        }
    }
}
