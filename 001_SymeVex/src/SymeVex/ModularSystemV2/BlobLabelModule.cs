/*
 * Draws text labels for up to 64 incoming blobs into a render texture sized to the global output
 * resolution, and publishes that texture on the output port. The settings (which fields to show,
 * corner placement, font size, colour) live in reactive properties that are loaded from and saved
 * back to the serialized module data, and every change to them sets a dirty flag. Update redraws
 * only when that flag is set or the blob data's Version differs from the one last drawn. Each
 * label slot pairs a TextRasterizer with a cache of quantized values, so a slot's text is
 * reformatted only when its blob's id or displayed numbers change. SetupEvent must run first,
 * because it creates the texture that Update checks for.
 */
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Blob", "Blob Label", "Blob ID / position / area labels → RT", 4, "BlobLabel", false, null)]
    public class BlobLabelModule : Module
    {
        /// <summary>
        /// Caps labels per redraw: blobs past the 64th in the list get no label, so the slot pool
        /// never grows beyond this size.
        /// </summary>
        private const int MaxLabels = 64;
        /// <summary>
        /// Fixed layout rectangle for every label, in output pixels; the placement maths offsets
        /// the target by half of it so the aligned text edge lands at the blob corner.
        /// </summary>
        private static readonly Vector2 LabelRectSize = new(600f, 400f);

        [System.Serializable]
        public class BlobLabelModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Holds a LabelPlacement as an int; Apply turns values outside the enum into TopLeft.
            /// </summary>
            public int placement;
            public bool showId = true;
            public bool showPosition = true;
            public bool showArea = true;
            /// <summary>
            /// Clamped to 8..200 by Apply when loaded.
            /// </summary>
            public float fontSize = 24f;
            public Color color = Color.white;
        }

        #region UI Components
        [InputPort("Blobs", "Blobs", 0)] public BlobInput blobsInput = new();
        [InputPort("Size", "FontSize", 1)] public FloatInput fontSizeInput = new(true);
        [InputPort("Color", "LabelColor", 2)] public ColorInput colorInput = new(true);
        [OutputPort("Out", "Out", 0)] public RenderTextureOutput output = new();
        #endregion

        #region Module Parameter
        public enum LabelPlacement { TopLeft, TopRight, BottomLeft, BottomRight, Center }

        /// <summary>
        /// These properties are the live state that rendering reads; GetDerivedModuleData copies
        /// them back into the serialized data.
        /// </summary>
        public readonly ReactiveProperty<bool> currentShowId = new(true);
        public readonly ReactiveProperty<bool> currentShowPosition = new(true);
        public readonly ReactiveProperty<bool> currentShowArea = new(true);
        public readonly ReactiveProperty<LabelPlacement> currentPlacement = new(LabelPlacement.TopLeft);
        public readonly ReactiveProperty<float> currentFontSize = new(24f);
        public readonly ReactiveProperty<Color> currentColor = new(Color.white);
        #endregion

        #region Module Member
        [SerializeField] private BlobLabelModuleData labelData;
        private RenderTexture outputRT;
        private TMP_FontAsset labelFont;
        private readonly List<TextRasterizer> labelPool = new();
        private readonly StringBuilder textBuilder = new(64);
        private readonly List<LabelCache> labelCaches = new();
        /// <summary>
        /// Blob data Version last drawn. It is -1 after a disconnect, which is also the version
        /// Update derives from a null input, so the disconnect handler also sets dirty to force one
        /// redraw.
        /// </summary>
        private int builtVersion = -1;
        /// <summary>
        /// Set by any setting or resolution change and cleared by Update just before drawing.
        /// </summary>
        private bool dirty = true;

        // Per-slot rasterization cache — only a blob's identity or one of its
        // quantized values / formatted text changing rebuilds that slot's
        // TextMeshPro mesh.
        private class LabelCache
        {
            public bool valid;
            public int id;
            /// <summary>
            /// Centre scaled by 100 and rounded, matching the two decimals shown; x 0.4567 gives
            /// 46, so a move to 0.4561 still gives 46 and skips the rebuild.
            /// </summary>
            public int qx;
            public int qy;
            /// <summary>
            /// Area scaled by 1000, matching the percentage shown with one decimal: area 0.0123
            /// gives 12, displayed as 1.2%.
            /// </summary>
            public int qa;
        }
        #endregion

        /// <summary>
        /// Builds default data for a new module and pushes it into the properties and input ports.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            labelData = new BlobLabelModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };

            Apply(labelData);
            return labelData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // A failed cast returns false and leaves the current data and properties untouched.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BlobLabelModuleData data))
            {
                return false;
            }

            labelData = data;
            Apply(labelData);
            moduleData = labelData;
            return true;
        }

        /// <summary>
        /// Copies stored settings into the reactive properties with validation, then mirrors font
        /// size and colour onto the input ports so they show the same values.
        /// </summary>
        private void Apply(BlobLabelModuleData value)
        {
            currentShowId.Value = value.showId;
            currentShowPosition.Value = value.showPosition;
            currentShowArea.Value = value.showArea;
            // A stored placement of 7, for example, is not a defined member and becomes TopLeft.
            currentPlacement.Value = System.Enum.IsDefined(typeof(LabelPlacement), value.placement)
                ? (LabelPlacement)value.placement
                : LabelPlacement.TopLeft;
            currentFontSize.Value = Mathf.Clamp(value.fontSize, 8f, 200f);
            currentColor.Value = value.color;

            fontSizeInput.Value = currentFontSize.Value;
            colorInput.Value = currentColor.Value;
        }

        /// <summary>
        /// The texture is created and the font resolved before any label slot exists, because
        /// GetLabel applies the font only when it creates a slot.
        /// </summary>
        protected override void SetupEvent()
        {
            // At least 1 pixel per side, so a zero global setting still yields a valid texture.
            int w = Mathf.Max(1, GlobalSettings.Instance.Global_x_width);
            int h = Mathf.Max(1, GlobalSettings.Instance.Global_y_height);
            outputRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "BlobLabelRT" };
            outputRT.Create();

            // Resolved once; if it is null, new slots are created without calling SetFont.
            labelFont = AppTextRenderFontLibrary.Resolve(TextRenderInstance.FallbackFontAssetPath);

            // The next Update then sees a null input, clears the texture and invalidates every
            // cache.
            blobsInput.OnDisconnect.Subscribe(_ =>
            {
                builtVersion = -1;
                dirty = true;
            })
            .AddTo(this);

            // Text inputs.
            fontSizeInput.OnFloatChanged.Subscribe(v =>
            {
                // An input of 250 stores 200 and rewrites the port to 200.
                float clamped = Mathf.Clamp(v, 8f, 200f);
                currentFontSize.Value = clamped;
                // Present the clamped value back on the port so it does not
                // sit above 200 while the stored value is actually clamped.
                if (!Mathf.Approximately(clamped, v))
                {
                    fontSizeInput.Value = clamped;
                }
            }).AddTo(this);
            // Colour arrives unclamped and goes straight to the property.
            colorInput.OnColorChanged.Subscribe(v => currentColor.Value = v).AddTo(this);

            // Font size and colour only mark the output dirty and keep the caches, since the text
            // is unchanged; layout and style are reapplied to every slot on each redraw anyway.
            currentFontSize.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 8f, 200f);
                if (!Mathf.Approximately(clamped, v))
                {
                    // Re-entrant Subscribe fires again with the clamped value,
                    // which then takes the else branch below.
                    currentFontSize.Value = clamped;
                    return;
                }

                fontSizeInput.Value = v;
                dirty = true;
            }).AddTo(this);
            currentColor.Subscribe(v =>
            {
                colorInput.Value = v;
                dirty = true;
            }).AddTo(this);

            // Toggling a field changes the text of every label, so all caches are dropped and each
            // slot reformats on the next redraw.
            currentShowId.Subscribe(_ => { InvalidateCachesFrom(0); dirty = true; }).AddTo(this);
            currentShowPosition.Subscribe(_ => { InvalidateCachesFrom(0); dirty = true; }).AddTo(this);
            currentShowArea.Subscribe(_ => { InvalidateCachesFrom(0); dirty = true; }).AddTo(this);

            // Placement moves labels without changing their text, so the caches are kept.
            currentPlacement.Subscribe(v =>
            {
                if (!System.Enum.IsDefined(typeof(LabelPlacement), v))
                {
                    currentPlacement.Value = LabelPlacement.TopLeft;
                    return;
                }

                dirty = true;
            }).AddTo(this);

            // Runs after the subscriptions so each handler sees the loaded values.
            Apply(labelData);
            ClearOutput();
            output.OnNext(outputRT);
            dirty = true;
        }

        /// <summary>
        /// Clears colour only, since the texture has no depth buffer, and restores the previously
        /// active target so other rendering is not redirected.
        /// </summary>
        private void ClearOutput()
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputRT;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
        }

        // Lazily builds persistent TextRasterizer slots up to the requested index.
        private TextRasterizer GetLabel(int index)
        {
            while (labelPool.Count <= index)
            {
                // A cache entry is added alongside each slot, so labelCaches and labelPool stay
                // the same length and index-aligned; neither shrinks until the module is
                // destroyed.
                labelCaches.Add(new LabelCache());
                var t = new TextRasterizer(transform, $"BlobLabel_{labelPool.Count}");
                if (labelFont != null)
                {
                    t.SetFont(labelFont);
                }
                labelPool.Add(t);
            }

            return labelPool[index];
        }

        /// <summary>
        /// Recreates the texture when the global resolution changes and republishes it, because
        /// consumers still hold the old one; the old texture is released and destroyed first.
        /// </summary>
        private void EnsureResolution()
        {
            int w = Mathf.Max(1, GlobalSettings.Instance.Global_x_width);
            int h = Mathf.Max(1, GlobalSettings.Instance.Global_y_height);
            if (outputRT.width == w && outputRT.height == h)
            {
                return;
            }

            outputRT.Release();
            Destroy(outputRT);
            outputRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "BlobLabelRT" };
            outputRT.Create();

            ClearOutput();
            output.OnNext(outputRT);
            dirty = true;
        }

        private void Update()
        {
            // Nothing to draw into before SetupEvent or after OnModuleDestroy.
            if (outputRT == null)
            {
                return;
            }

            EnsureResolution();

            BlobData blobs = blobsInput.Value;
            // A null input maps to version -1.
            int version = blobs?.Version ?? -1;
            // With no pending change and Version still 5 from the last draw, the frame is skipped.
            if (!dirty && version == builtVersion)
            {
                return;
            }
            dirty = false;
            builtVersion = version;

            RenderLabels(blobs);
        }

        private void RenderLabels(BlobData blobs)
        {
            // 100 incoming blobs give count 64; a null input gives 0.
            int count = blobs != null ? Mathf.Min(blobs.Count, MaxLabels) : 0;
            if (count == 0)
            {
                // With no blobs the texture is cleared and every cache dropped, so slots reformat
                // when blobs return.
                ClearOutput();
                InvalidateCachesFrom(0);
                return;
            }

            float w = outputRT.width;
            float h = outputRT.height;

            LabelPlacement placement = currentPlacement.Value;
            TextRasterizer.Style style = TextRasterizer.Style.Plain(currentColor.Value);
            // Clamped again here because it drives both the layout size and the vertical inset.
            float fontSize = Mathf.Clamp(currentFontSize.Value, 8f, 200f);

            for (int i = 0; i < count; i++)
            {
                BlobData.Blob blob = blobs.Blobs[i];
                TextRasterizer label = GetLabel(i);
                LabelCache cache = labelCaches[i];

                // Quantized to match the precision the text shows, so the cache check below
                // ignores changes the label would not display.
                int qx = Mathf.RoundToInt(blob.center.x * 100f);
                int qy = Mathf.RoundToInt(blob.center.y * 100f);
                int qa = Mathf.RoundToInt(blob.area * 1000f);

                // Only rebuild this slot's text/mesh when its identity or one
                // of the quantized values it displays changes.
                if (!cache.valid || cache.id != blob.id || cache.qx != qx || cache.qy != qy || cache.qa != qa)
                {
                    BuildLabelText(blob);
                    label.SetText(textBuilder.ToString());
                    cache.valid = true;
                    cache.id = blob.id;
                    cache.qx = qx;
                    cache.qy = qy;
                    cache.qa = qa;
                }

                // Blob bounds in output pixels, y measured up from the bottom.
                float left = (blob.center.x - blob.size.x * 0.5f) * w;
                float right = (blob.center.x + blob.size.x * 0.5f) * w;
                float bottom = (blob.center.y - blob.size.y * 0.5f) * h;
                float top = (blob.center.y + blob.size.y * 0.5f) * h;

                // Place the label rectangle at the chosen corner of the blob
                // bounds, offset vertically by a fraction of the font size.
                float inset = fontSize * 0.25f;
                float halfExtentX = LabelRectSize.x * 0.5f;
                float halfExtentY = LabelRectSize.y * 0.5f;
                Vector2 target;
                TextAlignmentOptions alignment;
                // The text is aligned to the corner opposite the placement, so it grows away from
                // the blob. For TopLeft with font size 24 (inset 6) the rectangle's centre is
                // left+300 and top+206, and its bottom-left edge sits 6 pixels above the blob's
                // top-left corner; Center uses the blob centre with no inset.
                switch (placement)
                {
                    case LabelPlacement.TopRight:
                        alignment = TextAlignmentOptions.BottomRight;
                        target = new Vector2(right - halfExtentX, top + inset + halfExtentY);
                        break;
                    case LabelPlacement.BottomLeft:
                        alignment = TextAlignmentOptions.TopLeft;
                        target = new Vector2(left + halfExtentX, bottom - inset - halfExtentY);
                        break;
                    case LabelPlacement.BottomRight:
                        alignment = TextAlignmentOptions.TopRight;
                        target = new Vector2(right - halfExtentX, bottom - inset - halfExtentY);
                        break;
                    case LabelPlacement.Center:
                        alignment = TextAlignmentOptions.Center;
                        target = new Vector2(blob.center.x * w, blob.center.y * h);
                        break;
                    default:
                        alignment = TextAlignmentOptions.BottomLeft;
                        target = new Vector2(left + halfExtentX, top + inset + halfExtentY);
                        break;
                }

                // Applied on every redraw, including slots whose text was cached, because font
                // size can change without any change to the text.
                label.SetLayout(fontSize, alignment, LabelRectSize, false);

                // Maps pixel targets to the range -1..1: a target x of 1068 in a width of 1920
                // gives 1068/1920*2-1 = 0.1125.
                var placementValue = new TextRasterizer.Placement
                {
                    posX = (target.x / w) * 2f - 1f,
                    posY = (target.y / h) * 2f - 1f,
                    scale = 1f,
                    scaleX = 1f,
                    scaleY = 1f,
                };

                // Every label draws into the same texture, and only the first label of the pass
                // passes true as the fourth argument.
                label.Render(outputRT, style, placementValue, i == 0, -1, false);
            }

            if (count > 0)
            {
                // Runs once over the whole texture after all labels are drawn.
                TextRasterizer.UnpremultiplyInPlace(outputRT);
            }

            // Slots past the current count are marked stale: after 10 blobs drop to 3, slots 3..9
            // reformat if blobs fill them again instead of reusing old text.
            InvalidateCachesFrom(count);
        }

        private void InvalidateCachesFrom(int start)
        {
            for (int i = start; i < labelCaches.Count; i++)
            {
                labelCaches[i].valid = false;
            }
        }

        /// <summary>
        /// Writes into the shared textBuilder, adding line breaks only between enabled parts; with
        /// all three off, the text is empty. Id 7 at centre (0.25, 0.5) with area 0.034 gives
        /// "ID:07", "X:0.25 Y:0.50" and "A:3.4%" on three lines.
        /// </summary>
        private void BuildLabelText(BlobData.Blob blob)
        {
            textBuilder.Clear();

            if (currentShowId.Value)
            {
                textBuilder.Append("ID:").Append(blob.id.ToString("D2"));
            }

            if (currentShowPosition.Value)
            {
                if (textBuilder.Length > 0)
                {
                    textBuilder.Append('\n');
                }
                textBuilder.Append("X:").Append(blob.center.x.ToString("F2"))
                           .Append(" Y:").Append(blob.center.y.ToString("F2"));
            }

            if (currentShowArea.Value)
            {
                if (textBuilder.Length > 0)
                {
                    textBuilder.Append('\n');
                }
                textBuilder.Append("A:").Append((blob.area * 100f).ToString("F1")).Append('%');
            }
        }

        /// <summary>
        /// Colour has no control here and can be set only through its input port.
        /// </summary>
        public override void InitCustomUI()
        {
            VisualElement root = new();

            root.Add(ModuleUIHelper.CreateToggle(currentShowId, this, "ID"));
            root.Add(ModuleUIHelper.CreateToggle(currentShowPosition, this, "Position"));
            root.Add(ModuleUIHelper.CreateToggle(currentShowArea, this, "Area"));
            root.Add(ModuleUIHelper.CreateEnumDropdown<LabelPlacement>(currentPlacement, this));

            Slider sizeSlider = ModuleUIHelper.CreateSlider(currentFontSize, this, 8f, 200f);
            sizeSlider.label = "Font Size";
            root.Add(sizeSlider);
            // A MIDI value of 0.5 maps to 8 + 0.5 × 192 = 104; out-of-range values are clamped to
            // 0..1 first.
            RegisterMidiControl("fontSize", v => currentFontSize.Value = Mathf.Lerp(8f, 200f, Mathf.Clamp01(v)), sizeSlider);

            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            // Reapplies the stored data, overwriting any unsaved changes to the live properties.
            Apply(labelData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The passed object becomes labelData and is filled from the live properties.
            labelData = (BlobLabelModuleData)md;
            labelData.showId = currentShowId.Value;
            labelData.showPosition = currentShowPosition.Value;
            labelData.showArea = currentShowArea.Value;
            labelData.placement = (int)currentPlacement.Value;
            labelData.fontSize = currentFontSize.Value;
            labelData.color = currentColor.Value;
            return labelData;
        }

        /// <summary>
        /// Releases the texture, disposes every label slot, and empties both lists so they stay
        /// aligned.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (outputRT != null)
            {
                outputRT.Release();
                Destroy(outputRT);
                outputRT = null;
            }

            foreach (TextRasterizer t in labelPool)
            {
                t.Dispose();
            }
            labelPool.Clear();
            labelCaches.Clear();

            blobsInput.Dispose();
            fontSizeInput.Dispose();
            colorInput.Dispose();
        }
    }
}
