/*
 * Builds a top menu bar of drop-down menus in UI Toolkit, with at most one dropdown open at a
 * time. Each Menu holds a button and an absolutely positioned dropdown, and reports opening and
 * closing to its bar through currentOpenMenu. Opening one menu first closes whichever is open, and
 * a pointer-down on the bar itself closes the open one. The button and the dropdown stop their
 * pointer events, so those clicks don't also reach that background handler. Clicking any item runs
 * its callback and then closes the dropdown.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 左上に表示されるメニューバーコンポーネント。
    /// 複数のメニューを管理し、一度に1つのメニューのみ開けます。
    /// </summary>
    public class MenuBar : VisualElement
    {
        private VisualElement menuContainer;
        internal Menu currentOpenMenu; // 現在開いているメニュー
        /// <summary>
        /// Keyed by title; adding a repeated title replaces the dictionary entry while both menus
        /// stay in the bar.
        /// </summary>
        private Dictionary<string, Menu> menus = new Dictionary<string, Menu>();

        public MenuBar()
        {
            // メニューバーのスタイルクラスを追加
            AddToClassList("menu-bar");

            // メニューバーを絶対配置で最上部に固定し、親の左端から右端まで伸ばす
            style.position = Position.Absolute;
            style.top = 0;
            style.left = 0;
            style.right = 0;
            style.width = Length.Percent(100);

            // メニュー項目を横に並べるコンテナ
            menuContainer = new VisualElement();
            menuContainer.AddToClassList("menu-container");
            menuContainer.style.flexDirection = FlexDirection.Row;
            menuContainer.style.flexGrow = 1;
            Add(menuContainer);

            // 背景クリックでメニューを閉じる
            RegisterCallback<PointerDownEvent>(OnBackgroundClick);
        }

        // メニューを追加するメソッド
        public Menu AddMenu(string title)
        {
            var menu = new Menu(title, this);
            menuContainer.Add(menu);
            menus[title] = menu;
            return menu;
        }

        /// <summary>
        /// 現在開いているメニューをクリアする
        /// </summary>
        internal void ClearOpenMenu()
        {
            currentOpenMenu = null;
        }

        /// <summary>
        /// 背景がクリックされたときにメニューを閉じる
        /// </summary>
        private void OnBackgroundClick(PointerDownEvent evt)
        {
            // Reached only by pointer-downs that weren't stopped by a menu button or a dropdown,
            // for instance on empty bar space.
            if (currentOpenMenu != null)
            {
                currentOpenMenu.CloseDropdown();
                currentOpenMenu = null;
            }
        }

        /// <summary>
        /// 指定されたメニュー以外の開いているメニューを閉じる
        /// </summary>
        internal void CloseOtherMenus(Menu exceptMenu)
        {
            // Closing through CloseDropdown also clears currentOpenMenu, which OpenDropdown then
            // sets to the new menu.
            if (currentOpenMenu != null && currentOpenMenu != exceptMenu)
            {
                currentOpenMenu.CloseDropdown();
            }
        }

        // UXMLでのインスタンス化
        public new class UxmlFactory : UxmlFactory<MenuBar, VisualElement.UxmlTraits> { }

        // ドロップダウンメニューを表す内部クラス
        public class Menu : VisualElement
        {
            private Button menuButton;
            private VisualElement dropdown;
            private bool isOpen = false;
            /// <summary>
            /// Owning bar, used to coordinate the single open menu.
            /// </summary>
            private MenuBar parent;

            public event System.Action Opening;

            public Menu(string title, MenuBar parent)
            {
                this.parent = parent;

                // メニューのスタイルクラスを追加
                AddToClassList("menu");

                // メニュー自体をその位置に保つ
                style.position = Position.Relative;

                // メニューの表示部分（ボタン）を作成
                menuButton = new Button { text = title };
                menuButton.AddToClassList("menu-button");
                Add(menuButton);

                dropdown = new VisualElement();
                dropdown.AddToClassList("menu-dropdown");
                dropdown.style.display = DisplayStyle.None;
                dropdown.style.position = Position.Absolute;
                dropdown.style.left = 0;
                dropdown.style.minWidth = 150;
                Add(dropdown);

                // メニューボタンのクリックでドロップダウンの表示状態を切り替え
                menuButton.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Registered in the trickle-down phase and stopped immediately, so the bar's
                    // own pointer-down handler never sees the click and can't close the menu that
                    // was just opened.
                    ToggleDropdown();
                    evt.StopImmediatePropagation(); // トグル後に他のハンドラを停止
                }, TrickleDown.TrickleDown);

                // ドロップダウン内のクリックが背景まで伝播しないようにする
                dropdown.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Stopping here keeps clicks inside the dropdown, including clicks on items,
                    // from reaching the bar's background handler.
                    evt.StopPropagation();
                }, TrickleDown.NoTrickleDown);

                // ボタンのジオメトリが変更されたときにドロップダウンの位置を更新
                menuButton.RegisterCallback<GeometryChangedEvent>(OnButtonGeometryChanged);
            }

            /// <summary>
            /// The dropdown is absolute inside the relatively positioned menu, so setting its top
            /// to the button's height places it directly under the button whenever the button is
            /// resized.
            /// </summary>
            private void OnButtonGeometryChanged(GeometryChangedEvent evt)
            {
                // ボタンの高さを取得し、ドロップダウンの topプロパティを更新
                dropdown.style.top = menuButton.layout.height;
            }

            // 新しいアイテムをメニューに追加
            // callback は null になり得るため、安全に呼ぶ
            public void AddItem(string itemName, UnityEngine.Events.UnityAction callback)
            {
                // The dropdown closes after the callback returns, even when the callback is null.
                var button = new Button(() =>
                {
                    callback?.Invoke();
                    CloseDropdown(); // 項目クリック後、ドロップダウンを閉じる
                });
                button.text = itemName;
                button.AddToClassList("menu-item");
                dropdown.Add(button);
            }

            // 新しいアイテムをメニューに追加し、生成した Button を戻り値として返す
            public Button AddItemWithReturn(string itemName, UnityEngine.Events.UnityAction callback)
            {
                // Behaves like AddItem but returns the button, so callers can keep it or remove it
                // later.
                return AddItemTo(dropdown, itemName, callback);
            }

            /// <summary>
            /// 指定したコンテナにメニュー項目を追加し、生成した Button を返す
            /// 例えば長いリストを持つメニューで、ScrollView 内に項目を並べたい場合に利用する
            /// </summary>
            public Button AddItemTo(VisualElement container, string itemName, UnityEngine.Events.UnityAction callback)
            {
                var button = new Button(() =>
                {
                    callback?.Invoke();
                    CloseDropdown(); // 項目クリック後、ドロップダウンを閉じる
                });
                button.text = itemName;
                button.AddToClassList("menu-item");
                container.Add(button);
                return button;
            }

            // スクロールで中身が増減する項目群の入れ物を追加する
            // 戻り値の ScrollView に AddItemTo で項目を入れる
            public ScrollView AddScrollSection()
            {
                // Only vertical scrolling is offered; its height is left to the caller, who can
                // cap it with maxHeight.
                var scroll = new ScrollView(ScrollViewMode.Vertical);
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                dropdown.Add(scroll);
                return scroll;
            }

            // メニューにセパレーターを追加（戻り値はない）
            public void AddSeparator()
            {
                var separator = new VisualElement();
                separator.AddToClassList("menu-separator");
                dropdown.Add(separator);
            }

            // メニューにセパレーターを追加し、生成した VisualElement を戻り値として返す
            public VisualElement AddSeparatorWithReturn()
            {
                var separator = new VisualElement();
                separator.AddToClassList("menu-separator");
                dropdown.Add(separator);
                return separator;
            }

            // ドロップダウンの表示状態を切り替え
            private void ToggleDropdown()
            {
                if (isOpen)
                {
                    CloseDropdown();
                }
                else
                {
                    parent.CloseOtherMenus(this); // 他のメニューを閉じる
                    OpenDropdown();
                }
            }

            // ドロップダウンを開く処理
            private void OpenDropdown()
            {
                // Opening fires before the dropdown becomes visible, so handlers can rebuild its
                // items first.
                Opening?.Invoke(); // 外部に開くイベントを通知

                dropdown.style.display = DisplayStyle.Flex;
                isOpen = true;
                parent.currentOpenMenu = this; // 現在開いているメニューを更新
            }

            // ドロップダウンを閉じる処理
            public void CloseDropdown()
            {
                dropdown.style.display = DisplayStyle.None;
                isOpen = false;

                // Only clears the bar's record when it still points here, so closing a stale menu
                // can't forget a different open one.
                if (parent.currentOpenMenu == this)
                {
                    parent.ClearOpenMenu();
                }
            }
        }
    }
}
