/*
 * Makes a UI Toolkit window that the user can drag and resize; its screen position is stored on
 * its parent element, and its own style holds the width and height. The constructor only sets
 * absolute positioning. On the first attach to a panel, the window looks up its named children and
 * the elements carrying the drag, resize-handle and resize-grip classes, and registers pointer
 * handlers on them. Those handlers share the position-lock flag, which also drives the lock icon
 * and the visibility of the grips. GetWindowData and SetWindowData capture and restore the title,
 * placement, size, minimize, lock and native-detach state.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using System;
using System.Linq;
using SymeVex.Localization;

namespace SymeVex.UIToolkit
{
    public class Window : VisualElement
    {
        /// <summary>
        /// Snapshot that GetWindowData produces and SetWindowData consumes. position is the
        /// parent's left/top, while size is this element's own width/height.
        /// </summary>
        [Serializable]
        public class WindowData
        {
            public string title;
            public Vector2 position;
            public Vector2 size;
            public Vector3 scale;
            public bool isMinimize;

            // ネイティブ分離（ピクセル1:1で復元・常時表示も復元）
            public bool detached;
            /// <summary>
            /// Filled only when detached is true; otherwise they keep their default zero values.
            /// </summary>
            public Vector2 nativePos;
            public Vector2 nativeSize;
            public bool alwaysOnTop;

            // 位置ロック（ウィンドウの移動・リサイズを禁止）
            public bool isPositionLocked;
        }

        // window-id 属性の値
        public string WindowId { get; set; } = "";
        /// <summary>
        /// Reactive so that SetupTitle can push every later change into the label; rename and
        /// SetWindowData both write here.
        /// </summary>
        public ReactiveProperty<string> Title { get; private set; } = new ReactiveProperty<string>("");
        private Label titleLabel;
        public bool IsRenamable { get; set; } = false;
        /// <summary>
        /// Set to true only when the minimize manager exists; Show clears it. GetWindowData reports
        /// it.
        /// </summary>
        private bool isMinimize;
        public bool CanMinimize { get; set; } = true;
        public bool CanClose { get; set; } = true;
        public bool isDefaultWindow;

        // グリッドサイズをスタティックプロパティとして定義
        public static float GridSize { get; set; } = 20f;

        // 画面上の位置ロック。ロック中はドラッグ移動・リサイズを行わない。
        public bool IsPositionLocked { get; private set; }

        /// <summary>
        /// Emits once and then completes on the first close through OnCloseButtonClicked. A
        /// completed subject ignores further OnNext calls, so later closes notify no one.
        /// </summary>
        private UniRx.Subject<UniRx.Unit> onDestroySubject = new UniRx.Subject<UniRx.Unit>();
        public System.IObservable<UniRx.Unit> OnDestroyAsObservable() => onDestroySubject;

        public class UxmlFactory : UxmlFactory<Window, UxmlTraits> { }

        public class UxmlTraits : VisualElement.UxmlTraits
        {
            private UxmlStringAttributeDescription m_Id = new UxmlStringAttributeDescription { name = "window-id", defaultValue = "" };
            private UxmlStringAttributeDescription m_Title = new UxmlStringAttributeDescription { name = "title", defaultValue = "" };
            private UxmlBoolAttributeDescription m_IsRenamable = new UxmlBoolAttributeDescription { name = "is-renamable", defaultValue = false };
            private UxmlBoolAttributeDescription m_CanMinimize = new UxmlBoolAttributeDescription { name = "can-minimize", defaultValue = true };
            private UxmlBoolAttributeDescription m_CanClose = new UxmlBoolAttributeDescription { name = "can-close", defaultValue = true };

            /// <summary>
            /// The factory constructs the element first and then calls Init. CanClose, CanMinimize
            /// and IsRenamable therefore hold their UXML values only after the constructor has run,
            /// which is why setup waits for the attach event.
            /// </summary>
            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                ((Window)ve).WindowId = m_Id.GetValueFromBag(bag, cc);
                ((Window)ve).Title.Value = m_Title.GetValueFromBag(bag, cc);
                ((Window)ve).IsRenamable = m_IsRenamable.GetValueFromBag(bag, cc);
                ((Window)ve).CanMinimize = m_CanMinimize.GetValueFromBag(bag, cc);
                ((Window)ve).CanClose = m_CanClose.GetValueFromBag(bag, cc);
            }
        }

        /// <summary>
        /// UXML children and attribute values are not available yet, so no child lookups happen
        /// here.
        /// </summary>
        public Window()
        {
            // デフォルトのポジションを絶対位置に設定
            style.position = Position.Absolute;

            // 遅延初期化：AttachToPanelEvent でセットアップを実行
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel, TrickleDown.NoTrickleDown);
        }

        private bool _panelSetupDone;

        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // AttachToPanelEvent はパネル変更時にも発火するため、一度だけ実行する
            if (_panelSetupDone) return;
            _panelSetupDone = true;

            // ✅ PointerDownEvent で選択状態を管理
            RegisterCallback<PointerDownEvent>(_ =>
            {
                // Registered in the trickle-down phase, so selection and bring-to-front run before
                // any child handler calls StopPropagation. Drag areas and buttons do stop
                // propagation.
                UIManager.instance?.SelectWindow(this);
                parent?.BringToFront();
            }, TrickleDown.TrickleDown);

            // Each Setup method queries children by name or class and silently skips anything it
            // doesn't find, so a template may omit any of these parts.
            SetupTitle();
            SetupDrag();
            SetupResize();
            SetupCloseButton();
            SetupMinimizeButton();
            SetupLockButton();
        }

        public WindowData GetWindowData()
        {
            var mm = new WindowData();
            mm.title = Title.Value;
            // The position comes from the parent because drag and SetWindowData move the parent,
            // not this element.
            mm.position = new Vector2(parent.resolvedStyle.left, parent.resolvedStyle.top);
            mm.size = new Vector2(resolvedStyle.width, resolvedStyle.height);
            mm.isMinimize = isMinimize;
            mm.isPositionLocked = IsPositionLocked;

            // ネイティブ分離状態をウィンドウデータに記録（常時表示・サイズも 1:1 で復元する）
            var mgr = SymeVex.UIToolkit.NativeWindow.WindowDetachManager.instance;
            if (mgr != null)
            {
                // Native rect and always-on-top are copied only when detached; otherwise those
                // fields stay zero.
                mgr.GetDetachState(this, out bool detached, out RectInt nativeRect, out bool alwaysOnTop);
                mm.detached = detached;
                if (detached)
                {
                    mm.nativePos = new Vector2(nativeRect.x, nativeRect.y);
                    mm.nativeSize = new Vector2(nativeRect.width, nativeRect.height);
                    mm.alwaysOnTop = alwaysOnTop;
                }
            }
            return mm;
        }

        /// <summary>
        /// Assumes the parent already exists. Position and size are applied first, and the lock
        /// state before minimizing.
        /// </summary>
        public void SetWindowData(WindowData data)
        {
            Title.Value = data.title;
            parent.style.left = data.position.x;
            parent.style.top = data.position.y;
            style.width = data.size.x;
            style.height = data.size.y;
            SetPositionLocked(data.isPositionLocked);

            if (data.isMinimize)
            {
                OnMinimizeButtonClicked();
            }

            // ネイティブ分離状態を復元
            if (data.detached)
            {
                // Casting truncates toward zero, so a stored nativePos of 10.7 becomes 10.
                var rect = new RectInt((int)data.nativePos.x, (int)data.nativePos.y, (int)data.nativeSize.x, (int)data.nativeSize.y);
                bool onTop = data.alwaysOnTop;
                // Detach restore is not run inline; it is queued on this element's scheduler and
                // fires 150 ms later.
                schedule.Execute(() =>
                {
                    SymeVex.UIToolkit.NativeWindow.WindowDetachManager.instance?.RestoreDetached(this, rect, onTop);
                }).ExecuteLater(150);
            }
        }

        private void SetupTitle()
        {
            // Without a Title label, no subscription or rename handling is set up, and Title
            // changes have no visible effect.
            titleLabel = this.Q<Label>("Title");
            if (titleLabel == null)
            {
                return;
            }

            // 初期値が設定されている場合
            if (!String.IsNullOrEmpty(Title.Value))
            {
                titleLabel.text = Title.Value;
            }

            // ✅ 外部から title が変更されたら表示も更新
            Title.Subscribe(t => titleLabel.text = t);

            if (IsRenamable)
            {
                // ✅ ダブルクリックでリネーム開始
                titleLabel.RegisterCallback<MouseDownEvent>(evt =>
                {
                    // Only a double click (clickCount 2) starts the rename; a single click passes
                    // through to the drag handling.
                    if (evt.clickCount == 2)
                    {
                        StartRename();
                        evt.StopPropagation();
                    }
                }, TrickleDown.NoTrickleDown);
            }
        }

        private void StartRename()
        {
            if (titleLabel == null) return;

            // The edit field is inserted right after the hidden label, so it takes the label's
            // place within the same parent.
            var textField = new TextField();
            textField.value = titleLabel.text;
            textField.AddToClassList("window-title-edit");
            textField.style.flexGrow = 1;

            // Titleの位置（Title LabelがTitleBar内にある場合を想定）
            // もし直接親の中にあるならそのまま、TitleBarの中ならTitleBar内で置換
            var parentElement = titleLabel.parent;
            int index = parentElement.IndexOf(titleLabel);

            titleLabel.style.display = DisplayStyle.None;

            if (index >= 0)
            {
                parentElement.Insert(index + 1, textField);
            }
            else
            {
                parentElement.Add(textField);
            }

            // Focus and select-all are deferred to the scheduler so they run after the field has
            // been added to the hierarchy.
            textField.schedule.Execute(() =>
            {
                textField.Focus();
                textField.SelectAll();
            });

            textField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    CommitRename(textField);
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    // Copying the label text back before committing turns Escape into a commit of
                    // the unchanged title.
                    textField.value = titleLabel.text; // キャンセル
                    CommitRename(textField);
                    evt.StopPropagation();
                }
            }, TrickleDown.NoTrickleDown);

            // Enter, Escape and losing focus can all reach CommitRename for the same field. The
            // parent check there makes every call after the first a no-op.
            textField.RegisterCallback<FocusOutEvent>((evt) =>
            {
                CommitRename(textField);
            }, TrickleDown.NoTrickleDown);
        }

        private void CommitRename(TextField textField)
        {
            // Once the field is removed from the hierarchy its parent is null, which marks the
            // rename as finished.
            if (textField.parent == null) return; // 既に処理済

            Title.Value = textField.value;
            titleLabel.style.display = DisplayStyle.Flex;
            textField.RemoveFromHierarchy();
        }

        private void SetupCloseButton()
        {
            var closeButton = this.Q<VisualElement>("CloseButton");
            if (closeButton != null)
            {
                // プロパティに基づいて表示/非表示を設定
                closeButton.style.display = CanClose ? DisplayStyle.Flex : DisplayStyle.None;

                if (CanClose)
                {
                    // A closed window leaves no handler on a hidden button; when CanClose is false
                    // the button is also hidden.
                    closeButton.RegisterCallback<PointerDownEvent>(evt =>
                    {
                        OnCloseButtonClicked();
                        evt.StopPropagation();
                    }, TrickleDown.NoTrickleDown);
                }
            }
        }

        /// <summary>
        /// Notifies subscribers before hiding the parent, so they observe the window while it is
        /// still displayed.
        /// </summary>
        private void OnCloseButtonClicked()
        {
            onDestroySubject.OnNext(Unit.Default);
            onDestroySubject.OnCompleted();
            Close();
        }

        /// <summary>
        /// Hides only the parent container and sends no notification; the element stays in the
        /// tree, so Show can bring it back.
        /// </summary>
        public void Close()
        {
            parent.style.display = DisplayStyle.None;
        }
        /// <summary>
        /// Runs the same path as the close button, including the one-time destroy notification.
        /// </summary>
        public void CloseFromCode()
        {
            OnCloseButtonClicked();
        }

        /// <summary>
        /// Undoes both Close and minimize on the parent. Clearing isMinimize keeps later
        /// GetWindowData snapshots consistent.
        /// </summary>
        public void Show()
        {
            parent.style.display = DisplayStyle.Flex;
            parent?.BringToFront();
            isMinimize = false;
        }

        private void SetupMinimizeButton()
        {
            var minimizeButton = this.Q<VisualElement>("MinimizeButton");
            if (minimizeButton != null)
            {
                // プロパティに基づいて表示/非表示を設定
                minimizeButton.style.display = CanMinimize ? DisplayStyle.Flex : DisplayStyle.None;

                if (CanMinimize)
                {
                    minimizeButton.RegisterCallback<PointerDownEvent>(evt =>
                    {
                        OnMinimizeButtonClicked();
                        evt.StopPropagation();
                    }, TrickleDown.NoTrickleDown);
                }
            }
        }

        private void OnMinimizeButtonClicked()
        {
            // When no minimize manager exists, the window stays visible and isMinimize stays
            // false.
            if (MinimizedWindowManager.Instance != null)
            {
                isMinimize = true;
                MinimizedWindowManager.Instance.MinimizeWindow(this);
            }
            else
            {
                Debug.LogWarning("[Window] MinimizedWindowManager.Instance is null");
            }
        }

        // 位置ロックボタン。左クリックでロック状態を切り替え、
        // ホバー中は不透明度を上げ、離れたらロック状態に応じた表示へ戻す。
        private void SetupLockButton()
        {
            var lockButton = this.Q<VisualElement>("LockButton");
            if (lockButton == null) return;

            lockButton.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the left button toggles the lock; other buttons neither toggle nor stop
                // propagation.
                if (evt.button != (int)MouseButton.LeftMouse) return;
                SetPositionLocked(!IsPositionLocked);
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            lockButton.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // Hovering raises an unlocked icon from 0.45 to 0.8, while a locked icon stays at
                // full opacity.
                lockButton.style.opacity = IsPositionLocked ? 1f : LockIconHoverOpacity;
            }, TrickleDown.NoTrickleDown);

            lockButton.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                ApplyLockVisual();
            }, TrickleDown.NoTrickleDown);

            ApplyLockVisual();
        }

        private const float LockIconIdleOpacity = 0.45f;
        private const float LockIconHoverOpacity = 0.8f;

        /// <summary>
        /// Public so that SetWindowData can restore the lock. ApplyLockVisual queries the children
        /// on each call, so calling it before setup only updates the flag.
        /// </summary>
        public void SetPositionLocked(bool locked)
        {
            IsPositionLocked = locked;
            ApplyLockVisual();
        }

        private void ApplyLockVisual()
        {
            // Queried again by name on each call rather than cached, so the method works whatever
            // has been attached.
            var lockButton = this.Q<VisualElement>("LockButton");
            if (lockButton != null)
            {
                // 開/閉アイコンの表示状態で現在のロック状態を表現する
                // （ロック中は閉じ錠が、非ロック中は開き錠が見える）
                var lockIconOpen = lockButton.Q<VisualElement>("LockIconOpen");
                var lockIconClosed = lockButton.Q<VisualElement>("LockIconClosed");
                if (lockIconOpen != null) lockIconOpen.style.display = IsPositionLocked ? DisplayStyle.None : DisplayStyle.Flex;
                if (lockIconClosed != null) lockIconClosed.style.display = IsPositionLocked ? DisplayStyle.Flex : DisplayStyle.None;

                // 非ホバー時はロック状態に合わせて 1.0 / 0.45 にする
                lockButton.style.opacity = IsPositionLocked ? 1f : LockIconIdleOpacity;
                lockButton.tooltip = IsPositionLocked ? Loc.T("Unlock window") : Loc.T("Lock window position and size");
            }

            // ロック中はリサイズグリップも非表示にする
            var handles = this.Query<VisualElement>(classes: new string[] { "window-resize-grip" }).ToList();
            // Hidden rather than display None, so the grips keep their layout space and the window
            // does not shift.
            foreach (var handle in handles)
            {
                handle.style.visibility = IsPositionLocked ? Visibility.Hidden : Visibility.Visible;
            }
        }

        private void SetupDrag()
        {
            // 複数ドラッグエリアを取得
            var dragAreas = this.Query<VisualElement>(classes: new string[] { "window-drag-area" }).ToList();

            // Each element with the drag-area class gets its own independent set of handlers.
            if (dragAreas.Count > 0)
            {
                // ドラッグエリアクラスを持つ要素全てでドラッグを有効化
                foreach (var dragArea in dragAreas)
                {
                    SetupDragArea(dragArea);
                }
            }
            else
            {
                // ドラッグエリアクラスがない場合、ウィンドウ全体をドラッグ可能に（従来動作）
                SetupDragArea(this);
            }
        }

        private void SetupDragArea(VisualElement dragArea)
        {
            // Captured per drag area, so two areas of the same window track their drags
            // separately.
            bool localDragging = false;
            Vector2 localDragOffset = Vector2.zero;

            dragArea.RegisterCallback<PointerDownEvent>(evt =>
            {
                // The window is raised even while it is locked; the lock only blocks movement.
                parent?.BringToFront();

                // ロック中はドラッグ移動を開始しない
                if (IsPositionLocked) return;

                localDragging = true;

                // 🔁 親ウィンドウを取得
                var parentElement = parent;
                Vector2 parentScreenPos = new Vector2(parentElement.resolvedStyle.left, parentElement.resolvedStyle.top);
                Vector2 localMousePos = parentElement.parent.WorldToLocal(evt.position);
                // The offset is the pointer's position relative to the parent's top-left corner.
                // For example, with the parent at (200,100) and the pointer at (230,110), the
                // offset is (30,10).
                localDragOffset = localMousePos - parentScreenPos;

                // Pointer capture keeps move and up events coming to this area even when the
                // pointer leaves it during a fast drag.
                dragArea.CapturePointer(evt.pointerId);
                // 親への伝播を止める
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            dragArea.RegisterCallback<PointerUpEvent>(evt =>
            {
                localDragging = false;
                dragArea.ReleasePointer(evt.pointerId);
            }, TrickleDown.NoTrickleDown);

            dragArea.RegisterCallback<PointerMoveEvent>(evt =>
            {
                // Positions are computed in the grandparent's space, which is the space the
                // parent's left/top live in. Continuing the example, a pointer at (300,150) moves
                // the parent to (270,140).
                if (!localDragging) return;

                var parentElement = parent;
                Vector2 localMousePos = parentElement.parent.WorldToLocal(evt.position);
                Vector2 nextPosition = localMousePos - localDragOffset;

                // Shift キー押下中はグリッドにスナップ
                if (evt.shiftKey)
                {
                    // With GridSize 20, x = 263 gives 263/20 = 13.15, which rounds to 13, so x
                    // becomes 260. GridSize is static and shared by every window.
                    nextPosition.x = Mathf.Round(nextPosition.x / GridSize) * GridSize;
                    nextPosition.y = Mathf.Round(nextPosition.y / GridSize) * GridSize;
                }

                parentElement.style.left = nextPosition.x;
                parentElement.style.top = nextPosition.y;
            }, TrickleDown.NoTrickleDown);
        }

        private void SetupResize()
        {
            // 複数リサイズハンドルを取得
            var resizeHandles = this.Query<VisualElement>(classes: new string[] { "window-resize-handle" });

            var handles = resizeHandles.ToList();
            foreach (var handle in handles)
            {
                SetupResizeHandle(handle);
            }
        }

        private void SetupResizeHandle(VisualElement handle)
        {
            // Start size and pointer are captured per handle when the drag begins, so each move
            // sets the size from the total delta instead of adding up steps.
            bool localResizing = false;
            Vector2 startSize = Vector2.zero;
            Vector2 startMousePos = Vector2.zero;

            handle.RegisterCallback<PointerDownEvent>(evt =>
            {
                // ロック中はサイズ変更しない
                if (IsPositionLocked) return;

                localResizing = true;
                // The size is taken from this element's resolved style, the same values
                // GetWindowData saves.
                startSize = new Vector2(resolvedStyle.width, resolvedStyle.height);
                // Measured in the parent's space. Only the delta between pointer positions is
                // used, so that space only needs to stay fixed during the drag.
                startMousePos = parent.WorldToLocal(evt.position);

                handle.CapturePointer(evt.pointerId);
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            handle.RegisterCallback<PointerUpEvent>(evt =>
            {
                localResizing = false;
                handle.ReleasePointer(evt.pointerId);
            }, TrickleDown.NoTrickleDown);

            handle.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!localResizing) return;

                Vector2 currentMousePos = parent.WorldToLocal(evt.position);
                Vector2 delta = currentMousePos - startMousePos;

                // Each dimension is clamped to at least 100. A start width of 300 with a delta of
                // -250 gives 50, which is raised to 100.
                float newWidth = Mathf.Max(100, startSize.x + delta.x);
                float newHeight = Mathf.Max(100, startSize.y + delta.y);

                // Shift キー押下中はグリッドにスナップ
                if (evt.shiftKey)
                {
                    // Snapping runs after the clamp. With GridSize 20, a width of 107 gives 107/20
                    // = 5.35, which rounds to 5, so the width becomes 100.
                    newWidth = Mathf.Round(newWidth / GridSize) * GridSize;
                    newHeight = Mathf.Round(newHeight / GridSize) * GridSize;
                }

                // Only width and height change, so the top-left corner stays fixed and the window
                // grows toward the bottom right.
                style.width = newWidth;
                style.height = newHeight;
            }, TrickleDown.NoTrickleDown);
        }
    }
}
