/*
 * Shows the device's battery state as one label in a UI Toolkit element. It polls
 * SystemInfo.batteryLevel and batteryStatus every two seconds through the element's scheduler, and
 * once during construction. Each poll first decides whether the element is visible at all. It then
 * tracks the switch from external power to discharging, which starts a timed "AC POWER LOST"
 * warning, and finally restyles the label.
 */
using SymeVex.Serialize;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 乾電池駆動端末向けの電池残量インジケータ。
    /// UnityEngine.SystemInfo.batteryLevel を
    /// 一定間隔でポーリングして残量を表示する。
    ///
    /// batteryLevel は 0.0〜1.0。デスクトップPC等の電池なし環境では
    /// 値が -1.0 のため、その場合は要素全体を非表示にする。
    /// </summary>
    public class BatteryIndicator : VisualElement
    {
        /// <summary>残量ラベルの更新間隔（ミリ秒）。バッテリー表示は緊急性が低いため 2 秒周期で十分。</summary>
        const long PollIntervalMs = 2000;

        /// <summary>
        /// ACアダプターが外れた瞬間から赤くハイライトし続ける時間（秒）。
        /// 「充電ケーブルが抜けた」ことに素早く気づけるようにするための警告期間。
        /// </summary>
        const float AcLostHighlightSeconds = 10f;

        // 操作パネル上で視認できるコントラストの色。
        // 極低残量（10%未満）は赤、低残量（20%未満）は太字にして危機感を補強する。
        static readonly Color DimGray = new(1f, 1f, 1f, 0.45f);
        static readonly Color Amber = new(1f, 0.72f, 0.25f);
        static readonly Color Red = new(1f, 0.30f, 0.25f);
        static readonly Color QuietBg = new(0, 0, 0, 0.30f);

        readonly Label _label;
        /// <summary>
        /// Set after the first visible poll, so a transition is only detected by comparing against
        /// a real previous reading.
        /// </summary>
        bool _initialized;

        // 前回ポーリング時にACアダプター給電中（batteryStatus == Discharging 以外）だったかを覚え、
        // 給電中から放電中（Discharging）へ変わったことを検出する。
        // （初回ポーリング時は「抜けた」とみなさないよう _initialized を介して判定する）
        bool _wasOnAc;

        // 「AC POWER LOST」警告の表示終了予定時刻（Time.unscaledTime 基準）。-1 なら未表示。
        float _acLostUntil = -1f;

        public BatteryIndicator()
        {
            _label = new Label();
            _label.style.fontSize = 12;
            _label.style.paddingLeft = 6;
            _label.style.paddingRight = 6;
            _label.style.paddingTop = 3;
            _label.style.paddingBottom = 3;
            _label.style.borderTopLeftRadius = 4;
            _label.style.borderTopRightRadius = 4;
            _label.style.borderBottomLeftRadius = 4;
            _label.style.borderBottomRightRadius = 4;
            _label.style.backgroundColor = QuietBg;
            Add(_label);

            style.marginLeft = 4;

            // バッテリー表示は緊急性が低いため 1 秒毎の再描画は過剰。
            schedule.Execute(Poll).Every(PollIntervalMs);
            // Runs once immediately so visibility and text are set at construction rather than
            // waiting for the scheduler.
            Poll();
        }

        void Poll()
        {
            var level = SystemInfo.batteryLevel;

            // 設定でOFFなら（バッテリーが取れていても）常に非表示。
            // 電池なし環境（batteryLevel < 0）も非表示にする
            if (!(level >= 0f) || !SystemSettings.Values.batteryIndicatorEnabled)
            {
                style.display = DisplayStyle.None;
                return;
            }

            style.display = DisplayStyle.Flex;

            // Every status other than Discharging counts as external power, including Unknown,
            // NotCharging and Full.
            bool onAc = SystemInfo.batteryStatus != BatteryStatus.Discharging;

            // ACアダプター給電中から外れたことを検出し、警告を発生させる
            if (_initialized && _wasOnAc && !onAc)
            {
                // Measured in unscaled time so a paused or slowed timeScale does not stretch the
                // warning. A new unplug re-arms the full 10 seconds.
                _acLostUntil = Time.unscaledTime + AcLostHighlightSeconds;
            }
            _wasOnAc = onAc;
            _initialized = true;

            var pct = Mathf.RoundToInt(level * 100f);

            // The deadline is only checked on polls, so the warning ends on the 2-second grid. If
            // power returns, onAc is true and the warning clears at the next poll.
            if (!onAc && Time.unscaledTime < _acLostUntil)
            {
                // 「AC抜け」警告はバッテリー表示を一時的に上書きして赤くハイライトする
                _label.text = "AC POWER LOST";
                _label.style.color = Color.white;
                _label.style.unityFontStyleAndWeight = FontStyle.Bold;
                // Each branch sets text, color, weight and background, because the label keeps the
                // previous poll's styles otherwise.
                _label.style.backgroundColor = new Color(0.8f, 0.1f, 0.1f, 0.9f);
                return;
            }

            if (onAc)
            {
                // ACアダプター給電中は「AC」表示（満充電でなければ残量も併記する）
                _label.text = pct >= 100 ? "AC" : $"AC {pct}%";
                _label.style.color = DimGray;
                _label.style.unityFontStyleAndWeight = FontStyle.Normal;
                _label.style.backgroundColor = QuietBg;
            }
            else
            {
                _label.text = $"BAT {pct}%";
                // For example, 9% is red and bold on a dark red background. 15% is amber and bold,
                // and 50% is amber at normal weight.
                _label.style.color = pct < 10 ? Red : Amber;
                _label.style.unityFontStyleAndWeight = pct < 20 ? FontStyle.Bold : FontStyle.Normal;
                _label.style.backgroundColor = pct < 10 ? new Color(0.5f, 0.05f, 0.05f, 0.6f) : QuietBg;
            }
        }
    }
}
