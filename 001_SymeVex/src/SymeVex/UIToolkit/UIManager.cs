/*
 * Keeps one scene-wide registry of floating windows, keyed by string id, on the UIDocument's
 * BGRoot element. Each ShowWindow overload and ShowEmptyWindow either shows the window already
 * stored under the id or builds a new one. A new window comes from the shared window asset: its
 * container is sized and placed, its Content slot is filled and it is added to the root. A window
 * tied to an owner is removed through DestroyWindow when that owner is destroyed. Callers must run
 * after Awake or await WaitForInitialize, because root stays null until then.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit.NativeWindow;
using UniRx;
using UniRx.Triggers;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class UIManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first UIManager to wake; any later instance destroys its own GameObject in
        /// Awake.
        /// </summary>
        public static UIManager instance;

        [SerializeField]
        private UIDocument uiDocument;

        [SerializeField]
        private VisualTreeAsset windowAsset;

        [SerializeField]
        private StyleSheet windowStyleSheet;

        /// <summary>
        /// Maps a window id to its Window element; that element's parent is the positioned
        /// container, which is what gets moved and removed.
        /// </summary>
        private Dictionary<string, Window> windows = new();

        /// <summary>
        /// Holds the window ids each owner has asked for, without duplicates; an owner's entry is
        /// removed once its list empties.
        /// </summary>
        private Dictionary<MonoBehaviour, List<string>> windowOwners = new();
        private Window selectedWindow;
        public Window SelectedWindow => selectedWindow;

        private VisualElement root;
        public VisualElement Root => root;
        public IReadOnlyDictionary<string, Window> Windows => windows;

        // For tasks
        private UniTaskCompletionSource initializeSource = new UniTaskCompletionSource();
        /// <summary>
        /// Completes in Awake only when BGRoot is found; if the lookup fails it never completes.
        /// </summary>
        public UniTask WaitForInitialize => initializeSource.Task;

        private void Awake()
        {
            if (instance != null)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;

            // Windows live under the BGRoot element rather than the document root, so a layout
            // without it leaves the manager unusable.
            root = uiDocument.rootVisualElement.Q("BGRoot");
            if (root == null)
            {
                Debug.LogError("[UIManager] BGRoot not found!");
                return;
            }

            // Register keyboard event
            root.RegisterCallback<KeyDownEvent>(OnKeyDown);
            root.focusable = true;  // Enable focus

            // Mark initialization complete
            initializeSource.TrySetResult();
        }

        /// <summary>
        /// Only the left Control key is read, through the Input class rather than the event's
        /// modifiers; with no selected window the shortcut does nothing.
        /// </summary>
        private void OnKeyDown(KeyDownEvent evt)
        {
            // CTRL+F: Center selected window on screen
            if (evt.keyCode == KeyCode.F && Input.GetKey(KeyCode.LeftControl) && selectedWindow != null)
            {
                CenterWindow(selectedWindow);
            }
        }

        /// <summary>
        /// Set selected window
        /// </summary>
        public void SelectWindow(Window window)
        {
            // Removes the highlight class from the old selection before replacing it, so at most
            // one window carries window-selected; passing null just clears the selection.
            if (selectedWindow != null)
            {
                selectedWindow.RemoveFromClassList("window-selected");
            }

            selectedWindow = window;

            if (selectedWindow != null)
            {
                selectedWindow.AddToClassList("window-selected");
            }
        }

        /// <summary>
        /// Center window to screen.
        /// </summary>
        public void CenterWindow(Window window)
        {
            // Does nothing for a window with no container or when called before root is set.
            if (window?.parent == null || root == null)
                return;

            var windowElement = window.parent;

            Vector2 rootSize = new Vector2(root.resolvedStyle.width, root.resolvedStyle.height);
            Vector2 windowSize = new Vector2(windowElement.resolvedStyle.width, windowElement.resolvedStyle.height);
            // Example: a 1920x1080 root and a 400x300 container give left 760 and top 390.
            // Resolved sizes are used, so the values come from the last layout pass.
            Vector2 centerPosition = (rootSize - windowSize) / 2;

            windowElement.style.left = centerPosition.x;
            windowElement.style.top = centerPosition.y;

            // Show runs after the move, so a hidden window reappears at the centered spot.
            window.Show();
        }

        /// <summary>
        /// Creates a window holding a new T, or returns the existing one with this id. On reuse,
        /// title, position, size and flags are ignored, and cleanup is not set up again.
        /// prefabID and uniqueId are other names of title and id; locked starts the window
        /// position-locked. Windows are always kept by id (cached), and clampToCanvas and selective
        /// change nothing here.
        /// </summary>
        public (Window window, T content) ShowWindow<T>(string title = null, Vector2 position = default, Vector2 size = default, string id = null, bool isRenamable = false, bool canMinimize = true, bool canClose = true, MonoBehaviour owner = null,
            string prefabID = null, string uniqueId = null, bool locked = false, bool cached = true, bool clampToCanvas = false, bool selective = false) where T : VisualElement, new()
        {
            title = title ?? prefabID;
            // Example: ShowWindow<Foo>() with no ids uses the key Foo, so every later call without
            // ids returns that same window.
            id = id ?? uniqueId ?? typeof(T).Name;

            if (windows.TryGetValue(id, out var existingWindow))
            {
                existingWindow.Show();
                if (owner != null) RegisterWindowOwner(owner, id);
                // Returns the first T found inside the existing window.
                return (existingWindow, existingWindow.Q<T>());
            }

            var container = windowAsset.Instantiate();
            container.styleSheets.Add(windowStyleSheet);
            // Absolute positioning lets left and top place the window anywhere on the root.
            container.style.position = Position.Absolute;
            container.style.left = position.x;
            container.style.top = position.y;
            container.style.width = size.x;
            container.style.height = size.y;
            container.pickingMode = PickingMode.Position;

            var window = container.Q<Window>();
            window.WindowId = id;
            window.Title.Value = title;
            window.IsRenamable = isRenamable;
            window.CanMinimize = canMinimize;
            window.CanClose = canClose;
            window.style.width = size.x;
            window.style.height = size.y;
            if (locked) window.SetPositionLocked(true);

            var content = new T();
            content.style.width = Length.Percent(100);
            content.style.height = Length.Percent(100);
            container.Q("Content").Add(content);

            // Storing the window under its id makes later calls with that id reuse it instead of
            // building another.
            windows[id] = window;
            root.Add(container);

            if (owner != null)
            {
                RegisterWindowOwner(owner, id);
                // Cleanup is hooked only to the owner that created the window; owners registered
                // on reuse are recorded, but destroying them does not remove the window.
                SetupAutoCleanup(owner, id);
            }

            return (window, content);
        }

        /// <summary>
        /// Same as the generic overload, but the content comes from a UXML template and the id
        /// defaults to the template name. A window that is not resizable hides its resize handles;
        /// the chrome has no maximize control, so maximizable changes nothing.
        /// </summary>
        public (Window window, VisualElement visualElement) ShowWindow(VisualTreeAsset template, string title, Vector2 position, Vector2 size, string id = null, bool isRenamable = false, bool canMinimize = true, bool canClose = true, MonoBehaviour owner = null,
            bool resizable = true, bool maximizable = false)
        {
            // Example: a template asset named Settings, given no id, is stored under Settings.
            id = id ?? template.name;

            if (windows.TryGetValue(id, out var existingWindow))
            {
                existingWindow.Show();
                if (owner != null) RegisterWindowOwner(owner, id);
                // The content is the Content slot's first child, the template instance added when
                // the window was built.
                return (existingWindow, existingWindow.Q("Content")?.ElementAt(0));
            }

            var container = windowAsset.Instantiate();
            container.styleSheets.Add(windowStyleSheet);
            container.style.position = Position.Absolute;
            container.style.left = position.x;
            container.style.top = position.y;
            container.style.width = size.x;
            container.style.height = size.y;
            container.pickingMode = PickingMode.Position;

            var window = container.Q<Window>();
            window.WindowId = id;
            window.Title.Value = title;
            window.IsRenamable = isRenamable;
            window.CanMinimize = canMinimize;
            window.CanClose = canClose;
            window.style.width = size.x;
            window.style.height = size.y;

            // Hides every element with the window-resize-handle class in this container and leaves
            // the rest of the chrome alone.
            if (!resizable) container.Query(className: "window-resize-handle").ForEach(h => h.style.display = DisplayStyle.None);

            var content = template.Instantiate();
            content.style.width = Length.Percent(100);
            content.style.height = Length.Percent(100);
            container.Q("Content").Add(content);

            windows[id] = window;
            root.Add(container);

            if (owner != null)
            {
                RegisterWindowOwner(owner, id);
                SetupAutoCleanup(owner, id);
            }

            return (window, content);
        }

        public (Window window, VisualElement content, VisualElement rawContainer) ShowEmptyWindow(string title, Vector2 position, Vector2 size, string id = null, bool isRenamable = false, bool canMinimize = true, bool canClose = true, MonoBehaviour owner = null)
        {
            // The id defaults to the title, so two empty windows with the same title and no id
            // share one window.
            id = id ?? title;

            if (windows.TryGetValue(id, out var existingWindow))
            {
                existingWindow.Show();
                if (owner != null) RegisterWindowOwner(owner, id);
                var existingContainer = existingWindow.parent;
                var existingContent = existingContainer.Q("Content");
                // The second item is the outer container and the third is the Content slot, the
                // same order as for a new window below.
                return (existingWindow, existingContainer, existingContent);
            }

            var container = windowAsset.Instantiate();
            container.styleSheets.Add(windowStyleSheet);
            container.style.position = Position.Absolute;
            container.style.left = position.x;
            container.style.top = position.y;
            container.style.width = size.x;
            container.style.height = size.y;
            container.pickingMode = PickingMode.Position;

            var window = container.Q<Window>();
            window.WindowId = id;
            window.Title.Value = title;
            window.IsRenamable = isRenamable;
            window.CanMinimize = canMinimize;
            window.CanClose = canClose;
            window.style.width = size.x;
            window.style.height = size.y;

            // No content is created; the caller fills the returned Content slot.
            var content = container.Q("Content");

            windows[id] = window;
            root.Add(container);

            if (owner != null)
            {
                RegisterWindowOwner(owner, id);
                SetupAutoCleanup(owner, id);
            }

            return (window, container, content);
        }

        /// <summary>
        /// Creates the owner's list on first use and ignores an id already in it, so repeated reuse
        /// calls add nothing.
        /// </summary>
        private void RegisterWindowOwner(MonoBehaviour owner, string windowId)
        {
            if (!windowOwners.ContainsKey(owner))
                windowOwners[owner] = new List<string>();

            if (!windowOwners[owner].Contains(windowId))
                windowOwners[owner].Add(windowId);
        }

        private void SetupAutoCleanup(MonoBehaviour owner, string windowId)
        {
            // When the owner is destroyed, this destroys the window and drops its id from the
            // owner's list, removing the owner's entry once the list is empty. AddTo(this) ends
            // the subscription if the UIManager is destroyed first.
            owner.OnDestroyAsObservable()
                .Subscribe(_ =>
                {
                    DestroyWindow(windowId);
                    if (windowOwners.ContainsKey(owner))
                    {
                        windowOwners[owner].Remove(windowId);
                        if (windowOwners[owner].Count == 0)
                            windowOwners.Remove(owner);
                    }
                })
                .AddTo(this);
        }

        public Window GetWindow(string id)
        {
            return windows.TryGetValue(id, out var window) ? window : null;
        }

        public void CloseWindow(string id)
        {
            // Closing leaves the window in the registry, so a later ShowWindow with the same id
            // shows it again instead of rebuilding it.
            GetWindow(id)?.Close();
        }

        public void DestroyWindow(string id)
        {
            if (windows.TryGetValue(id, out var window))
            {
                // Dock the window first if it was detached.
                WindowDetachManager.instance?.DockIfDetached(window);
                // Removes the whole container, not just the Window, from the root.
                window.parent.RemoveFromHierarchy();
                windows.Remove(id);
            }
        }

        public void CloseAllWindows()
        {
            // Closes each window but keeps every entry, unlike DestroyWindow.
            foreach (var window in windows.Values)
            {
                window.Close();
            }
        }
    }
}
