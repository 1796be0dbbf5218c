/*
 * Turns a string into one point per grapheme, plus a shared material whose texture array holds one
 * rendered glyph per slice. Text arrives from the Text port or from the node's text field, and
 * both feed textValue. Text and font changes set dirtyBake, and spacing changes set dirtyLayout.
 * Update consumes these flags once per frame and always re-lays out after a rebake, so the point
 * count matches the baked glyph count. SetupEvent must create the material and the rasterizer
 * before Update does any work.
 */
using System;
using System.Collections.Generic;
using UniRx;
using SymeVex.Content;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Module: TextSplit
    /// 文字列 → 1文字1点のPointCloud + _GlyphArrayを読む共通マテリアル。グリフは
    /// TextRasterizerでTex2DArrayの各スライスにその場描画する。
    /// </summary>
    [NodeCategory("3D", "TextSplit", "Text → per-char points + glyph material (mograph)", 20, "TextSplit")]
    public class TextSplitModule : Module
    {
        /// <summary>
        /// Serialized node state. GetDerivedModuleData writes the live wrapper values into it, and
        /// ApplyDataToWrappers pushes them back into the wrappers.
        /// </summary>
        [System.Serializable]
        public class TextSplitModuleData : PolymorphicModuleData
        {
            public string text = "";

            [PackageDependency(PackageDependencyKind.Font)]
            public string fontName = "";

            public float spacing = 1f;
        }

        /// <summary>
        /// Upper bound on baked glyphs and emitted points; longer text is truncated with a warning.
        /// </summary>
        private const int MaxChars = 128;
        /// <summary>
        /// Width and height in pixels of each glyph slice in the texture array.
        /// </summary>
        private const int GlyphSize = 256;

        /// <summary>
        /// Font size given to the rasterizer when it draws a single glyph into a GlyphSize square
        /// slice.
        /// </summary>
        private const float GlyphFontSize = 190f;

        [InputPort("Text", "Text", 0)] public StringInput textInput = new StringInput(false);
        [InputPort("Spacing", "Spacing", 1)] public FloatInput spacingInput = new FloatInput(true);

        // Literal source mirror of textInput, edited from the node UI.
        public readonly ReactiveProperty<string> textValue = new ReactiveProperty<string>("");
        /// <summary>
        /// The font is stored by name. FontOptions supplies the choices, and ApplyFont resolves the
        /// chosen name to a font asset.
        /// </summary>
        [Endpoint("fontname", "Font", 0, Options = nameof(FontOptions))]
        public readonly ReactiveProperty<string> fontName = new ReactiveProperty<string>("");

        [OutputPort("Points", "PointCloud", 0)] public PointCloudOutput pointsOutput = new PointCloudOutput();
        [OutputPort("Material", "Material", 1)] public MaterialOutput materialOutput = new MaterialOutput();
        [OutputPort("Count", "Count", 2)] public IntOutput countOutput = new IntOutput();

        [SerializeField] private TextSplitModuleData splitData;

        private readonly PointCloud points = new PointCloud();
        /// <summary>
        /// Graphemes from the last rebake. Relayout reads this list, so the point count follows
        /// what was baked rather than the text typed since.
        /// </summary>
        private readonly List<string> textElements = new List<string>();
        private Material material;
        private RenderTexture glyphArray;
        private TextRasterizer rasterizer;

        /// <summary>
        /// Font name last passed to Resolve. Setting it to null makes ApplyFont resolve again on
        /// the next bake.
        /// </summary>
        private string appliedFontName;
        private string bakedText; // グリフを焼いた時点のtext
        /// <summary>
        /// Subscriptions set these dirty flags and Update clears them, so several changes in one
        /// frame cause only one rebake or relayout.
        /// </summary>
        private bool dirtyBake;
        private bool dirtyLayout;
        /// <summary>
        /// Font catalog version the current glyphs were baked against. It starts at 0, so any other
        /// library version triggers a rebake on the first valid Update.
        /// </summary>
        private int appliedCatalogVersion;
        private string lastStateLog;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            splitData = new TextSplitModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return splitData;
        }

        /// <summary>
        /// On a successful cast, the loaded data replaces both the typed and the base reference. It
        /// is then pushed into the ports so the node shows the saved values.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out TextSplitModuleData loadedData))
            {
                splitData = loadedData;
                moduleData = splitData;
                ApplyDataToWrappers();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            // If the shader is missing, the method returns before the material, rasterizer and
            // subscriptions exist. Update then stays inert and the outputs are never published.
            var shader = Shader.Find("SymeVex/SRGlyph");

            if (shader == null)
            {
                Debug.LogError("[TextSplit] Shader 'SymeVex/SRGlyph' not found");

                return;
            }

            material = new Material(shader) { enableInstancing = true };

            BuiltinMeshUtil.ApplyDepthConvention(material);

            rasterizer = new TextRasterizer(transform, "TextSplitRig");

            // 本文はグリフ焼き直し、隔てはレイアウトのみ。
            textValue.Subscribe(_ => dirtyBake = true).AddTo(this);
            // A UniRx ReactiveProperty emits its current value when subscribed, so these
            // subscriptions set dirtyBake at once and the first valid Update bakes.
            fontName.Subscribe(_ => dirtyBake = true).AddTo(this);
            spacingInput.OnFloatChanged.Subscribe(_ => dirtyLayout = true).AddTo(this);

            // textInputに届いた値をtextValueに反映。
            textInput.OnStringChanged
                .Skip(1)
                .Subscribe(v => textValue.Value = v ?? string.Empty)
                .AddTo(this);

            // Runs after the subscriptions exist, so the forced notify on textValue marks the
            // saved text for baking.
            ApplyDataToWrappers();

            // The same PointCloud and Material instances are published once here and then changed
            // in place. Later rebakes and relayouts do not emit them again.
            pointsOutput.OnNext(points);
            materialOutput.OnNext(material);
        }

        private void ApplyDataToWrappers()
        {
            if (splitData == null)
            {
                return;
            }

            spacingInput.Value = splitData.spacing;
            fontName.Value = splitData.fontName ?? "";
            // SetValueAndForceNotify raises the change even when the text is unchanged, so
            // reapplying the same data still marks the glyphs dirty.
            textValue.SetValueAndForceNotify(splitData.text ?? "");
            // Keeps the Text port's value in step with the literal text.
            textInput.Value = textValue.Value;
        }

        private void Update()
        {
            // Does nothing until SetupEvent has built the material and the rasterizer reports
            // itself valid.
            if (material == null || rasterizer == null || !rasterizer.IsValid)
            {
                return;
            }

            if (appliedCatalogVersion != AppTextRenderFontLibrary.CatalogVersion)
            {
                // フォントカタログが更新されたらフォントを解決し直して焼き直す。
                appliedCatalogVersion = AppTextRenderFontLibrary.CatalogVersion;
                appliedFontName = null;
                dirtyBake = true;
            }

            if (dirtyBake)
            {
                dirtyBake = false;
                Rebake();
                // A rebake can change the grapheme count, so layout is always redone right after
                // it.
                dirtyLayout = true;
            }

            if (dirtyLayout)
            {
                dirtyLayout = false;
                Relayout();
            }
        }

        // 改行は空白に倒す。
        private string NormalizedText()
        {
            // Example: "A\r\nB" becomes "A B", which splits into three elements.
            return (textValue.Value ?? "").Replace("\r", "").Replace('\n', ' ');
        }

        // StringInfoで書記素単位に分割し、絵文字や結合文字を分断しない。
        private void RebuildTextElements()
        {
            textElements.Clear();

            // Example: "e" followed by a combining accent yields one element, so it gets one slice
            // and one point.
            var e = System.Globalization.StringInfo.GetTextElementEnumerator(NormalizedText());

            while (e.MoveNext())
            {
                textElements.Add((string)e.Current);
            }
        }

        private void Rebake()
        {
            RebuildTextElements();

            // n is the number of slices and points. For example, 200 graphemes give n = 128, and
            // the rest are dropped.
            int n = Mathf.Min(textElements.Count, MaxChars);

            if (textElements.Count > MaxChars)
            {
                Debug.LogWarning("[TextSplit] " + textElements.Count + "文字は上限" + MaxChars + "を超えるため切り詰めた");
            }

            // The font is resolved before drawing, so every slice in this bake uses the same font.
            ApplyFont();

            // The array is reallocated only when it has too few slices. It grows with longer text
            // but is kept when the text gets shorter. At least one slice exists even for empty
            // text, and the shader gets the live count through _GlyphCount.
            if (glyphArray == null || glyphArray.volumeDepth < Mathf.Max(1, n))
            {
                ReleaseGlyphArray();

                glyphArray = new RenderTexture(GlyphSize, GlyphSize, 0, RenderTextureFormat.ARGB32)
                {
                    dimension = UnityEngine.Rendering.TextureDimension.Tex2DArray,
                    volumeDepth = Mathf.Max(1, n),
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "TextSplit Glyph Array"
                };

                glyphArray.Create();
                // The texture is bound only when a new array is created; the material keeps that
                // binding across later rebakes.
                material.SetTexture("_GlyphArray", glyphArray);
            }

            var style = TextRasterizer.Style.Plain(Color.white);
            var placement = TextRasterizer.Placement.Identity;

            // Each grapheme is drawn centred in a GlyphSize square.
            rasterizer.SetLayout(GlyphFontSize, TextAlignmentOptions.Center, new Vector2(GlyphSize, GlyphSize), false);

            for (int i = 0; i < n; i++)
            {
                rasterizer.SetText(textElements[i]);
                // Slice i holds grapheme i, which is also the index of point i in Relayout.
                rasterizer.Render(glyphArray, in style, in placement, true, i, true);
            }

            bakedText = NormalizedText();
            material.SetFloat("_GlyphCount", n);

            // LogStateOnce writes only when the message differs from the previous one, so repeated
            // bakes of the same length stay quiet.
            LogStateOnce(n == 0 ? "本文なし" : "OK: " + n + "文字を焼いた");
        }

        private void ReleaseGlyphArray()
        {
            if (glyphArray == null)
            {
                return;
            }

            // Frees the GPU memory and destroys the Unity object. The field is then set to null so
            // the size check in Rebake creates a fresh array.
            glyphArray.Release();
            Destroy(glyphArray);
            glyphArray = null;
        }

        private void Relayout()
        {
            // Points sit on the X axis, centred on the origin. With spacing 1, n = 3 gives x = -1,
            // 0, 1, and n = 4 gives x = -1.5, -0.5, 0.5, 1.5.
            int n = Mathf.Min(textElements.Count, MaxChars);
            float spacing = spacingInput.Value;

            // Storage is grown before indices up to n-1 are written.
            points.EnsureCapacity(n);

            for (int i = 0; i < n; i++)
            {
                points.Positions[i] = new Vector3((i - (n - 1) * 0.5f) * spacing, 0f, 0f);
                points.Rotations[i] = Vector3.zero;
                points.Scales[i] = Vector3.one;
                points.Colors[i] = Vector4.one;
                points.TimeOffset[i] = 0f;
            }

            points.Count = n;
            // The count is emitted on every relayout, including 0 for empty text.
            countOutput.OnNext(n);
        }

        private void ApplyFont()
        {
            string name = fontName.Value ?? "";

            // Returns early only when the name is unchanged and a font is already set. A failed
            // resolve keeps the previous font. If the rasterizer has no font at all, the resolve
            // is retried on every rebake.
            if (name == appliedFontName && rasterizer.Text.font != null)
            {
                return;
            }

            appliedFontName = name;

            var asset = AppTextRenderFontLibrary.Resolve(name);

            if (asset != null)
            {
                rasterizer.SetFont(asset);
            }
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();

            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // Two-way binding: edits in the field write textValue. Changes to textValue from the
            // port or the data update the field without raising the callback again.
            var bodyField = new TextField { value = textValue.Value };

            bodyField.RegisterValueChangedCallback(evt => textValue.Value = evt.newValue ?? "");
            textValue.Subscribe(v => bodyField.SetValueWithoutNotify(v ?? "")).AddTo(this);

            container.Add(bodyField);

            var fontPicker = new FontPicker(fontName, this);
            container.Add(fontPicker);

            // Registers the dropdown as the visual anchor for the "fontname" endpoint declared on
            // fontName.
            ControlEndpointAnchors.Register(this, "fontname", fontPicker.Dropdown);

            GeneratedNode.AddContent(container);
        }

        private List<ControlOption> FontOptions => AppTextRenderFontLibrary.Options(fontName.Value);

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live wrapper values into the data object so that it holds the current
            // state.
            splitData = (TextSplitModuleData)md;
            splitData.text = textValue.Value;
            splitData.fontName = fontName.Value;
            splitData.spacing = spacingInput.Value;

            return splitData;
        }

        private void LogStateOnce(string state)
        {
            if (state == lastStateLog)
            {
                return;
            }

            lastStateLog = state;
            Debug.Log("[TextSplit] " + state);
        }

        protected override void OnModuleDestroy()
        {
            // Disposes the rasterizer, then frees the material and glyph array that SetupEvent and
            // Rebake created.
            rasterizer?.Dispose();
            rasterizer = null;

            if (material != null)
            {
                Destroy(material);
            }

            ReleaseGlyphArray();
        }
    }
}
