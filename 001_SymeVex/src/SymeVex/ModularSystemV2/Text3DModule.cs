/*
 * Turns a text string into an extruded 3D mesh and keeps one Mesh instance on the Mesh output,
 * rebuilding it whenever any setting changes. Changes to inputs, reactive properties or the font
 * catalog only set a dirty flag. Each Update first collects a finished bake into the mesh, then
 * starts a new bake if the flag is set and the runner is idle, then refreshes the status label. A
 * bake runs through MeshBakeRunner: the builder writes glyph outlines into the shared path, and
 * the extruder builds geometry from it. Only after collection does the main thread apply that
 * result to the mesh, so builder, extruder and path are left to the worker while it runs.
 */
using System;
using System.Collections.Generic;
using SymeVex.Content;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 文字列をフォントの輪郭から押し出して 1 枚のメッシュにする。
    /// 輪郭の取得 (Skia) とメッシュ生成は baker が別スレッドで行い、完成したメッシュを Output へ出す。
    /// </summary>
    [NodeCategory("3D", "Text 3D", "Extrude text from font outlines into a solid mesh (vector, async)", 18, "Text3D", false)]
    public class Text3DModule : Module
    {
        /// <summary>
        /// Serialized settings. Alignment is stored as the int value of HorizontalAlign, and the
        /// default of 1 is Center.
        /// </summary>
        [Serializable]
        public class Text3DModuleData : PolymorphicModuleData
        {
            public string text = "";
            [PackageDependency(PackageDependencyKind.Font)]
            public string fontName = "";
            public int alignment = 1;
            public float fontSize = 5f;
            public float depth = 1f;
            public float bevel;
            public int bevelSegments = 1;
            public float lineSpacing = 1f;
            public float letterSpacing;
            public float detail = 0.5f;
            public bool frontFace = true;
            public bool backFace = true;
        }

        public enum HorizontalAlign
        {
            Left,
            Center,
            Right
        }

        [SerializeField] private Text3DModuleData text3DData;

        [InputPort("Text", "Text", 0)] public StringInput textInput = new(false);
        [InputPort("Font", "Font", 1)] public StringInput fontInput = new(false);
        [InputPort("Font Size", "FontSize", 2)] public FloatInput fontSizeInput = new(true);
        [InputPort("Depth", "Depth", 3)] public FloatInput depthInput = new(true);
        [InputPort("Bevel", "Bevel", 4)] public FloatInput bevelInput = new(true);
        [InputPort("Segments", "Bevel Segments", 5)] public IntInput bevelSegmentsInput = new(true);
        [InputPort("Line Spacing", "LineSpacing", 6)] public FloatInput lineSpacingInput = new(true);
        [InputPort("Letter Spacing", "LetterSpacing", 7)] public FloatInput letterSpacingInput = new(true);
        [InputPort("Detail", "Detail", 8)] public FloatInput detailInput = new(true);
        [InputPort("Front Face", "FrontFace", 9)] public BoolInput frontFaceInput = new(true);
        [InputPort("Back Face", "BackFace", 10)] public BoolInput backFaceInput = new(true);
        [OutputPort("Mesh", "Mesh", 0)] public MeshOutput meshOutput = new();

        /// <summary>
        /// Text and font name are kept both as these properties, which the UI binds to, and as
        /// input ports. The subscriptions in SetupEvent keep each pair equal.
        /// </summary>
        public ReactiveProperty<string> text = new(string.Empty);
        [Endpoint("fontname", "Font", 0, Options = nameof(FontOptions))]
        public ReactiveProperty<string> fontName = new(string.Empty);
        /// <summary>
        /// Not an input port. It is set only from data and from the dropdown in InitCustomUI.
        /// </summary>
        public readonly ReactiveProperty<HorizontalAlign> currentAlignment = new(HorizontalAlign.Center);

        /// <summary>
        /// Used by the worker during a bake and by the main thread only when no bake is running.
        /// </summary>
        private readonly TextOutlineBuilder builder = new();
        private readonly PolygonExtruder extruder = new();
        private readonly PathData path = new();
        private readonly MeshBakeRunner runner = new("Text3D");

        // 押し出しメッシュの最大頂点数。
        private const int BakeMaxVertices = 16384;

        // 輪郭の直線近似誤差。
        private const float SimplifyTolerance = 0.0005f;

        /// <summary>
        /// Written by the worker inside extruder.Build. It is copied into statusText only after a
        /// successful collect.
        /// </summary>
        private string workerStatus;

        private Mesh mesh;
        /// <summary>
        /// Set by every change handler and cleared only when a bake starts or is deliberately
        /// skipped. A change made while a bake runs therefore leads to a second bake after it
        /// finishes.
        /// </summary>
        private bool dirty;
        private string statusText;

        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;
        private Label statusLabel;
        /// <summary>
        /// Starts at 0. If the catalog version differs, the first Update triggers a bake.
        /// </summary>
        private int seenCatalogVersion;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            text3DData = new Text3DModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };

            Apply(text3DData);

            return text3DData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out Text3DModuleData data))
            {
                return false;
            }

            text3DData = data;
            Apply(text3DData);
            moduleData = text3DData;

            return true;
        }

        // data の値を Rx と入力ポートへ反映する。値域はここで丸める。
        private void Apply(Text3DModuleData value)
        {
            // A null string becomes empty so later comparisons and the emptiness check never see
            // null.
            text.Value = value.text ?? string.Empty;
            textInput.Value = text.Value;

            fontName.Value = value.fontName ?? string.Empty;
            fontInput.Value = fontName.Value;

            // An out-of-range stored value, for example 5, falls back to Center instead of casting
            // to an undefined enum value.
            currentAlignment.Value = Enum.IsDefined(typeof(HorizontalAlign), value.alignment)
                ? (HorizontalAlign)value.alignment
                : HorizontalAlign.Center;

            // These are the same limits the change handlers in SetupEvent apply: size at least
            // 0.01, bevel at least 0, 1 to 8 segments, detail from 0 to 1.
            fontSizeInput.Value = Mathf.Max(0.01f, value.fontSize);
            depthInput.Value = value.depth;
            bevelInput.Value = Mathf.Max(0f, value.bevel);
            bevelSegmentsInput.Value = Mathf.Clamp(value.bevelSegments, 1, 8);
            lineSpacingInput.Value = value.lineSpacing;
            letterSpacingInput.Value = value.letterSpacing;
            detailInput.Value = Mathf.Clamp01(value.detail);
            frontFaceInput.Value = value.frontFace;
            backFaceInput.Value = value.backFace;
        }

        protected override void SetupEvent()
        {
            mesh = new Mesh
            {
                name = "SR_Text3D"
            };

            // The mesh is created once and rebuilt in place. The same instance is sent on the
            // output after every change.
            mesh.MarkDynamic();

            // Skip(1) drops the first notification, and for a ReactiveProperty that is the current
            // value replayed at subscription.
            textInput.OnStringChanged.Skip(1).Subscribe(v => text.Value = v ?? string.Empty).AddTo(this);
            fontInput.OnStringChanged.Skip(1).Subscribe(v => fontName.Value = v ?? string.Empty).AddTo(this);

            text.Skip(1).Subscribe(v =>
            {
                dirty = true;

                string value = v ?? string.Empty;

                // The equality check ends the two-way loop: input to property to input stops as
                // soon as the values match.
                if (textInput.Value != value)
                {
                    textInput.Value = value;
                }
            }).AddTo(this);

            fontName.Skip(1).Subscribe(v =>
            {
                dirty = true;

                string value = v ?? string.Empty;

                if (fontInput.Value != value)
                {
                    fontInput.Value = value;
                }
            }).AddTo(this);

            currentAlignment.Skip(1).Subscribe(_ =>
            {
                dirty = true;
            }).AddTo(this);

            // 数値入力は値域へ丸めて書き戻し、再 bake を予約する。
            fontSizeInput.OnFloatChanged.Subscribe(v =>
            {
                // A value out of range is written back clamped, which raises this handler again
                // with a value already in range. Approximately then stops a third write. Example:
                // bevel -2 is written as 0, and the next call sees 0 and writes nothing.
                float clamped = Mathf.Max(0.01f, v);

                if (!Mathf.Approximately(clamped, v))
                {
                    fontSizeInput.Value = clamped;
                }

                dirty = true;
            }).AddTo(this);

            bevelInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Max(0f, v);

                if (!Mathf.Approximately(clamped, v))
                {
                    bevelInput.Value = clamped;
                }

                dirty = true;
            }).AddTo(this);

            bevelSegmentsInput.OnIntChanged.Subscribe(v =>
            {
                int clamped = Mathf.Clamp(v, 1, 8);

                if (clamped != v)
                {
                    bevelSegmentsInput.Value = clamped;
                }

                dirty = true;
            }).AddTo(this);

            detailInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);

                if (!Mathf.Approximately(clamped, v))
                {
                    detailInput.Value = clamped;
                }

                dirty = true;
            }).AddTo(this);

            depthInput.OnFloatChanged.Subscribe(_ => dirty = true).AddTo(this);
            frontFaceInput.OnBoolChanged.Subscribe(_ => dirty = true).AddTo(this);
            backFaceInput.OnBoolChanged.Subscribe(_ => dirty = true).AddTo(this);
            lineSpacingInput.OnFloatChanged.Subscribe(_ => dirty = true).AddTo(this);
            letterSpacingInput.OnFloatChanged.Subscribe(_ => dirty = true).AddTo(this);

            // Runs after the subscriptions so the stored values go through them. The mesh is then
            // reset and published, and a first bake is queued.
            Apply(text3DData);
            ClearMesh();

            meshOutput.OnNext(mesh);

            dirty = true;
        }

        private void Update()
        {
            // フォントの catalog が更新されたら再 bake を予約する。
            if (seenCatalogVersion != AppTextRenderFontLibrary.CatalogVersion)
            {
                seenCatalogVersion = AppTextRenderFontLibrary.CatalogVersion;
                dirty = true;
            }

            // Collect comes before start, so a finished result is applied before the runner is
            // checked for being idle.
            CollectFinishedBake();
            TryStartBake();
            UpdateStatus();
        }

        private void CollectFinishedBake()
        {
            if (!runner.TryCollect(out bool aborted))
            {
                return;
            }

            // An aborted bake leaves the mesh and status unchanged.
            if (aborted)
            {
                return;
            }

            // The mesh is filled on the main thread from what the worker built in the extruder.
            extruder.Apply(mesh);
            statusText = workerStatus;

            meshOutput.OnNext(mesh);
        }

        private void TryStartBake()
        {
            // At most one bake runs at a time. A change during a bake stays dirty until the runner
            // is free.
            if (!dirty || runner.IsRunning)
            {
                return;
            }

            string value = text.Value ?? string.Empty;

            // Empty text, and a font that cannot be resolved below, clear the dirty flag and empty
            // the output without a bake. They are retried only after a change or a font catalog
            // update.
            if (string.IsNullOrEmpty(value))
            {
                dirty = false;

                ClearMesh();

                statusText = "Text が空";

                return;
            }

            TextOutlineFont outlineFont = TextOutlineFontCache.Resolve(fontName.Value);

            if (outlineFont == null)
            {
                dirty = false;

                ClearMesh();

                statusText = TextOutlineFontCache.NativeMissing ? "Skia 無し（Text 3D は使えない）" : "フォント無し";

                return;
            }

            // worker thread へ渡す値はすべてここで捕捉する。Unity API は thread では呼ばない。
            string capturedText = value;
            TextOutlineFont capturedFont = outlineFont;

            TextOutlineBuilder.Layout capturedLayout = new()
            {
                lineSpacing = lineSpacingInput.Value,
                letterSpacing = letterSpacingInput.Value,
                alignment = (int)currentAlignment.Value,
                detail = Mathf.Clamp01(detailInput.Value)
            };

            PolygonExtruder.Settings capturedSettings = BuildSettings();

            // 輪郭の高さは 100 基準。font size は基準からの倍率でだけ掛ける。
            float capturedFontSize = Mathf.Max(0.01f, fontSizeInput.Value);

            // The worker reads only the captured locals and the shared builder, extruder and path.
            // Example: with a height of 100 and a font size of 5, the size becomes 5; with a
            // height of 120 it becomes 6.
            if (runner.TryStart(() =>
                {
                    builder.Build(capturedText, capturedFont, capturedLayout, path, out float aspect, out float height);

                    PolygonExtruder.Settings settings = capturedSettings;
                    settings.aspect = aspect;
                    settings.size = height * capturedFontSize / 100f;

                    extruder.Build(path, settings, out workerStatus);
                }))
            {
                // If the runner refuses to start, dirty stays set and the next Update tries again.
                dirty = false;
            }
        }

        private PolygonExtruder.Settings BuildSettings()
        {
            // Size and aspect here are values the worker replaces with the measured ones. The
            // clamps repeat those on the inputs because this is also called from ClearMesh.
            return new PolygonExtruder.Settings
            {
                size = 1f,
                aspect = 1f,
                depth = depthInput.Value,
                simplifyTolerance = SimplifyTolerance,
                maxVertices = BakeMaxVertices,
                smoothIterations = 0,
                bevel = Mathf.Max(0f, bevelInput.Value),
                bevelSegments = Mathf.Clamp(bevelSegmentsInput.Value, 1, 8),
                frontCap = frontFaceInput.Value,
                backCap = backFaceInput.Value
            };
        }

        private void ClearMesh()
        {
            if (mesh == null)
            {
                return;
            }

            // Builds the extruder from no path and applies that result. In TryStartBake this
            // happens only while the runner is idle.
            extruder.Build(null, BuildSettings(), out _);
            extruder.Apply(mesh);

            meshOutput.OnNext(mesh);
        }

        private void UpdateStatus()
        {
            if (statusLabel == null)
            {
                return;
            }

            // While a bake runs, the label shows "Baking…". Otherwise it shows the last status.
            // The label is only set when the text differs.
            string status = runner.IsRunning ? "Baking…" : statusText ?? string.Empty;

            if (statusLabel.text != status)
            {
                statusLabel.text = status;
            }
        }

        private void LateUpdate()
        {
            // Renders only after InitCustomUI has made the container and while NodePreviewUI
            // allows ticking. The renderer is created on first use, and its third argument grows
            // by 30 every second.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this))
            {
                return;
            }

            preview ??= new MiniPreviewRenderer();
            preview.RenderMesh(mesh, null, Time.time * 30f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void InitCustomUI()
        {
            VisualElement root = new();
            root.AddToClassList("non-draggable-node-ui");

            root.Add(ModuleUIHelper.CreateBodyField(text, this, 48f));

            // font は文字列直打ちではなくフォントの一覧から選ぶ。
            FontPicker fontPicker = new(fontName, this);

            root.Add(fontPicker);
            // Registers the dropdown under "fontname", the same key as the Endpoint attribute on
            // fontName.
            ControlEndpointAnchors.Register(this, "fontname", fontPicker.Dropdown);

            root.Add(ModuleUIHelper.CreateEnumDropdown(currentAlignment, this));

            previewContainer = NodePreviewUI.CreateContainer(this);
            root.Add(previewContainer);

            // UpdateStatus does nothing until this label exists.
            statusLabel = new Label(string.Empty);
            statusLabel.style.fontSize = 9;
            root.Add(statusLabel);

            GeneratedNode.AddContent(root);
        }

        // Endpoint の Options が名前で引く選択肢の一覧。
        private List<ControlOption> FontOptions => AppTextRenderFontLibrary.Options(fontName.Value);

        public override void RefreshFromData()
        {
            // A refresh from unchanged data may fire no change events, so dirty is set here
            // directly to force a bake.
            Apply(text3DData);

            dirty = true;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // An object of another type throws InvalidCastException. Alignment is saved as its int
            // value, which Apply checks on the way back in.
            text3DData = (Text3DModuleData)md;
            text3DData.text = text.Value ?? string.Empty;
            // 表示名ではなく font 名を保存する。
            text3DData.fontName = fontName.Value ?? string.Empty;
            text3DData.alignment = (int)currentAlignment.Value;

            text3DData.fontSize = fontSizeInput.Value;
            text3DData.depth = depthInput.Value;
            text3DData.bevel = bevelInput.Value;
            text3DData.bevelSegments = bevelSegmentsInput.Value;
            text3DData.lineSpacing = lineSpacingInput.Value;
            text3DData.letterSpacing = letterSpacingInput.Value;
            text3DData.detail = detailInput.Value;
            text3DData.frontFace = frontFaceInput.Value;
            text3DData.backFace = backFaceInput.Value;

            return text3DData;
        }

        protected override void OnModuleDestroy()
        {
            // The runner is invalidated before the mesh it feeds is destroyed.
            runner.Invalidate();
            preview?.Dispose();

            if (mesh != null)
            {
                Destroy(mesh);
            }

            textInput.Dispose();
            fontInput.Dispose();
            fontSizeInput.Dispose();
            depthInput.Dispose();
            bevelInput.Dispose();
            bevelSegmentsInput.Dispose();
            lineSpacingInput.Dispose();
            letterSpacingInput.Dispose();
            detailInput.Dispose();
            frontFaceInput.Dispose();
            backFaceInput.Dispose();

            text.Dispose();
            fontName.Dispose();
            currentAlignment.Dispose();
        }
    }
}
