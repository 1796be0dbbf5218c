/*
 * Generates a flow field on the GPU from shape, count, size, strength, phase and seed settings.
 * The settings live in reactive properties: Apply fills them from saved data, SetupEvent mirrors
 * phase and strength with the input ports, InitCustomUI edits them, and GetDerivedModuleData
 * writes them back for saving. Each frame Update copies them into shader properties and renders a
 * pass with no source texture into an output at a quarter of the global resolution. EnsureOutput
 * publishes that texture on the Flow port only when it is first made or resized.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Field", "Field Shapes", "Moving shapes radiate suction or repulsion flow", 1, "FieldShapes")]
    public class FieldShapesModule : Module
    {
        /// <summary>
        /// Pass index in the SRField shader that draws the shapes; the other field modules load the
        /// same shader and use other pass indices.
        /// </summary>
        private const int ShapesPass = 4;
        /// <summary>
        /// The output size is the global width and height, each integer-divided by this, so
        /// 1920x1080 gives 480x270.
        /// </summary>
        private const int ResolutionDivisor = 4;
        /// <summary>
        /// Upper bound for the count, applied in Apply and again by the currentCount subscription.
        /// </summary>
        private const int MaxCount = 16;

        public enum ShapeType
        {
            Circle,
            Heart,
            Star,
            Ring
        }

        /// <summary>
        /// Serialized settings; replaced on create and load, and refreshed from the reactive
        /// properties when the module is saved.
        /// </summary>
        [SerializeField] private FieldShapesModuleData data;

        [InputPort("Phase", "Phase", 0)]
        public FloatInput phaseInput = new(true);

        [InputPort("Strength", "Strength", 1)]
        public FloatInput strengthInput = new(true);

        [OutputPort("Flow", "Flow", 0)]
        public FlowFieldOutput flowOutput = new();

        /// <summary>
        /// Update reads these every frame; their defaults match the defaults of the data class.
        /// </summary>
        public readonly ReactiveProperty<ShapeType> currentShape = new(ShapeType.Circle);
        public readonly ReactiveProperty<int> currentCount = new(3);
        public readonly ReactiveProperty<float> currentSize = new(0.25f);
        public readonly ReactiveProperty<float> currentStrength = new(0.5f);
        public readonly ReactiveProperty<float> currentPhase = new(0f);
        public readonly ReactiveProperty<int> currentSeed = new(1);

        private Material material;
        private RenderTexture outputTexture;

        [Serializable]
        public class FieldShapesModuleData : PolymorphicModuleData
        {
            public ShapeType shape = ShapeType.Circle;
            public int count = 3;
            public float size = 0.25f;
            public float strength = 0.5f;
            public float phase;
            public int seed = 1;
        }

        /// <summary>
        /// A new module gets its seed from NewSeed instead of the field default of 1, and Apply
        /// then pushes the data into the live properties.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldShapesModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                seed = NewSeed()
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // When the cast fails, nothing is changed and false is returned.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FieldShapesModuleData loaded))
            {
                return false;
            }

            data = loaded;
            Apply(data);
            // The loaded data is also stored in the base class field moduleData.
            moduleData = data;
            return true;
        }

        private void Apply(FieldShapesModuleData value)
        {
            // A saved shape value that matches no enum member falls back to Circle.
            currentShape.Value = Enum.IsDefined(typeof(ShapeType), value.shape) ? value.shape : ShapeType.Circle;
            // Count is clamped to 1..16, size to 0.02..1 and strength to -2..2, while phase and
            // seed are taken as stored; a saved count of 40 becomes 16.
            currentCount.Value = Mathf.Clamp(value.count, 1, MaxCount);
            currentSize.Value = Mathf.Clamp(value.size, 0.02f, 1f);
            currentStrength.Value = Mathf.Clamp(value.strength, -2f, 2f);
            currentPhase.Value = value.phase;
            currentSeed.Value = value.seed;
            // The ports are written as well, so they carry the same clamped values as the
            // properties.
            phaseInput.Value = currentPhase.Value;
            strengthInput.Value = currentStrength.Value;
        }

        protected override void SetupEvent()
        {
            // If the shader is missing, the material stays null and Update returns early every
            // frame, so nothing is drawn.
            var shader = Resources.Load<Shader>("SRField");
            if (shader == null)
            {
                Debug.LogError("[FieldShapes] Resources/SRField shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // Phase is synced both ways between the port and the property. The loop ends because a
            // ReactiveProperty does not notify when it is set to an equal value.
            phaseInput.OnFloatChanged
                .Subscribe(v => currentPhase.Value = v)
                .AddTo(this);
            currentPhase
                .Subscribe(v => phaseInput.Value = v)
                .AddTo(this);

            strengthInput.OnFloatChanged
                .Subscribe(v =>
                {
                    // An out-of-range port value is clamped and written back to the port, so 3.5
                    // becomes 2 in both places. The write-back is skipped when clamping changed
                    // nothing.
                    float clamped = Mathf.Clamp(v, -2f, 2f);
                    currentStrength.Value = clamped;
                    if (!Mathf.Approximately(clamped, v))
                    {
                        strengthInput.Value = clamped;
                    }
                })
                .AddTo(this);
            currentStrength
                .Subscribe(v => strengthInput.Value = v)
                .AddTo(this);

            // The int field does not check the range, so this subscription corrects the value:
            // entering 0 sets 1, and the resulting extra notification passes unchanged.
            currentCount
                .Subscribe(v =>
                {
                    int clamped = Mathf.Clamp(v, 1, MaxCount);
                    if (clamped != v)
                    {
                        currentCount.Value = clamped;
                    }
                })
                .AddTo(this);
        }

        private void Update()
        {
            if (material == null)
            {
                return;
            }

            // Runs before drawing so the target exists and matches the current global resolution.
            EnsureOutput();

            material.SetFloat("_Count", currentCount.Value);
            material.SetFloat("_Size", currentSize.Value);
            material.SetFloat("_Strength", currentStrength.Value);
            material.SetFloat("_Phase", currentPhase.Value);
            material.SetFloat("_Seed", currentSeed.Value);
            // The shape is sent as its enum index, from 0 for Circle to 3 for Ring.
            material.SetFloat("_Shape", (int)currentShape.Value);
            // Aspect ratio of the global resolution, about 1.78 for 1920x1080. Both sides are at
            // least 1, so a zero height cannot cause a division by zero.
            material.SetFloat(
                "_Aspect",
                Mathf.Max(1, GlobalSettings.Instance.Global_x_width)
                / (float)Mathf.Max(1, GlobalSettings.Instance.Global_y_height));

            // A null source means the pass draws from the parameters alone, rewriting the target
            // in place every frame.
            Graphics.Blit(null, outputTexture, material, ShapesPass);
        }

        private void EnsureOutput()
        {
            // Max(1, ...) keeps the size valid when a global dimension is under 4 pixels.
            int width = Mathf.Max(1, GlobalSettings.Instance.Global_x_width / ResolutionDivisor);
            int height = Mathf.Max(1, GlobalSettings.Instance.Global_y_height / ResolutionDivisor);
            // When the size is unchanged, the existing texture is kept, so downstream modules go
            // on reading the same object.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "FieldShapes Flow"
            };
            outputTexture.Create();

            // Downstream modules receive a FlowField only here, after the texture is created or
            // recreated.
            flowOutput.OnNext(new FlowField(outputTexture));
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();

            container.Add(ModuleUIHelper.CreateEnumDropdown(currentShape, this));

            container.Add(new Label("Count"));
            container.Add(ModuleUIHelper.CreateIntField(currentCount, this));

            var size = ModuleUIHelper.CreateSlider(currentSize, this, 0.02f, 1f);
            size.label = "Size";
            container.Add(size);
            // Mathf.Lerp clamps its factor to 0..1 and maps it onto the slider range, so 0.5 gives
            // a size of 0.51.
            RegisterMidiControl("size", v => currentSize.Value = Mathf.Lerp(0.02f, 1f, v), size);

            var strength = ModuleUIHelper.CreateSlider(currentStrength, this, -2f, 2f);
            strength.label = "Strength";
            container.Add(strength);
            // The same mapping for strength: 0 gives -2, 0.5 gives 0 and 1 gives 2.
            RegisterMidiControl("strength", v => currentStrength.Value = Mathf.Lerp(-2f, 2f, v), strength);

            container.Add(new Label("Seed"));
            container.Add(ModuleUIHelper.CreateIntField(currentSeed, this));

            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws InvalidCastException for data of another type. On success every
            // saved field is overwritten with the live value.
            data = (FieldShapesModuleData)md;
            data.shape = currentShape.Value;
            data.count = currentCount.Value;
            data.size = currentSize.Value;
            data.strength = currentStrength.Value;
            data.phase = currentPhase.Value;
            data.seed = currentSeed.Value;
            return data;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // Release frees the GPU memory and Destroy removes the object. Nulling the field lets
            // EnsureOutput build a new texture.
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        protected override void OnModuleDestroy()
        {
            // Destroys the texture and material made at runtime. The subscriptions were bound to
            // this component with AddTo.
            ReleaseOutput();
            if (material != null)
            {
                Destroy(material);
            }

            phaseInput.Dispose();
            strengthInput.Dispose();
        }
    }
}
