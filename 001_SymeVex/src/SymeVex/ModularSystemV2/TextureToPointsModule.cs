/*
 * Samples a render texture into a point cloud. Each frame the input is blitted down to a cols ×
 * rows texture whose aspect ratio follows the input. An asynchronous GPU readback of it is
 * requested whenever none is pending, and its callback copies the result into pixels. BuildPoints
 * then runs every frame from the last pixels that arrived. It emits one point per pixel whose luma
 * meets the threshold, laid out on a grid and pushed back along -Z by brightness. The single
 * PointCloud is published once in SetupEvent and refilled in place.
 */
using UniRx;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Module: TextureToPoints
    /// VIS→3D ブリッジ: RT(動画・カメラ・生成物)を列数ぶんの小RTに縮めて非同期にCPU読み戻しし、
    /// 輝度がしきい値以上の各画素を輝度で奥行き方向に変位した1点にする。
    /// </summary>
    [NodeCategory("3D", "TextureToPoints", "Video pixels → point cloud (VIS→3D)", 19, "TextureToPoints")]
    public class TextureToPointsModule : Module
    {
        [System.Serializable]
        public class TextureToPointsModuleData : PolymorphicModuleData
        {
            public float threshold;
            public int columns = 64;
            public float size = 20f;
            public float height = 4f;
        }

        /// <summary>
        /// Columns are clamped to the range 8 to MaxColumns, which caps the grid at this many
        /// points per row.
        /// </summary>
        private const int MaxColumns = 160;

        [InputPort("In", "Render Texture", 0)] public RenderTextureInput inInput = new RenderTextureInput();
        [InputPort("Cols", "Columns", 1)] public IntInput columnsInput = new IntInput(true);
        [InputPort("Size", "World Width", 2)] public FloatInput sizeInput = new FloatInput(true);
        [InputPort("Height", "Relief Height", 3)] public FloatInput heightInput = new FloatInput(true);
        [InputPort("Thresh", "Luma Threshold", 4)] public FloatInput thresholdInput = new FloatInput(true);

        [OutputPort("Points", "PointCloud", 0)] public PointCloudOutput pointsOutput = new PointCloudOutput();

        [SerializeField] private TextureToPointsModuleData t2pData;

        private readonly PointCloud points = new PointCloud();

        private RenderTexture inTex;
        private RenderTexture lowresRT;
        /// <summary>
        /// CPU copy of the latest readback, sized cols × rows. A newly allocated array is zeroed,
        /// so until a readback lands every pixel reads as black.
        /// </summary>
        private Color32[] pixels;
        private int gridCols;
        private int gridRows;
        /// <summary>
        /// True while a readback request is pending; it prevents queuing more than one.
        /// </summary>
        private bool requestInFlight;
        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            t2pData = new TextureToPointsModuleData { moduleType = ModuleType.Normal, moduleID = id };

            return t2pData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out TextureToPointsModuleData loadedData))
            {
                t2pData = loadedData;
                moduleData = t2pData;
                ApplyDataToWrappers();

                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            // On disconnect the cloud is emptied. With inTex null, Update returns early, so the
            // cloud stays empty until a new texture arrives.
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                points.Count = 0;
            }).AddTo(this);

            ApplyDataToWrappers();
            pointsOutput.OnNext(points);
        }

        private void ApplyDataToWrappers()
        {
            if (t2pData == null)
            {
                return;
            }

            columnsInput.Value = t2pData.columns;
            sizeInput.Value = t2pData.size;
            heightInput.Value = t2pData.height;
            thresholdInput.Value = t2pData.threshold;
        }

        private void Update()
        {
            if (inTex == null)
            {
                return;
            }

            int cols = Mathf.Clamp(columnsInput.Value, 8, MaxColumns);
            // Rows keep the input's aspect ratio: 64 columns over a 1920×1080 input gives
            // round(64·1080/1920) = 36 rows. The width guard avoids division by zero, and at least
            // two rows are kept.
            int rows = Mathf.Max(2, Mathf.RoundToInt(cols * inTex.height / (float)Mathf.Max(1, inTex.width)));

            // The low-res target and pixel buffer are reallocated only when the grid size changes.
            EnsureLowres(cols, rows);

            // 前回の読み戻しが完了するまで次のリクエストは出さない。
            Graphics.Blit(inTex, lowresRT);

            // The blit runs every frame, but a readback is queued only after the previous one
            // completes, so the points can lag the input by a few frames.
            if (!requestInFlight)
            {
                requestInFlight = true;
                AsyncGPUReadback.Request(lowresRT, 0, TextureFormat.RGBA32, OnReadback);
            }

            BuildPoints();

            if (previewContainer != null && NodePreviewUI.ShouldTick(this))
            {
                if (preview == null)
                {
                    // The preview renderer is created lazily, only once the node UI exists and
                    // preview ticking is allowed.
                    preview = new MiniPreviewRenderer();
                }

                preview.RenderPoints(points, 0.35f);
                NodePreviewUI.SetTexture(previewContainer, preview.Texture);
            }
        }

        private void EnsureLowres(int cols, int rows)
        {
            if (lowresRT != null && gridCols == cols && gridRows == rows)
            {
                return;
            }

            if (lowresRT != null)
            {
                lowresRT.Release();
                Destroy(lowresRT);
            }

            gridCols = cols;
            gridRows = rows;
            lowresRT = new RenderTexture(cols, rows, 0, RenderTextureFormat.ARGB32);
            lowresRT.Create();
            pixels = new Color32[cols * rows];
        }

        private void OnReadback(AsyncGPUReadbackRequest req)
        {
            // Cleared before the error check, so a failed request does not block later ones.
            requestInFlight = false;

            if (req.hasError || lowresRT == null)
            {
                return;
            }

            var data = req.GetData<Color32>();

            // A readback issued before a grid resize returns the old size. The length check drops
            // it rather than copying into the resized buffer.
            if (pixels != null && data.Length == pixels.Length)
            {
                data.CopyTo(pixels);
            }
        }

        private void BuildPoints()
        {
            if (pixels == null || gridCols == 0)
            {
                return;
            }

            // The size is the world width, with a floor of 0.1, and pitch spreads it over the
            // columns. Example: size 20 with 64 columns and 36 rows gives pitch 0.3125, halfW 10
            // and halfH 5.625, so x runs from -10 to 9.6875.
            float n = Mathf.Max(0.1f, sizeInput.Value);
            float pitch = n / gridCols;
            float height = heightInput.Value;
            // A threshold of 0 keeps every pixel; a threshold of 1 keeps only pixels of full luma.
            float threshold = Mathf.Clamp01(thresholdInput.Value);
            float halfW = n * 0.5f;
            float halfH = pitch * gridRows * 0.5f;

            // In the worst case every pixel passes, so capacity covers the whole grid.
            points.EnsureCapacity(gridCols * gridRows);

            // UVが上原点のAPIでは行を反転して読む。
            bool flipV = SystemInfo.graphicsUVStartsAtTop;

            int n0 = 0;

            for (int r = 0; r < gridRows; r++)
            {
                int sr = flipV ? gridRows - 1 - r : r;

                for (int c = 0; c < gridCols; c++)
                {
                    Color32 color = pixels[sr * gridCols + c];
                    // Rec. 601 luma weights, scaled to the range 0 to 1.
                    float luma = (0.299f * color.r + 0.587f * color.g + 0.114f * color.b) / 255f;

                    if (luma < threshold)
                    {
                        continue;
                    }

                    // Brighter pixels move further toward -Z. With height 4, a white pixel sits at
                    // z = -4 and a mid-grey pixel (luma 0.5) at z = -2.
                    points.Positions[n0] = new Vector3(c * pitch - halfW, r * pitch - halfH, -luma * height);
                    points.Rotations[n0] = Vector3.zero;
                    points.Scales[n0] = Vector3.one;
                    points.Colors[n0] = new Vector4(color.r / 255f, color.g / 255f, color.b / 255f, 1f);
                    n0++;
                }
            }

            // Only the first n0 entries are live; pixels below the threshold are left out, so the
            // live points stay contiguous.
            points.Count = n0;
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            t2pData = (TextureToPointsModuleData)md;
            t2pData.columns = columnsInput.Value;
            t2pData.size = sizeInput.Value;
            t2pData.height = heightInput.Value;
            t2pData.threshold = thresholdInput.Value;

            return t2pData;
        }

        protected override void OnModuleDestroy()
        {
            // Releases the preview and the low-res target created during Update.
            preview?.Dispose();

            if (lowresRT != null)
            {
                lowresRT.Release();
                Destroy(lowresRT);
            }
        }
    }
}
