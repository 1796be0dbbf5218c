/*
 * Maps the string widget keys stored in PanelWidgetData to runtime widget classes, default sizes,
 * editor labels and the set of types offered for each endpoint kind. AvailableTypes gives the
 * picker choices for an endpoint, and CreateDefaultData or CreateUnboundData then builds
 * serializable data sized by DefaultSize. When a saved widget is loaded or rebound to another
 * endpoint, ResolveForBinding remaps its key to one that fits the endpoint's ControlKind. Create
 * then builds the widget, but only when both the key and the endpoint's concrete class match.
 * Decorations have no endpoint and are built through CreateDecoration. The class holds no mutable
 * state; Palette is a static table whose entries repeat the constant values as literals.
 */
using System;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// PanelWidget の種類分岐（レジストリ）の単一窓口。
    /// widgetType / Endpoint の組み合わせから生成クラス・デフォルトサイズ・対応手段の一覧を得る。
    /// シリアライズ側（PanelWidgetData）は文字列キーのまま維持し、enum 化はしない。
    /// </summary>
    public static class PanelWidgetFactory
    {
        /// <summary>
        /// These strings are what PanelWidgetData stores, and every switch below compares against
        /// them. Changing a value would stop saved widgets from matching any case, and the literal
        /// keys in Palette would also need the same change.
        /// </summary>
        public const string TypeFader = "Fader";
        public const string TypeNumberField = "NumberField";
        public const string TypeToggle = "Toggle";
        public const string TypeTriggerButton = "TriggerButton";
        public const string TypeColorSwatch = "ColorSwatch";
        public const string TypeDropdown = "Dropdown";
        public const string TypeOptionButtons = "OptionButtons";
        public const string TypeLabel = "Label";
        public const string TypeValueButton = "ValueButton";
        public const string TypeValueToggle = "ValueToggle";
        public const string TypeNodeView = "NodeView";
        public const string TypeXYPad = "XYPad";
        public const string TypeTextInput = "TextInput";
        public const string TypeKnob = "Knob";
        public const string TypeCrossFader = "CrossFader";
        public const string TypeMeter = "Meter";
        public const string TypePreview = "Preview";
        public const string TypeDropArea = "DropArea";
        // デコレーション（エンドポイントを持たない純 UI）
        public const string TypeHeader = "Header";
        public const string TypeDivider = "Divider";
        public const string TypeFrame = "Frame";

        /// <summary>この種類が alpha 付き色を扱うか</summary>
        public static bool SupportsAlphaColors(string widgetType) => widgetType == TypeDropArea;

        /// <summary>この種類が Hint 文字列値を扱えるか</summary>
        public static bool SupportsHint(string widgetType) => widgetType == TypeDropArea;

        /// <summary>
        /// この種類が per-widget レンジ指定を編集 UI に出すか。
        /// 連続値を表示/操作する存在（Fader / Knob / Meter / 数値入力ボックス）に限る ⇔ Toggle / Trigger 等は除外。
        /// </summary>
        public static bool SupportsRangeOverride(string widgetType) =>
            widgetType == TypeFader || widgetType == TypeKnob
            || widgetType == TypeMeter || widgetType == TypeNumberField;

        /// <summary>
        /// 押してる間だけ有効になる動作を選ぶ項目の Panel 側ラベル。
        /// ValueButton と Bool に紐付いた Toggle は "Momentary"、XYPad は "Spring Return"。
        /// その他の widget はこの概念を持たない ⇔ null（Panel 側で項目自体が消える）。
        /// </summary>
        public static string MomentaryLabel(string widgetType, ControlKind? boundKind) => widgetType switch
        {
            TypeValueButton => "Momentary",
            TypeToggle when boundKind == ControlKind.Bool => "Momentary",
            TypeXYPad => "Spring Return",
            _ => null,
        };

        /// <summary>「値を割り当て」の First 側のラベル。XYPad は X、Crossfader は Left。</summary>
        public static string PrimaryAssignLabel(string widgetType) => widgetType switch
        {
            TypeXYPad => "Assign X…",
            TypeCrossFader => "Assign Left…",
            _ => "Assign…",
        };

        /// <summary>Primary 以外の追加スロット。XYPad は Y、Crossfader は Right。</summary>
        public static (string slot, string label)[] ExtraSlots(string widgetType) => widgetType switch
        {
            TypeXYPad => new[] { ("y", "Assign Y…") },
            TypeCrossFader => new[] { ("right", "Assign Right…") },
            _ => Array.Empty<(string, string)>(),
        };

        /// <summary>装飾（見出し／ディバイダー／枠）の widgetType か？</summary>
        public static bool IsDecoration(string widgetType) =>
            widgetType == TypeHeader || widgetType == TypeDivider || widgetType == TypeFrame;

        /// <summary>
        /// 装飾ウィジェットを生成する。
        /// 装飾ではない型が来たらエラーログを出して null。
        /// </summary>
        public static PanelWidget CreateDecoration(PanelWidgetData data)
        {
            // Only the three decoration keys build a widget here. Their constructors take just the
            // data because decorations bind to no module or endpoint. Any other key, including
            // endpoint-bound ones such as Fader, goes to the error branch.
            switch (data.widgetType)
            {
                case TypeHeader: return new HeaderWidget(data);
                case TypeDivider: return new DividerWidget(data);
                case TypeFrame: return new FrameWidget(data);
                default:
                    // The caller receives null after this log, so it has to handle a missing
                    // widget.
                    Debug.LogError($"[WidgetPanel] '{data.widgetType}' は装飾ウィジェットではありません");
                    return null;
            }
        }

        /// <summary>
        /// 保存された widgetType に ControlKind を合わせる（読み込み/別 Endpoint への差し替え時）。
        /// 対応手段から外れる widgetType（NodeView 等）は null を返す
        /// （呼び出し側で警告して widgetType を書き換える）。
        /// </summary>
        public static string ResolveForBinding(string widgetType, ControlKind kind)
        {
            // The saved key is either kept as is, swapped for a sibling type in the same family,
            // or answered with null when nothing fits. For example, a saved "Toggle" rebound to a
            // Float endpoint becomes "ValueToggle", while a saved "Fader" rebound to a Bool
            // endpoint returns null.
            switch (widgetType)
            {
                // The six continuous-value types accept Float and Int only and are never changed
                // into another type; any other kind gives null.
                case TypeFader:
                    if (kind == ControlKind.Float || kind == ControlKind.Int) return TypeFader;
                    return null;
                case TypeNumberField:
                    if (kind == ControlKind.Float || kind == ControlKind.Int) return TypeNumberField;
                    return null;
                case TypeXYPad:
                    if (kind == ControlKind.Float || kind == ControlKind.Int) return TypeXYPad;
                    return null;
                case TypeKnob:
                    if (kind == ControlKind.Float || kind == ControlKind.Int) return TypeKnob;
                    return null;
                case TypeCrossFader:
                    if (kind == ControlKind.Float || kind == ControlKind.Int) return TypeCrossFader;
                    return null;
                case TypeMeter:
                    if (kind == ControlKind.Float || kind == ControlKind.Int) return TypeMeter;
                    return null;
                // Preview is kept only for Texture endpoints, the one kind that no other type
                // accepts.
                case TypePreview:
                    if (kind == ControlKind.Texture) return TypePreview;
                    return null;
                // Toggle and ValueToggle are treated as one family, so the result depends only on
                // kind and not on which of the two was saved. Options turns either one into
                // OptionButtons, and Trigger, Text and Texture give null.
                case TypeToggle:
                case TypeValueToggle:
                    switch (kind)
                    {
                        case ControlKind.Bool: return TypeToggle;
                        case ControlKind.Float:
                        case ControlKind.Int:
                        case ControlKind.Color:
                            return TypeValueToggle;
                        case ControlKind.Options: return TypeOptionButtons;
                        default: return null;
                    }
                // The button family maps Trigger to TriggerButton, Bool to Toggle rather than a
                // button, Float, Int and Color to ValueButton, and Options to OptionButtons. A
                // saved "ValueButton" rebound to a Trigger endpoint therefore comes back as
                // "TriggerButton", which matches the kinds listed for the button entry in Palette.
                case TypeTriggerButton:
                case TypeValueButton:
                    switch (kind)
                    {
                        case ControlKind.Trigger: return TypeTriggerButton;
                        case ControlKind.Bool: return TypeToggle;
                        case ControlKind.Float:
                        case ControlKind.Int:
                        case ControlKind.Color:
                            return TypeValueButton;
                        case ControlKind.Options: return TypeOptionButtons;
                        default: return null;
                    }
                // ColorSwatch, Dropdown and OptionButtons each keep their key only for their
                // single matching kind.
                case TypeColorSwatch:
                    if (kind == ControlKind.Color) return TypeColorSwatch;
                    return null;
                case TypeDropdown:
                    if (kind == ControlKind.Options) return TypeDropdown;
                    return null;
                case TypeOptionButtons:
                    if (kind == ControlKind.Options) return TypeOptionButtons;
                    return null;
                // The three text types check only that the kind is Text. The read-only test that
                // AvailableTypes applies is not repeated here.
                case TypeLabel:
                    if (kind == ControlKind.Text) return TypeLabel;
                    return null;
                case TypeTextInput:
                    if (kind == ControlKind.Text) return TypeTextInput;
                    return null;
                case TypeDropArea:
                    if (kind == ControlKind.Text) return TypeDropArea;
                    return null;
                // NodeView is always rejected, even though Palette lists it.
                case TypeNodeView:
                    // NodeView は ControlEndpoint を持たない（ノードグラフ表示専用）。
                    return null;
                // Unknown strings and the decoration keys Header, Divider and Frame land here, so
                // decorations never resolve to a binding.
                default:
                    return null;
            }
        }

        /// <summary>
        /// エンドポイントに対して選択できる widgetType 一覧。
        /// 並び順は選択肢の表示順にもなる。
        /// </summary>
        public static string[] AvailableTypes(ControlEndpoint endpoint)
        {
            // The order inside each array is the order shown in the picker. Bool, Trigger and
            // Texture offer a single type each. ResolveForBinding, however, can map saved keys
            // from other families onto Toggle or OptionButtons.
            switch (endpoint.Kind)
            {
                case ControlKind.Float:
                case ControlKind.Int:
                    return new[] { TypeFader, TypeKnob, TypeNumberField, TypeXYPad, TypeCrossFader, TypeValueButton, TypeValueToggle, TypeMeter };
                case ControlKind.Bool:
                    return new[] { TypeToggle };
                case ControlKind.Trigger:
                    return new[] { TypeTriggerButton };
                case ControlKind.Color:
                    return new[] { TypeColorSwatch, TypeValueButton, TypeValueToggle };
                case ControlKind.Options:
                    return new[] { TypeOptionButtons, TypeDropdown };
                case ControlKind.Text:
                    // A writable TextEndpoint gets three choices with TextInput first. A read-only
                    // one, or a Text-kind endpoint that is not a TextEndpoint, gets Label only.
                    return !(endpoint is TextEndpoint textEndpoint) || textEndpoint.IsReadOnly
                        ? new[] { TypeLabel }
                        : new[] { TypeTextInput, TypeDropArea, TypeLabel };
                case ControlKind.Texture:
                    return new[] { TypePreview };
                // Any kind not listed above gets an empty array. Decorations and NodeView never
                // appear in these lists because they depend on no endpoint kind.
                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// The x value becomes the width and the y value the height in CreateUnboundData, so Fader
        /// at 64 by 180 is narrow and tall, while CrossFader at 280 by 64 is wide and short. An
        /// unrecognised key, or a null one, falls back to 120 by 80, which is the same size as the
        /// toggle and button types.
        /// </summary>
        public static Vector2 DefaultSize(string widgetType) => widgetType switch
        {
            TypeFader => new Vector2(64, 180),
            TypeNumberField => new Vector2(160, 44),
            TypeXYPad => new Vector2(200, 200),
            TypeTextInput => new Vector2(200, 48),
            TypeDropArea => new Vector2(240, 150),
            TypeKnob => new Vector2(90, 120),
            TypeCrossFader => new Vector2(280, 64),
            TypeMeter => new Vector2(48, 180),
            TypePreview => new Vector2(240, 150),
            TypeHeader   => new Vector2(240, 40),
            TypeDivider  => new Vector2(240, 16),
            TypeFrame    => new Vector2(320, 220),
            TypeToggle => new Vector2(120, 80),
            TypeTriggerButton => new Vector2(120, 80),
            TypeColorSwatch => new Vector2(240, 360),
            TypeDropdown => new Vector2(200, 44),
            TypeOptionButtons => new Vector2(280, 80),
            TypeLabel => new Vector2(180, 44),
            TypeValueButton => new Vector2(120, 80),
            TypeValueToggle => new Vector2(120, 80),
            TypeNodeView => new Vector2(280, 220),
            _ => new Vector2(120, 80),
        };

        /// <summary>widgetType に応じたデータを生成する。</summary>
        public static PanelWidgetData CreateDefaultData(
            Module module, ControlEndpoint endpoint, string widgetType, Vector2 position)
        {
            // The unbound data already carries its size and defaults, and only the two binding
            // fields are filled in afterwards. Because of this, bound and unbound widgets share
            // one set of defaults.
            var data = CreateUnboundData(widgetType, position);
            data.moduleGUID = module.moduleData.guidStr;
            data.endpointID = endpoint.Id;
            return data;
        }

        /// <summary>
        /// モジュールと紐付かない新規 Widget のデータ。
        /// moduleGUID / endpointID は空のまま（接続は後から貼れる）。
        /// </summary>
        public static PanelWidgetData CreateUnboundData(string widgetType, Vector2 position)
        {
            // The size is computed before the object is built, so an unknown key still gets a
            // usable 120 by 80 box rather than a zero size.
            var size = DefaultSize(widgetType);
            // Every call makes a fresh widgetID as 32 hex digits without hyphens, so two widgets
            // created at the same position still get distinct IDs. The on and off values default
            // to the strings "1" and "0", with colours taken from PanelTheme.
            return new PanelWidgetData
            {
                widgetID = Guid.NewGuid().ToString("N"),
                widgetType = widgetType,
                x = position.x,
                y = position.y,
                width = size.x,
                height = size.y,
                onColor = PanelTheme.Accent,
                offColor = PanelTheme.SurfaceLight,
                interactive = true,
                onValue = "1",
                offValue = "0",
            };
        }

        /// <summary>widgetType と Endpoint の組み合わせから生成（合わなければ null）。</summary>
        public static PanelWidget Create(PanelWidgetData data, Module module, ControlEndpoint endpoint)
        {
            // The string picks the family and the runtime class of the endpoint picks the
            // constructor overload. Float is tested before Int for the continuous types.
            // ValueButton and ValueToggle also accept a ColorEndpoint. Any mismatch breaks out of
            // the switch to the shared error path.
            switch (data.widgetType)
            {
                case TypeFader:
                    if (endpoint is FloatEndpoint f0) return new FaderWidget(data, module, f0);
                    if (endpoint is IntEndpoint i0) return new FaderWidget(data, module, i0);
                    break;
                case TypeNumberField:
                    if (endpoint is FloatEndpoint f1) return new NumberFieldWidget(data, module, f1);
                    if (endpoint is IntEndpoint i1) return new NumberFieldWidget(data, module, i1);
                    break;
                case TypeXYPad:
                    if (endpoint is FloatEndpoint f2) return new XYPadWidget(data, module, f2);
                    if (endpoint is IntEndpoint i2) return new XYPadWidget(data, module, i2);
                    break;
                case TypeKnob:
                    if (endpoint is FloatEndpoint f3) return new KnobWidget(data, module, f3);
                    if (endpoint is IntEndpoint i3) return new KnobWidget(data, module, i3);
                    break;
                case TypeCrossFader:
                    if (endpoint is FloatEndpoint f4) return new CrossFaderWidget(data, module, f4);
                    if (endpoint is IntEndpoint i4) return new CrossFaderWidget(data, module, i4);
                    break;
                case TypeMeter:
                    if (endpoint is FloatEndpoint f5) return new MeterWidget(data, module, f5);
                    if (endpoint is IntEndpoint i5) return new MeterWidget(data, module, i5);
                    break;
                case TypePreview:
                    if (endpoint is TextureEndpoint t6) return new PreviewWidget(data, module, t6);
                    break;
                case TypeTextInput:
                    // TextInput, DropArea and Label accept any TextEndpoint here, whether or not
                    // it is read-only.
                    if (endpoint is TextEndpoint t) return new TextInputWidget(data, module, t);
                    break;
                case TypeDropArea:
                    if (endpoint is TextEndpoint t2) return new DropAreaWidget(data, module, t2);
                    break;
                case TypeToggle:
                    if (endpoint is BoolEndpoint b0) return new ToggleWidget(data, module, b0);
                    break;
                case TypeTriggerButton:
                    if (endpoint is TriggerEndpoint tr0) return new TriggerButtonWidget(data, module, tr0);
                    break;
                case TypeColorSwatch:
                    if (endpoint is ColorEndpoint c) return new ColorSwatchWidget(data, module, c);
                    break;
                case TypeDropdown:
                    if (endpoint is OptionsEndpoint o0) return new DropdownWidget(data, module, o0);
                    break;
                case TypeOptionButtons:
                    if (endpoint is OptionsEndpoint o1) return new OptionButtonsWidget(data, module, o1);
                    break;
                case TypeLabel:
                    if (endpoint is TextEndpoint t3) return new LabelWidget(data, module, t3);
                    break;
                case TypeValueButton:
                    if (endpoint is FloatEndpoint vf0) return new ValueButtonWidget(data, module, vf0);
                    if (endpoint is IntEndpoint vi0) return new ValueButtonWidget(data, module, vi0);
                    if (endpoint is ColorEndpoint vc0) return new ValueButtonWidget(data, module, vc0);
                    break;
                case TypeValueToggle:
                    if (endpoint is FloatEndpoint vtf) return new ValueToggleWidget(data, module, vtf);
                    if (endpoint is IntEndpoint vti) return new ValueToggleWidget(data, module, vti);
                    if (endpoint is ColorEndpoint vtc) return new ValueToggleWidget(data, module, vtc);
                    break;
            }
            // The null-conditional lets a null endpoint be logged with an empty class name instead
            // of throwing. NodeView and the decoration keys have no case above, so they also
            // always end here; decorations must go through CreateDecoration instead.
            Debug.LogError($"[WidgetPanel] widgetType '{data.widgetType}' と Endpoint '{endpoint?.GetType().Name}' の組み合わせは生成できません（widgetID: {data.widgetID}）");
            return null;
        }

        /// <summary>パレットの一覧（widgetType, 表示名, 対応する種類, グループ）。</summary>
        public static readonly (string widgetType, string label, string kinds, string Category)[] Palette =
        {
            ("Fader", "Fader", "Float / Int", "Value"),
            ("Knob", "Knob", "Float / Int", "Value"),
            ("NumberField", "Number", "Float / Int", "Value"),
            ("XYPad", "XY Pad", "Float / Int ×2", "Value"),
            ("CrossFader", "Crossfader", "Float / Int ×2", "Value"),
            ("Toggle", "Toggle", "Bool / Float / Int / Color / Options", "Value"),
            ("TriggerButton", "Button", "Trigger / Bool / Float / Int / Color / Options", "Value"),
            ("ColorSwatch", "Color Picker", "Color", "Value"),
            ("Dropdown", "Dropdown", "Options", "Choice"),
            ("OptionButtons", "Button Grid", "Options", "Choice"),
            ("Label", "Label", "Text", "Display"),
            ("TextInput", "Text Input", "Text", "Display"),
            ("DropArea", "Drop Area", "Text", "Display"),
            ("Meter", "Meter", "Float / Int", "Display"),
            ("Preview", "Preview", "Texture", "Display"),
            ("Header", "Header", "—", "Layout"),
            ("Divider", "Divider", "—", "Layout"),
            ("Frame", "Frame", "—", "Layout"),
            ("NodeView", "Node View", "Node UI", ""),
        };
    }
}
