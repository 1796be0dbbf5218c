/*
 * Keeps three things in step for each panel: a UI Toolkit window opened through
 * UIManager.ShowWindow<WidgetPanel>, an entry in widgetPanels, and a registration in the
 * serializer under the panel's ID. Create makes a panel with a new ID, CreateFromData reopens one
 * from saved data and loads its contents, and RestorePanels reopens windows only for IDs not yet
 * listed. Each path hooks the window's destroy event so that all three are undone, and
 * ClearAllPanels does the same for every listed panel at once.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// WidgetPanel の 生成・破棄・復元・登録管理。
    /// EdgeManager 等に疎結合に接続されて使われるため、Awake で main canvas を探さない。
    /// 必要に応じ Initialize(serializer) で明示的に注入する。
    /// </summary>
    public class WidgetPanelManager : MonoBehaviour
    {
        /// <summary>
        /// Grows in the three create paths; entries leave through a window's destroy handler or
        /// through ClearAllPanels.
        /// </summary>
        public List<WidgetPanel> widgetPanels = new List<WidgetPanel>();
        
        /// <summary>
        /// Null until Initialize is called; Create and CreateFromData refuse to run without it.
        /// </summary>
        private SymeVex.UIToolkit.NodeProjectSerializer? serializer;
        
        public void Initialize(SymeVex.UIToolkit.NodeProjectSerializer serializer)
        {
            this.serializer = serializer;
        }
        
        // WidgetPanel を生成（API変更により、UIManager.ShowWindow<WidgetPanel>）
        public void Create()
        {
            // 注入漏れを早期検知（EdgeManager 経由で常に Initialize される運用だが、
            // シーン配置 Prefab の差し替え漏れを最速で発見できるよう早期 return）
            if (serializer == null)
            {
                UnityEngine.Debug.LogError("[WidgetPanelManager] 未初期化のインスタンスで Create が呼ばれました。EdgeManager との結線を確認してください");
                // Returns before any window is opened, so nothing is left half-registered.
                return;
            }

            // 一意な ID を生成
            var panelID = Guid.NewGuid().ToString("N");

            // ウィンドウを UI Toolkit 側で生成（WidgetPanel をコンテンツとして）
            var (window, panel) = UIManager.instance.ShowWindow<WidgetPanel>(
                title: "Widget Panel",
                position: new Vector2(120, 120),
                size: new Vector2(480, 360),
                uniqueId: panelID,
                cached: true
            );

            // パネル削除時に UI を掃除
            window.OnDestroyAsObservable()
                .Subscribe(_ =>
                {
                    // When the window object is destroyed, this clears the widgets, the serializer
                    // entry, the UIManager window and the list entry, in that order.
                    panel.ClearWidgets();
                    serializer.UnregisterWidgetPanel(panel.PanelID);
                    UIManager.instance.DestroyWindow(panel.PanelID);
                    widgetPanels.Remove(panel);
                })
                .AddTo(this);

            // パネル側に ID を明示
            panel.PanelID = panelID;

            // 管理リスト & シリアライザ
            widgetPanels.Add(panel);
            // The same new ID serves as the window's uniqueId, the PanelID and the serializer key,
            // so all three lookups agree.
            serializer.RegisterWidgetPanel(panelID, panel);
        }

        // WidgetPanelData から Panel を生成し、保存状態を復元
        public WidgetPanel? CreateFromData(WidgetPanelData data)
        {
            if (serializer == null)
            {
                UnityEngine.Debug.LogError("[WidgetPanelManager] 未初期化のインスタンスで CreateFromData が呼ばれました");
                return null;
            }

            // Saved position and size are used when present; missing windowData falls back to
            // (120, 120) and 480×360, the same defaults as Create.
            var (window, panel) = UIManager.instance.ShowWindow<WidgetPanel>(
                title: "Widget Panel",
                position: data.windowData?.position ?? new Vector2(120, 120),
                size: data.windowData?.size ?? new Vector2(480, 360),
                uniqueId: data.panelID,
                cached: true
            );

            window.OnDestroyAsObservable()
                .Subscribe(_ =>
                {
                    panel.ClearWidgets();
                    serializer.UnregisterWidgetPanel(panel.PanelID);
                    UIManager.instance.DestroyWindow(panel.PanelID);
                    widgetPanels.Remove(panel);
                })
                .AddTo(this);

            panel.PanelID = data.panelID;
            widgetPanels.Add(panel);
            serializer.RegisterWidgetPanel(data.panelID, panel);

            // State is loaded last, so the panel is already listed and registered while its
            // widgets are being restored.
            panel.LoadState(data);
            return panel;
        }
        
        // プロジェクトロード時の復元
        public void RestorePanels(List<WidgetPanelData> panelDataList)
        {
            // Null or empty input returns before the log line.
            if (panelDataList == null || panelDataList.Count == 0) return;
            
            // Entries whose panelID is already listed are skipped; because each new panel is added
            // inside the loop, a repeated ID later in the same list is skipped as well.
            foreach (var panelData in panelDataList)
            {
                // 既存のパネルがあるかチェック
                if (!widgetPanels.Any(p => p.PanelID == panelData.panelID))
                {
                    // 新規にUIToolkitウィンドウを生成
                    var (window, panel) = UIManager.instance.ShowWindow<WidgetPanel>(
                        "Widget Panel",
                        panelData.windowData?.position ?? new Vector2(120, 120),
                        panelData.windowData?.size ?? new Vector2(480, 360),
                        panelData.panelID,
                        true,
                        false
                    );

                    // 破棄時の掃除を紐付け
                    window.OnDestroyAsObservable()
                        .Subscribe(_ =>
                        {
                            panel.ClearWidgets();
                            serializer.UnregisterWidgetPanel(panel.PanelID);
                            UIManager.instance.DestroyWindow(panel.PanelID);
                            widgetPanels.Remove(panel);
                        })
                        .AddTo(this);

                    panel.PanelID = panelData.panelID;
                    widgetPanels.Add(panel);
                    
                    // Unlike Create, a missing serializer does not stop the window from opening;
                    // the panel is only left unregistered.
                    if (serializer != null)
                    {
                        serializer.RegisterWidgetPanel(panelData.panelID, panel);
                    }
                }
            }
            
            // Reports the number of entries passed in, skipped ones included; panel contents are
            // not loaded on this path.
            Debug.Log($"[WidgetPanelManager] Restored {panelDataList.Count} panel windows");
        }
        
        // 手動でserializerに全パネルを登録する
        public void RegisterAllPanels()
        {
            if (serializer == null)
            {
                Debug.LogWarning("[WidgetPanelManager] Serializer is not set!");
                return;
            }
            
            foreach (var panel in widgetPanels)
            {
                // Registers every listed panel again under its PanelID.
                serializer.RegisterWidgetPanel(panel.PanelID, panel);
            }
        }
        
        // 全てのパネルをクリア（プロジェクト読み込み前に使用）
        public void ClearAllPanels()
        {
            foreach (var panel in widgetPanels)
            {
                panel.ClearWidgets();
                // Without a serializer, only the unregister step is skipped; widgets and windows
                // are still cleared.
                serializer?.UnregisterWidgetPanel(panel.PanelID);
                // ウィンドウ自体も破棄してUI上から消す
                if (UIManager.instance != null)
                {
                    UIManager.instance.DestroyWindow(panel.PanelID);
                }
            }
            
            widgetPanels.Clear();
        }
    }
}
