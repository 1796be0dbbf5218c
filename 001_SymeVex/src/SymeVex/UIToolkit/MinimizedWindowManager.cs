/*
 * Keeps a single instance that records minimized windows by WindowId and fills the menu bar's
 * window list. Start hooks RefreshWindowList to the menu's opening event, so the list is rebuilt
 * from UIManager's windows each time the menu opens. The list takes visible or minimized windows
 * and leaves out detached ones. Choosing an entry restores a minimized window or else centres a
 * visible one. Minimizing hides the window's parent panel and records the window; restoring shows
 * it, centres it and removes the record.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit.NativeWindow;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit {

    /// <summary>
    /// 最小化ウィンドウの管理 + MenuBarController のウィンドウ一覧を担当。
    /// 一覧には表示中のウィンドウと最小化中のウィンドウを載せ、選ぶと中央に呼び戻す。
    /// </summary>
    public class MinimizedWindowManager : MonoBehaviour {
        [SerializeField] private MenuBarController menuBarController;

        public static MinimizedWindowManager Instance { get; private set; }
        private Dictionary<string, Window> minimizedWindows = new Dictionary<string, Window>();

        private void Awake() {
            // The first instance to wake wins; any later one destroys its whole GameObject.
            if (Instance == null)
                Instance = this;
            else
                Destroy(gameObject);
        }

        private void Start() {
            if (menuBarController == null) {
                Debug.LogError("[MinimizedWindowManager] MenuBarController is not assigned!");
                return;
            }

            // Subscribed here and removed in OnDestroy, so the handler does not outlive this
            // component.
            menuBarController.OnWindowMenuOpening += RefreshWindowList;
            Debug.Log("[MinimizedWindowManager] Initialized");
        }

        private void OnDestroy() {
            if (menuBarController != null) {
                menuBarController.OnWindowMenuOpening -= RefreshWindowList;
            }
        }

        private void RefreshWindowList() {
            var items = new List<(string, System.Action)>();
            var manager = UIManager.instance;
            if (manager != null) {
                var detachManager = WindowDetachManager.instance;
                foreach (var w in manager.Windows.Values) {
                    // A window without a parent panel is skipped, because both the visibility test
                    // and minimizing work on the parent.
                    if (w?.parent == null) continue;
                    bool isMinimized = minimizedWindows.ContainsKey(w.WindowId);
                    bool isVisible = w.parent.resolvedStyle.display != DisplayStyle.None;
                    if (!isMinimized && !isVisible) continue;
                    // 切り離し中のウィンドウはウィンドウメニューには載せない
                    if (detachManager != null && detachManager.IsDetached(w)) continue;

                    Window captured = w;
                    // An empty title falls back to the WindowId, so each entry still has a label.
                    string title = string.IsNullOrEmpty(w.Title.Value) ? w.WindowId : w.Title.Value;
                    items.Add((
                        title,
                        () => BringToCenter(captured)
                    ));
                }
            }
            // This runs even without a UIManager, and then the menu gets an empty list.
            menuBarController.SetWindowListItems(items);
        }

        private void BringToCenter(Window window) {
            if (minimizedWindows.ContainsKey(window.WindowId)) {
                RestoreWindow(window.WindowId);
                return;
            }
            UIManager.instance?.CenterWindow(window);
        }

        /// <summary>ウィンドウを最小化（非表示）</summary>
        public void MinimizeWindow(Window window)
        {
            if (window == null || string.IsNullOrEmpty(window.WindowId))
            {
                Debug.LogWarning("[MinimizedWindowManager] Invalid window");
                return;
            }
            // A repeat minimize is ignored, so each window is recorded at most once.
            if (minimizedWindows.ContainsKey(window.WindowId))
            {
                Debug.LogWarning($"[MinimizedWindowManager] Window already minimized: {window.WindowId}");
                return;
            }

            // パネルの表示を切る
            if (window.parent != null) {
                // The parent panel is hidden, not the window itself, which matches the parent
                // display check in RefreshWindowList.
                window.parent.style.display = DisplayStyle.None;
            }
            minimizedWindows[window.WindowId] = window;
            Debug.Log($"[MinimizedWindowManager] Minimized: {window.Title.Value}");
        }

        /// <summary>ウィンドウを復元</summary>
        public void RestoreWindow(string windowId) {
            if (!minimizedWindows.TryGetValue(windowId, out var window)) {
                Debug.LogWarning($"[MinimizedWindowManager] Window not found: {windowId}");
                return;
            }

            window.Show();
            if (UIManager.instance != null) {
                UIManager.instance.CenterWindow(window);
            }
            // The record is removed only after Show and centring, so IsMinimized stays true while
            // those calls run.
            minimizedWindows.Remove(windowId);
            Debug.Log($"[MinimizedWindowManager] Restored: {window.Title.Value}");
        }

        public IReadOnlyDictionary<string, Window> GetMinimizedWindows() {
            // This returns the live dictionary as a read-only view, so holders see later minimizes
            // and restores.
            return minimizedWindows;
        }

        public void RestoreAllWindows()
        {
            // The keys are copied first because RestoreWindow removes entries, and removing during
            // enumeration of Keys would throw.
            var ids = new List<string>(minimizedWindows.Keys);
            foreach (var id in ids) RestoreWindow(id);
        }

        public bool IsMinimized(string windowId) {
            return minimizedWindows.ContainsKey(windowId);
        }
    }
}
