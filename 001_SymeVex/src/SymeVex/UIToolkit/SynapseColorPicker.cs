/*
 * Builds a UI Toolkit color picker element that keeps one color in two forms: RGBA in _color, and
 * hue, saturation, value and alpha in separate fields. The user edits it through a
 * saturation-value square with a hue bar, RGB and HSV sliders, an alpha slider and a hex text
 * field. Every input handler writes into these shared fields, recomputes the other form, and calls
 * UpdateAllUI to push the values back into every control without firing their callbacks. It then
 * emits the color on a UniRx subject. A dropdown and properties choose which slider groups are
 * shown, and a UXML factory lets the element be declared in markup.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Collections.Generic;
using UniRx;

namespace SymeVex.UIToolkit
{
    public class SynapseColorPicker : VisualElement
    {
        // ========================================
        // Fields
        // ========================================
        private Color _color = Color.white;
        /// <summary>
        /// Edits through the square, hue bar and HSV sliders change these three directly, so the
        /// hue is kept even at saturation or value 0. RGB, hex and Value edits recompute all three
        /// from the color. All lie in 0..1.
        /// </summary>
        private float _hue = 0f;
        private float _saturation = 1f;
        private float _value = 1f;
        /// <summary>
        /// Alpha is tracked apart from HSV because Color.HSVToRGB returns an opaque color;
        /// UpdateColorFromHSV copies this value back in.
        /// </summary>
        private float _alpha = 1f;

        /// <summary>
        /// Besides choosing the visible slider groups, the integer value of this mode picks the
        /// dropdown's starting entry in BuildHeader.
        /// </summary>
        private ColorSliderMode _sliderMode = ColorSliderMode.Both;
        private bool _showAlpha = true;
        private bool _showModeDropdown = true;
        /// <summary>
        /// Receives the color only after the controls have been refreshed, and is exposed read-only
        /// through OnColorChanged.
        /// </summary>
        private readonly Subject<Color> onColorChanged = new Subject<Color>();

        // UI Elements
        private VisualElement headerRow;
        private VisualElement colorPreview;
        private TextField hexField;
        private DropdownField modeDropdown;

        private VisualElement svContainer;
        private VisualElement svArea;
        private VisualElement svCursor;
        private VisualElement hueBar;
        private VisualElement hueCursor;

        private VisualElement rgbContainer;
        private Slider sliderR, sliderG, sliderB;
        private Label labelR, labelG, labelB;

        private VisualElement hsvContainer;
        private Slider sliderH, sliderS, sliderV;
        private Label labelH, labelS, labelV;

        private VisualElement alphaContainer;
        private Slider sliderA;
        private Label labelA;

        /// <summary>
        /// Set while UpdateAllUI or UpdateModeDropdown write into the controls. Every change
        /// handler returns early while it is true, so programmatic writes cannot loop back into the
        /// state.
        /// </summary>
        private bool isUpdating = false;
        /// <summary>
        /// Set on pointer down and cleared on pointer up; move events only change the color while
        /// the matching flag is true.
        /// </summary>
        private bool svDragging = false;
        private bool hueDragging = false;

        // ========================================
        // Properties
        // ========================================
        public IObservable<Color> OnColorChanged => onColorChanged;

        /// <summary>
        /// Setting a color equal to the current one does nothing and emits nothing. Otherwise hue,
        /// saturation and value are recomputed from it, so a gray input resets the hue to 0. The
        /// controls are refreshed before subscribers are notified.
        /// </summary>
        public Color Value
        {
            get => _color;
            set
            {
                if (_color != value)
                {
                    _color = value;
                    Color.RGBToHSV(value, out _hue, out _saturation, out _value);
                    _alpha = value.a;
                    UpdateAllUI();
                    onColorChanged.OnNext(value);
                }
            }
        }

        /// <summary>
        /// Selects the dropdown entry silently, so OnModeDropdownChanged does not run, then shows
        /// or hides the slider groups.
        /// </summary>
        public ColorSliderMode SliderMode
        {
            get => _sliderMode;
            set
            {
                _sliderMode = value;
                UpdateModeDropdown();
                UpdateLayout();
            }
        }

        /// <summary>
        /// Hiding the alpha row does not touch _alpha; the current alpha is still carried in every
        /// emitted color.
        /// </summary>
        public bool ShowAlpha
        {
            get => _showAlpha;
            set
            {
                _showAlpha = value;
                UpdateLayout();
            }
        }

        /// <summary>
        /// Only toggles the dropdown's display. The constructor never applies this field, so the
        /// dropdown stays visible until this setter runs with false.
        /// </summary>
        public bool ShowModeDropdown
        {
            get => _showModeDropdown;
            set
            {
                _showModeDropdown = value;
                if (modeDropdown != null)
                {
                    modeDropdown.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }
        }

        // ========================================
        // Constructor
        // ========================================
        public SynapseColorPicker()
        {
            AddToClassList("synapse-color-picker");
            style.flexDirection = FlexDirection.Column;
            style.flexGrow = 1;
            style.backgroundColor = new Color(0.15f, 0.15f, 0.15f);
            style.paddingTop = 8;
            style.paddingBottom = 8;
            style.paddingLeft = 8;
            style.paddingRight = 8;
            style.borderTopLeftRadius = 4;
            style.borderTopRightRadius = 4;
            style.borderBottomLeftRadius = 4;
            style.borderBottomRightRadius = 4;

            // Children stack vertically in build order: header, square with hue bar, RGB rows, HSV
            // rows, then the alpha row. UpdateLayout and UpdateAllUI must come after every builder
            // because they dereference all the control fields.
            BuildHeader();
            BuildSVArea();
            BuildRGBSliders();
            BuildHSVSliders();
            BuildAlphaSlider();

            UpdateLayout();
            UpdateAllUI();
        }

        // ========================================
        // Header (Preview + Hex + Mode Dropdown)
        // ========================================
        private void BuildHeader()
        {
            headerRow = new VisualElement();
            headerRow.style.flexDirection = FlexDirection.Row;
            headerRow.style.marginBottom = 8;
            headerRow.style.height = 28;
            headerRow.style.flexShrink = 0;

            // Color Preview
            colorPreview = new VisualElement();
            colorPreview.style.width = 50;
            colorPreview.style.height = 28;
            colorPreview.style.borderTopLeftRadius = 4;
            colorPreview.style.borderTopRightRadius = 4;
            colorPreview.style.borderBottomLeftRadius = 4;
            colorPreview.style.borderBottomRightRadius = 4;
            colorPreview.style.marginRight = 8;
            headerRow.Add(colorPreview);

            // Hex Field
            hexField = new TextField();
            hexField.style.flexGrow = 1;
            hexField.style.marginRight = 8;
            hexField.value = "#FFFFFF";
            hexField.isDelayed = true;
            hexField.style.minWidth = 80;
            hexField.RegisterValueChangedCallback(OnHexChanged);
            headerRow.Add(hexField);

            // Mode Dropdown
            var modes = new List<string> { "None", "RGB", "HSV", "Both" };
            // The starting entry is found by the mode's integer value, so this list must stay in
            // the enum's declaration order. UpdateModeDropdown instead selects by the enum value's
            // name.
            modeDropdown = new DropdownField(modes, (int)_sliderMode);
            modeDropdown.style.width = 60;
            headerRow.style.height = 50;
            modeDropdown.RegisterValueChangedCallback(OnModeDropdownChanged);
            headerRow.Add(modeDropdown);

            Add(headerRow);
        }

        private void OnModeDropdownChanged(ChangeEvent<string> evt)
        {
            if (isUpdating) return;

            // A choice not listed here leaves the mode unchanged. The field is written directly
            // rather than through SliderMode, because the dropdown already shows the choice.
            switch (evt.newValue)
            {
                case "None": _sliderMode = ColorSliderMode.None; break;
                case "RGB": _sliderMode = ColorSliderMode.RGB; break;
                case "HSV": _sliderMode = ColorSliderMode.HSV; break;
                case "Both": _sliderMode = ColorSliderMode.Both; break;
            }
            UpdateLayout();
        }

        private void UpdateModeDropdown()
        {
            if (modeDropdown == null) return;

            // The flag is held around the silent write so that no handler acts on it, matching the
            // pattern in UpdateAllUI.
            isUpdating = true;
            modeDropdown.SetValueWithoutNotify(_sliderMode.ToString());
            isUpdating = false;
        }

        // ========================================
        // SV Area (Saturation-Value Square)
        // ========================================
        private void BuildSVArea()
        {
            // The square is three layers over svArea's own background, which UpdateAllUI fills
            // with the pure hue. A white-to-clear saturation overlay sits on it, a black-to-clear
            // value overlay above that, and the cursor ring on top.
            svContainer = new VisualElement();
            svContainer.style.flexDirection = FlexDirection.Row;
            svContainer.style.marginBottom = 8;
            svContainer.style.flexGrow = 1;
            svContainer.style.minHeight = 120;

            // SV Square
            svArea = new VisualElement();
            svArea.style.flexGrow = 1;
            svArea.style.marginRight = 8;
            svArea.style.borderTopLeftRadius = 4;
            svArea.style.borderTopRightRadius = 4;
            svArea.style.borderBottomLeftRadius = 4;
            svArea.style.borderBottomRightRadius = 4;

            // SV gradient background
            var svGradient = new VisualElement();
            svGradient.style.position = Position.Absolute;
            svGradient.style.left = 0;
            svGradient.style.right = 0;
            svGradient.style.top = 0;
            svGradient.style.bottom = 0;
            svGradient.style.backgroundImage = CreateSaturationGradient();
            // The overlays and cursor ignore picking, so svArea itself is the target of pointer
            // events and localPosition is measured in its space.
            svGradient.pickingMode = PickingMode.Ignore;
            svArea.Add(svGradient);

            var valueGradient = new VisualElement();
            valueGradient.style.position = Position.Absolute;
            valueGradient.style.left = 0;
            valueGradient.style.right = 0;
            valueGradient.style.top = 0;
            valueGradient.style.bottom = 0;
            valueGradient.style.backgroundImage = CreateValueGradient();
            valueGradient.pickingMode = PickingMode.Ignore;
            svArea.Add(valueGradient);

            // SV Cursor
            svCursor = new VisualElement();
            svCursor.style.position = Position.Absolute;
            // A 12 by 12 ring; UpdateAllUI subtracts 6 from its position so the center sits on the
            // chosen point.
            svCursor.style.width = 12;
            svCursor.style.height = 12;
            svCursor.style.borderTopLeftRadius = 6;
            svCursor.style.borderTopRightRadius = 6;
            svCursor.style.borderBottomLeftRadius = 6;
            svCursor.style.borderBottomRightRadius = 6;
            svCursor.style.borderTopWidth = 2;
            svCursor.style.borderBottomWidth = 2;
            svCursor.style.borderLeftWidth = 2;
            svCursor.style.borderRightWidth = 2;
            svCursor.style.borderTopColor = Color.white;
            svCursor.style.borderBottomColor = Color.white;
            svCursor.style.borderLeftColor = Color.white;
            svCursor.style.borderRightColor = Color.white;
            svCursor.pickingMode = PickingMode.Ignore;
            svArea.Add(svCursor);

            // Down starts a drag, move updates the color only while dragging, and up ends it.
            svArea.RegisterCallback<PointerDownEvent>(OnSVPointerDown);
            svArea.RegisterCallback<PointerMoveEvent>(OnSVPointerMove);
            svArea.RegisterCallback<PointerUpEvent>(OnSVPointerUp);

            svContainer.Add(svArea);

            // Hue Bar
            hueBar = new VisualElement();
            hueBar.style.width = 20;
            hueBar.style.borderTopLeftRadius = 4;
            hueBar.style.borderTopRightRadius = 4;
            hueBar.style.borderBottomLeftRadius = 4;
            hueBar.style.borderBottomRightRadius = 4;
            hueBar.style.backgroundImage = CreateHueGradient();

            // Hue Cursor
            hueCursor = new VisualElement();
            hueCursor.style.position = Position.Absolute;
            hueCursor.style.width = 24;
            hueCursor.style.height = 8;
            // With width 24 and left -2, the cursor overhangs the 20-wide bar by 2 on each side.
            // Its height of 8 is why UpdateAllUI subtracts 4 from its top.
            hueCursor.style.left = -2;
            hueCursor.style.borderTopLeftRadius = 2;
            hueCursor.style.borderTopRightRadius = 2;
            hueCursor.style.borderBottomLeftRadius = 2;
            hueCursor.style.borderBottomRightRadius = 2;
            hueCursor.style.borderTopWidth = 2;
            hueCursor.style.borderBottomWidth = 2;
            hueCursor.style.borderLeftWidth = 2;
            hueCursor.style.borderRightWidth = 2;
            hueCursor.style.borderTopColor = Color.white;
            hueCursor.style.borderBottomColor = Color.white;
            hueCursor.style.borderLeftColor = Color.white;
            hueCursor.style.borderRightColor = Color.white;
            hueCursor.pickingMode = PickingMode.Ignore;
            hueBar.Add(hueCursor);

            hueBar.RegisterCallback<PointerDownEvent>(OnHuePointerDown);
            hueBar.RegisterCallback<PointerMoveEvent>(OnHuePointerMove);
            hueBar.RegisterCallback<PointerUpEvent>(OnHuePointerUp);

            svContainer.Add(hueBar);

            Add(svContainer);
        }

        // ========================================
        // RGB Sliders
        // ========================================
        private void BuildRGBSliders()
        {
            rgbContainer = new VisualElement();
            rgbContainer.style.flexShrink = 0;

            // The tint colors only the letter label; the slider and readout are the same in every
            // row.
            var r = CreateColorSlider("R", new Color(1f, 0.3f, 0.3f), rgbContainer, OnRGBSliderChanged);
            sliderR = r.slider;
            labelR = r.label;

            var g = CreateColorSlider("G", new Color(0.3f, 1f, 0.3f), rgbContainer, OnRGBSliderChanged);
            sliderG = g.slider;
            labelG = g.label;

            var b = CreateColorSlider("B", new Color(0.3f, 0.3f, 1f), rgbContainer, OnRGBSliderChanged);
            sliderB = b.slider;
            labelB = b.label;

            Add(rgbContainer);
        }

        // ========================================
        // HSV Sliders
        // ========================================
        private void BuildHSVSliders()
        {
            hsvContainer = new VisualElement();
            hsvContainer.style.flexShrink = 0;

            var h = CreateColorSlider("H", Color.white, hsvContainer, OnHSVSliderChanged);
            sliderH = h.slider;
            labelH = h.label;

            var s = CreateColorSlider("S", Color.white, hsvContainer, OnHSVSliderChanged);
            sliderS = s.slider;
            labelS = s.label;

            var v = CreateColorSlider("V", Color.white, hsvContainer, OnHSVSliderChanged);
            sliderV = v.slider;
            labelV = v.label;

            Add(hsvContainer);
        }

        // ========================================
        // Alpha Slider
        // ========================================
        private void BuildAlphaSlider()
        {
            alphaContainer = new VisualElement();
            alphaContainer.style.flexShrink = 0;

            var a = CreateColorSlider("A", Color.gray, alphaContainer, OnAlphaSliderChanged);
            sliderA = a.slider;
            labelA = a.label;

            Add(alphaContainer);
        }

        /// <summary>
        /// Builds one row of letter, 0..1 slider and numeric readout inside parent. The returned
        /// label is the readout on the right, not the letter, and UpdateAllUI writes the displayed
        /// numbers into it. The 0..1 range matches Unity's Color components and its HSV
        /// conversions.
        /// </summary>
        private (Slider slider, Label label) CreateColorSlider(string name, Color tint, VisualElement parent, EventCallback<ChangeEvent<float>> callback)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 4;

            var label = new Label(name);
            label.style.width = 20;
            label.style.color = tint;
            row.Add(label);

            var slider = new Slider(0f, 1f);
            slider.style.flexGrow = 1;
            slider.RegisterValueChangedCallback(callback);
            row.Add(slider);

            var valueLabel = new Label("0");
            valueLabel.style.width = 35;
            valueLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            valueLabel.style.color = Color.white;
            row.Add(valueLabel);

            parent.Add(row);

            return (slider, valueLabel);
        }

        // ========================================
        // Layout Update
        // ========================================
        private void UpdateLayout()
        {
            // None hides both slider groups and Both shows both. The header, square and hue bar
            // are never hidden here, and the alpha row depends only on _showAlpha.
            rgbContainer.style.display = (_sliderMode == ColorSliderMode.RGB || _sliderMode == ColorSliderMode.Both)
                ? DisplayStyle.Flex : DisplayStyle.None;
            hsvContainer.style.display = (_sliderMode == ColorSliderMode.HSV || _sliderMode == ColorSliderMode.Both)
                ? DisplayStyle.Flex : DisplayStyle.None;
            alphaContainer.style.display = _showAlpha ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ========================================
        // Gradient Creation
        // ========================================
        private Texture2D CreateHueGradient()
        {
            // Row y holds hue y/64 and is written at row 63 - y. Texture rows count from the
            // bottom, so hue 0 lands at the top and hue 63/64 at the bottom, matching
            // UpdateHueFromPointer. Dividing by 64 rather than 63 keeps the bottom row from
            // repeating the red of hue 1.
            var tex = new Texture2D(1, 64);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                float hue = y / 64f;
                tex.SetPixel(0, 63 - y, Color.HSVToRGB(hue, 1f, 1f));
            }
            tex.Apply();
            return tex;
        }

        private Texture2D CreateSaturationGradient()
        {
            // Column x is white with alpha 1 - x/63. It is opaque at the left edge, which is
            // saturation 0, and clear at the right, where the pure hue background shows at full
            // saturation.
            var tex = new Texture2D(64, 1);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int x = 0; x < 64; x++)
            {
                float sat = x / 63f;
                tex.SetPixel(x, 0, new Color(1f, 1f, 1f, 1f - sat));
            }
            tex.Apply();
            return tex;
        }

        private Texture2D CreateValueGradient()
        {
            // Row y is black with alpha 1 - y/63, and row 0 is the bottom. The square therefore
            // darkens to black at the bottom, value 0, and is clear at the top, matching the 1 - y
            // / height in UpdateSVFromPointer.
            var tex = new Texture2D(1, 64);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                float val = y / 63f;
                tex.SetPixel(0, y, new Color(0f, 0f, 0f, 1f - val));
            }
            tex.Apply();
            return tex;
        }

        // ========================================
        // SV Area Interaction
        // ========================================
        private void OnSVPointerDown(PointerDownEvent evt)
        {
            svDragging = true;
            // Capturing keeps move and up events coming to svArea after the pointer leaves it, and
            // the clamps in UpdateSVFromPointer then pin the values to the edges. StopPropagation
            // keeps ancestors from acting on the press.
            svArea.CapturePointer(evt.pointerId);
            UpdateSVFromPointer(evt.localPosition);
            evt.StopPropagation();
        }

        private void OnSVPointerMove(PointerMoveEvent evt)
        {
            if (svDragging)
            {
                UpdateSVFromPointer(evt.localPosition);
            }
        }

        private void OnSVPointerUp(PointerUpEvent evt)
        {
            // The flag is cleared and the pointer released even if no press started here.
            svDragging = false;
            svArea.ReleasePointer(evt.pointerId);
        }

        private void UpdateSVFromPointer(Vector2 localPos)
        {
            // x runs left to right as saturation, and y runs top to bottom as inverted value. In a
            // 200 by 120 square, a point at (50, 30) gives saturation 0.25 and value 1 - 0.25 =
            // 0.75. The hue is left untouched.
            float width = svArea.resolvedStyle.width;
            float height = svArea.resolvedStyle.height;

            _saturation = Mathf.Clamp01(localPos.x / width);
            _value = Mathf.Clamp01(1f - (localPos.y / height));

            UpdateColorFromHSV();
        }

        // ========================================
        // Hue Bar Interaction
        // ========================================
        private void OnHuePointerDown(PointerDownEvent evt)
        {
            hueDragging = true;
            // Same capture and propagation handling as the square, so dragging past the bar's ends
            // pins the hue to 0 or 1.
            hueBar.CapturePointer(evt.pointerId);
            UpdateHueFromPointer(evt.localPosition);
            evt.StopPropagation();
        }

        private void OnHuePointerMove(PointerMoveEvent evt)
        {
            if (hueDragging)
            {
                UpdateHueFromPointer(evt.localPosition);
            }
        }

        private void OnHuePointerUp(PointerUpEvent evt)
        {
            hueDragging = false;
            hueBar.ReleasePointer(evt.pointerId);
        }

        private void UpdateHueFromPointer(Vector2 localPos)
        {
            float height = hueBar.resolvedStyle.height;
            // The top of the bar is hue 0 and the bottom hue 1. On a 120-high bar, a point at y =
            // 60 gives 0.5, shown as 180 on the H readout.
            _hue = Mathf.Clamp01(localPos.y / height);
            UpdateColorFromHSV();
        }

        // ========================================
        // Slider Callbacks
        // ========================================
        private void OnRGBSliderChanged(ChangeEvent<float> evt)
        {
            if (isUpdating) return;

            // Rebuilds the color from all three sliders with the current alpha, then derives HSV
            // from it. Equal channels give hue and saturation 0, which moves the hue cursor to the
            // top.
            _color = new Color(sliderR.value, sliderG.value, sliderB.value, _alpha);
            Color.RGBToHSV(_color, out _hue, out _saturation, out _value);
            UpdateAllUI();
            onColorChanged.OnNext(_color);
        }

        private void OnHSVSliderChanged(ChangeEvent<float> evt)
        {
            if (isUpdating) return;

            // Reads all three sliders, whichever one moved, and derives RGB through
            // UpdateColorFromHSV.
            _hue = sliderH.value;
            _saturation = sliderS.value;
            _value = sliderV.value;
            UpdateColorFromHSV();
        }

        private void OnAlphaSliderChanged(ChangeEvent<float> evt)
        {
            if (isUpdating) return;

            // Replaces only the alpha; RGB and the HSV fields stay as they are.
            _alpha = sliderA.value;
            _color = new Color(_color.r, _color.g, _color.b, _alpha);
            UpdateAllUI();
            onColorChanged.OnNext(_color);
        }

        private void OnHexChanged(ChangeEvent<string> evt)
        {
            if (isUpdating) return;

            // The field is delayed: this runs when typing ends (Enter or leaving the field). Text
            // that does not parse is ignored and the last good color stays. On a successful parse,
            // UpdateAllUI rewrites the field as #RRGGBBAA, so short forms are expanded.
            if (ColorUtility.TryParseHtmlString(evt.newValue, out Color c))
            {
                _color = c;
                // The parsed alpha replaces _alpha, so text without an alpha part makes the color
                // opaque.
                _alpha = c.a;
                Color.RGBToHSV(c, out _hue, out _saturation, out _value);
                UpdateAllUI();
                onColorChanged.OnNext(_color);
            }
        }

        private void UpdateColorFromHSV()
        {
            // This is the shared end point of the square, hue bar and HSV slider paths. Unlike the
            // Value setter, it emits on every call, even when the color did not change.
            _color = Color.HSVToRGB(_hue, _saturation, _value);
            _color.a = _alpha;
            UpdateAllUI();
            onColorChanged.OnNext(_color);
        }

        // ========================================
        // UI Update
        // ========================================
        private void UpdateAllUI()
        {
            // Slider and text values are written with SetValueWithoutNotify and the flag is held
            // as well, so no handler re-enters. The square's background is the hue at full
            // saturation and value, which the overlays then fade toward white and black.
            isUpdating = true;

            // Color Preview
            colorPreview.style.backgroundColor = _color;

            // Hex
            hexField.SetValueWithoutNotify("#" + ColorUtility.ToHtmlStringRGBA(_color));

            // SV Area background
            svArea.style.backgroundColor = Color.HSVToRGB(_hue, 1f, 1f);

            // Use scheduled position updates to ensure accurate layout
            svArea.schedule.Execute(() =>
            {
                // Cursor positions need resolved sizes, which exist only after layout. The
                // scheduled callback runs later and reads the fields at that point, so it uses the
                // latest state, and it skips the move while the size is unknown or not positive.
                // Saturation 0.25 and value 0.75 in a 200 by 120 square put the cursor's left at
                // 44 and its top at 24.
                float svWidth = svArea.resolvedStyle.width;
                float svHeight = svArea.resolvedStyle.height;
                if (svWidth > 0 && svHeight > 0)
                {
                    svCursor.style.left = _saturation * svWidth - 6;
                    svCursor.style.top = (1f - _value) * svHeight - 6;
                }
            });

            // Hue cursor
            hueBar.schedule.Execute(() =>
            {
                float huebarHeight = hueBar.resolvedStyle.height;
                if (huebarHeight > 0)
                {
                    // Subtracting 4, half the cursor's height, centers it on the hue. Hue 0.5 on a
                    // 120-high bar puts its top at 56.
                    hueCursor.style.top = _hue * huebarHeight - 4;
                }
            });

            // RGB Sliders
            sliderR.SetValueWithoutNotify(_color.r);
            sliderG.SetValueWithoutNotify(_color.g);
            sliderB.SetValueWithoutNotify(_color.b);
            // Readouts show channels on a 0..255 scale, rounded, so 0.2 shows as 51.
            labelR.text = Mathf.RoundToInt(_color.r * 255).ToString();
            labelG.text = Mathf.RoundToInt(_color.g * 255).ToString();
            labelB.text = Mathf.RoundToInt(_color.b * 255).ToString();

            // HSV Sliders
            sliderH.SetValueWithoutNotify(_hue);
            sliderS.SetValueWithoutNotify(_saturation);
            sliderV.SetValueWithoutNotify(_value);
            // Hue is shown in degrees, while saturation and value use the same 0..255 scale as the
            // RGB readouts.
            labelH.text = Mathf.RoundToInt(_hue * 360).ToString();
            labelS.text = Mathf.RoundToInt(_saturation * 255).ToString();
            labelV.text = Mathf.RoundToInt(_value * 255).ToString();

            // Alpha Slider
            sliderA.SetValueWithoutNotify(_alpha);
            labelA.text = Mathf.RoundToInt(_alpha * 255).ToString();

            isUpdating = false;
        }

        // ========================================
        // UxmlFactory
        // ========================================
        public new class UxmlFactory : UxmlFactory<SynapseColorPicker, UxmlTraits> { }

        /// <summary>
        /// Reads three UXML attributes whose defaults match the field initializers of the picker.
        /// </summary>
        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            UxmlEnumAttributeDescription<ColorSliderMode> m_SliderMode = new UxmlEnumAttributeDescription<ColorSliderMode>
            {
                name = "slider-mode",
                defaultValue = ColorSliderMode.Both
            };
            UxmlBoolAttributeDescription m_ShowAlpha = new UxmlBoolAttributeDescription
            {
                name = "show-alpha",
                defaultValue = true
            };
            UxmlBoolAttributeDescription m_ShowModeDropdown = new UxmlBoolAttributeDescription
            {
                name = "show-mode-dropdown",
                defaultValue = true
            };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                var picker = ve as SynapseColorPicker;
                // Each attribute is applied through its public setter, so the dropdown and slider
                // groups are updated as each value is set.
                picker.ShowModeDropdown = m_ShowModeDropdown.GetValueFromBag(bag, cc);
                picker.SliderMode = m_SliderMode.GetValueFromBag(bag, cc);
                picker.ShowAlpha = m_ShowAlpha.GetValueFromBag(bag, cc);
            }
        }
    }
}
