/*
 * Keeps a list of rectangular UV regions and draws them as coloured rectangles into a small
 * preview texture and a full-size render texture. It also publishes each region's rect on its own
 * dynamic output port. How bright each region is depends on the display mode: chase lights regions
 * near a wrapped offset, single dims all but one order, and all draws every region at full
 * strength. Most edits end in UpdateAllTextures, which redraws the preview, redraws the composed
 * output and pushes every rect to its port. A new module starts with one region in
 * OnInitializeDerivedModuleData; a saved one is restored in TryLoadModuleData. Then InitCustomUI
 * builds the UI and SyncRegionPorts matches ports to regions, and GetDerivedModuleData writes
 * state and port ids back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// State lives twice: in the reactive properties and regions list used at runtime, and in
    /// uvGeneratorModuleData, which is synchronised with them only on load and in
    /// GetDerivedModuleData.
    /// </summary>
    [NodeCategory("ProFx", "UV Generator", "UVGenerator")]
    public class UVGeneratorModule : Module
    {
        // --- SERIALIZABLE DATA STRUCTURES ---

        [Serializable]
        public class UVRegion
        {
            public string name = "Region";
            public Color color = Color.white;
            /// <summary>
            /// Normalised units: x, y, width and height are multiplied by the target texture size
            /// when drawn, and any part outside the texture is clipped rather than rejected.
            /// </summary>
            public Rect uvRect = new Rect(0, 0, 0.5f, 0.5f); // x, y, width, height (0-1)
            public Vector2Int resolution = new Vector2Int(640, 360);
            /// <summary>
            /// Position of the region in the regions list; RemoveRegion renumbers it, and
            /// CalculateBrightness uses it for the chase position and the single-mode match.
            /// </summary>
            public int order;
        }

        /// <summary>
        /// Saved form of the module; after GetDerivedModuleData its regions field holds the same
        /// list object as the module's regions field.
        /// </summary>
        [Serializable]
        public class UVGeneratorModuleData : PolymorphicModuleData
        {
            public Vector2Int outputResolution = new Vector2Int(1920, 1080);
            public List<UVRegion> regions = new List<UVRegion>();
            /// <summary>
            /// Port ids in the same order as regions, so that SyncRegionPorts can recreate ports
            /// under their old ids and connections that refer to those ids keep resolving.
            /// </summary>
            public List<string> regionPortIds = new List<string>();
            public int displayMode; // 0: Chase, 1: Single, 2: All
            public int singleIndex;
            public float offset;
        }

        // --- SERIALIZABLE DATA ---
        [SerializeField] private UVGeneratorModuleData uvGeneratorModuleData;

        // --- INPUT PORTS ---
        [InputPort("Offset", "Offset")]
        public FloatInput offsetInput = new(true);

        /// <summary>
        /// Entry i publishes regions[i].uvRect, so this list must stay index-aligned with regions;
        /// labels R{i} follow position while PortIDs do not change once assigned.
        /// </summary>
        private List<DynamicPort<RectOutput>> regionOutputPorts = new List<DynamicPort<RectOutput>>();

        [OutputPort("Composed", "Composed Output")]
        public RenderTextureOutput composedOutput = new RenderTextureOutput();

        /// <summary>
        /// Returns the live list itself as a read-only interface, so callers see later adds and
        /// removals.
        /// </summary>
        public IReadOnlyList<DynamicPort<RectOutput>> RegionPorts
        {
            get { return regionOutputPorts; }
        }

        // --- REACTIVE PROPERTIES ---
        public ReactiveProperty<Vector2Int> outputResolution = new ReactiveProperty<Vector2Int>(new Vector2Int(1920, 1080));
        public ReactiveProperty<int> displayMode = new ReactiveProperty<int>(0); // 0: Chase, 1: Single, 2: All
        public ReactiveProperty<int> singleIndex = new ReactiveProperty<int>(0);
        public ReactiveProperty<float> offset = new ReactiveProperty<float>(0f);
        /// <summary>
        /// Mirrors regions.Count; it is reassigned after each add, remove, load and refresh.
        /// </summary>
        public ReactiveProperty<int> regionCount = new ReactiveProperty<int>(0);

        // Regions
        public List<UVRegion> regions = new List<UVRegion>();
        
        // Preview
        private Texture2D _previewTexture;
        /// <summary>
        /// Owned by this module: replaced whenever the output resolution changes size and released
        /// in OnModuleDestroy.
        /// </summary>
        private RenderTexture _composedRenderTexture;
        /// <summary>
        /// Stays null until CreateCustomUI runs, which is why RebuildRegionListUI returns early
        /// before that.
        /// </summary>
        private VisualElement regionListContainer;
        private VisualElement previewContainer;
        private UnityEngine.UIElements.Image _previewImage;

        // Max regions limit
        private const int MAX_REGIONS = 16;

        // Colors assigned to new regions in turn
        private static readonly Color[] DefaultColors = new Color[]
        {
            Color.red,
            Color.green,
            Color.blue,
            Color.yellow,
            Color.cyan,
            Color.magenta,
            new Color(1f, 0.5f, 0f),
            new Color(0.5f, 0f, 1f)
        };


        // --- LIFECYCLE METHODS ---

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // Fresh-module path: new data, one default region, then the render texture.
            uvGeneratorModuleData = new UVGeneratorModuleData();
            uvGeneratorModuleData.moduleType = ModuleType.Normal;
            uvGeneratorModuleData.moduleID = id;

            // Start with one region
            AddRegion();

            // Runs after AddRegion, so that AddRegion's redraw found _composedRenderTexture null
            // and skipped the composed output; the texture created here is pushed out blank until
            // the next redraw.
            CreateComposedRenderTexture();

            return uvGeneratorModuleData;
        }

        /// <summary>
        /// Load path: on a failed cast it returns false and leaves all state untouched. Ports are
        /// not rebuilt here; SyncRegionPorts does that later from regionPortIds.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<UVGeneratorModuleData>(baseData, rawJson, out var data))
            {
                uvGeneratorModuleData = data;
                
                // Restore state
                outputResolution.Value = data.outputResolution;
                displayMode.Value = data.displayMode;
                singleIndex.Value = data.singleIndex;
                offset.Value = data.offset;
                
                // Restore regions
                regions = data.regions ?? new List<UVRegion>();
                regionCount.Value = regions.Count;

                CreateComposedRenderTexture();

                moduleData = uvGeneratorModuleData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Input values are wrapped into [0, 1) before reaching offset, so chase mode sees a
        /// consistent phase; for example 1.25 becomes 0.25 and -0.25 becomes 0.75.
        /// </summary>
        protected override void SetupEvent()
        {
            // Subscribe to offset input
            offsetInput.OnFloatChanged.Subscribe(value => 
            {
                offset.Value = Mathf.Repeat(value, 1f);
            }).AddTo(this);

            // Update textures when offset changes
            offset.Subscribe(_ => UpdateAllTextures()).AddTo(this);
            // outputResolution has no subscription of its own; the resolution fields call
            // UpdateAllTextures directly, and the resize happens inside
            // UpdateComposedRenderTexture.
            displayMode.Subscribe(_ => UpdateAllTextures()).AddTo(this);
            singleIndex.Subscribe(_ => UpdateAllTextures()).AddTo(this);
        }

        /// <summary>
        /// Releases and destroys the previous texture before creating an ARGB32 one with no depth
        /// buffer at the current output resolution. The new object is pushed to composedOutput, so
        /// downstream nodes drop the old reference.
        /// </summary>
        private void CreateComposedRenderTexture()
        {
            // Dispose old
            if (_composedRenderTexture != null)
            {
                _composedRenderTexture.Release();
                UnityEngine.Object.Destroy(_composedRenderTexture);
            }

            // Create new based on current resolution
            _composedRenderTexture = new RenderTexture(outputResolution.Value.x, outputResolution.Value.y, 0, RenderTextureFormat.ARGB32);
            _composedRenderTexture.Create();

            // Notify downstream
            composedOutput.OnNext(_composedRenderTexture);
        }

        /// <summary>
        /// Reuses the existing texture when its size already matches, so redraws at an unchanged
        /// resolution allocate no new render texture.
        /// </summary>
        private void ResizeComposedRenderTexture()
        {
            if (_composedRenderTexture == null || 
                _composedRenderTexture.width != outputResolution.Value.x || 
                _composedRenderTexture.height != outputResolution.Value.y)
            {
                CreateComposedRenderTexture();
            }
        }

        /// <summary>
        /// Adding stops silently at 16. Colours cycle through the eight defaults, so the ninth
        /// region (count 8, and 8 % 8 = 0) gets red again. Every new rect starts at (0, 0, 0.25,
        /// 0.25), on top of any region already there.
        /// </summary>
        private void AddRegion()
        {
            if (regions.Count >= MAX_REGIONS) return;

            var region = new UVRegion
            {
                name = $"Region_{regions.Count}",
                color = DefaultColors[regions.Count % DefaultColors.Length],
                uvRect = new Rect(0, 0, 0.25f, 0.25f),
                resolution = new Vector2Int(640, 360),
                order = regions.Count
            };

            regions.Add(region);
            regionCount.Value = regions.Count;

            // The region is appended first, so AddRegionOutputPort finds regions[index] and seeds
            // the new port with its rect.
            AddRegionOutputPort(NextRegionPortId());
            
            UpdateAllTextures();
            RebuildRegionListUI();
        }

        /// <summary>
        /// Out-of-range indices are ignored, and the last remaining region cannot be removed.
        /// </summary>
        public void RemoveRegion(int index)
        {
            if (index < 0 || index >= regions.Count) return;
            if (regions.Count <= 1) return; // Keep at least one region

            regions.RemoveAt(index);
            regionCount.Value = regions.Count;

            // Removing the port at the same index keeps ports and regions aligned. The surviving
            // ports keep their PortIDs and only their labels shift, so connections stay on the
            // same regions.
            RemoveRegionOutputPort(index);
            
            // Reorder remaining
            for (int i = 0; i < regions.Count; i++)
            {
                // Orders are made contiguous again; for example 0, 1, 2 with index 1 removed
                // becomes 0, 1, which changes the chase spacing and which region single mode
                // selects.
                regions[i].order = i;
            }

            UpdateAllTextures();
            RebuildRegionListUI();
        }

        /// <summary>
        /// The new port's index is the current port count, which fixes both its R{index} label and
        /// the region whose rect it carries. The rect is pushed only when that region already
        /// exists.
        /// </summary>
        private void AddRegionOutputPort(string portId)
        {
            int index = regionOutputPorts.Count;
            
            // Create new region output port with label
            var regionPort = new DynamicPort<RectOutput>($"R{index}", portId, PortDirection.Output);
            regionOutputPorts.Add(regionPort);
            
            // Add to Outputs container
            GeneratedNode.AddDynamicPortRow(regionPort.Row, true);
            
            // Initialize output with region's rect
            if (index < regions.Count)
            {
                regionPort.Wrapper.OnNext(regions[index].uvRect);
            }

            // Refresh port subscriptions
            EdgeManager.instance?.RefreshPortSubscriptions();
        }

        /// <summary>
        /// Scans the numeric suffixes of ids that start with "region_" (others are skipped) and
        /// returns the highest plus one: region_0 and region_3 give region_4, and no ports gives
        /// region_0. An id is reused only when it was the highest one and has been removed.
        /// </summary>
        private string NextRegionPortId()
        {
            int highestIndex = -1;
            foreach (var p in regionOutputPorts)
            {
                string id = p.PortID;
                if (id != null && id.StartsWith("region_") && int.TryParse(id.Substring("region_".Length), out int n))
                {
                    highestIndex = Mathf.Max(highestIndex, n);
                }
            }
            return $"region_{highestIndex + 1}";
        }

        /// <summary>
        /// Takes the port row off the node, disposes the port and relabels the rest R0, R1 and so
        /// on. It leaves regions untouched, so callers must keep both lists aligned.
        /// </summary>
        private void RemoveRegionOutputPort(int index)
        {
            if (index < 0 || index >= regionOutputPorts.Count) return;

            var portToRemove = regionOutputPorts[index];

            
            // Remove from Outputs container
            GeneratedNode.RemoveDynamicPortRow(portToRemove.Row);
            
            // Remove from list and dispose
            regionOutputPorts.RemoveAt(index);
            portToRemove.Dispose();

            // Relabel remaining ports
            for (int i = 0; i < regionOutputPorts.Count; i++)
            {
                regionOutputPorts[i].SetLabel($"R{i}");
            }
        }

        /// <summary>
        /// Pairs ports and regions by index up to the shorter list and republishes every rect on
        /// each call, including unchanged ones.
        /// </summary>
        private void UpdateRegionRectOutputs()
        {
            for (int i = 0; i < regions.Count && i < regionOutputPorts.Count; i++)
            {
                regionOutputPorts[i].Wrapper.OnNext(regions[i].uvRect);
            }
        }

        /// <summary>
        /// The composed step depends on _composedRenderTexture existing, and the rect step on ports
        /// existing; each step skips its own missing pieces on its own.
        /// </summary>
        private void UpdateAllTextures()
        {
            UpdatePreviewTexture();
            UpdateComposedRenderTexture();
            UpdateRegionRectOutputs();
        }

        /// <summary>
        /// The preview is at most 320×180 and keeps the output aspect. 1920×1080 gives aspect
        /// 1.7778, which is not above 16/9, so width = round(180 × 1.7778) = 320 and the size stays
        /// 320×180. 1000×1000 gives 180×180, and 3840×1080 (aspect 3.556) gives height = round(320
        /// / 3.556) = 90, so 320×90.
        /// </summary>
        private void UpdatePreviewTexture()
        {
            if (regions.Count == 0) return;

            // Calculate preview size based on output resolution (scaled down)
            int width = Mathf.Min(outputResolution.Value.x, 320);
            int height = Mathf.Min(outputResolution.Value.y, 180);
            float aspect = (float)outputResolution.Value.x / outputResolution.Value.y;
            if (aspect > 16f/9f)
            {
                height = Mathf.RoundToInt(320 / aspect);
            }
            else
            {
                width = Mathf.RoundToInt(180 * aspect);
            }

            // Create or resize preview texture
            if (_previewTexture == null || _previewTexture.width != width || _previewTexture.height != height)
            {
                if (_previewTexture != null)
                {
                    UnityEngine.Object.Destroy(_previewTexture);
                }
                _previewTexture = new Texture2D(width, height, TextureFormat.ARGB32, false);
            }

            // Clear preview
            var pixels = new Color[width * height];
            // A new all-black buffer is built on every redraw, so regions that were removed or
            // moved leave no trace.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.black;

            // Draw each region
            foreach (var region in regions)
            {
                var brightness = CalculateBrightness(region);
                // Unity's Color times float scales alpha as well, so dimmed regions are also more
                // transparent.
                var color = region.color * brightness;

                // Convert UV rect to pixel coords
                int x = Mathf.RoundToInt(region.uvRect.x * width);
                int y = Mathf.RoundToInt(region.uvRect.y * height);
                int xEnd = Mathf.RoundToInt((region.uvRect.x + region.uvRect.width) * width);
                int yEnd = Mathf.RoundToInt((region.uvRect.y + region.uvRect.height) * height);

                // Fill rect
                for (int py = y; py < yEnd && py < height; py++)
                {
                    for (int px = x; px < xEnd && px < width; px++)
                    {
                        if (px >= 0 && py >= 0)
                            pixels[py * width + px] = color;
                    }
                }
            }

            _previewTexture.SetPixels(pixels);
            _previewTexture.Apply();

            // Before the UI exists the texture is still drawn; it is attached only once
            // _previewImage has been created.
            if (_previewImage != null)
            {
                _previewImage.image = _previewTexture;
            }
        }

        /// <summary>
        /// Resizes first so a changed output resolution takes effect, then draws the same
        /// rectangles at full size into a temporary Texture2D, which is blitted into the render
        /// texture and destroyed. At 1920×1080 this fills 2,073,600 colour entries per call. When a
        /// resize happened, composedOutput is notified twice: once from CreateComposedRenderTexture
        /// and again at the end.
        /// </summary>
        private void UpdateComposedRenderTexture()
        {
            if (_composedRenderTexture == null || regions.Count == 0) return;

            ResizeComposedRenderTexture();

            int width = _composedRenderTexture.width;
            int height = _composedRenderTexture.height;

            // Create temp texture for rendering
            var tempTex = new Texture2D(width, height, TextureFormat.ARGB32, false);
            var pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.black;

            foreach (var region in regions)
            {
                var brightness = CalculateBrightness(region);
                var color = region.color * brightness;

                int x = Mathf.RoundToInt(region.uvRect.x * width);
                int y = Mathf.RoundToInt(region.uvRect.y * height);
                int xEnd = Mathf.RoundToInt((region.uvRect.x + region.uvRect.width) * width);
                int yEnd = Mathf.RoundToInt((region.uvRect.y + region.uvRect.height) * height);

                for (int py = y; py < yEnd && py < height; py++)
                {
                    for (int px = x; px < xEnd && px < width; px++)
                    {
                        if (px >= 0 && py >= 0)
                            pixels[py * width + px] = color;
                    }
                }
            }

            tempTex.SetPixels(pixels);
            tempTex.Apply();

            Graphics.Blit(tempTex, _composedRenderTexture);
            UnityEngine.Object.Destroy(tempTex);

            // Notify downstream
            composedOutput.OnNext(_composedRenderTexture);
        }

        /// <summary>
        /// In chase mode each region sits at order / count on a ring and lights up within 1/(2 ×
        /// count) of the offset. With 4 regions and offset 0.3, region 1 sits at 0.25, distance is
        /// 0.05, and brightness = 1 − 0.05 × 8 = 0.6, while region 0 at distance 0.3 is 0. With
        /// offset 0.95, region 0 has distance min(0.95, 0.05) = 0.05, also 0.6.
        /// </summary>
        private float CalculateBrightness(UVRegion region)
        {
            float brightness = 1f;

            switch (displayMode.Value)
            {
                case 0: // Chase mode
                    // Mathf.Max(1, …) keeps the divisor non-zero; order / count stays below 1 and
                    // offset stays within 0 to 1, so distance lies in [0, 1] before the wrap.
                    float distance = Mathf.Abs((float)region.order / Mathf.Max(1, regions.Count) - offset.Value);
                    distance = Mathf.Min(distance, 1f - distance); // wrap-around distance
                    brightness = 1f - Mathf.Clamp01(distance * regions.Count * 2);
                    break;
                case 1: // Single mode
                    // Matches by order, not list index; a singleIndex beyond the current count,
                    // such as one left over after a removal, dims every region to 0.1.
                    brightness = (region.order == singleIndex.Value) ? 1f : 0.1f;
                    break;
                case 2: // All mode
                // Any mode value other than 0 or 1 draws every region at full brightness.
                default:
                    brightness = 1f;
                    break;
            }

            return brightness;
        }

        // --- BASE CLASS METHODS ---

        private void SyncRegionPorts()
        {
            // Prefer persisted port IDs so connections keep working after reload
            List<string> savedIds = uvGeneratorModuleData?.regionPortIds;
            // Saved ids are used only when there are some and their count equals the region count.
            // If the current ports already carry exactly those ids in that order, nothing changes.
            // Otherwise every port is removed from the end and then recreated in saved order, and
            // the return skips the count-based path.
            if (savedIds != null && savedIds.Count > 0 && savedIds.Count == regions.Count)
            {
                bool idsAligned = regionOutputPorts.Count == savedIds.Count;
                for (int i = 0; idsAligned && i < savedIds.Count; i++)
                {
                    idsAligned = regionOutputPorts[i].PortID == savedIds[i];
                }
                
                if (!idsAligned)
                {
                    while (regionOutputPorts.Count > 0)
                    {
                        RemoveRegionOutputPort(regionOutputPorts.Count - 1);
                    }
                    foreach (string pid in savedIds)
                    {
                        AddRegionOutputPort(pid);
                    }
                }
                return;
            }

            // Fallback: ports are added with fresh ids or trimmed from the end until their count
            // matches the region count, capped at 16; for example 3 regions and one port region_0
            // add region_1 and region_2.
            int desiredCount = Mathf.Clamp(regions.Count, 0, MAX_REGIONS);

            while (regionOutputPorts.Count < desiredCount)
            {
                AddRegionOutputPort(NextRegionPortId());
            }
            while (regionOutputPorts.Count > desiredCount)
            {
                RemoveRegionOutputPort(regionOutputPorts.Count - 1);
            }
        }

        /// <summary>
        /// Ports are synced before the redraw so that UpdateRegionRectOutputs pairs each rect with
        /// an aligned port.
        /// </summary>
        public override void RefreshFromData()
        {
            SyncRegionPorts();
            regionCount.Value = regions.Count;
            RebuildRegionListUI();
            UpdateAllTextures();
        }

        /// <summary>
        /// The content is built first. SyncRegionPorts follows InitDynamicPortContainers, because
        /// AddRegionOutputPort adds rows through GeneratedNode. The final redraw fills the newly
        /// created preview image.
        /// </summary>
        public override void InitCustomUI()
        {
            CreateCustomUI();
            
            // Initialize dynamic port containers
            GeneratedNode.InitDynamicPortContainers();
            
            // Create output ports for any existing regions (for load case)
            SyncRegionPorts();
            
            // Update textures after UI is created
            UpdateAllTextures();
        }

        /// <summary>
        /// Assigns previewContainer, _previewImage and regionListContainer, which the redraw and
        /// list-rebuild methods check for null before use.
        /// </summary>
        private void CreateCustomUI()
        {
            var contentContainer = new VisualElement();
            contentContainer.style.flexDirection = FlexDirection.Column;
            contentContainer.style.minWidth = 350;
            contentContainer.style.paddingLeft = 8;
            contentContainer.style.paddingRight = 8;
            contentContainer.style.paddingTop = 8;
            contentContainer.style.paddingBottom = 8;
            contentContainer.AddToClassList("non-draggable-node-ui");

            // Resolution row
            var resolutionRow = CreateResolutionRow();
            contentContainer.Add(resolutionRow);

            // Display Mode row
            var displayModeRow = CreateDisplayModeRow();
            contentContainer.Add(displayModeRow);

            // Offset row
            var offsetRow = CreateOffsetRow();
            contentContainer.Add(offsetRow);

            // Preview
            previewContainer = new VisualElement();
            previewContainer.style.width = 320;
            previewContainer.style.height = 180;
            previewContainer.style.marginTop = 12;
            previewContainer.style.backgroundColor = Color.black;
            previewContainer.style.borderTopLeftRadius = 4;
            previewContainer.style.borderTopRightRadius = 4;
            previewContainer.style.borderBottomLeftRadius = 4;
            previewContainer.style.borderBottomRightRadius = 4;

            _previewImage = new UnityEngine.UIElements.Image();
            _previewImage.style.width = Length.Percent(100);
            _previewImage.style.height = Length.Percent(100);
            _previewImage.scaleMode = ScaleMode.ScaleAndCrop;
            previewContainer.Add(_previewImage);

            contentContainer.Add(previewContainer);

            // Region list header with add button
            var headerRow = new VisualElement();
            headerRow.style.flexDirection = FlexDirection.Row;
            headerRow.style.alignItems = Align.Center;
            headerRow.style.marginTop = 12;

            var regionsLabel = new Label("Regions:");
            regionsLabel.style.fontSize = 12;
            regionsLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            headerRow.Add(regionsLabel);

            // AddRegion rebuilds the region list itself, so the button needs no refresh of its
            // own.
            var addRegionButton = ModuleUIHelper.CreateInlineButton("+ Add", () => AddRegion(), 50f);
            addRegionButton.style.marginLeft = 8;
            headerRow.Add(addRegionButton);

            contentContainer.Add(headerRow);

            // Scrollable region list
            var scrollView = new ScrollView();
            scrollView.style.maxHeight = 250;
            scrollView.style.marginTop = 8;

            regionListContainer = new VisualElement();
            regionListContainer.style.flexDirection = FlexDirection.Column;
            scrollView.Add(regionListContainer);
            contentContainer.Add(scrollView);

            // This is the first rebuild that can do anything, because regionListContainer has only
            // just been assigned.
            RebuildRegionListUI();

            GeneratedNode.AddContent(contentContainer);
        }

        /// <summary>
        /// Both fields hold the value current at build time and are not bound to later changes.
        /// Each side is clamped to at least 1, so the render texture never gets a zero side and the
        /// aspect division in UpdatePreviewTexture has a non-zero divisor. The field itself still
        /// shows what was typed.
        /// </summary>
        private VisualElement CreateResolutionRow()
        {
            var row = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, alignItems = Align.Center }
            };

            var labelWidth = new Label("Output:");
            labelWidth.style.width = 50;
            row.Add(labelWidth);

            var widthField = new IntegerField();
            widthField.value = outputResolution.Value.x;
            widthField.style.width = 60;
            widthField.RegisterValueChangedCallback(evt =>
            {
                outputResolution.Value = new Vector2Int(Mathf.Max(1, evt.newValue), outputResolution.Value.y);
                // With zero regions UpdateComposedRenderTexture returns before resizing, so the
                // render texture keeps its old size until a region exists.
                UpdateAllTextures(); // This will handle resize and notification
            });
            row.Add(widthField);

            var labelX = new Label("x");
            labelX.style.marginLeft = 4;
            labelX.style.marginRight = 4;
            row.Add(labelX);

            var heightField = new IntegerField();
            heightField.value = outputResolution.Value.y;
            heightField.style.width = 60;
            heightField.RegisterValueChangedCallback(evt =>
            {
                outputResolution.Value = new Vector2Int(outputResolution.Value.x, Mathf.Max(1, evt.newValue));
                UpdateAllTextures(); // This will handle resize and notification
            });
            row.Add(heightField);

            return row;
        }

        private VisualElement CreateDisplayModeRow()
        {
            var row = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 4 }
            };

            var label = new Label("Mode:");
            label.style.width = 50;
            row.Add(label);

            var modeDropdown = new DropdownField();
            modeDropdown.choices = new List<string> { "Chase", "Single", "All" };
            modeDropdown.index = displayMode.Value;
            modeDropdown.style.width = 100;
            modeDropdown.RegisterValueChangedCallback(evt =>
            {
                // The dropdown index maps straight onto displayMode because the choices are listed
                // in the order 0 Chase, 1 Single, 2 All.
                displayMode.Value = modeDropdown.index;
            });
            row.Add(modeDropdown);

            var indexLabel = new Label("Index:");
            indexLabel.style.marginLeft = 8;
            indexLabel.style.width = 40;
            row.Add(indexLabel);

            var indexField = new IntegerField();
            indexField.value = singleIndex.Value;
            indexField.style.width = 40;
            indexField.RegisterValueChangedCallback(evt =>
            {
                // Clamped to a valid region index at the time of the edit; with one region this is
                // always 0.
                singleIndex.Value = Mathf.Clamp(evt.newValue, 0, regions.Count - 1);
            });
            row.Add(indexField);

            return row;
        }

        private VisualElement CreateOffsetRow()
        {
            var row = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 4 }
            };

            var label = new Label("Offset:");
            label.style.width = 50;
            row.Add(label);

            // The slider writes offset directly without Mathf.Repeat, so it can set exactly 1,
            // which chase mode treats the same as 0.
            var slider = new Slider(0f, 1f);
            slider.value = offset.Value;
            slider.style.width = 150;
            slider.RegisterValueChangedCallback(evt =>
            {
                offset.Value = evt.newValue;
            });
            row.Add(slider);

            var valueLabel = new Label(offset.Value.ToString("F2"));
            valueLabel.style.width = 40;
            valueLabel.style.marginLeft = 8;
            // The label follows offset itself, so it also shows values that arrive through
            // offsetInput.
            offset.Subscribe(v => valueLabel.text = v.ToString("F2")).AddTo(this);
            row.Add(valueLabel);

            return row;
        }

        /// <summary>
        /// Clears and rebuilds every row, so the captured indices and order labels always match the
        /// current list after an add or remove.
        /// </summary>
        private void RebuildRegionListUI()
        {
            if (regionListContainer == null) return;
            regionListContainer.Clear();

            for (int i = 0; i < regions.Count; i++)
            {
                // A per-iteration copy is needed because a C# for-loop variable is shared by all
                // iterations; capturing i would make every remove button use the final value.
                int index = i;
                // The row's callbacks write straight into this UVRegion object, which is the same
                // object held in regions, so edits need no lookup by index.
                var region = regions[i];

                var regionRow = new VisualElement();
                regionRow.style.flexDirection = FlexDirection.Column;
                regionRow.style.marginBottom = 8;
                regionRow.style.paddingLeft = 8;
                regionRow.style.paddingRight = 8;
                regionRow.style.paddingTop = 6;
                regionRow.style.paddingBottom = 6;
                regionRow.style.backgroundColor = new Color(0.25f, 0.25f, 0.25f, 1f);
                regionRow.style.borderTopLeftRadius = 4;
                regionRow.style.borderTopRightRadius = 4;
                regionRow.style.borderBottomLeftRadius = 4;
                regionRow.style.borderBottomRightRadius = 4;

                // First row: Color, Name, Remove button
                var nameRow = new VisualElement();
                nameRow.style.flexDirection = FlexDirection.Row;
                nameRow.style.alignItems = Align.Center;

                // Color preview button (clickable to open picker)
                var colorButton = new Button();
                colorButton.style.width = 24;
                colorButton.style.height = 24;
                colorButton.style.backgroundColor = region.color;
                colorButton.style.borderTopLeftRadius = 4;
                colorButton.style.borderTopRightRadius = 4;
                colorButton.style.borderBottomLeftRadius = 4;
                colorButton.style.borderBottomRightRadius = 4;
                colorButton.text = "";

                // Create a container for the color picker (hidden by default)
                var colorPickerContainer = new VisualElement();
                // Hidden at first and absolutely positioned 30 units below the top of the row, so
                // opening it overlays the rows beneath instead of pushing them down.
                colorPickerContainer.style.display = DisplayStyle.None;
                colorPickerContainer.style.position = Position.Absolute;
                colorPickerContainer.style.top = 30;
                colorPickerContainer.style.left = 0;
                colorPickerContainer.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f, 1f);
                colorPickerContainer.style.borderTopLeftRadius = 4;
                colorPickerContainer.style.borderTopRightRadius = 4;
                colorPickerContainer.style.borderBottomLeftRadius = 4;
                colorPickerContainer.style.borderBottomRightRadius = 4;
                colorPickerContainer.style.paddingLeft = 8;
                colorPickerContainer.style.paddingRight = 8;
                colorPickerContainer.style.paddingTop = 8;
                colorPickerContainer.style.paddingBottom = 8;
                colorPickerContainer.AddToClassList("non-draggable-node-ui");

                var colorPicker = new SynapseColorPicker();
                colorPicker.style.width = 180;
                colorPicker.style.height = 200;
                colorPicker.SliderMode = ColorSliderMode.None;
                colorPicker.ShowAlpha = false;
                colorPicker.ShowModeDropdown = false;
                colorPicker.Value = region.color;
                colorPicker.AddToClassList("non-draggable-node-ui");

                // Update region color when picker value changes
                colorPicker.OnColorChanged.Subscribe(value =>
                {
                    // The button swatch is updated along with the data so it stays in step without
                    // a full list rebuild.
                    region.color = value;
                    colorButton.style.backgroundColor = value;
                    UpdateAllTextures();
                }).AddTo(this);

                colorPickerContainer.Add(colorPicker);

                // Toggle color picker visibility on button click
                colorButton.clicked += () =>
                {
                    // Anything other than Flex, including the initial None, counts as hidden, so
                    // the first click opens the picker.
                    bool isVisible = colorPickerContainer.style.display == DisplayStyle.Flex;
                    colorPickerContainer.style.display = isVisible ? DisplayStyle.None : DisplayStyle.Flex;
                };

                nameRow.Add(colorButton);

                var nameField = new TextField();
                nameField.value = region.name;
                nameField.style.width = 100;
                nameField.style.marginLeft = 8;
                // Only the name is stored; nothing draws it, so no redraw follows.
                nameField.RegisterValueChangedCallback(evt => region.name = evt.newValue);
                nameRow.Add(nameField);

                var orderLabel = new Label($"#{region.order}");
                orderLabel.style.width = 30;
                orderLabel.style.marginLeft = 8;
                orderLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                nameRow.Add(orderLabel);

                // RemoveRegion ignores the click when this is the only region left.
                var removeButton = ModuleUIHelper.CreateInlineButton("×", () => RemoveRegion(index), 24f);
                removeButton.style.marginLeft = 8;
                nameRow.Add(removeButton);

                regionRow.Add(nameRow);

                // Add color picker container (will be shown below name row when toggled)
                regionRow.Add(colorPickerContainer);

                // Second row: UV Rect
                var uvRow = new VisualElement();
                uvRow.style.flexDirection = FlexDirection.Row;
                uvRow.style.alignItems = Align.Center;
                uvRow.style.marginTop = 6;

                var uvLabel = new Label("UV:");
                uvLabel.style.width = 25;
                uvRow.Add(uvLabel);

                // UV values are taken as typed, without clamping; the draw loops clip whatever
                // falls outside the texture, and the redraw also pushes the new rect to the
                // region's port.
                uvRow.Add(CreateSmallFloatField("X", region.uvRect.x, v => { region.uvRect = new Rect(v, region.uvRect.y, region.uvRect.width, region.uvRect.height); UpdateAllTextures(); }));
                uvRow.Add(CreateSmallFloatField("Y", region.uvRect.y, v => { region.uvRect = new Rect(region.uvRect.x, v, region.uvRect.width, region.uvRect.height); UpdateAllTextures(); }));
                uvRow.Add(CreateSmallFloatField("W", region.uvRect.width, v => { region.uvRect = new Rect(region.uvRect.x, region.uvRect.y, v, region.uvRect.height); UpdateAllTextures(); }));
                uvRow.Add(CreateSmallFloatField("H", region.uvRect.height, v => { region.uvRect = new Rect(region.uvRect.x, region.uvRect.y, region.uvRect.width, v); UpdateAllTextures(); }));

                regionRow.Add(uvRow);

                // Third row: Resolution
                var resRow = new VisualElement();
                resRow.style.flexDirection = FlexDirection.Row;
                resRow.style.alignItems = Align.Center;
                resRow.style.marginTop = 4;

                var resLabel = new Label("Res:");
                resLabel.style.width = 25;
                resRow.Add(resLabel);

                var resWidthField = new IntegerField();
                resWidthField.value = region.resolution.x;
                resWidthField.style.width = 55;
                resWidthField.RegisterValueChangedCallback(evt =>
                {
                    // The per-region resolution is stored as typed, with no lower bound, and each
                    // edit triggers a full redraw.
                    region.resolution = new Vector2Int(evt.newValue, region.resolution.y);
                    UpdateAllTextures();
                });
                resRow.Add(resWidthField);

                var resXLabel = new Label("×");
                resXLabel.style.marginLeft = 4;
                resXLabel.style.marginRight = 4;
                resRow.Add(resXLabel);

                var resHeightField = new IntegerField();
                resHeightField.value = region.resolution.y;
                resHeightField.style.width = 55;
                resHeightField.RegisterValueChangedCallback(evt =>
                {
                    region.resolution = new Vector2Int(region.resolution.x, evt.newValue);
                    UpdateAllTextures();
                });
                resRow.Add(resHeightField);

                regionRow.Add(resRow);

                regionListContainer.Add(regionRow);
            }
        }

        /// <summary>
        /// The new value goes to onChange unchanged, so any validation is up to the caller.
        /// </summary>
        private VisualElement CreateSmallFloatField(string label, float value, Action<float> onChange)
        {
            var container = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginLeft = 4 } };

            var lbl = new Label(label);
            lbl.style.width = 14;
            lbl.style.fontSize = 10;
            container.Add(lbl);

            var field = new FloatField();
            field.value = value;
            field.style.width = 45;
            field.RegisterValueChangedCallback(evt => onChange(evt.newValue));
            container.Add(field);

            return container;
        }

        /// <summary>
        /// The cast throws InvalidCastException if md is a different data type. The regions list is
        /// stored by reference, and port ids are rewritten in port order, which matches region
        /// order, ready for SyncRegionPorts on the next load.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            uvGeneratorModuleData = (UVGeneratorModuleData)md;

            uvGeneratorModuleData.outputResolution = outputResolution.Value;
            uvGeneratorModuleData.regions = regions;
            uvGeneratorModuleData.displayMode = displayMode.Value;
            uvGeneratorModuleData.singleIndex = singleIndex.Value;
            uvGeneratorModuleData.offset = offset.Value;

            if (uvGeneratorModuleData.regionPortIds == null)
            {
                uvGeneratorModuleData.regionPortIds = new List<string>();
            }
            uvGeneratorModuleData.regionPortIds.Clear();
            foreach (var port in regionOutputPorts)
            {
                uvGeneratorModuleData.regionPortIds.Add(port.PortID);
            }

            md = uvGeneratorModuleData;

            return md;
        }

        /// <summary>
        /// Destroys the preview texture, releases and destroys the render texture, and disposes
        /// every region port, then empties the list so nothing refers to the disposed ports.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            // Cleanup textures
            if (_previewTexture != null)
            {
                UnityEngine.Object.Destroy(_previewTexture);
            }

            // Cleanup render texture
            if (_composedRenderTexture != null)
            {
                _composedRenderTexture.Release();
                UnityEngine.Object.Destroy(_composedRenderTexture);
            }

            // Dispose of all region output ports
            foreach (var port in regionOutputPorts)
            {
                port.Dispose();
            }
            regionOutputPorts.Clear();
        }
    }
}
