/*
 * A node module that draws a styled text string into two RenderTextures and publishes them on its
 * "Out" and "Distance" ports. Persisted settings live in AppTextRenderModuleData; on create or
 * load, ApplyDataToProperties copies them into reactive properties and input ports, and
 * GetDerivedModuleData copies the live values back when saving. SetupEvent must run after data is
 * set: it creates both textures and the rasterizer, then wires every property and port change to a
 * shared dirty flag. Update consumes that flag once per frame, re-rendering font, layout, text,
 * style and placement in one pass, and OnModuleDestroy releases what SetupEvent created.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Rasterizes a text string into a RenderTexture.
    /// All per-text style (font, color, size, alignment, outline) is adjustable at runtime
    /// and persisted across project save/load.
    /// </summary>
    [UIToolkit.NodeCategory("Generator", "Text Render", "Render a text string to a transparent RenderTexture", 6, "AppTextRender")]
    public class AppTextRenderModule : Module
    {
        /// <summary>
        /// Serialized settings record. Text colour is kept as four floats, while outline, shadow
        /// and box colours are Color values. Field initializers supply the defaults for style
        /// fields that OnInitializeDerivedModuleData does not set.
        /// </summary>
        [System.Serializable]
        public class AppTextRenderModuleData : PolymorphicModuleData
        {
            public string text;
            public float fontSize;
            /// <summary>
            /// By default the outline is black and the shadow is fully transparent, so only a width
            /// or a non-zero shadow alpha makes them visible.
            /// </summary>
            public Color outlineColor = Color.black;
            public float outlineWidth;
            public float colorR;
            public float colorG;
            public float colorB;
            public float colorA;
            /// <summary>
            /// alignment holds one of the AlignLeft/Center/Right codes and verticalAlignment one of
            /// the VAlign codes; MapAlignment turns them into TextMeshPro options.
            /// </summary>
            public int alignment;
            public int verticalAlignment;
            /// <summary>
            /// Output size in pixels; NormalizeData and SetupEvent replace zero or negative values
            /// with the global canvas size.
            /// </summary>
            public int rtWidth;
            public int rtHeight;
            /// <summary>
            /// The font is saved by name only and resolved through AppTextRenderFontLibrary at
            /// render time.
            /// </summary>
            [Content.PackageDependency(Content.PackageDependencyKind.Font)]
            public string fontName;
            public float outlineSoftness;
            public float faceDilate;
            public Color shadowColor = new Color(0f, 0f, 0f, 0f);
            public float shadowOffsetX;
            public float shadowOffsetY;
            public float shadowDilate;
            public float shadowSoftness;
            public float posX;
            public float posY;
            public float rotation;
            /// <summary>
            /// The uniform scale and both per-axis scales default to 1, meaning unscaled.
            /// </summary>
            public float scale = 1f;
            public float scaleX = 1f;
            public float scaleY = 1f;
            public float shear;
            /// <summary>
            /// The background box starts with zero alpha; padding 16 and radius 12 take effect only
            /// once a visible box colour is set.
            /// </summary>
            public Color boxColor = new Color(0f, 0f, 0f, 0f);
            public float boxPadding = 16f;
            public float boxRadius = 12f;
        }

        /// <summary>
        /// Horizontal codes; MapAlignment treats any value other than AlignLeft or AlignRight as
        /// centred.
        /// </summary>
        public const int AlignLeft = 0;
        public const int AlignCenter = 1;
        public const int AlignRight = 2;

        /// <summary>
        /// Vertical codes; any value other than VAlignTop or VAlignBottom maps to the middle row,
        /// which is why middle is 0.
        /// </summary>
        public const int VAlignMiddle = 0;
        public const int VAlignTop = 1;
        public const int VAlignBottom = 2;

        /// <summary>
        /// The settings record. GetDerivedModuleData replaces it with the object it is given, so
        /// this field and the saved record stay the same instance.
        /// </summary>
        [SerializeField]
        private AppTextRenderModuleData data;

        /// <summary>
        /// Created in SetupEvent and disposed in OnModuleDestroy; Update skips rendering while it
        /// is null or reports IsValid false.
        /// </summary>
        private TextRasterizer rasterizer;

        /// <summary>
        /// Ports 0–22. Text and Font are forwarded into the text and fontName properties by
        /// subscriptions. The style and placement ports only mark the module dirty and are read
        /// directly when rendering.
        /// </summary>
        [UIToolkit.InputPort("Text", "Text", 0)]
        public UIToolkit.StringInput textInput = new UIToolkit.StringInput(false);
        [UIToolkit.InputPort("Color", "Color", 1)]
        public UIToolkit.ColorInput colorInput = new UIToolkit.ColorInput(true);
        [UIToolkit.InputPort("Font Size", "FontSize", 2)]
        public UIToolkit.FloatInput fontSizeInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Font", "Font", 3)]
        public UIToolkit.StringInput fontInput = new UIToolkit.StringInput(false);
        [UIToolkit.InputPort("Bold", "FaceDilate", 4)]
        public UIToolkit.FloatInput faceDilateInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Outline Width", "OutlineWidth", 5)]
        public UIToolkit.FloatInput outlineWidthInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Outline Color", "OutlineColor", 6)]
        public UIToolkit.ColorInput outlineColorInput = new UIToolkit.ColorInput(true);
        [UIToolkit.InputPort("Outline Soft", "OutlineSoftness", 7)]
        public UIToolkit.FloatInput outlineSoftnessInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Shadow Color", "ShadowColor", 8)]
        public UIToolkit.ColorInput shadowColorInput = new UIToolkit.ColorInput(true);
        [UIToolkit.InputPort("Shadow X", "ShadowOffsetX", 9)]
        public UIToolkit.FloatInput shadowOffsetXInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Shadow Y", "ShadowOffsetY", 10)]
        public UIToolkit.FloatInput shadowOffsetYInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Shadow Dilate", "ShadowDilate", 11)]
        public UIToolkit.FloatInput shadowDilateInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Shadow Soft", "ShadowSoftness", 12)]
        public UIToolkit.FloatInput shadowSoftnessInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Pos X", "PosX", 13)]
        public UIToolkit.FloatInput posXInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Pos Y", "PosY", 14)]
        public UIToolkit.FloatInput posYInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Rot", "Rotation", 15)]
        public UIToolkit.FloatInput rotationInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Scale", "Scale", 16)]
        public UIToolkit.FloatInput scaleInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Scale X", "ScaleX", 17)]
        public UIToolkit.FloatInput scaleXInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Scale Y", "ScaleY", 18)]
        public UIToolkit.FloatInput scaleYInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Shear", "Shear", 19)]
        public UIToolkit.FloatInput shearInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Box Color", "BoxColor", 20)]
        public UIToolkit.ColorInput boxColorInput = new UIToolkit.ColorInput(true);
        [UIToolkit.InputPort("Box Pad", "BoxPadding", 21)]
        public UIToolkit.FloatInput boxPaddingInput = new UIToolkit.FloatInput(true);
        [UIToolkit.InputPort("Box Radius", "BoxRadius", 22)]
        public UIToolkit.FloatInput boxRadiusInput = new UIToolkit.FloatInput(true);

        /// <summary>
        /// Out carries the coloured render, cleared to transparent. Distance carries the distance
        /// render, cleared to black. Each texture is published once in SetupEvent and keeps its
        /// identity across resizes.
        /// </summary>
        [UIToolkit.OutputPort("Out", "Render Texture", 0)]
        public UIToolkit.RenderTextureOutput renderTextureOutput = new UIToolkit.RenderTextureOutput();
        [UIToolkit.OutputPort("Distance", "Distance", 1)]
        public UIToolkit.RenderTextureOutput distanceOutput = new UIToolkit.RenderTextureOutput();

        /// <summary>
        /// Live state edited by the node UI. Any change after a property's initial value sets the
        /// dirty flag, and the font size starts at 96.
        /// </summary>
        public ReactiveProperty<float> fontSize = new ReactiveProperty<float>(96f);
        public ReactiveProperty<float> colorR = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> colorG = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> colorB = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> colorA = new ReactiveProperty<float>(1f);
        public ReactiveProperty<string> text = new ReactiveProperty<string>(string.Empty);
        public ReactiveProperty<int> alignment = new ReactiveProperty<int>(AlignCenter);
        public ReactiveProperty<int> verticalAlignment = new ReactiveProperty<int>(VAlignMiddle);
        /// <summary>
        /// Exposed as the "fontname" control endpoint; its dropdown choices come from FontOptions.
        /// </summary>
        [UIToolkit.Endpoint("fontname", "Font", 0, Options = nameof(FontOptions))]
        public ReactiveProperty<string> fontName = new ReactiveProperty<string>("");

        /// <summary>
        /// Owned by this module: created in SetupEvent, then released and destroyed in
        /// OnModuleDestroy.
        /// </summary>
        private RenderTexture outputRT;
        private RenderTexture distanceRT;
        /// <summary>
        /// Name of the font last passed to the library. Update resets it to null when the catalog
        /// version changes, which forces ApplyFont to resolve again.
        /// </summary>
        private string appliedFontName;
        /// <summary>
        /// Catalog version last seen by Update; it starts at 0, so a library version other than 0
        /// triggers one re-resolve on the first frame.
        /// </summary>
        private int appliedCatalogVersion;
        /// <summary>
        /// Set by any change that affects the image and cleared by Update just before it renders.
        /// </summary>
        private bool dirty;

        /// <summary>
        /// Prefers the live texture size, falls back to the stored size, and returns 0 when data is
        /// null.
        /// </summary>
        public int RtWidth => outputRT != null ? outputRT.width : data?.rtWidth ?? 0;
        public int RtHeight => outputRT != null ? outputRT.height : data?.rtHeight ?? 0;

        /// <summary>Resize the output RenderTexture in place and re-layout.</summary>
        public void SetResolution(int width, int height)
        {
            // Sizes are clamped to at least 1, so SetResolution(0, -5) stores and applies 1x1.
            width = Mathf.Max(1, width);
            height = Mathf.Max(1, height);
            data.rtWidth = width;
            data.rtHeight = height;
            // If the textures do not exist yet, only data changes here, and SetupEvent later
            // creates them at the stored size.
            ApplyResolution(width, height);
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // Defaults for a new module; the size comes from the global canvas settings.
            data = new AppTextRenderModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                text = string.Empty,
                fontSize = 96f,
                colorR = 1f,
                colorG = 1f,
                colorB = 1f,
                colorA = 1f,
                alignment = AlignCenter,
                verticalAlignment = VAlignMiddle,
                rtWidth = GlobalSettings.Instance.Global_x_width,
                rtHeight = GlobalSettings.Instance.Global_y_height,
                fontName = "",
                scale = 1f
            };
            // Pushes the defaults into the properties and ports so the UI and the renderer start
            // from the same values as the record.
            ApplyDataToProperties();
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a type mismatch this returns false and leaves data and every property unchanged.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out AppTextRenderModuleData typedData))
            {
                return false;
            }

            data = typedData;
            // Normalizing first keeps non-positive sizes and null strings out of the properties.
            NormalizeData();
            ApplyDataToProperties();
            moduleData = data;
            // Resizes textures that already exist; before SetupEvent it does nothing, because
            // SetupEvent reads the size from data.
            ApplyResolution(data.rtWidth, data.rtHeight);
            return true;
        }

        private void ApplyResolution(int width, int height)
        {
            // Textures are not resized before they exist, and invalid sizes are ignored.
            if (width <= 0 || height <= 0 || outputRT == null)
            {
                return;
            }

            // An unchanged size causes no reallocation and no re-render.
            if (outputRT.width == width && outputRT.height == height)
            {
                return;
            }

            // Both textures are resized together so the colour and distance outputs keep matching
            // dimensions. Each is then cleared so the new storage has defined contents before the
            // next render.
            ResizeInPlace(outputRT, width, height);
            ResizeInPlace(distanceRT, width, height);
            ClearTo(outputRT, Color.clear);
            ClearTo(distanceRT, Color.black);

            // The old image is gone after the resize, so the next Update must redraw it.
            dirty = true;
        }

        private static void ClearTo(RenderTexture rt, Color color)
        {
            // Saves and restores RenderTexture.active so the caller's render target is left as it
            // was. GL.Clear here clears colour only, not depth.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(false, true, color);
            RenderTexture.active = previous;
        }

        private static void ResizeInPlace(RenderTexture rt, int width, int height)
        {
            if (rt == null)
            {
                return;
            }

            // Keep the same asset identity so nodes already wired to this output
            // don't lose their connection when the size changes.
            rt.Release();
            // A created texture cannot change size, so it is released first and then recreated at
            // the new dimensions.
            rt.width = width;
            rt.height = height;
            rt.Create();
        }

        /// <summary>
        /// Repairs loaded values: sizes &lt;= 0 take the global size, a font size &lt;= 0 becomes
        /// 96, and null strings become empty. Colours are clamped later, in ApplyDataToProperties.
        /// </summary>
        private void NormalizeData()
        {
            if (data.rtWidth <= 0)
            {
                data.rtWidth = GlobalSettings.Instance.Global_x_width;
            }

            if (data.rtHeight <= 0)
            {
                data.rtHeight = GlobalSettings.Instance.Global_y_height;
            }

            if (data.fontSize <= 0f)
            {
                data.fontSize = 96f;
            }

            data.text ??= string.Empty;
            data.fontName ??= "";
        }

        private void ApplyDataToProperties()
        {
            // Properties are written before their matching ports, so any port-to-property
            // forwarding sees values that already agree.
            text.Value = data.text ?? string.Empty;
            textInput.Value = text.Value;
            fontName.Value = data.fontName ?? "";
            fontSize.Value = data.fontSize;
            fontSizeInput.Value = fontSize.Value;
            // Colour channels are clamped to 0..1, so a stored 1.4 loads as 1.
            colorR.Value = Mathf.Clamp01(data.colorR);
            colorG.Value = Mathf.Clamp01(data.colorG);
            colorB.Value = Mathf.Clamp01(data.colorB);
            colorA.Value = Mathf.Clamp01(data.colorA);
            // The colour port is set from the already clamped channels.
            colorInput.Value = new Color(colorR.Value, colorG.Value, colorB.Value, colorA.Value);
            alignment.Value = data.alignment;
            verticalAlignment.Value = data.verticalAlignment;
            faceDilateInput.Value = data.faceDilate;
            outlineWidthInput.Value = data.outlineWidth;
            outlineColorInput.Value = data.outlineColor;
            outlineSoftnessInput.Value = data.outlineSoftness;
            shadowColorInput.Value = data.shadowColor;
            shadowOffsetXInput.Value = data.shadowOffsetX;
            shadowOffsetYInput.Value = data.shadowOffsetY;
            shadowDilateInput.Value = data.shadowDilate;
            shadowSoftnessInput.Value = data.shadowSoftness;
            posXInput.Value = data.posX;
            posYInput.Value = data.posY;
            rotationInput.Value = data.rotation;
            scaleInput.Value = data.scale;
            scaleXInput.Value = data.scaleX;
            scaleYInput.Value = data.scaleY;
            shearInput.Value = data.shear;
            boxColorInput.Value = data.boxColor;
            boxPaddingInput.Value = data.boxPadding;
            boxRadiusInput.Value = data.boxRadius;
        }

        protected override void SetupEvent()
        {
            // Requires data to be set already. A missing size falls back to the global canvas size
            // and is written back, so RtWidth and RtHeight report it.
            int w = data.rtWidth > 0 ? data.rtWidth : GlobalSettings.Instance.Global_x_width;
            int h = data.rtHeight > 0 ? data.rtHeight : GlobalSettings.Instance.Global_y_height;
            data.rtWidth = w;
            data.rtHeight = h;

            // ARGB32 with no depth buffer; text is drawn as a flat image.
            outputRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
            {
                name = "AppTextRenderRT"
            };
            outputRT.Create();

            distanceRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
            {
                name = "AppTextRenderDistanceRT"
            };
            distanceRT.Create();

            // Same clear colours as after a resize: transparent for the colour output and black
            // for the distance output.
            ClearTo(outputRT, Color.clear);
            ClearTo(distanceRT, Color.black);

            // The rig is built under this module's transform, and Update checks its IsValid before
            // every use.
            rasterizer = new TextRasterizer(transform, "AppTextRenderRig");

            // Skip(1) drops the value a ReactiveProperty replays on subscription, so only real
            // edits mark the module dirty.
            fontSize.Skip(1).Subscribe(_ => MarkDirty()).AddTo(this);
            colorR.Skip(1).Subscribe(_ => MarkDirty()).AddTo(this);
            colorG.Skip(1).Subscribe(_ => MarkDirty()).AddTo(this);
            colorB.Skip(1).Subscribe(_ => MarkDirty()).AddTo(this);
            colorA.Skip(1).Subscribe(_ => MarkDirty()).AddTo(this);
            text.Skip(1).Subscribe(_ => MarkDirty()).AddTo(this);
            alignment.Skip(1).Subscribe(_ => MarkDirty()).AddTo(this);
            verticalAlignment.Skip(1).Subscribe(_ => MarkDirty()).AddTo(this);
            fontName.Skip(1).Subscribe(_ => MarkDirty()).AddTo(this);

            // Port to property. Values are clamped to at least 1, so 0 or -3 become 1, and the
            // Approximately guard stops the reverse subscription from echoing the value back.
            fontSizeInput.OnFloatChanged.Subscribe(v =>
            {
                float safe = Mathf.Max(1f, v);
                if (!Mathf.Approximately(fontSize.Value, safe))
                {
                    fontSize.Value = safe;
                }
            }).AddTo(this);

            // Property to port, the reverse of the subscription above. Both sides write only when
            // values differ, which ends the round trip after one pass.
            fontSize.Skip(1).Subscribe(v =>
            {
                if (!Mathf.Approximately(fontSizeInput.Value, v))
                {
                    fontSizeInput.Value = v;
                }
            }).AddTo(this);

            // The first value from the port's stream is dropped; later values replace fontName,
            // with null turned into an empty name.
            fontInput.OnStringChanged.Skip(1).Subscribe(v =>
            {
                fontName.Value = v ?? "";
            }).AddTo(this);

            // Each channel is written only when it differs. Every write marks the module dirty and
            // triggers the merge below, which mirrors the colour back to the port.
            colorInput.OnColorChanged.Subscribe(c =>
            {
                if (!Mathf.Approximately(colorR.Value, c.r))
                {
                    colorR.Value = c.r;
                }
                if (!Mathf.Approximately(colorG.Value, c.g))
                {
                    colorG.Value = c.g;
                }
                if (!Mathf.Approximately(colorB.Value, c.b))
                {
                    colorB.Value = c.b;
                }
                if (!Mathf.Approximately(colorA.Value, c.a))
                {
                    colorA.Value = c.a;
                }
            }).AddTo(this);

            // Rebuilds the port colour from the four clamped channels. It writes only when the
            // colour differs, so a value already in the port does not loop back.
            Observable.Merge(
                colorR.Skip(1),
                colorG.Skip(1),
                colorB.Skip(1),
                colorA.Skip(1))
                .Subscribe(_ =>
                {
                    var newColor = new Color(
                        Mathf.Clamp01(colorR.Value),
                        Mathf.Clamp01(colorG.Value),
                        Mathf.Clamp01(colorB.Value),
                        Mathf.Clamp01(colorA.Value));
                    if (colorInput.Value != newColor)
                    {
                        colorInput.Value = newColor;
                    }
                }).AddTo(this);

            // Style and placement ports only set the dirty flag; their current values are read by
            // CurrentStyle and CurrentPlacement at render time.
            Observable.Merge(
                    faceDilateInput.OnFloatChanged.AsUnitObservable(),
                    outlineWidthInput.OnFloatChanged.AsUnitObservable(),
                    outlineColorInput.OnColorChanged.AsUnitObservable(),
                    outlineSoftnessInput.OnFloatChanged.AsUnitObservable(),
                    shadowColorInput.OnColorChanged.AsUnitObservable(),
                    shadowOffsetXInput.OnFloatChanged.AsUnitObservable(),
                    shadowOffsetYInput.OnFloatChanged.AsUnitObservable(),
                    shadowDilateInput.OnFloatChanged.AsUnitObservable(),
                    shadowSoftnessInput.OnFloatChanged.AsUnitObservable(),
                    posXInput.OnFloatChanged.AsUnitObservable(),
                    posYInput.OnFloatChanged.AsUnitObservable(),
                    rotationInput.OnFloatChanged.AsUnitObservable(),
                    scaleInput.OnFloatChanged.AsUnitObservable(),
                    scaleXInput.OnFloatChanged.AsUnitObservable(),
                    scaleYInput.OnFloatChanged.AsUnitObservable(),
                    shearInput.OnFloatChanged.AsUnitObservable(),
                    boxColorInput.OnColorChanged.AsUnitObservable(),
                    boxPaddingInput.OnFloatChanged.AsUnitObservable(),
                    boxRadiusInput.OnFloatChanged.AsUnitObservable())
                .Subscribe(_ => MarkDirty())
                .AddTo(this);

            // Text port to property, with null becoming empty. The text property's own
            // subscription then marks the module dirty.
            textInput.OnStringChanged.Skip(1).Subscribe(v =>
            {
                text.Value = v ?? string.Empty;
            }).AddTo(this);

            // Published once; because ResizeInPlace keeps the same objects, downstream nodes never
            // need a new texture reference.
            renderTextureOutput.OnNext(outputRT);
            distanceOutput.OnNext(distanceRT);

            // Ensure the first Update renders once.
            dirty = true;
        }

        private void ApplyFont()
        {
            // Resolves only when the name changed, when the rasterizer has no font yet, or after
            // Update cleared appliedFontName. If Resolve returns null, the rasterizer keeps its
            // previous font and the name is still recorded.
            string requested = fontName.Value ?? "";
            // Skip the lookup when the requested font is already applied.
            if (rasterizer.Text.font != null && appliedFontName == requested)
            {
                return;
            }

            appliedFontName = requested;
            TMP_FontAsset resolved = AppTextRenderFontLibrary.Resolve(requested);
            if (resolved != null)
            {
                rasterizer.SetFont(resolved);
            }
        }

        /// <summary>
        /// Chooses the row from the vertical code, then the column from the horizontal code. For
        /// example, (AlignRight, VAlignBottom) gives BottomRight, and unknown codes such as (5, 7)
        /// give Center.
        /// </summary>
        private static TextAlignmentOptions MapAlignment(int code, int verticalCode)
        {
            switch (verticalCode)
            {
                case VAlignTop:
                    return code == AlignLeft ? TextAlignmentOptions.TopLeft
                        : code == AlignRight ? TextAlignmentOptions.TopRight
                        : TextAlignmentOptions.Top;
                case VAlignBottom:
                    return code == AlignLeft ? TextAlignmentOptions.BottomLeft
                        : code == AlignRight ? TextAlignmentOptions.BottomRight
                        : TextAlignmentOptions.Bottom;
                default:
                    return code == AlignLeft ? TextAlignmentOptions.Left
                        : code == AlignRight ? TextAlignmentOptions.Right
                        : TextAlignmentOptions.Center;
            }
        }

        /// <summary>
        /// Only the face colour is clamped; the other style values pass through as the ports hold
        /// them.
        /// </summary>
        private TextRasterizer.Style CurrentStyle()
        {
            return new TextRasterizer.Style
            {
                faceColor = new Color(Mathf.Clamp01(colorR.Value), Mathf.Clamp01(colorG.Value), Mathf.Clamp01(colorB.Value), Mathf.Clamp01(colorA.Value)),
                faceDilate = faceDilateInput.Value,
                outlineWidth = outlineWidthInput.Value,
                outlineColor = outlineColorInput.Value,
                outlineSoftness = outlineSoftnessInput.Value,
                shadowColor = shadowColorInput.Value,
                shadowOffsetX = shadowOffsetXInput.Value,
                shadowOffsetY = shadowOffsetYInput.Value,
                shadowDilate = shadowDilateInput.Value,
                shadowSoftness = shadowSoftnessInput.Value,
                boxColor = boxColorInput.Value,
                boxPadding = boxPaddingInput.Value,
                boxRadius = boxRadiusInput.Value,
            };
        }

        /// <summary>
        /// Built fresh each render, and the same placement is given to both the colour and the
        /// distance pass.
        /// </summary>
        private TextRasterizer.Placement CurrentPlacement()
        {
            return new TextRasterizer.Placement
            {
                posX = posXInput.Value,
                posY = posYInput.Value,
                rotation = rotationInput.Value,
                scale = scaleInput.Value,
                scaleX = scaleXInput.Value,
                scaleY = scaleYInput.Value,
                shear = shearInput.Value,
            };
        }

        /// <summary>
        /// Called from every change subscription, so several edits in one frame cost a single
        /// render.
        /// </summary>
        private void MarkDirty()
        {
            dirty = true;
        }

        private void Update()
        {
            // Checked before the dirty gate, so a catalog change alone forces the font to be
            // resolved again and the text redrawn.
            if (appliedCatalogVersion != AppTextRenderFontLibrary.CatalogVersion)
            {
                appliedCatalogVersion = AppTextRenderFontLibrary.CatalogVersion;
                appliedFontName = null;
                dirty = true;
            }

            if (!dirty)
            {
                return;
            }

            // While the rasterizer or texture is unavailable, dirty stays true and the render is
            // retried on the next frame.
            if (rasterizer == null || !rasterizer.IsValid)
            {
                return;
            }

            if (outputRT == null)
            {
                return;
            }

            // Cleared before rendering, so a change raised during this render schedules another
            // one.
            dirty = false;
            ApplyFont();
            // Order matters: font, then layout with the output size as the wrapping box, then
            // text, then the two render passes.
            rasterizer.SetLayout(
                fontSize.Value,
                MapAlignment(alignment.Value, verticalAlignment.Value),
                new Vector2(outputRT.width, outputRT.height),
                wrap: true);
            rasterizer.SetText(text.Value);
            TextRasterizer.Placement placement = CurrentPlacement();
            TextRasterizer.Style style = CurrentStyle();
            rasterizer.Render(outputRT, style, placement);
            // Uses the same placement as the colour pass so both outputs line up pixel for pixel.
            rasterizer.RenderDistance(distanceRT, placement);
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.style.flexDirection = FlexDirection.Column;
            root.AddToClassList("non-draggable-node-ui");

            // The size label is fixed when the UI is built and does not update after
            // SetResolution.
            root.Add(new Label($"Text {RtWidth}x{RtHeight}"));

            root.Add(UIToolkit.ModuleUIHelper.CreateBodyField(text, this, 48f));

            var fontPicker = new FontPicker(fontName, this);
            root.Add(fontPicker);
            // Links the "fontname" endpoint to the picker's dropdown so connections anchor on that
            // control.
            UIToolkit.ControlEndpointAnchors.Register(this, "fontname", fontPicker.Dropdown);

            // The lambda reads outputRT whenever the preview draws, so it always shows the current
            // texture.
            root.Add(UIToolkit.ModuleUIHelper.CreateTexturePreview(() => outputRT));
            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Passes the currently selected font name to the library's option builder.
        /// </summary>
        private List<UIToolkit.ControlOption> FontOptions => AppTextRenderFontLibrary.Options(fontName.Value);

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Adopts the passed record as data and copies every live value into it. Colour
            // channels are saved as held; they are clamped again on load.
            data = (AppTextRenderModuleData)md;
            data.text = text.Value ?? string.Empty;
            data.fontSize = fontSize.Value;
            data.colorR = colorR.Value;
            data.colorG = colorG.Value;
            data.colorB = colorB.Value;
            data.colorA = colorA.Value;
            data.alignment = alignment.Value;
            data.verticalAlignment = verticalAlignment.Value;
            data.fontName = fontName.Value ?? "";
            data.faceDilate = faceDilateInput.Value;
            data.outlineWidth = outlineWidthInput.Value;
            data.outlineColor = outlineColorInput.Value;
            data.outlineSoftness = outlineSoftnessInput.Value;
            data.shadowColor = shadowColorInput.Value;
            data.shadowOffsetX = shadowOffsetXInput.Value;
            data.shadowOffsetY = shadowOffsetYInput.Value;
            data.shadowDilate = shadowDilateInput.Value;
            data.shadowSoftness = shadowSoftnessInput.Value;
            data.posX = posXInput.Value;
            data.posY = posYInput.Value;
            data.rotation = rotationInput.Value;
            data.scale = scaleInput.Value;
            data.scaleX = scaleXInput.Value;
            data.scaleY = scaleYInput.Value;
            data.shear = shearInput.Value;
            data.boxColor = boxColorInput.Value;
            data.boxPadding = boxPaddingInput.Value;
            data.boxRadius = boxRadiusInput.Value;
            // Without a texture the stored size is kept unchanged.
            if (outputRT != null)
            {
                data.rtWidth = outputRT.width;
                data.rtHeight = outputRT.height;
            }
            md = data;
            return md;
        }

        protected override void OnModuleDestroy()
        {
            // The rasterizer is disposed first, then each texture is released and destroyed, and
            // the fields are set to null so later calls see nothing to use.
            rasterizer?.Dispose();
            rasterizer = null;

            if (outputRT != null)
            {
                outputRT.Release();
                Destroy(outputRT);
                outputRT = null;
            }

            if (distanceRT != null)
            {
                distanceRT.Release();
                Destroy(distanceRT);
                distanceRT = null;
            }

            // The reactive properties are disposed last, after everything that reads them is gone.
            fontSize.Dispose();
            colorR.Dispose();
            colorG.Dispose();
            colorB.Dispose();
            colorA.Dispose();
            text.Dispose();
            alignment.Dispose();
            verticalAlignment.Dispose();
            fontName.Dispose();
        }
    }
}
