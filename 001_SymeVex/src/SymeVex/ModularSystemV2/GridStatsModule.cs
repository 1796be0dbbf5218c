/*
 * Turns an incoming render texture into a small cols×rows grid texture and an average-brightness
 * float. Each frame, Update sizes the grid pair from currentCols/currentRows and renders the
 * source through the SRGridStats shader, with the previous grid bound as history. It then copies
 * the result into previousTexture for the next frame. Every third frame an RTProbe readback of the
 * source is requested, and OnAverageReadback marks the probe's colour as usable only if no
 * ClearGrid ran in between, which a generation counter tracks. Cell counts pass between the
 * sliders, the ReactiveProperty pair and the saved GridStatsModuleData, and are clamped to 2..64
 * before they size a texture.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UniRx;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "Grid Stats", "RT → per-cell brightness/motion grid (DataGrid)", 33, "GridStats")]
    public class GridStatsModule : Module
    {
        [Serializable]
        public class GridStatsModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Saved column count; out-of-range values are stored as they are but clamped when
            /// Apply loads them, so a saved 100 becomes 64.
            /// </summary>
            public int cols = DefaultCols;
            public int rows = DefaultRows;
        }

        [SerializeField] private GridStatsModuleData gridData;

        [InputPort("In", "In", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();
        [OutputPort("Grid", "Grid", 0)]
        public RenderTextureOutput gridOutput = new RenderTextureOutput();
        [OutputPort("Bright", "AverageBrightness", 1)]
        public FloatOutput averageBrightnessOutput = new FloatOutput();

        /// <summary>
        /// Live cell counts shared by the sliders, Update and saving; EnsureGridTextures clamps
        /// them again each frame, so any write still yields a texture between 2 and 64 cells per
        /// side.
        /// </summary>
        public readonly ReactiveProperty<int> currentCols = new ReactiveProperty<int>(DefaultCols);
        public readonly ReactiveProperty<int> currentRows = new ReactiveProperty<int>(DefaultRows);

        private const int MinCells = 2;
        private const int MaxCells = 64;
        private const int DefaultCols = 16;
        private const int DefaultRows = 9;
        /// <summary>
        /// Size handed to the RTProbe constructor.
        /// </summary>
        private const int ProbeSize = 16;

        /// <summary>
        /// Property IDs are looked up once so the per-frame material calls do not hash strings.
        /// </summary>
        private static readonly int PrevTexId = Shader.PropertyToID("_PrevTex");
        private static readonly int CellSizeId = Shader.PropertyToID("_CellSize");
        private static readonly int HasHistoryId = Shader.PropertyToID("_HasHistory");

        // ---- RT state ----------------------------------------------------
        private RenderTexture inTex;          // bound when input arrives
        private RenderTexture gridTexture;    // current cell grid (cols x rows)
        private RenderTexture previousTexture;// snapshot fed back as _PrevTex next frame
        /// <summary>
        /// Bumped by every ClearGrid; issuedReadbackGeneration records its value when a readback
        /// starts, and OnAverageReadback accepts a result only while the two match. Example: a
        /// readback starts at generation 4, then the source changes to generation 5; if no newer
        /// readback was started, the arriving result sees 4 ≠ 5 and averageValid stays false.
        /// </summary>
        private int readbackGeneration;
        private int issuedReadbackGeneration;
        /// <summary>
        /// Set by the first accepted readback and reset by ClearGrid; while false, Update treats
        /// the average as black, so brightness reads 0.
        /// </summary>
        private bool averageValid;

        private Material material;
        private RTProbe probe;
        private VisualElement previewContainer;
        /// <summary>
        /// Last value pushed on averageBrightnessOutput, kept to skip repeat publishes.
        /// </summary>
        private float publishedBrightness;
        /// <summary>
        /// False right after a clear, so the shader is told that previousTexture holds no real
        /// frame yet.
        /// </summary>
        private bool hasHistory;

        // ---- Module data -------------------------------------------------
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // New modules start from the 16×9 field defaults, which Apply pushes into the reactive
            // properties.
            gridData = new GridStatsModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(gridData);
            return gridData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            GridStatsModuleData loaded;
            // A failed cast leaves the current data untouched and reports failure to the caller.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out loaded))
            {
                return false;
            }

            gridData = loaded;
            Apply(gridData);
            // The loaded instance also replaces the one held in moduleData.
            moduleData = gridData;
            return true;
        }

        private void Apply(GridStatsModuleData value)
        {
            // Null data leaves the current cell counts as they are.
            if (value == null)
            {
                return;
            }

            currentCols.Value = Mathf.Clamp(value.cols, MinCells, MaxCells);
            currentRows.Value = Mathf.Clamp(value.rows, MinCells, MaxCells);
        }

        protected override void SetupEvent()
        {
            Shader shader = Resources.Load<Shader>("SRGridStats");
            // Without the shader, material stays null and Update stops right after sizing the
            // textures, so the grid stays black.
            if (shader == null)
            {
                Debug.LogError("[GridStats] Resources/SRGridStats shader was not found.");
            }
            else
            {
                material = new Material(shader)
                {
                    name = "GridStats (Runtime)",
                };
            }

            probe = new RTProbe(ProbeSize);
            // Subscribed here and detached in OnModuleDestroy before the probe is disposed.
            probe.OnRawData += OnAverageReadback;

            inInput.OnRenderTextureChanged.Subscribe(rt =>
            {
                // A repeated reference to the same texture is ignored so history and pending
                // readbacks survive; only a different texture clears the grid.
                if (rt == inTex)
                {
                    return;
                }

                inTex = rt;
                ClearGrid();
            }).AddTo(this);

            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                ClearGrid();
                // Brightness drops to 0 at once, because Update returns early while inTex is null
                // and would not publish it.
                publishedBrightness = 0f;
                averageBrightnessOutput.OnNext(0f);
            }).AddTo(this);

            // Apply persisted cell counts.
            Apply(gridData);
        }

        // ---- Per-frame pipeline ------------------------------------------
        //
        // Each frame: blit (source, previous grid) → grid using the grid
        // shader, then keep a copy of the grid as history. Every few frames
        // an RTProbe reads back the source's average colour, which is
        // published as the average brightness.

        private void Update()
        {
            // Runs before the source check, so slider changes resize and republish the grid even
            // with nothing connected.
            EnsureGridTextures();

            if (material == null || gridTexture == null || previousTexture == null)
            {
                return;
            }

            if (inTex == null)
            {
                // No source — keep the last grid as it is.
                return;
            }

            material.SetTexture(PrevTexId, previousTexture);
            // _CellSize is one grid cell in UV space; for example, 16×9 gives (0.0625, 0.111).
            material.SetVector(CellSizeId, new Vector4(
                1f / gridTexture.width,
                1f / gridTexture.height,
                0f, 0f));
            material.SetFloat(HasHistoryId, hasHistory ? 1f : 0f);

            // Pass 0 reads the source plus _PrevTex and writes the grid; the copy into
            // previousTexture must follow so that the next frame's _PrevTex holds this frame's
            // result.
            Graphics.Blit(inTex, gridTexture, material, 0);
            Graphics.Blit(gridTexture, previousTexture);
            hasHistory = true;

            if (NodePreviewUI.ShouldTick(this))
            {
                NodePreviewUI.SetTexture(previewContainer, gridTexture);
            }

            // Every 3rd frame, fire the average readback.
            if (Time.frameCount % 3 == 0)
            {
                // When Tick reports true, the current generation is recorded as the one this
                // readback belongs to.
                if (probe.Tick(inTex))
                {
                    issuedReadbackGeneration = readbackGeneration;
                }
            }

            // Luma uses the Rec. 601 weights; an average of (1, 0.5, 0) gives 0.299 + 0.2935 =
            // 0.5925.
            Color average = averageValid ? probe.Latest : Color.clear;
            float brightness = average.r * 0.299f + average.g * 0.587f + average.b * 0.114f;
            // Approximately filters tiny float changes, so downstream receives a value only when
            // brightness actually moves.
            if (!Mathf.Approximately(brightness, publishedBrightness))
            {
                publishedBrightness = brightness;
                averageBrightnessOutput.OnNext(brightness);
            }
        }

        private void EnsureGridTextures()
        {
            // Clamped again here because the properties can be written outside Apply.
            int cols = Mathf.Clamp(currentCols.Value, MinCells, MaxCells);
            int rows = Mathf.Clamp(currentRows.Value, MinCells, MaxCells);

            if (gridTexture != null && gridTexture.width == cols && gridTexture.height == rows)
            {
                return;
            }

            // Both textures are replaced together, so the grid and its history always share one
            // size.
            ReleaseTextures();

            gridTexture = CreateGridTexture(cols, rows, "GridStats Grid");
            previousTexture = CreateGridTexture(cols, rows, "GridStats Prev");

            ClearGrid();
            // Published only when a new texture is created; later frames write into the same
            // object.
            gridOutput.OnNext(gridTexture);
        }

        private static RenderTexture CreateGridTexture(int width, int height, string name)
        {
            // Point filtering lets each texel be read as one cell without blending with its
            // neighbours.
            RenderTexture rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
            {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            rt.Create();
            return rt;
        }

        private void ClearGrid()
        {
            if (gridTexture != null)
            {
                // Resetting both textures to black also drops the history flag and invalidates any
                // readback in flight.
                Graphics.Blit(Texture2D.blackTexture, gridTexture);
            }

            if (previousTexture != null)
            {
                Graphics.Blit(Texture2D.blackTexture, previousTexture);
            }

            hasHistory = false;
            readbackGeneration++;
            averageValid = false;
        }

        private void ReleaseTextures()
        {
            if (gridTexture != null)
            {
                gridTexture.Release();
                // Release frees the GPU storage and Destroy frees the texture object itself.
                UnityEngine.Object.Destroy(gridTexture);
                gridTexture = null;
            }

            if (previousTexture != null)
            {
                previousTexture.Release();
                UnityEngine.Object.Destroy(previousTexture);
                previousTexture = null;
            }
        }

        // ---- UI ----------------------------------------------------------

        public override void InitCustomUI()
        {
            VisualElement container = new VisualElement();
            container.Add(CreateCellSlider("Cols", currentCols));
            container.Add(CreateCellSlider("Rows", currentRows));

            GeneratedNode.AddContent(container);

            // Update later pushes gridTexture into this container.
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private SliderInt CreateCellSlider(string label, ReactiveProperty<int> property)
        {
            SliderInt slider = new SliderInt(label, MinCells, MaxCells)
            {
                value = property.Value,
                showInputField = true,
            };

            // Two-way binding: the slider writes the property, and the subscription below updates
            // the slider through SetValueWithoutNotify, which does not fire this callback again.
            slider.RegisterValueChangedCallback(evt =>
            {
                property.Value = evt.newValue;
            });

            property.Subscribe(value => slider.SetValueWithoutNotify(value)).AddTo(this);
            return slider;
        }

        public override void RefreshFromData()
        {
            // Re-reads the saved counts; the property subscriptions then move the sliders.
            Apply(gridData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The live, unclamped property values are written into the given data object.
            gridData = (GridStatsModuleData)md;
            gridData.cols = currentCols.Value;
            gridData.rows = currentRows.Value;
            return gridData;
        }

        // ---- Probe plumbing ---------------------------------------------

        private void OnAverageReadback(NativeArray<Color32> data, int size)
        {
            // The data argument is not read; Update takes the colour from probe.Latest, and this
            // only decides whether that colour counts.
            if (issuedReadbackGeneration != readbackGeneration)
            {
                return;
            }

            averageValid = true;
        }

        protected override void OnModuleDestroy()
        {
            ReleaseTextures();

            if (material != null)
            {
                Destroy(material);
            }

            if (probe != null)
            {
                probe.OnRawData -= OnAverageReadback;
            }

            probe?.Dispose();
            inInput.Dispose();
        }
    }
}
