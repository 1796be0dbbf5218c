/*
 * Draws one input render texture into a list of normalized target rectangles on an output render
 * texture, redrawing the whole composition every frame. Each rectangle is scaled by a shared fit
 * mode, shifted by a UV offset and faded by a chase alpha that peaks at a moving position around
 * the rectangle list. Settings live in reactive properties; the nested data class is copied into
 * them on load and written back from them on save, and rectangle ports are rebuilt from its
 * rectCount and rects. SetupEvent wires input ports into the chase properties and rebuilds the
 * output texture whenever the resolution changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;


namespace SymeVex.ModularSystemV2
{
    [NodeCategory("ProFx", "UV Mapper", "UVMapper", 1, "UVMapper", false, null)]
    public class UVMapperModule : Module
    {
        /// <summary>
        /// Serialized state for this module. Initialization, loading and saving each replace it,
        /// and RefreshFromData and ApplySavedRects read it to rebuild the rectangle ports.
        /// </summary>
        [SerializeField]
        private UVMapperModuleData uvMapperModuleData;


        [InputPort("Layer", "Layer Texture", 0)]
        public RenderTextureInput layerInput = new RenderTextureInput();
        /// <summary>
        /// Incoming values are wrapped into [0,1) by SetupEvent before they reach chaseOffset.
        /// </summary>
        [InputPort("ChaseOffset", "Chase Offset", 1), FormerPortID("Chase Offset (0-1)")]
        public FloatInput chaseOffsetInput = new FloatInput(true);
        /// <summary>
        /// Incoming values are clamped to at least 0.01 by SetupEvent before they reach chaseWidth.
        /// </summary>
        [InputPort("ChaseWidth", "Chase Width", 2)]
        public FloatInput chaseWidthInput = new FloatInput(true);
        
        /// <summary>
        /// Port i is always named Rect{i}, because ports are only added and removed at the end. The
        /// count stays within 1..MAX_RECTS, and list order sets both the chase position and the
        /// order of the saved rects.
        /// </summary>
        private List<DynamicPort<RectInput>> rectInputPorts = new List<DynamicPort<RectInput>>();
        public IReadOnlyList<DynamicPort<RectInput>> RectPorts => rectInputPorts;


        [OutputPort("Output", "Output", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();


        /// <summary>
        /// The integer value is what gets saved and what the dropdown index maps to, so this order
        /// must match the choices list in CreateCustomUI.
        /// </summary>
        public enum FitMode
        {
            Stretch,
            Fill,
            Fit,
            Crop
        }

        [Endpoint("mode", "Fit Mode", 0)]
        public ReactiveProperty<FitMode> fitMode = new ReactiveProperty<FitMode>(FitMode.Stretch);
        /// <summary>
        /// UV rectangle with a top-left origin, used only in Crop mode.
        /// </summary>
        public ReactiveProperty<Rect> cropRect = new ReactiveProperty<Rect>(new Rect(0, 0, 1, 1));
        /// <summary>
        /// Added to the UV rectangle origin in every fit mode, after the fit step.
        /// </summary>
        public ReactiveProperty<Vector2> offset = new ReactiveProperty<Vector2>(Vector2.zero);
        /// <summary>
        /// A change rebuilds the output texture; each component is clamped to at least 1 pixel
        /// there.
        /// </summary>
        public ReactiveProperty<Vector2Int> outputResolution = new ReactiveProperty<Vector2Int>(new Vector2Int(1920, 1080));


        public ReactiveProperty<float> chaseOffset = new ReactiveProperty<float>(0f);
        public ReactiveProperty<float> chaseWidth = new ReactiveProperty<float>(1f);

        private RenderTexture _outputRT;
        private bool _isDirty = true;
        private const int MAX_RECTS = 16;


        /// <summary>
        /// Builds fresh data for a new module. A chase width of 1 with N rects gives an effective
        /// width of 0.5/N, so only the rect at the chase position is lit and its neighbours get
        /// zero alpha.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            uvMapperModuleData = new UVMapperModuleData();
            uvMapperModuleData.moduleType = ModuleType.Normal;
            uvMapperModuleData.moduleID = id;
            chaseWidth.Value = 1f;
            chaseWidthInput.Value = 1f;
            CreateOutputRenderTexture();
            return uvMapperModuleData;
        }

        /// <summary>
        /// The rectangle ports are not touched here; RefreshFromData or InitCustomUI later size
        /// them from rectCount and fill them from rects.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out UVMapperModuleData typedData))
            {
                uvMapperModuleData = typedData;
                fitMode.Value = (FitMode)typedData.fitMode;
                cropRect.Value = typedData.cropRect;
                offset.Value = typedData.offset;
                outputResolution.Value = typedData.outputResolution;
                chaseOffset.Value = typedData.chaseOffset;
                chaseWidth.Value = typedData.chaseWidth;
                CreateOutputRenderTexture();
                // Also points the base class's data field at the typed instance, so both refer to
                // the same object.
                moduleData = uvMapperModuleData;
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            // Mathf.Repeat wraps the input, so 1.25 becomes 0.25 and -0.25 becomes 0.75.
            chaseOffsetInput.OnFloatChanged.Subscribe(v => chaseOffset.Value = Mathf.Repeat(v, 1f)).AddTo(this);
            // The 0.01 floor keeps the divisor in CalculateChaseAlpha above zero.
            chaseWidthInput.OnFloatChanged.Subscribe(v => chaseWidth.Value = Mathf.Max(0.01f, v)).AddTo(this);

            // A ReactiveProperty emits its current value on subscribe, so this also rebuilds the
            // texture once during setup.
            outputResolution.Subscribe(_ => CreateOutputRenderTexture()).AddTo(this);
            chaseOffset.Subscribe(_ => _isDirty = true).AddTo(this);
            chaseWidth.Subscribe(_ => _isDirty = true).AddTo(this);
            fitMode.Subscribe(_ => _isDirty = true).AddTo(this);
            cropRect.Subscribe(_ => _isDirty = true).AddTo(this);
            offset.Subscribe(_ => _isDirty = true).AddTo(this);
            layerInput.OnRenderTextureChanged.Subscribe(_ => _isDirty = true).AddTo(this);
        }

        /// <summary>
        /// Called by Unity each frame, so the output is redrawn every frame whether or not anything
        /// changed.
        /// </summary>
        private void Update()
        {
            Compose();
        }

        /// <summary>
        /// Releases and destroys the previous texture before replacing it. The new texture has no
        /// depth buffer, and it is pushed to the output port so connected nodes receive the new
        /// instance.
        /// </summary>
        private void CreateOutputRenderTexture()
        {
            if (_outputRT != null)
            {
                _outputRT.Release();
                UnityEngine.Object.Destroy(_outputRT);
            }

            _outputRT = new RenderTexture(Mathf.Max(1, outputResolution.Value.x), Mathf.Max(1, outputResolution.Value.y), 0, RenderTextureFormat.ARGB32);
            _outputRT.Create();
            output.OnNext(_outputRT);
            _isDirty = true;
        }

        /// <summary>
        /// Resizes the ports to the saved count, clamped so that 0 becomes 1 and 20 becomes 16,
        /// then restores the saved rectangles into them.
        /// </summary>
        public override void RefreshFromData()
        {
            if (uvMapperModuleData == null) return;

            int count = Mathf.Clamp(uvMapperModuleData.rectCount, 1, MAX_RECTS);
            while (rectInputPorts.Count < count)
            {
                AddRectInputPort();
            }
            while (rectInputPorts.Count > count)
            {
                RemoveRectInputPort();
            }

            ApplySavedRects();
        }

        /// <summary>
        /// Copies saved rectangles by index, up to the smaller of the two counts. Ports beyond the
        /// saved list keep whatever value they already had.
        /// </summary>
        private void ApplySavedRects()
        {
            List<Rect> savedRects = uvMapperModuleData?.rects;
            if (savedRects == null)
            {
                return;
            }

            int applyCount = Mathf.Min(savedRects.Count, rectInputPorts.Count);
            for (int i = 0; i < applyCount; i++)
            {
                rectInputPorts[i].Wrapper.Value = savedRects[i];
            }
        }

        /// <summary>
        /// Same resizing as RefreshFromData, but current port values are kept and no saved
        /// rectangles are applied.
        /// </summary>
        public void SetRectCount(int count)
        {
            int clampedCount = Mathf.Clamp(count, 1, MAX_RECTS);
            while (rectInputPorts.Count < clampedCount)
            {
                AddRectInputPort();
            }
            while (rectInputPorts.Count > clampedCount)
            {
                RemoveRectInputPort();
            }
        }

        /// <summary>
        /// Does nothing at MAX_RECTS. The new port's index equals the old count, which keeps names
        /// contiguous.
        /// </summary>
        private void AddRectInputPort()
        {
            if (rectInputPorts.Count >= MAX_RECTS) return;

            int index = rectInputPorts.Count;
            var port = new DynamicPort<RectInput>($"Rect{index}", $"rect_{index}", PortDirection.Input);
            rectInputPorts.Add(port);

            // Adds the port's row to the node UI, so InitDynamicPortContainers must have run
            // first.
            GeneratedNode.AddDynamicPortRow(port.Row, false);

            // Refreshes edge subscriptions so the new port can take part in connections straight
            // away.
            EdgeManager.instance?.RefreshPortSubscriptions();
            EdgeManager.instance?.connectionManager?.SubscribeToAllPorts(EdgeManager.instance.projectManager.ActiveProject.nodeContainer);
            _isDirty = true;
        }

        /// <summary>
        /// Keeps at least one port and only removes the last one, so the remaining indexes still
        /// match their names. The UI row is removed before the port is disposed.
        /// </summary>
        private void RemoveRectInputPort()
        {
            if (rectInputPorts.Count <= 1) return;

            int lastIndex = rectInputPorts.Count - 1;
            var port = rectInputPorts[lastIndex];

            GeneratedNode.RemoveDynamicPortRow(port.Row);
            rectInputPorts.RemoveAt(lastIndex);
            port.Dispose();
            _isDirty = true;
        }

        /// <summary>
        /// Clears the output to black, then draws the layer into each rectangle in index order, so
        /// later rects cover earlier ones where they overlap. With no layer, the output stays
        /// black.
        /// </summary>
        private void Compose()
        {
            if (_outputRT == null) return;

            var layer = layerInput.Value;

            RenderTexture.active = _outputRT;
            GL.Clear(true, true, Color.black); // Always start with a fresh composition
            RenderTexture.active = null;

            if (layer != null && rectInputPorts.Count > 0)
            {
                for (int i = 0; i < rectInputPorts.Count; i++)
                {
                    Rect targetRect = rectInputPorts[i].Wrapper.Value;
                    float alpha = CalculateChaseAlpha(i);
                    
                    // Rectangles that are all but invisible are skipped rather than drawn.
                    if (alpha > 0.001f)
                    {
                        DrawLayerToRect(layer, _outputRT, targetRect, alpha);
                    }
                }
            }
        }

        /// <summary>
        /// Rect i sits at position i/N around a unit circle, and its alpha falls off linearly with
        /// wrapped distance to chaseOffset. For example, with N=4, width 2 and offset 0.9, the
        /// effective width is 0.25. Rect 0 has distance 0.1 and alpha 0.6, rect 3 has distance 0.15
        /// and alpha 0.4, and rect 1 has distance 0.35 and alpha 0.
        /// </summary>
        private float CalculateChaseAlpha(int index)
        {
            if (rectInputPorts.Count <= 1) return 1.0f;

            float p = (float)index / rectInputPorts.Count;
            float dist = Mathf.Abs(p - chaseOffset.Value);
            // Wrap distance
            dist = Mathf.Min(dist, 1.0f - dist);

            // Effective maximum distance where alpha is 0
            float effectiveWidth = chaseWidth.Value / 2.0f / rectInputPorts.Count;
            return 1.0f - Mathf.Clamp01(dist / effectiveWidth);
        }

        /// <summary>
        /// Converts the normalized target rect to pixels and picks a source UV rect from the fit
        /// mode. It then draws with a pixel matrix set on dst. For example, target (0.5, 0, 0.5,
        /// 0.5) on 1920x1080 gives x 960, width 960, height 540, and a drawn y of 1080-0-540 = 540.
        /// </summary>
        private void DrawLayerToRect(RenderTexture layer, RenderTexture dst, Rect targetRect, float alpha = 1.0f)
        {
            if (layer == null || dst == null) return;

            // Pixel space calculation for dst
            float dstX = targetRect.x * dst.width;
            float dstY = targetRect.y * dst.height;
            float dstW = targetRect.width * dst.width;
            float dstH = targetRect.height * dst.height;

            // Rectangles with zero or negative size are skipped.
            if (dstW <= 0 || dstH <= 0) return;

            Rect uvRect = new Rect(0, 0, 1, 1);

            // Phase 1 & 2: Intra-rect behavior
            switch (fitMode.Value)
            {
                case FitMode.Stretch:
                    // Full UV of layer, target is rect area
                    uvRect = new Rect(0, 0, 1, 1);
                    break;
                case FitMode.Fill:
                    // Crop layer in UV space to match rect aspect ratio
                    uvRect = CalculateFillUV(layer, dstW, dstH);
                    break;
                case FitMode.Fit:
                    // Adjust dst rect to preserve layer aspect ratio
                    Rect fitted = CalculateFitRect(layer, dstX, dstY, dstW, dstH);
                    // Fit changes the destination rect itself and keeps the full source UV.
                    dstX = fitted.x; dstY = fitted.y; dstW = fitted.width; dstH = fitted.height;
                    uvRect = new Rect(0, 0, 1, 1);
                    break;
                case FitMode.Crop:
                    uvRect = cropRect.Value;
                    break;
            }

            // Phase 3: UV Offset
            uvRect.x += offset.Value.x;
            uvRect.y += offset.Value.y;

            // DrawTexture source uses Bottom-Left UV convention.
            RenderTexture.active = dst;
            GL.PushMatrix();
            GL.LoadPixelMatrix(0, dst.width, dst.height, 0);
            
            // uvRect is Top-Left based (0,0 is top-left of UV crop)
            // DrawTexture source rect should be Bottom-Left based
            float srcX = uvRect.x;
            // For example, y 0.25 and height 0.5 gives 0.25, while y 0 and height 0.5 gives 0.5.
            float srcY = 1.0f - uvRect.y - uvRect.height; // Convert Top-Left Y to Bottom-Left Y
            float srcW = uvRect.width;
            float srcH = uvRect.height;
            
            // Grey 0.5 is the neutral tint for DrawTexture's default material, so the alpha
            // component alone scales opacity by the chase alpha.
            Color drawColor = new Color(0.5f, 0.5f, 0.5f, alpha*0.5f);
            
            Graphics.DrawTexture(new Rect(dstX, dst.height - dstY - dstH, dstW, dstH), layer, new Rect(srcX, srcY, srcW, srcH), 0, 0, 0, 0, drawColor);

            GL.PopMatrix();
            RenderTexture.active = null;
        }

        /// <summary>
        /// Returns a centered UV window matching the destination aspect ratio. For example, a
        /// 1920x1080 layer (aspect 1.778) into a 960x1080 rect (aspect 0.889) gives a normalized
        /// width of 0.5 starting at x 0.25.
        /// </summary>
        private Rect CalculateFillUV(RenderTexture layer, float dstW, float dstH)
        {
            float layerAspect = (float)layer.width / layer.height;
            float dstAspect = dstW / dstH;

            if (layerAspect > dstAspect) // Layer is wider - crop horizontal
            {
                float normalizedWidth = dstAspect / layerAspect;
                return new Rect((1.0f - normalizedWidth) / 2.0f, 0, normalizedWidth, 1);
            }
            else // Layer is taller - crop vertical
            {
                float normalizedHeight = layerAspect / dstAspect;
                float y = (1.0f - normalizedHeight) / 2.0f;
                return new Rect(0, y, 1, normalizedHeight);
            }
        }

        /// <summary>
        /// Shrinks the destination to the layer's aspect ratio and centers it. For example, a 16:9
        /// layer in a 1000x1000 rect becomes 1000x562.5, with its y moved down by 218.75.
        /// </summary>
        private Rect CalculateFitRect(RenderTexture layer, float dstX, float dstY, float dstW, float dstH)
        {
            float layerAspect = (float)layer.width / layer.height;
            float dstAspect = dstW / dstH;

            float targetW, targetH;
            if (layerAspect > dstAspect) // Layer is wider - fit width
            {
                targetW = dstW;
                targetH = dstW / layerAspect;
            }
            else // Layer is taller - fit height
            {
                targetH = dstH;
                targetW = dstH * layerAspect;
            }

            float centeredX = dstX + (dstW - targetW) / 2f;
            float centeredY = dstY + (dstH - targetH) / 2f;

            return new Rect(centeredX, centeredY, targetW, targetH);
        }

        /// <summary>
        /// Builds the controls and the dynamic port containers before any ports are added, because
        /// adding a port inserts a UI row. Ports are created only when none exist yet. A saved
        /// count above 16 is still capped by AddRectInputPort's guard.
        /// </summary>
        public override void InitCustomUI()
        {
            CreateCustomUI();
            GeneratedNode.InitDynamicPortContainers();

            if (rectInputPorts.Count == 0)
            {
                int initialCount = uvMapperModuleData?.rectCount > 0 ? uvMapperModuleData.rectCount : 1;
                for (int i = 0; i < initialCount; i++)
                {
                    AddRectInputPort();
                }
                ApplySavedRects();
            }
        }

        private void CreateCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.style.minWidth = 220;
            container.style.paddingLeft = 8;
            container.style.paddingRight = 8;
            container.style.paddingTop = 8;
            container.style.paddingBottom = 8;
            container.AddToClassList("non-draggable-node-ui");

            // Section 1: Output settings
            var outputRow = new VisualElement();
            outputRow.style.flexDirection = FlexDirection.Row;
            outputRow.style.alignItems = Align.Center;
            var outLabel = new Label("Output:") { style = { width = 50 } };

            outputRow.Add(outLabel);

            var resXField = new IntegerField() { value = outputResolution.Value.x, style = { width = 55 } };
            // Each edit replaces the whole resolution vector, which rebuilds the output texture
            // immediately.
            resXField.RegisterValueChangedCallback(evt => outputResolution.Value = new Vector2Int(evt.newValue, outputResolution.Value.y));
            outputRow.Add(resXField);

            var resXLabel = new Label("x") { style = { marginLeft = 4, marginRight = 4 } };
            outputRow.Add(resXLabel);

            var resYField = new IntegerField() { value = outputResolution.Value.y, style = { width = 55 } };
            resYField.RegisterValueChangedCallback(evt => outputResolution.Value = new Vector2Int(outputResolution.Value.x, evt.newValue));
            outputRow.Add(resYField);

            container.Add(outputRow);

            // Section 2: Mode settings
            var modeRow = new VisualElement();
            modeRow.style.flexDirection = FlexDirection.Row;
            modeRow.style.alignItems = Align.Center;
            modeRow.style.marginTop = 8;
            var modeLabel = new Label("Fit:") { style = { width = 50 } };
            modeRow.Add(modeLabel);

            var modeDropdown = new DropdownField();
            modeDropdown.choices = new List<string> { "Stretch", "Fill", "Fit", "Crop" };
            modeDropdown.index = (int)fitMode.Value;
            modeDropdown.style.width = 100;
            // The dropdown index is cast straight to FitMode, relying on the matching order.
            modeDropdown.RegisterValueChangedCallback(evt =>
            {
                fitMode.Value = (FitMode)modeDropdown.index;
            });
            // Keeps the dropdown in step when fitMode changes elsewhere, such as on load or
            // through the endpoint, without raising the change callback again.
            fitMode.Subscribe(mode =>
            {
                int idx = Mathf.Clamp((int)mode, 0, modeDropdown.choices.Count - 1);
                modeDropdown.SetValueWithoutNotify(modeDropdown.choices[idx]);
            }).AddTo(this);
            modeRow.Add(modeDropdown);

            // Register the mode dropdown as the anchor for the "mode" endpoint
            ControlEndpointAnchors.Register(this, "mode", modeDropdown);

            container.Add(modeRow);

            // Crop UV fields (visible only in Crop mode)
            var cropContainer = new VisualElement();
            cropContainer.style.marginTop = 8;
            var cropLabel = new Label("Crop UV:") { style = { marginBottom = 4 } };
            cropContainer.Add(cropLabel);

            var cropFieldsRow1 = new VisualElement();
            cropFieldsRow1.style.flexDirection = FlexDirection.Row;
            cropFieldsRow1.style.marginBottom = 4;
            cropFieldsRow1.Add(CreateSmallFloatField("X", cropRect.Value.x, v => cropRect.Value = new Rect(v, cropRect.Value.y, cropRect.Value.width, cropRect.Value.height)));
            cropFieldsRow1.Add(CreateSmallFloatField("Y", cropRect.Value.y, v => cropRect.Value = new Rect(cropRect.Value.x, v, cropRect.Value.width, cropRect.Value.height)));
            cropContainer.Add(cropFieldsRow1);

            var cropFieldsRow2 = new VisualElement();
            cropFieldsRow2.style.flexDirection = FlexDirection.Row;
            cropFieldsRow2.Add(CreateSmallFloatField("W", cropRect.Value.width, v => cropRect.Value = new Rect(cropRect.Value.x, cropRect.Value.y, v, cropRect.Value.height)));
            cropFieldsRow2.Add(CreateSmallFloatField("H", cropRect.Value.height, v => cropRect.Value = new Rect(cropRect.Value.x, cropRect.Value.y, cropRect.Value.width, v)));
            cropContainer.Add(cropFieldsRow2);

            // The subscription fires immediately, so the initial visibility matches the mode.
            fitMode.Subscribe(mode => cropContainer.style.display = (mode == FitMode.Crop) ? DisplayStyle.Flex : DisplayStyle.None).AddTo(this);
            container.Add(cropContainer);

            // Section 3: Offset settings
            var offsetRow = new VisualElement();
            offsetRow.style.flexDirection = FlexDirection.Row;
            offsetRow.style.alignItems = Align.Center;
            offsetRow.style.marginTop = 8;
            var offLabel = new Label("Offset:") { style = { width = 50 } };
            offsetRow.Add(offLabel);
            offsetRow.Add(CreateSmallFloatField("X", offset.Value.x, v => offset.Value = new Vector2(v, offset.Value.y)));
            offsetRow.Add(CreateSmallFloatField("Y", offset.Value.y, v => offset.Value = new Vector2(offset.Value.x, v)));
            container.Add(offsetRow);

            // Section 4: Rect count controls
            var rectControlRow = new VisualElement();
            rectControlRow.style.flexDirection = FlexDirection.Row;
            rectControlRow.style.alignItems = Align.Center;
            rectControlRow.style.marginTop = 12;
            var rectLabel = new Label("Rects:") { style = { width = 50 } };
            rectControlRow.Add(rectLabel);

            // The buttons use the same guards as the other resize paths, so the count stays within
            // 1 to 16.
            var btnMinus = ModuleUIHelper.CreateInlineButton("-", () => RemoveRectInputPort(), 24f);
            rectControlRow.Add(btnMinus);

            // Starts at "1"; the polling subscription below sets the real count on the next frame.
            var countLabel = new Label("1") { style = { width = 30, unityTextAlign = TextAnchor.MiddleCenter } };
            rectControlRow.Add(countLabel);

            var btnPlus = ModuleUIHelper.CreateInlineButton("+", () => AddRectInputPort(), 24f);
            rectControlRow.Add(btnPlus);

            // Update count label using UniRx subscription since it's not a ReactiveProperty
            Observable.EveryUpdate()
                .Select(_ => rectInputPorts.Count)
                .DistinctUntilChanged()
                .Subscribe(count => countLabel.text = count.ToString())
                .AddTo(this);

            container.Add(rectControlRow);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// The field shows the value given at creation only. Later changes to the property, such as
        /// a load, are not pushed back into it.
        /// </summary>
        private VisualElement CreateSmallFloatField(string label, float value, Action<float> onChange)
        {
            var row = new VisualElement() { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginRight = 8 } };
            var lbl = new Label(label) { style = { width = 14, fontSize = 10 } };
            row.Add(lbl);
            var field = new FloatField() { value = value, style = { width = 50 } };
            field.RegisterValueChangedCallback(evt => onChange(evt.newValue));
            row.Add(field);
            return row;
        }

        /// <summary>
        /// Writes every reactive value into the data. The rects list is rebuilt in port order, so
        /// saved index i restores port i.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            uvMapperModuleData = (UVMapperModuleData)md;
            uvMapperModuleData.fitMode = (int)fitMode.Value;
            uvMapperModuleData.cropRect = cropRect.Value;
            uvMapperModuleData.offset = offset.Value;
            uvMapperModuleData.outputResolution = outputResolution.Value;
            uvMapperModuleData.rectCount = rectInputPorts.Count;
            uvMapperModuleData.chaseOffset = chaseOffset.Value;
            uvMapperModuleData.chaseWidth = chaseWidth.Value;
            if (uvMapperModuleData.rects == null)
            {
                uvMapperModuleData.rects = new List<Rect>();
            }
            uvMapperModuleData.rects.Clear();
            foreach (var port in rectInputPorts)
            {
                uvMapperModuleData.rects.Add(port.Wrapper.Value);
            }
            md = uvMapperModuleData;
            return md;
        }

        /// <summary>
        /// Frees the output texture and disposes every rectangle port. The list is then cleared so
        /// nothing refers to disposed ports.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (_outputRT != null)
            {
                _outputRT.Release();
                UnityEngine.Object.Destroy(_outputRT);
            }
            foreach (var port in rectInputPorts)
            {
                port.Dispose();
            }
            rectInputPorts.Clear();
        }

        /// <summary>
        /// Serializable mirror of the module's settings. fitMode holds the integer value of
        /// FitMode, and rects holds one entry per port in port order.
        /// </summary>
        [Serializable]
        public class UVMapperModuleData : PolymorphicModuleData
        {
            public int fitMode;
            public float chaseOffset = 0.0f;
            public Rect cropRect = new Rect(0, 0, 1, 1);
            public Vector2 offset = Vector2.zero;
            public Vector2Int outputResolution = new Vector2Int(1920, 1080);
            public int rectCount = 1;
            public float chaseWidth = 1.0f;
            public List<Rect> rects = new List<Rect>();
        }
    }
}
