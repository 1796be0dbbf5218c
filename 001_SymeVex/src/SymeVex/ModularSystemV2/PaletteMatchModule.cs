/*
 * Transfers color statistics from a Reference texture onto a Source texture every frame. Two
 * RTProbes sample the inputs every StatsIntervalSeconds, and each result is reduced to per-channel
 * RGB mean and standard deviation. Update passes both sets and the amount to the SRPaletteMatch
 * shader while blitting Source into an output texture this module owns. Until both statistics
 * exist, or while the shader or Reference is missing, Source is copied unchanged. Generation
 * counters let a changed or disconnected input discard probe results requested before the change.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using Unity.Collections;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Adjusts Source colors toward Reference color statistics.
    /// </summary>
    [SymeVex.UIToolkit.NodeCategory("Composite", "Palette Match", "Transfer the color palette of one clip onto another", 39, "PaletteMatch")]
    public class PaletteMatchModule : Module
    {
        /// <summary>
        /// Only the blend amount is stored; values outside 0..1 are clamped when applied.
        /// </summary>
        [System.Serializable]
        public class PaletteMatchModuleData : PolymorphicModuleData
        {
            public float amount = 1f;
        }

        [SymeVex.UIToolkit.InputPort("Source", "Source", 0)]
        public RenderTextureInput sourceInput = new RenderTextureInput();

        [SymeVex.UIToolkit.InputPort("Reference", "Reference", 1)]
        public RenderTextureInput referenceInput = new RenderTextureInput();

        [SymeVex.UIToolkit.InputPort("Amount", "Amount", 2)]
        public FloatInput amountInput = new FloatInput(true);

        /// <summary>
        /// Blend amount, kept in 0..1 by every writer and mirrored to the Amount input.
        /// </summary>
        public readonly ReactiveProperty<float> currentAmount = new ReactiveProperty<float>(1f);

        [SymeVex.UIToolkit.OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        private const int ProbeSize = 32;
        /// <summary>
        /// Floor for each channel's standard deviation, so a flat-colored input never yields a zero
        /// sigma.
        /// </summary>
        private const float SigmaEpsilon = 0.0001f;
        /// <summary>
        /// Probes run at most every 0.1 s, while the shader pass runs every frame with the latest
        /// statistics.
        /// </summary>
        private const float StatsIntervalSeconds = 0.1f;

        /// <summary>
        /// Cached property IDs, so no string lookup is made on each SetVector call.
        /// </summary>
        private static readonly int SrcMeanId = Shader.PropertyToID("_SrcMean");
        private static readonly int SrcSigmaId = Shader.PropertyToID("_SrcSigma");
        private static readonly int RefMeanId = Shader.PropertyToID("_RefMean");
        private static readonly int RefSigmaId = Shader.PropertyToID("_RefSigma");
        private static readonly int AmountId = Shader.PropertyToID("_Amount");

        [SerializeField]
        private PaletteMatchModuleData paletteData;

        private Material material;
        private RenderTexture outputTexture;

        private RTProbe sourceProbe;
        private RTProbe referenceProbe;
        /// <summary>
        /// Mean zero and sigma one until the first probe result; the shader pass is not used before
        /// both flags below are set.
        /// </summary>
        private Vector4 sourceMean = Vector4.zero;
        private Vector4 sourceSigma = Vector4.one;
        private Vector4 referenceMean = Vector4.zero;
        private Vector4 referenceSigma = Vector4.one;
        private bool hasSourceStats;
        private bool hasReferenceStats;

        /// <summary>
        /// trackedSource and trackedReference detect real input switches; each generation pair
        /// works like the single pair in the palette module, one pair per input.
        /// </summary>
        private RenderTexture trackedSource;
        private RenderTexture trackedReference;
        private int sourceGeneration;
        private int issuedSourceGeneration;
        private int referenceGeneration;
        private int issuedReferenceGeneration;
        private float statsTimer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            paletteData = new PaletteMatchModuleData { moduleType = ModuleType.Normal, moduleID = id };
            ApplyDataToState(paletteData);
            return paletteData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out PaletteMatchModuleData data))
            {
                return false;
            }

            paletteData = data;
            ApplyDataToState(paletteData);
            moduleData = paletteData;
            return true;
        }

        private void ApplyDataToState(PaletteMatchModuleData value)
        {
            // Example: a stored 1.5 applies as 1, and -0.2 as 0.
            currentAmount.Value = Mathf.Clamp01(value.amount);
            amountInput.Value = currentAmount.Value;
        }

        protected override void SetupEvent()
        {
            // A missing shader is logged and leaves material null, so Update keeps copying Source
            // unchanged for the module's lifetime.
            Shader shader = Resources.Load<Shader>("SRPaletteMatch");
            if (shader == null)
            {
                Debug.LogError("[PaletteMatch] Resources/SRPaletteMatch shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            sourceProbe = new RTProbe(ProbeSize);
            referenceProbe = new RTProbe(ProbeSize);
            // Discards results from a request issued before the last source change; otherwise the
            // new statistics replace the old ones and allow the shader pass.
            sourceProbe.OnRawData += (data, size) =>
            {
                if (issuedSourceGeneration != sourceGeneration) { return; }
                CalculateStatistics(data, out sourceMean, out sourceSigma);
                hasSourceStats = true;
            };
            referenceProbe.OnRawData += (data, size) =>
            {
                if (issuedReferenceGeneration != referenceGeneration) { return; }
                CalculateStatistics(data, out referenceMean, out referenceSigma);
                hasReferenceStats = true;
            };

            // Only a switch between two non-null sources invalidates statistics; a first
            // connection keeps the counter and any stats already gathered.
            sourceInput.OnRenderTextureChanged.Subscribe(rt =>
            {
                if (rt == trackedSource) { return; }
                bool replacedSource = trackedSource != null && rt != null;
                trackedSource = rt;
                if (replacedSource)
                {
                    sourceGeneration++;
                    hasSourceStats = false;
                }
            }).AddTo(this);

            referenceInput.OnRenderTextureChanged.Subscribe(rt =>
            {
                if (rt == trackedReference) { return; }
                bool replacedReference = trackedReference != null && rt != null;
                trackedReference = rt;
                if (replacedReference)
                {
                    referenceGeneration++;
                    hasReferenceStats = false;
                }
            }).AddTo(this);

            // An out-of-range external amount is clamped and written back to the input;
            // Approximately skips the write-back when the value was already in range.
            amountInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentAmount.Value = clamped;
                if (!Mathf.Approximately(clamped, v))
                {
                    amountInput.Value = clamped;
                }
            }).AddTo(this);

            // currentAmount is set from the slider, MIDI, input and loading; this subscription
            // clamps once more and mirrors the value to the Amount input.
            currentAmount.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                if (!Mathf.Approximately(clamped, v))
                {
                    currentAmount.Value = clamped;
                }
                amountInput.Value = clamped;
            }).AddTo(this);

            // Blanks the output to black because Update stops writing to it once the source is
            // null.
            sourceInput.OnDisconnect.Subscribe(_ =>
            {
                trackedSource = null;
                sourceGeneration++;
                hasSourceStats = false;
                ClearOutput();
            }).AddTo(this);

            // Only drops the reference statistics; Update then falls back to copying Source.
            referenceInput.OnDisconnect.Subscribe(_ =>
            {
                trackedReference = null;
                referenceGeneration++;
                hasReferenceStats = false;
            }).AddTo(this);
        }

        private void Update()
        {
            RenderTexture source = sourceInput.Value;
            if (source == null)
            {
                return;
            }

            // The output follows the source size every frame and is replaced when it changes.
            EnsureOutput(source.width, source.height);
            RenderTexture reference = referenceInput.Value;
            statsTimer += Time.deltaTime;
            if (statsTimer >= StatsIntervalSeconds)
            {
                statsTimer = 0f;
                // Stamps a generation only when Tick accepts the request, so stale results can be
                // recognized in the probe handlers.
                if (sourceProbe != null && sourceProbe.Tick(source))
                {
                    issuedSourceGeneration = sourceGeneration;
                }

                if (reference != null && referenceProbe != null && referenceProbe.Tick(reference))
                {
                    issuedReferenceGeneration = referenceGeneration;
                }
            }

            // Plain copy whenever any part of the shader pass is unavailable, so the output never
            // stops updating while Source exists.
            if (material == null || reference == null || !hasSourceStats || !hasReferenceStats)
            {
                Graphics.Blit(source, outputTexture);
                return;
            }

            material.SetVector(SrcMeanId, sourceMean);
            material.SetVector(SrcSigmaId, sourceSigma);
            material.SetVector(RefMeanId, referenceMean);
            material.SetVector(RefSigmaId, referenceSigma);
            material.SetFloat(AmountId, currentAmount.Value);
            Graphics.Blit(source, outputTexture, material, 0);
        }

        /// <summary>
        /// Computes per-channel mean and population standard deviation over all probe pixels in
        /// 0..1 units, using variance = E[x²] − mean². Example: equal numbers of pixels with red 0
        /// and red 1 give mean 0.5 and sigma sqrt(0.5 − 0.25) = 0.5. Empty data yields mean 0 and
        /// sigma 1.
        /// </summary>
        private static void CalculateStatistics(NativeArray<Color32> data, out Vector4 mean, out Vector4 sigma)
        {
            mean = Vector4.zero;
            sigma = Vector4.one;
            if (data.Length == 0)
            {
                return;
            }

            float sumR = 0f;
            float sumG = 0f;
            float sumB = 0f;
            float squaredR = 0f;
            float squaredG = 0f;
            float squaredB = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float r = data[i].r / 255f;
                float g = data[i].g / 255f;
                float b = data[i].b / 255f;
                sumR += r;
                sumG += g;
                sumB += b;
                squaredR += r * r;
                squaredG += g * g;
                squaredB += b * b;
            }

            float inverseCount = 1f / data.Length;
            float meanR = sumR * inverseCount;
            float meanG = sumG * inverseCount;
            float meanB = sumB * inverseCount;
            mean = new Vector4(meanR, meanG, meanB, 1f);
            // Max(0) absorbs small negative variances from float rounding before the square root.
            sigma = new Vector4(
                Mathf.Sqrt(Mathf.Max(0f, squaredR * inverseCount - meanR * meanR)),
                Mathf.Sqrt(Mathf.Max(0f, squaredG * inverseCount - meanG * meanG)),
                Mathf.Sqrt(Mathf.Max(0f, squaredB * inverseCount - meanB * meanB)),
                1f);
            // Floors each sigma at SigmaEpsilon; a solid-color input gives 0.0001 rather than 0.
            sigma = new Vector4(
                Mathf.Max(sigma.x, SigmaEpsilon),
                Mathf.Max(sigma.y, SigmaEpsilon),
                Mathf.Max(sigma.z, SigmaEpsilon),
                1f);
        }

        /// <summary>
        /// Keeps the texture while its size matches; otherwise replaces it with a new ARGB32
        /// texture, cleared to black and published on the output so downstream nodes receive the
        /// new instance.
        /// </summary>
        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Palette Match Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            outputTexture.Create();
            ClearOutput();
            output.OnNext(outputTexture);
        }

        private void ClearOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // Restores the previously active render texture so later rendering is not redirected
            // into the output.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // Releases the GPU resource, then destroys the texture object.
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        public override void InitCustomUI()
        {
            VisualElement root = new VisualElement();

            var amountSlider = ModuleUIHelper.CreateSlider(currentAmount, this, 0f, 1f);
            amountSlider.label = "Amount";
            amountSlider.showInputField = true;
            root.Add(amountSlider);

            // MIDI values are clamped to 0..1 before reaching currentAmount.
            RegisterMidiControl("amount", v => currentAmount.Value = Mathf.Clamp01(v), amountSlider);

            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            // Nothing to apply before data has been created or loaded.
            if (paletteData == null)
            {
                return;
            }

            ApplyDataToState(paletteData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Writes the live amount into the supplied data object, which must be this module's
            // data type or the cast throws.
            paletteData = (PaletteMatchModuleData)md;
            paletteData.amount = currentAmount.Value;
            return paletteData;
        }

        protected override void OnModuleDestroy()
        {
            // Frees the owned output texture and material before disposing the probes and inputs.
            ReleaseOutput();
            if (material != null)
            {
                Destroy(material);
            }

            sourceProbe?.Dispose();
            referenceProbe?.Dispose();
            sourceInput.Dispose();
            referenceInput.Dispose();
            amountInput.Dispose();
        }
    }
}
