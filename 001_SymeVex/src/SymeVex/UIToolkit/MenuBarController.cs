/*
 * Creates the menu bar at startup from serialized MenuData, turning each item into a button that
 * fires its UnityEvent and each blank item name into a separator. Menus titled exactly Window,
 * Apps, Template and Output are remembered for the getters. The Window menu relays its Opening
 * event as OnWindowMenuOpening. A listener can answer that event by calling SetWindowListItems,
 * which replaces the previous window list at the end of the Window menu with a new separator and a
 * scroll section whose height is kept on screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    [System.Serializable]
    public class MenuItem
    {
        public string itemName;
        public UnityEngine.Events.UnityEvent onClicked;
    }

    [System.Serializable]
    public class MenuData
    {
        public string menuTitle;
        public MenuItem[] items;
    }

    public class MenuBarController : MonoBehaviour
    {
        [SerializeField]
        private UIDocument uiDocument; // UI Toolkit の UIDocument

        [SerializeField]
        private StyleSheet menuBarStyleSheet; // メニューバー用のStyleSheet

        [SerializeField]
        private MenuData[] menus; // メニューの配列（エディタから設定）

        private MenuBar menuBar; // 作成したメニューバー
        private MenuBar.Menu windowMenu; // OnWindowMenuOpening 用・ウィンドウ一覧の追加先
        private MenuBar.Menu appsMenu; // Apps メニューへの参照
        private MenuBar.Menu templateMenu; // Template メニューへの参照
        private MenuBar.Menu outputMenu; // Output メニューへの参照
        /// <summary>
        /// Kept so the next SetWindowListItems call can remove exactly the list it added before.
        /// </summary>
        private VisualElement windowListSeparator; // 動的に挿入したウィンドウ一覧のセパレーター（削除用）
        private ScrollView windowListScroll; // ウィンドウ一覧のスクロール領域（削除用）

        // ウィンドウ一覧の下端はメニューバー直下から画面下端までを使えるようにする
        private const float WindowListBottomMargin = 8f;
        private const float WindowListMinHeight = 80f;

        /// <summary>Window メニューを開いた直後に通知する（ウィンドウ一覧の動的更新用）</summary>
        public event Action OnWindowMenuOpening;

        private void Start()
        {
            // UIDocument のルート要素を取得してメニューバーを追加する
            VisualElement root = uiDocument.rootVisualElement;
            root.styleSheets.Add(menuBarStyleSheet);

            // メニューバーを作成してルートに追加する
            menuBar = new MenuBar();
            root.Add(menuBar);

            // 設定されたメニュー情報に基づいてメニューバーを生成する
            foreach (var menuData in menus)
            {
                // If two entries share one of the remembered titles, the later menu is the one
                // kept in the field.
                MenuBar.Menu newMenu = menuBar.AddMenu(menuData.menuTitle);
                if (menuData.menuTitle == "Window")
                {
                    windowMenu = newMenu;
                    newMenu.Opening += () => OnWindowMenuOpening?.Invoke();
                }
                if (menuData.menuTitle == "Apps")
                {
                    appsMenu = newMenu;
                }
                if (menuData.menuTitle == "Template")
                {
                    templateMenu = newMenu;
                }
                if (menuData.menuTitle == "Output")
                {
                    outputMenu = newMenu;
                }
                // item is a fresh variable on each iteration, so each button's lambda invokes its
                // own item's event.
                foreach (var item in menuData.items)
                {
                    // itemName が空の場合はセパレーターを追加する
                    if (string.IsNullOrEmpty(item.itemName))
                    {
                        newMenu.AddSeparator();
                    }
                    else
                    {
                        // メニュー項目に登録されたUnityEventを呼び出す
                        newMenu.AddItem(item.itemName, () => item.onClicked?.Invoke());
                    }
                }
            }
        }

        /// <summary>
        /// Window メニュー末尾にウィンドウ一覧を追加する
        /// </summary>
        /// <param name="items">(タイトル, フォーカス処理) のリスト</param>
        public void SetWindowListItems(IReadOnlyList<(string title, Action focus)> items)
        {
            if (windowMenu == null)
            {
                Debug.LogWarning("[MenuBarController] Window メニューがまだありません");
                return;
            }

            // 前回の一覧をクリア
            windowListScroll?.RemoveFromHierarchy();
            windowListScroll = null;
            windowListSeparator?.RemoveFromHierarchy();
            windowListSeparator = null;

            // An empty list still removes the old entries, leaving the Window menu with only its
            // serialized items.
            if (items.Count == 0) return;

            windowListSeparator = windowMenu.AddSeparatorWithReturn();
            // 件数が多くても画面に収まるよう、メニュー領域はスクロールに任せる
            windowListScroll = windowMenu.AddScrollSection();

            // レイアウトが変わるたびに画面下端までの高さを計算し直す。
            // 過度に縮めすぎないように最小高さを下限とする
            var scroll = windowListScroll;
            // A local copy is captured so the callback keeps measuring this ScrollView even after
            // a later call replaces windowListScroll.
            scroll.RegisterCallback<GeometryChangedEvent>(_ => ClampWindowListHeight(scroll));

            foreach (var (title, focus) in items)
            {
                // Items go into contentContainer so they scroll; each click runs its focus action
                // and then closes the dropdown.
                windowMenu.AddItemTo(scroll.contentContainer, title, () => focus());
            }
        }

        /// <summary>ウィンドウ一覧の高さを、自身の画面上端から画面下端までに収める</summary>
        private void ClampWindowListHeight(ScrollView scroll)
        {
            VisualElement root = uiDocument.rootVisualElement;
            // ScrollView のレイアウトが確定する前（NaN）は測れないので何もしない
            float top = scroll.worldBound.yMin;
            // A root with no height also skips the clamp.
            if (float.IsNaN(top) || root.worldBound.height <= 0f) return;
            // Example: a root bottom of 1080 and a list top of 200 give 1080 - 200 - 8 = 872; with
            // the top at 1050 the result of 22 is raised to 80.
            float max = Mathf.Max(WindowListMinHeight, root.worldBound.yMax - top - WindowListBottomMargin);
            // Writing only on a real change keeps repeated GeometryChanged callbacks from setting
            // the same height again.
            if (!Mathf.Approximately(scroll.resolvedStyle.maxHeight.value, max))
                scroll.style.maxHeight = max;
        }

        /// <summary>Apps メニューを返す</summary>
        public MenuBar.Menu GetAppsMenu()
        {
            return appsMenu;
        }

        /// <summary>テンプレートメニューを返す</summary>
        public MenuBar.Menu GetTemplateMenu()
        {
            return templateMenu;
        }

        /// <summary>Output メニューを返す</summary>
        public MenuBar.Menu GetOutputMenu()
        {
            return outputMenu;
        }
    }
}
