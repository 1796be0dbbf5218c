/*
 * Reduces a video texture to a small color palette by sampling it every half second through an
 * RTProbe, clustering the returned pixels with k-means, and publishing the cluster colors on eight
 * color outputs and a row of UI swatches. Update stamps each accepted probe request with the
 * current generation, and OnProbeData discards results from requests made before the last reset.
 * It then seeds centroids at brightness quantiles, iterates assignment and centroid updates,
 * orders clusters by size and hands them to PublishPalette. The color count lives in currentCount,
 * kept within 2..8 and mirrored to the Count input, the slider and the saved data. SetupEvent must
 * run before Update or any reset, because it builds colorOutputs and the probe.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Unity.Collections;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [SymeVex.UIToolkit.NodeCategory("Signal", "Palette From Video", "Extract a color palette from a clip", 34, "PaletteFromVideo")]
    public class PaletteFromVideoModule : Module
    {
        /// <summary>
        /// Serialized state for this module; only the requested color count is stored, and any int
        /// is accepted because Apply clamps it when applied.
        /// </summary>
        [System.Serializable]
        public class PaletteFromVideoModuleData : PolymorphicModuleData
        {
            public int count = DefaultColors;
        }

        [SymeVex.UIToolkit.InputPort("In", "In", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();

        [SymeVex.UIToolkit.InputPort("Count", "Count", 1)]
        public IntInput countInput = new IntInput(true);

        /// <summary>
        /// Active cluster count, clamped to MinColors..MaxColors by every writer shown here; each
        /// change hides swatches past the count and forces the next palette to republish every
        /// port.
        /// </summary>
        public readonly ReactiveProperty<int> currentCount = new ReactiveProperty<int>(DefaultColors);

        [SymeVex.UIToolkit.OutputPort("1", "Color 1", 0)]
        public ColorOutput color1Output = new ColorOutput();

        [SymeVex.UIToolkit.OutputPort("2", "Color 2", 1)]
        public ColorOutput color2Output = new ColorOutput();

        [SymeVex.UIToolkit.OutputPort("3", "Color 3", 2)]
        public ColorOutput color3Output = new ColorOutput();

        [SymeVex.UIToolkit.OutputPort("4", "Color 4", 3)]
        public ColorOutput color4Output = new ColorOutput();

        [SymeVex.UIToolkit.OutputPort("5", "Color 5", 4)]
        public ColorOutput color5Output = new ColorOutput();

        [SymeVex.UIToolkit.OutputPort("6", "Color 6", 5)]
        public ColorOutput color6Output = new ColorOutput();

        [SymeVex.UIToolkit.OutputPort("7", "Color 7", 6)]
        public ColorOutput color7Output = new ColorOutput();

        [SymeVex.UIToolkit.OutputPort("8", "Color 8", 7)]
        public ColorOutput color8Output = new ColorOutput();

        private const int ProbeSize = 16;
        /// <summary>
        /// Caps how many probe pixels are clustered; longer data is truncated to its first 256
        /// entries.
        /// </summary>
        private const int SampleCount = 256;
        private const int MinColors = 2;
        private const int MaxColors = 8;
        private const int DefaultColors = 5;
        /// <summary>
        /// Upper bound on k-means passes; the loop can stop earlier once no sample changes cluster.
        /// </summary>
        private const int MaxIterations = 8;
        private const float PaletteIntervalSeconds = 0.5f;
        /// <summary>
        /// Per-channel tolerance in 0..1 units below which a recomputed color is not re-sent; 0.01
        /// is about 2.5 of 255 steps.
        /// </summary>
        private const float ChangeEpsilon = 0.01f;

        [SerializeField]
        private PaletteFromVideoModuleData paletteData;

        private ColorOutput[] colorOutputs;
        private RenderTexture inTex;
        private RTProbe probe;
        /// <summary>
        /// palette holds the latest cluster colors, while publishedColors holds what each of the
        /// eight ports last emitted so near-identical updates can be skipped.
        /// </summary>
        private readonly Color[] palette = new Color[MaxColors];
        private readonly Color[] publishedColors = new Color[MaxColors];
        /// <summary>
        /// Centroids and per-cluster sums are indexed by cluster; only the first clusterCount
        /// entries matter in a given computation.
        /// </summary>
        private readonly float[] centroidR = new float[MaxColors];
        private readonly float[] centroidG = new float[MaxColors];
        private readonly float[] centroidB = new float[MaxColors];
        private readonly float[] sumR = new float[MaxColors];
        private readonly float[] sumG = new float[MaxColors];
        private readonly float[] sumB = new float[MaxColors];
        private readonly int[] population = new int[MaxColors];
        /// <summary>
        /// Scratch buffers reused for each probe result: luma keys, original sample indices sorted
        /// alongside them, and each sample's current cluster.
        /// </summary>
        private readonly float[] sampleLuma = new float[SampleCount];
        private readonly int[] sampleOrder = new int[SampleCount];
        private readonly int[] assignment = new int[SampleCount];
        /// <summary>
        /// Null until InitCustomUI builds the UI, so every writer checks an entry before styling
        /// it.
        /// </summary>
        private readonly VisualElement[] swatches = new VisualElement[MaxColors];
        /// <summary>
        /// readbackGeneration grows on every reset; issuedReadbackGeneration records it when a
        /// probe request is accepted, and a result is used only while the two still match.
        /// </summary>
        private int readbackGeneration;
        private int issuedReadbackGeneration;
        /// <summary>
        /// When hasPalette is false, PublishPalette emits all eight ports regardless of tolerance.
        /// </summary>
        private float paletteTimer;
        private bool hasPalette;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // New data starts at DefaultColors (5) and is applied at once so currentCount and the
            // Count input agree.
            paletteData = new PaletteFromVideoModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(paletteData);
            return paletteData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // Returns false without touching state when the payload is not this module's data
            // type.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out PaletteFromVideoModuleData data))
            {
                return false;
            }

            paletteData = data;
            Apply(paletteData);
            // Keeps the base class's moduleData and the derived paletteData pointing at the same
            // loaded instance.
            moduleData = paletteData;
            return true;
        }

        private void Apply(PaletteFromVideoModuleData value)
        {
            // Null data, as when RefreshFromData or SetupEvent runs before any init or load,
            // leaves the current count as it is.
            if (value == null)
            {
                return;
            }

            // Example: a stored count of 12 becomes 8, and 0 becomes 2.
            currentCount.Value = Mathf.Clamp(value.count, MinColors, MaxColors);
            countInput.Value = currentCount.Value;
        }

        protected override void SetupEvent()
        {
            // Fixed order maps index i to port Color i+1; ResetPalette and PublishPalette index
            // this array up to MaxColors.
            colorOutputs = new[]
            {
                color1Output, color2Output, color3Output, color4Output,
                color5Output, color6Output, color7Output, color8Output
            };

            probe = new RTProbe(ProbeSize);
            probe.OnRawData += OnProbeData;

            // External Count values are clamped, and an out-of-range value such as 10 is written
            // back to the input as 8 so the port shows the value in effect.
            countInput.OnIntChanged.Subscribe(v =>
            {
                int clamped = Mathf.Clamp(v, MinColors, MaxColors);
                currentCount.Value = clamped;
                if (clamped != v)
                {
                    countInput.Value = clamped;
                }
            }).AddTo(this);

            // A count change clears hasPalette so the next result republishes all ports even if
            // colors barely moved.
            currentCount.Subscribe(v =>
            {
                countInput.Value = v;
                UpdateSwatchVisibility(v);
                hasPalette = false;
            }).AddTo(this);

            // Repeated notifications of the same texture are ignored. Switching from one non-null
            // texture to another clears the palette and invalidates pending probe results; a first
            // connection from null, or a change to null, only updates inTex, and a null inTex
            // stops Update from probing.
            inInput.OnRenderTextureChanged.Subscribe(rt =>
            {
                if (rt == inTex)
                {
                    return;
                }

                bool replacedSource = inTex != null && rt != null;
                inTex = rt;
                if (replacedSource)
                {
                    ResetPalette();
                }
            }).AddTo(this);

            // Disconnecting always blanks the outputs, unlike a plain change to null.
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                ResetPalette();
            }).AddTo(this);

            // Reapplies saved data and sends black on every port so outputs hold a defined value
            // before the first probe result.
            Apply(paletteData);
            ResetPalette();
        }

        /// <summary>
        /// Increments the generation so any earlier probe request's data is dropped in OnProbeData,
        /// then sets every port, cached color and existing swatch to black.
        /// </summary>
        private void ResetPalette()
        {
            readbackGeneration++;

            for (int i = 0; i < MaxColors; i++)
            {
                palette[i] = Color.black;
                publishedColors[i] = Color.black;
                colorOutputs[i].OnNext(Color.black);
                if (swatches[i] != null)
                {
                    swatches[i].style.backgroundColor = Color.black;
                }
            }

            hasPalette = false;
        }

        /// <summary>
        /// Probes at most once per PaletteIntervalSeconds while a source texture is set; the timer
        /// restarts whenever the interval elapses, even if Tick reports false.
        /// </summary>
        private void Update()
        {
            if (inTex == null)
            {
                return;
            }

            paletteTimer += Time.deltaTime;
            if (paletteTimer < PaletteIntervalSeconds)
            {
                return;
            }

            paletteTimer = 0f;
            // Only a request that Tick accepts is stamped, so a request made before a later
            // ResetPalette keeps an old stamp and its data is ignored.
            if (probe.Tick(inTex))
            {
                issuedReadbackGeneration = readbackGeneration;
            }
        }

        private void OnProbeData(NativeArray<Color32> data, int size)
        {
            // Drops results from a request issued before the last reset, or arriving after the
            // source was cleared.
            if (issuedReadbackGeneration != readbackGeneration || inTex == null)
            {
                return;
            }

            // Example: 300 pixels are truncated to the first 256; an empty array returns with the
            // palette unchanged.
            int sampleCount = Mathf.Min(data.Length, SampleCount);
            if (sampleCount <= 0)
            {
                return;
            }

            int clusterCount = Mathf.Clamp(currentCount.Value, MinColors, MaxColors);
            for (int i = 0; i < sampleCount; i++)
            {
                Color32 c = data[i];
                // Rec. 601 luma weights normalized to 0..1, used only to order samples for
                // seeding.
                sampleLuma[i] = (c.r * 0.299f + c.g * 0.587f + c.b * 0.114f) / 255f;
                sampleOrder[i] = i;
                assignment[i] = -1;
            }

            // Sorting the luma keys carries sampleOrder along, so sampleOrder[j] is the original
            // index of the j-th darkest sample.
            System.Array.Sort(sampleLuma, sampleOrder, 0, sampleCount);
            for (int k = 0; k < clusterCount; k++)
            {
                // Seeds each cluster at the centre of one of clusterCount equal brightness bands.
                // Example with 256 samples and 5 clusters: indices 25, 76, 128, 179 and 230.
                int seedIndex = Mathf.Clamp((int)((k + 0.5f) * sampleCount / clusterCount), 0, sampleCount - 1);
                Color32 c = data[sampleOrder[seedIndex]];
                centroidR[k] = c.r / 255f;
                centroidG[k] = c.g / 255f;
                centroidB[k] = c.b / 255f;
            }

            for (int iteration = 0; iteration < MaxIterations; iteration++)
            {
                // Every assignment was set to -1 above, so the first pass always reports a change
                // and at least two passes run.
                bool assignmentChanged = AssignSamples(data, sampleCount, clusterCount, 1f / 255f);
                // Centroids are recomputed even on the final pass, so published colors are the
                // means of the final assignment.
                RecalculateCentroids(clusterCount);
                if (!assignmentChanged)
                {
                    break;
                }
            }

            // Most populated first is the useful live-VJ order: P1 is the scene-dominant
            // color and later ports progressively describe the remaining accents.
            SortClustersByPopulation(clusterCount);

            // Only the first clusterCount palette slots are refreshed; later slots are never read,
            // because PublishPalette wraps with a modulo.
            for (int k = 0; k < clusterCount; k++)
            {
                palette[k] = new Color(centroidR[k], centroidG[k], centroidB[k], 1f);
            }

            PublishPalette(clusterCount);
        }

        /// <summary>
        /// Assigns each sample to its nearest centroid by squared RGB distance in 0..1 units and
        /// accumulates per-cluster sums and counts for RecalculateCentroids. Returns true if any
        /// sample moved. Ties go to the lower cluster index, since only a strictly smaller distance
        /// replaces the best.
        /// </summary>
        private bool AssignSamples(NativeArray<Color32> data, int sampleCount, int clusterCount, float inv255)
        {
            // Sums are cleared each pass so RecalculateCentroids sees only the current assignment.
            for (int k = 0; k < clusterCount; k++)
            {
                sumR[k] = 0f;
                sumG[k] = 0f;
                sumB[k] = 0f;
                population[k] = 0;
            }

            bool changed = false;
            for (int i = 0; i < sampleCount; i++)
            {
                Color32 sample = data[i];
                float r = sample.r * inv255;
                float g = sample.g * inv255;
                float b = sample.b * inv255;
                int best = 0;
                float bestDistance = float.MaxValue;

                for (int k = 0; k < clusterCount; k++)
                {
                    float dr = r - centroidR[k];
                    float dg = g - centroidG[k];
                    float db = b - centroidB[k];
                    float distance = dr * dr + dg * dg + db * db;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = k;
                    }
                }

                if (assignment[i] != best)
                {
                    assignment[i] = best;
                    changed = true;
                }

                sumR[best] += r;
                sumG[best] += g;
                sumB[best] += b;
                population[best]++;
            }

            return changed;
        }

        /// <summary>
        /// Moves each centroid to the mean of its members; a cluster that received no samples keeps
        /// its previous centroid instead of dividing by zero.
        /// </summary>
        private void RecalculateCentroids(int clusterCount)
        {
            for (int k = 0; k < clusterCount; k++)
            {
                if (population[k] > 0)
                {
                    float inv = 1f / population[k];
                    centroidR[k] = sumR[k] * inv;
                    centroidG[k] = sumG[k] * inv;
                    centroidB[k] = sumB[k] * inv;
                }
            }
        }

        /// <summary>
        /// Selection sort over at most eight clusters, largest population first, with the brighter
        /// centroid first on equal populations. Only population and the centroid arrays are
        /// swapped, which is all the later steps read.
        /// </summary>
        private void SortClustersByPopulation(int clusterCount)
        {
            for (int i = 0; i < clusterCount - 1; i++)
            {
                int best = i;
                for (int candidate = i + 1; candidate < clusterCount; candidate++)
                {
                    if (population[candidate] > population[best] ||
                        (population[candidate] == population[best] && Luma(candidate) > Luma(best)))
                    {
                        best = candidate;
                    }
                }

                if (best != i)
                {
                    Swap(population, i, best);
                    Swap(centroidR, i, best);
                    Swap(centroidG, i, best);
                    Swap(centroidB, i, best);
                }
            }
        }

        /// <summary>
        /// Same Rec. 601 weights as sampling, applied to 0..1 centroid values.
        /// </summary>
        private float Luma(int index)
        {
            return centroidR[index] * 0.299f + centroidG[index] * 0.587f + centroidB[index] * 0.114f;
        }

        private static void Swap(int[] values, int a, int b)
        {
            int temporary = values[a];
            values[a] = values[b];
            values[b] = temporary;
        }

        private static void Swap(float[] values, int a, int b)
        {
            float temporary = values[a];
            values[a] = values[b];
            values[b] = temporary;
        }

        /// <summary>
        /// Fills all eight ports, repeating the palette when there are fewer clusters: with 3
        /// clusters, ports 1..8 get colors 1,2,3,1,2,3,1,2. A port is re-sent only when a channel
        /// moved more than ChangeEpsilon, unless hasPalette is false.
        /// </summary>
        private void PublishPalette(int clusterCount)
        {
            for (int i = 0; i < MaxColors; i++)
            {
                Color color = palette[i % clusterCount];
                if (!hasPalette || !IsSameColor(publishedColors[i], color))
                {
                    publishedColors[i] = color;
                    colorOutputs[i].OnNext(color);
                    if (swatches[i] != null)
                    {
                        swatches[i].style.backgroundColor = color;
                    }
                }
            }

            hasPalette = true;
        }

        /// <summary>
        /// Compares RGB only; alpha is ignored, and every palette color has alpha 1.
        /// </summary>
        private static bool IsSameColor(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) <= ChangeEpsilon &&
                   Mathf.Abs(a.g - b.g) <= ChangeEpsilon &&
                   Mathf.Abs(a.b - b.b) <= ChangeEpsilon;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            // The slider range matches the clamp range; its changes go through currentCount, whose
            // subscription updates the Count input and the swatches.
            var countSlider = new SliderInt(
                "Colors",
                MinColors,
                MaxColors,
                SliderDirection.Horizontal,
                0)
            {
                value = currentCount.Value,
                showInputField = true,
            };
            countSlider.RegisterValueChangedCallback(evt =>
            {
                currentCount.Value = Mathf.Clamp(evt.newValue, MinColors, MaxColors);
            });
            // SetValueWithoutNotify lets changes from other sources move the slider without
            // re-entering its callback.
            currentCount.Subscribe(v => countSlider.SetValueWithoutNotify(v)).AddTo(this);
            root.Add(countSlider);

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.marginTop = 4f;

            for (int i = 0; i < MaxColors; i++)
            {
                var swatch = new VisualElement();
                swatch.style.flexGrow = 1f;
                swatch.style.height = 18f;
                swatch.style.marginRight = 1f;
                // Each swatch starts with the last published color, so a UI built mid-run shows
                // the current palette.
                swatch.style.backgroundColor = publishedColors[i];
                swatches[i] = swatch;
                row.Add(swatch);
            }

            UpdateSwatchVisibility(currentCount.Value);
            root.Add(row);
            GeneratedNode.AddContent(root);
        }

        private void UpdateSwatchVisibility(int clusterCount)
        {
            for (int i = 0; i < MaxColors; i++)
            {
                if (swatches[i] != null)
                {
                    swatches[i].style.display = i < clusterCount ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }
        }

        /// <summary>
        /// Reapplies the stored count, clamped, to currentCount and the Count input.
        /// </summary>
        public override void RefreshFromData()
        {
            Apply(paletteData);
        }

        /// <summary>
        /// Writes the live count into the supplied data object, which must be this module's data
        /// type or the cast throws.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            paletteData = (PaletteFromVideoModuleData)md;
            paletteData.count = currentCount.Value;
            return paletteData;
        }

        /// <summary>
        /// Detaches the handler before disposing the probe so OnProbeData is no longer called on a
        /// destroyed module.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (probe != null)
            {
                probe.OnRawData -= OnProbeData;
            }

            probe?.Dispose();
            inInput.Dispose();
            countInput.Dispose();
        }
    }
}
