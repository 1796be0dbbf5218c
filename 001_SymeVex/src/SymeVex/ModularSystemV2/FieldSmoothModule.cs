/*
 * Blurs an incoming flow field on the GPU by running the smoothing pass of the SRField shader one
 * to four times per frame. Radius and iterations are reactive properties: Apply loads and clamps
 * them, SetupEvent mirrors the radius with its port, InitCustomUI edits them, and
 * GetDerivedModuleData saves them. Update alternates between two scratch textures that are made
 * only when needed, and it writes the final pass into an output sized like the input. EnsureOutput
 * publishes a new FlowField only when that output is created or resized, and disconnecting the
 * Flow input clears it.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Field", "Field Smooth", "Blurs a flow field (sign-safe)", 9, "FieldSmooth")]
    public class FieldSmoothModule : Module
    {
        /// <summary>
        /// Property ID looked up once, so the name is not resolved every frame.
        /// </summary>
        private static readonly int RadiusTexelsId = Shader.PropertyToID("_RadiusTexels");
        private const int FieldSmoothPass = 10;
        /// <summary>
        /// Iterations stay within 1..4, enforced in Apply, in the property subscription and again
        /// in Update.
        /// </summary>
        private const int MaxIterations = 4;
        /// <summary>
        /// A radius in 0..1 is scaled by this into texels, so the default of 0.3 becomes 2.4
        /// texels.
        /// </summary>
        private const float MaxRadiusTexels = 8f;

        [SerializeField] private FieldSmoothModuleData data;

        [InputPort("Flow", "Flow", 0)]
        public FlowFieldInput flowInput = new();

        [InputPort("Radius", "Radius", 1)]
        public FloatInput radiusInput = new(true);

        [OutputPort("Out", "Out", 0)]
        public FlowFieldOutput flowOutput = new();

        public readonly ReactiveProperty<float> currentRadius = new(0.3f);
        public readonly ReactiveProperty<int> currentIterations = new(1);

        /// <summary>
        /// Null until the first frame that has a valid input.
        /// </summary>
        public RenderTexture OutputTexture => outputTexture;

        private Material material;
        private RenderTexture outputTexture;
        /// <summary>
        /// Intermediate targets for multi-pass blurs; they are created only when more than one
        /// iteration runs.
        /// </summary>
        private RenderTexture scratchA;
        private RenderTexture scratchB;

        [Serializable]
        public class FieldSmoothModuleData : PolymorphicModuleData
        {
            public float radius = 0.3f;
            public int iterations = 1;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FieldSmoothModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out FieldSmoothModuleData loaded))
            {
                return false;
            }

            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        private void Apply(FieldSmoothModuleData value)
        {
            // The port is then written with the clamped radius as well.
            currentRadius.Value = Mathf.Clamp01(value.radius);
            currentIterations.Value = Mathf.Clamp(value.iterations, 1, MaxIterations);
            radiusInput.Value = currentRadius.Value;
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>("SRField");
            if (shader == null)
            {
                Debug.LogError("[FieldSmooth] Resources/SRField shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // An out-of-range port value is clamped and written back, so 1.7 becomes 1. An
            // in-range value is not rewritten, and the mirror below stops because an equal value
            // triggers no further notification.
            radiusInput.OnFloatChanged
                .Subscribe(v =>
                {
                    float clamped = Mathf.Clamp01(v);
                    currentRadius.Value = clamped;
                    if (!Mathf.Approximately(clamped, v))
                    {
                        radiusInput.Value = clamped;
                    }
                })
                .AddTo(this);
            currentRadius
                .Subscribe(v => radiusInput.Value = v)
                .AddTo(this);

            // Corrects int field entries outside 1..4, so 9 becomes 4.
            currentIterations
                .Subscribe(v =>
                {
                    int clamped = Mathf.Clamp(v, 1, MaxIterations);
                    if (clamped != v)
                    {
                        currentIterations.Value = clamped;
                    }
                })
                .AddTo(this);

            // Wipes the output to zero on disconnect, so downstream modules are not left with the
            // last blurred frame.
            flowInput.OnDisconnect
                .Subscribe(_ => ClearOutput())
                .AddTo(this);
        }

        private void Update()
        {
            FlowField input = flowInput.Value;
            // Without a material or an input texture nothing is drawn, and the previous output
            // stays as it was.
            if (material == null || input == null || input.Texture == null)
            {
                return;
            }

            // The output size follows the input and is rebuilt whenever the input resolution
            // changes.
            EnsureOutput(input.Width, input.Height);
            material.SetFloat(RadiusTexelsId, currentRadius.Value * MaxRadiusTexels);

            // Clamped again so the loop count stays in range even before the subscription corrects
            // an edit.
            int iterations = Mathf.Clamp(currentIterations.Value, 1, MaxIterations);
            Texture source = input.Texture;
            // Each pass reads the previous result. With 3 iterations the chain is input to A, A to
            // B, then B to output. With 1 the input goes straight to the output and no scratch
            // texture is made. Alternating A and B keeps a pass from reading and writing the same
            // texture.
            for (int i = 0; i < iterations; i++)
            {
                RenderTexture destination;
                if (i == iterations - 1)
                {
                    destination = outputTexture;
                }
                else if (i % 2 == 0)
                {
                    destination = EnsureScratch(ref scratchA, input.Width, input.Height, "FieldSmooth Scratch A");
                }
                else
                {
                    destination = EnsureScratch(ref scratchB, input.Width, input.Height, "FieldSmooth Scratch B");
                }

                Graphics.Blit(source, destination, material, FieldSmoothPass);
                source = destination;
            }
        }

        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            ReleaseTexture(ref outputTexture);
            outputTexture = CreateFieldTexture(width, height, "FieldSmooth Output");

            flowOutput.OnNext(new FlowField(outputTexture));
        }

        /// <summary>
        /// Returns the existing texture when its size matches and replaces it otherwise; the ref
        /// parameter lets one method manage both scratch fields.
        /// </summary>
        private RenderTexture EnsureScratch(ref RenderTexture texture, int width, int height, string name)
        {
            if (texture != null && texture.width == width && texture.height == height)
            {
                return texture;
            }

            ReleaseTexture(ref texture);
            texture = CreateFieldTexture(width, height, name);
            return texture;
        }

        private static RenderTexture CreateFieldTexture(int width, int height, string name)
        {
            // Two half-float channels, used for the output and both scratch textures so every pass
            // reads and writes the same format.
            var texture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = name
            };
            texture.Create();
            return texture;
        }

        private void ClearOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // RenderTexture.active is saved and restored so the clear leaves the target of other
            // rendering unchanged.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            // Clears colour to all zeros; the texture was made with no depth buffer.
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();

            var radius = ModuleUIHelper.CreateSlider(currentRadius, this, 0f, 1f);
            radius.label = "Radius";
            container.Add(radius);
            // MIDI values are clamped to 0..1 and used directly as the radius.
            RegisterMidiControl("radius", v => currentRadius.Value = Mathf.Clamp01(v), radius);

            container.Add(new Label("Iterations"));
            container.Add(ModuleUIHelper.CreateIntField(currentIterations, this));

            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws InvalidCastException for data of another type; otherwise both saved fields
            // take the live values.
            data = (FieldSmoothModuleData)md;
            data.radius = currentRadius.Value;
            data.iterations = currentIterations.Value;
            return data;
        }

        /// <summary>
        /// Frees GPU memory, destroys the object and nulls the caller's field through ref so the
        /// texture can be recreated.
        /// </summary>
        private void ReleaseTexture(ref RenderTexture texture)
        {
            if (texture == null)
            {
                return;
            }

            texture.Release();
            Destroy(texture);
            texture = null;
        }

        protected override void OnModuleDestroy()
        {
            // All three render textures and the material are made at runtime, so each is destroyed
            // here.
            ReleaseTexture(ref outputTexture);
            ReleaseTexture(ref scratchA);
            ReleaseTexture(ref scratchB);

            if (material != null)
            {
                Destroy(material);
            }

            flowInput.Dispose();
            radiusInput.Dispose();
        }
    }
}
