/*
 * Drives a two-axis pad: X is written to the endpoint given to the constructor and Y to the
 * optional "y" extra binding, which FloatSlotAccessor turns into a getter, setter and range over a
 * float or an int endpoint. Build creates the crosshair, dot and labels and registers pointer
 * handlers. A left press captures the pointer, and each move maps the local position onto both
 * ranges until release, when a momentary pad springs back to the midpoints. Redraw comes from
 * endpoint change notifications and explicit UpdateVisual calls, so the dot also follows values
 * changed elsewhere.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>Float スロットの実行時プロキシ。ウィジェットは特定エンドポイント型に依存しない。</summary>
    internal sealed class FloatSlotAccessor
    {
        /// <summary>
        /// Getter and setter close over the resolved endpoint, and for int endpoints Set rounds the
        /// float it receives.
        /// </summary>
        public Func<float> Get;
        public Action<float> Set;
        /// <summary>
        /// Range used for mapping, which is 0 to 1 when the endpoint has no range of its own.
        /// </summary>
        public float Min;
        public float Max;
        public bool IsInt;

        /// <summary>
        /// スロットを解決する。未割り当て（moduleGUID 空）または解決不能なら null を返す（例外にしない）。
        /// 値(float/int)・レンジ(HasRange/Min/Max)・変化購読(onChanged)を
        /// 共通の形に正規化する。購読 IDisposable は subscriptions へ追加する。
        /// </summary>
        public static FloatSlotAccessor Resolve(PanelWidgetData data, string slotID, Action onChanged, CompositeDisposable subscriptions)
        {
            // With duplicate slot IDs only the first match is used. A missing slot or empty
            // moduleGUID counts as unassigned and returns null without a warning.
            var slot = data.extraBindings.FirstOrDefault(s => s.slotID == slotID);
            if (slot == null || string.IsNullOrEmpty(slot.moduleGUID))
            {
                return null;
            }

            var module = WidgetPanel.FindModuleByGUID(slot.moduleGUID);
            // A missing module, a missing endpoint ID or an endpoint of another type all fall
            // through the switch to the warning below.
            var endpoint = module?.GetControlEndpoints().FirstOrDefault(e => e.Id == slot.endpointID);
            switch (endpoint)
            {
                case FloatEndpoint f:
                    // The subscription goes into the caller's CompositeDisposable, so it lives as
                    // long as that widget's subscriptions.
                    f.Observe().Subscribe(_ => onChanged()).AddTo(subscriptions);
                    return new FloatSlotAccessor
                    {
                        Get = () => f.Value,
                        Set = v => f.Value = v,
                        Min = f.HasRange ? f.Min : 0f,
                        Max = f.HasRange ? f.Max : 1f,
                        IsInt = false,
                    };
                case IntEndpoint i:
                    i.Observe().Subscribe(_ => onChanged()).AddTo(subscriptions);
                    return new FloatSlotAccessor
                    {
                        Get = () => i.Value,
                        Set = v => i.Value = Mathf.RoundToInt(v),
                        Min = i.HasRange ? i.Min : 0f,
                        Max = i.HasRange ? i.Max : 1f,
                        IsInt = true,
                    };
            }

            Debug.LogWarning($"[WidgetPanel] スロット '{slotID}' の解決に失敗しました（{slot.moduleGUID}:{slot.endpointID}）");
            return null;
        }

        /// <summary>現在値を表示用に整形する（IsInt なら整数表示）。</summary>
        public string Format()
        {
            // Invariant culture keeps '.' as the separator: a float 0.456 shows as "0.46", and an
            // int endpoint shows as a whole number.
            return IsInt
                ? Mathf.RoundToInt(Get()).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : Get().ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 2 軸ジョイスティック。
    /// X 値を主スロットの FloatEndpoint / IntEndpoint に bind、
    /// Y 値を extraBindings の "y" スロット（Float / Int どちらも可、未割り当て時はドットが Y 中央固定）に bind する。
    /// </summary>
    public class XYPadWidget : PanelWidget
    {
        /// <summary>
        /// Slot ID looked up in extraBindings for the Y axis.
        /// </summary>
        public const string SlotY = "y";

        private readonly string defaultLabel;
        /// <summary>
        /// X accessors and range are fixed by the constructor, in the same shape FloatSlotAccessor
        /// gives Y but without a slot lookup.
        /// </summary>
        private readonly Func<float> getX;
        private readonly Action<float> setX;
        private readonly float minX;
        private readonly float maxX;
        private readonly bool isIntX;
        /// <summary>
        /// Null when no Y slot resolves; input then ignores Y and the dot stays at the vertical
        /// center.
        /// </summary>
        private FloatSlotAccessor yAxis;

        private VisualElement dot;
        private VisualElement lineH;
        private VisualElement lineV;
        private Label valueLabel;
        /// <summary>
        /// True between a primary press and its release, and gates move handling.
        /// </summary>
        private bool dragging;

        /// <summary>X 値が FloatEndpoint（レンジ [Min, Max] で clamp・正規化）。</summary>
        public XYPadWidget(PanelWidgetData data, Module module, FloatEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getX = () => endpoint.Value;
            setX = v => endpoint.Value = v;
            minX = endpoint.HasRange ? endpoint.Min : 0f;
            maxX = endpoint.HasRange ? endpoint.Max : 1f;
            isIntX = false;
            // Build must run first because ResolveY calls UpdateVisual, which writes to the dot,
            // lines and valueLabel. Build's own UpdateVisual runs with yAxis still null, so Y is
            // drawn centered until ResolveY runs.
            Build();
            ResolveY();
            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        /// <summary>X 値が IntEndpoint（書き込み時は Mathf.RoundToInt で丸め・レンジ [Min, Max] で clamp・正規化）。</summary>
        public XYPadWidget(PanelWidgetData data, Module module, IntEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getX = () => endpoint.Value;
            setX = v => endpoint.Value = Mathf.RoundToInt(v);
            minX = endpoint.HasRange ? endpoint.Min : 0f;
            maxX = endpoint.HasRange ? endpoint.Max : 1f;
            isIntX = true;
            Build();
            ResolveY();
            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;
        /// <summary>
        /// The pad maps two axes at once, so it opts out of MIDI control.
        /// </summary>
        public override bool AcceptsMidi => false;

        private void ResolveY()
        {
            yAxis = FloatSlotAccessor.Resolve(Data, SlotY, UpdateVisual, subscriptions);
            UpdateVisual();
        }

        private void Build()
        {
            Body.style.backgroundColor = Data.offColor;
            lineH = new VisualElement();
            lineH.style.position = Position.Absolute;
            lineH.style.left = lineH.style.right = 0f;
            lineH.style.height = 1f;
            // Crosshair lines use the on colour at 35% alpha so they stay fainter than the opaque
            // dot.
            lineH.style.backgroundColor = WithAlpha(Data.onColor, 0.35f);
            lineH.pickingMode = PickingMode.Ignore;
            Body.Add(lineH);
            lineV = new VisualElement();
            lineV.style.position = Position.Absolute;
            lineV.style.top = lineV.style.bottom = 0f;
            lineV.style.width = 1f;
            lineV.style.backgroundColor = WithAlpha(Data.onColor, 0.35f);
            lineV.pickingMode = PickingMode.Ignore;
            Body.Add(lineV);

            dot = new VisualElement();
            dot.style.position = Position.Absolute;
            dot.style.width = dot.style.height = 14f;
            SetBorderRadius(dot, 7f);
            dot.style.backgroundColor = Data.onColor;
            // Shifting by half its own size centers the 14px dot on the percentage position that
            // UpdateVisual sets.
            dot.style.translate = new Translate(Length.Percent(-50f), Length.Percent(-50f));
            dot.pickingMode = PickingMode.Ignore;
            Body.Add(dot);

            var label = new Label(DisplayLabel);
            label.style.position = Position.Absolute;
            label.style.top = 2f;
            label.style.left = 6f;
            label.style.fontSize = 9f;
            label.style.color = PanelTheme.TextMuted;
            label.pickingMode = PickingMode.Ignore;
            Body.Add(label);

            valueLabel = new Label();
            valueLabel.style.position = Position.Absolute;
            valueLabel.style.bottom = 2f;
            valueLabel.style.left = 0f;
            valueLabel.style.right = 0f;
            valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            valueLabel.style.fontSize = 10f;
            valueLabel.style.color = PanelTheme.TextSecondary;
            valueLabel.pickingMode = PickingMode.Ignore;
            Body.Add(valueLabel);

            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0)
                {
                    return;
                }
                dragging = true;
                // Capture keeps move and up events coming to Body after the pointer leaves it, so
                // dragging outside clamps to the edge and release still ends the drag.
                Body.CapturePointer(evt.pointerId);
                Apply(evt.position);
                evt.StopPropagation();
            });
            Body.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (dragging)
                {
                    Apply(evt.position);
                }
            });
            Body.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!dragging)
                {
                    return;
                }
                dragging = false;
                Body.ReleasePointer(evt.pointerId);
                // Momentary pads return to center on release, and other pads keep the last dragged
                // values.
                if (Data.momentary)
                {
                    SpringReturn();
                }
            });

            UpdateVisual();
        }

        /// <summary>
        /// バネ戻り: X・Y を中点へ（ゲームパッド右スティック的）。
        /// X は setX 経由なので IntEndpoint では中点値が整数化される。
        /// </summary>
        private void SpringReturn()
        {
            // For an int range 0 to 5, the midpoint 2.5 goes through Mathf.RoundToInt and is
            // stored as 2; a float range -1 to 1 gives 0.
            setX((minX + maxX) / 2f);
            // Y springs back only when a Y slot has resolved.
            yAxis?.Set((yAxis.Min + yAxis.Max) / 2f);
        }

        private void Apply(Vector3 worldPos)
        {
            var local = Body.WorldToLocal(worldPos);
            // Max(1, width) avoids dividing by zero before layout resolves. With width 200 and
            // local x 50, nx is 0.25, which sets 0.25 on a 0 to 1 range or -0.5 on -1 to 1.
            var nx = Mathf.Clamp01(local.x / Mathf.Max(1f, Body.resolvedStyle.width));
            setX(Mathf.Lerp(minX, maxX, nx));
            if (yAxis != null)
            {
                // Y is inverted so the top edge gives Max: with height 100 and local y 25, ny is
                // 0.75.
                var ny = 1f - Mathf.Clamp01(local.y / Mathf.Max(1f, Body.resolvedStyle.height));
                yAxis.Set(Mathf.Lerp(yAxis.Min, yAxis.Max, ny));
            }
        }

        private void UpdateVisual()
        {
            // A zero-width range pins the dot left. InverseLerp clamps, so values outside the
            // range sit on the edge.
            var nx = Mathf.Approximately(maxX, minX) ? 0f : Mathf.InverseLerp(minX, maxX, getX());
            // The inversion matches Apply so that top means Max, and an unassigned or zero-width Y
            // draws at 0.5.
            var ny = yAxis != null && !Mathf.Approximately(yAxis.Max, yAxis.Min)
                ? 1f - Mathf.InverseLerp(yAxis.Min, yAxis.Max, yAxis.Get())
                : 0.5f;
            dot.style.left = Length.Percent(nx * 100f);
            dot.style.top = Length.Percent(ny * 100f);
            lineH.style.top = Length.Percent(ny * 100f);
            lineV.style.left = Length.Percent(nx * 100f);
            // Reads like "0.25 / 3", or ends in "Y not assigned" when no Y slot resolved.
            valueLabel.text = FormatValue(getX(), isIntX) + " / " + (yAxis != null ? yAxis.Format() : "Y not assigned");
        }

        private static string FormatValue(float value, bool isInt)
        {
            // Same rules as FloatSlotAccessor.Format, applied to the X value.
            return isInt
                ? Mathf.RoundToInt(value).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            // Keeps the RGB channels and replaces only alpha.
            return new Color(color.r, color.g, color.b, alpha);
        }
    }
}
