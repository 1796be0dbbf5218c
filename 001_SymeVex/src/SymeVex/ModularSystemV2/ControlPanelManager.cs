/*
 * Tracks the ControlPanel windows of the current project: it creates them through
 * UIManager.ShowWindow, rebuilds them from saved ControlPanelData, and tears them all down. Each
 * panel is kept in controlPanels and registered with the NodeProjectSerializer under a single ID,
 * which is also its window ID and PanelID, so lookups in UIManager and in the serializer use the
 * same string. A destroy subscription on each window removes both registrations and drops the
 * panel from the list. Initialize must supply the serializer before Create runs, because Create
 * uses it without a null check. RestorePanels can run earlier, and RegisterAllPanels then
 * registers what it tracked.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// ControlPanel (XY / MIDI パッド) の作成・破棄・復元を管理する。
    /// パネルは UIManager.ShowWindow 経由でウィンドウとして生成する。
    /// </summary>
    public class ControlPanelManager : MonoBehaviour
    {
        /// <summary>
        /// Holds the panels that are currently alive. Each entry is added once, by Create or by
        /// RestorePanels, and removed by its window's destroy callback or by ClearAllPanels.
        /// </summary>
        public List<ControlPanel> controlPanels = new List<ControlPanel>();
        /// <summary>
        /// Set only through Initialize. RestorePanels and ClearAllPanels tolerate it being null;
        /// Create does not.
        /// </summary>
        private UIToolkit.NodeProjectSerializer serializer;
        
        /// <summary>
        /// 初期化（NodeProjectSerializerから呼ばれる）
        /// </summary>
        public void Initialize(UIToolkit.NodeProjectSerializer serializer)
        {
            this.serializer = serializer;
            Debug.Log("[ControlPanelManager] Initialized");
        }

        /// <summary>
        /// 各 ControlModule の "Add Control Panel" ボタンから呼ばれる。
        /// サイズ・位置が保存にも乗るように UIManager.ShowWindow 経由で生成する。
        /// </summary>
        public void Create()
        {
            // The "N" format gives 32 hex digits without hyphens. This one string becomes the
            // window ID, the PanelID and the serializer key.
            string panelId = System.Guid.NewGuid().ToString("N");
            var (window, panel) = UIManager.instance.ShowWindow<ControlPanel>(
                prefabID: "ControlPanel",
                position: new Vector2(100, 100),
                size: new Vector2(400, 300),
                id: panelId,
                clampToCanvas: true,
                selective: true,
                locked: true
            );

            // ウィンドウが破棄された時に
            // controlPanels / serializer の参照を掃除する
            window.OnDestroyAsObservable().Subscribe(_ =>
            {
                // PanelID is read when the window is destroyed, so the callback sees the value
                // assigned below. AddTo(this) ends the subscription if this manager is destroyed
                // first.
                serializer.UnregisterControlPanel(panel.PanelID);
                UIManager.instance.DestroyWindow(panel.PanelID);
                controlPanels.Remove(panel);
            }).AddTo(this);

            panel.PanelID = panelId;
            controlPanels.Add(panel);
            serializer.RegisterControlPanel(panelId, panel);
        }

        /// <summary>
        /// 保存データからControlPanelを復元
        /// </summary>
        public void RestorePanels(List<ControlPanelData> panelDataList)
        {
            // Null and empty lists both just log and return, and panels already tracked are left
            // untouched.
            if (panelDataList == null || panelDataList.Count == 0)
            {
                Debug.Log("[ControlPanelManager] No panels to restore");
                return;
            }

            Debug.Log($"[ControlPanelManager] Restoring {panelDataList.Count} panels");
            
            foreach (var panelData in panelDataList)
            {
                // Unlike Create, position, size and ID come from the saved window data, so a
                // restored panel reopens where it was saved and under its old ID.
                var (window, panel) = UIManager.instance.ShowWindow<ControlPanel>(
                    prefabID: "ControlPanel",
                    position: panelData.windowData.position,
                    size: panelData.windowData.size,
                    id: panelData.panelID,
                    clampToCanvas: true,
                    selective: false,
                    locked: true
                );

                // ShowWindow が同じ Id のウィンドウを再利用した場合、
                // 既に controlPanels.Add 済みなので重複登録を防ぐ
                if (!controlPanels.Contains(panel))
                {
                    window.OnDestroyAsObservable().Subscribe(_ =>
                    {
                        serializer.UnregisterControlPanel(panel.PanelID);
                        UIManager.instance.DestroyWindow(panel.PanelID);
                        controlPanels.Remove(panel);
                    }).AddTo(this);

                    // Uses the saved ID so that the serializer key and the window ID match the
                    // project data.
                    panel.PanelID = panelData.panelID;
                    controlPanels.Add(panel);
                    
                    // serializerが設定されている場合のみ登録
                    if (serializer != null)
                    {
                        // When the serializer is not set yet, the panel still sits in
                        // controlPanels, and RegisterAllPanels registers it later.
                        serializer.RegisterControlPanel(panelData.panelID, panel);
                    }
                }
            }
            
            Debug.Log($"[ControlPanelManager] Restored {panelDataList.Count} panel windows");
        }

        /// <summary>
        /// シリアライザーにすべてのControlPanelを登録（シリアライザー初期化後に呼ばれる）
        /// </summary>
        public void RegisterAllPanels()
        {
            // Without a serializer nothing is registered, and the panels exist only in
            // controlPanels.
            if (serializer == null)
            {
                Debug.LogWarning("[ControlPanelManager] Serializer is not set!");
                return;
            }
            
            foreach (var panel in controlPanels)
            {
                // Keys each panel by its PanelID, the same ID that Create or RestorePanels gave
                // its window.
                serializer.RegisterControlPanel(panel.PanelID, panel);
            }
            
            Debug.Log($"[ControlPanelManager] Registered {controlPanels.Count} panels");
        }

        /// <summary>
        /// 現在のプロジェクトに属する ControlPanel window を全て破棄する
        /// UIManager からもウィンドウを破棄する
        /// </summary>
        public void ClearAllPanels()
        {
            // Removes each panel's serializer entry and window by ID. A null serializer or a
            // missing UIManager instance only skips that one step.
            foreach (var panel in controlPanels)
            {
                serializer?.UnregisterControlPanel(panel.PanelID);
                if (UIManager.instance != null)
                {
                    UIManager.instance.DestroyWindow(panel.PanelID);
                }
            }
            // Empties the list in one go here rather than relying on the per-window destroy
            // callbacks.
            controlPanels.Clear();
            Debug.Log("[ControlPanelManager] Cleared all panels");
        }
    }
}
