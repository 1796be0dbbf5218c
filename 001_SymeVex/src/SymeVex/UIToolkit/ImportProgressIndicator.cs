/*
 * Shows a spinner and a summed progress count in the menu bar while imports run, and hides itself
 * otherwise. Callers bracket work with BeginImport and EndImport, which move an interlocked
 * counter. ReportProgress may run on any thread and only writes per-phase totals and the latest
 * file name into a locked dictionary. A scheduled TickUi on the main thread reads the counter,
 * copies the dictionary under the same lock, and is the only code that touches styles, the label
 * and the tooltip.
 */
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Content.FFmpeg;
using System.Collections.Generic;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// メニューバー右端に置くインポート進捗のインジケーター。
    /// アクティブなインポートが無い間は display:none で場所を取らない。
    ///
    /// 進捗は任意のスレッドから届くため、最終状態だけを
    /// lock 付きの辞書に格納し、実際の UI 更新はメインスレッドの Tick だけが行う
    /// （VisualElement をバックグラウンドから触らない）。
    /// </summary>
    public class ImportProgressIndicator : VisualElement
    {
        /// <summary>
        /// Assigned by the constructor, so it points at the most recently created indicator.
        /// </summary>
        public static ImportProgressIndicator Instance { get; private set; }

        private static readonly string[] SpinnerFrames = { "◐", "◓", "◑", "◒" };

        private readonly Label label;
        private int spinnerIndex;
        private int activeImports;

        // 現在アクティブなインポートのフェーズ別進捗（type -> (Current, Total)）。
        // フェーズ別に保持し、表示時に合算する。
        private readonly object progressLock = new object();
        /// <summary>
        /// Holds only the latest report per phase key; a new report for the same key overwrites the
        /// old pair rather than adding to it.
        /// </summary>
        private readonly Dictionary<string, (int Current, int Total)> progressByType
            = new Dictionary<string, (int, int)>();
        private string currentFile = "";

        public ImportProgressIndicator()
        {
            Instance = this;

            style.marginLeft = new StyleLength(StyleKeyword.Auto);
            style.marginRight = 8;
            style.flexDirection = FlexDirection.Row;
            style.alignItems = Align.Center;
            style.display = DisplayStyle.None;

            label = new Label("⟳ 0/0");
            label.style.color = new Color(0.72f, 0.72f, 0.72f);
            label.style.fontSize = 11;
            label.style.unityTextAlign = TextAnchor.MiddleRight;
            Add(label);

            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // The scheduler only runs while the element sits in a panel, so ticking starts on
                // attach; every 120 ms the UI is refreshed from the shared state.
                schedule.Execute(TickUi).Every(120);
            });
        }

        /// <summary>インポートの開始を宣言する</summary>
        public void BeginImport()
        {
            Interlocked.Increment(ref activeImports);
        }

        /// <summary>インポートの終了を宣言する（最後の終了で進捗をクリアする）</summary>
        public void EndImport()
        {
            // Only the call that brings the count to zero or below resets the phases, so a
            // finishing import doesn't wipe the progress of one still running.
            if (Interlocked.Decrement(ref activeImports) <= 0)
            {
                lock (progressLock)
                {
                    progressByType.Clear();
                    currentFile = "";
                }
            }
        }

        /// <summary>進捗イベントを取り込む（任意スレッドから呼ばれる）</summary>
        public void ReportProgress(ProcessingProgress progress)
        {
            if (progress == null) return;

            lock (progressLock)
            {
                progressByType[progress.Type] = (progress.Current, progress.Total);
                // A report without a file name keeps the previously shown file.
                if (!string.IsNullOrEmpty(progress.CurrentFile))
                    currentFile = progress.CurrentFile;
            }
        }

        // ---- メインスレッドの Tick ----

        private void TickUi()
        {
            bool busy = Volatile.Read(ref activeImports) > 0;
            if (!busy)
            {
                // Styles are written only when they differ, so an idle tick writes nothing.
                if (style.display != DisplayStyle.None)
                    style.display = DisplayStyle.None;
                return;
            }

            if (style.display != DisplayStyle.Flex)
                style.display = DisplayStyle.Flex;

            // 全フェーズの進捗を合算し、ツールチップにはフェーズ別の内訳を並べる
            int totalCurrent = 0;
            int totalValue = 0;
            var breakdown = new StringBuilder();
            string localCurrentFile;

            // The sums and the file name are copied under the lock, so the label is built from one
            // consistent snapshot.
            lock (progressLock)
            {
                foreach (var kv in progressByType)
                {
                    totalCurrent += kv.Value.Current;
                    totalValue += kv.Value.Total;
                    if (breakdown.Length > 0) breakdown.Append('\n');
                    breakdown.Append(kv.Key).Append(": ")
                        .Append(kv.Value.Current).Append('/').Append(kv.Value.Total);
                }
                localCurrentFile = currentFile;
            }

            spinnerIndex = (spinnerIndex + 1) % SpinnerFrames.Length;
            // Example: phases at 3/10 and 1/5 show as "4/15" beside the next of four spinner
            // frames, which makes one full turn about every 480 ms.
            label.text = $"{SpinnerFrames[spinnerIndex]} {totalCurrent}/{totalValue}";

            string tip = breakdown.Length > 0 ? breakdown.ToString() : "Importing...";
            if (!string.IsNullOrEmpty(localCurrentFile))
                tip += "\n" + localCurrentFile;
            tooltip = tip;
        }
    }
}
