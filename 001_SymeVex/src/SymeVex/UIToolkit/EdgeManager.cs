/*
 * Hosts the node graph editor inside a UI Toolkit window. Start waits for UIManager, builds the
 * pannable canvas, top bar, minimap and search, wires the project, connection, serializer and
 * panel managers, then creates a "Default" project. Each Update redraws the active project's
 * connection lines, hides lines and nodes outside a padded viewport, keeps the connection layers
 * last, polls shortcuts and refreshes the node count and minimap. A KeyDownEvent callback covers
 * content shown in another panel and defers to polling so keys act once. Picked nodes flow through
 * ModuleFactory into the NodeRegistry callback, which places them in the placement project.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.Localization;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Single scene component that owns the node editor UI; other code reaches it through the
    /// static instance and the public manager properties.
    /// </summary>
    public class EdgeManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first EdgeManager to run Awake; any later copy destroys its own GameObject,
        /// so this keeps pointing at the first one.
        /// </summary>
        public static EdgeManager instance;

        [SerializeField] private UIDocument uiDocument;
        [SerializeField] private VisualTreeAsset nodeEditorWindowAsset;
        /// <summary>
        /// Added to the node editor window's style sheets in InitializeUI, so its rules apply to
        /// everything inside that window.
        /// </summary>
        [SerializeField] private StyleSheet nodeStyleSheet;

        /// <summary>
        /// Its window field is filled in InitializeUI and is what CenterWindow asks UIManager to
        /// center.
        /// </summary>
        public ViewContent Content = new();

        // UI Elements
        private VisualElement graphRoot;
        private VisualElement nodeEditorWindow; // Root of the NodeEditor window for scoped input detection
        /// <summary>
        /// Parent of the top bar, the pannable area and the minimap; also the element that receives
        /// the detached key handler and the pointer enter/leave callbacks that drive
        /// IsNodeEditorActive.
        /// </summary>
        private VisualElement windowContentArea;
        /// <summary>
        /// Starts 40 units below the top so it sits under the 40-high top bar; it carries the
        /// pan/zoom and box-selection manipulators and hosts the node creator and port picker
        /// popups.
        /// </summary>
        private VisualElement pannnableArea;
        /// <summary>
        /// The child the pan/zoom manipulator moves and scales; projectManager is built on it, so
        /// project node containers live inside this transformed space.
        /// </summary>
        private VisualElement transformedArea;

        // Managers
        public PanZoomManipulator panZoomManipulator;
        private BoxSelectionManipulator boxSelectionManipulator;
        private NodeEditorMinimap minimap;
        public NodeProjectManager projectManager;
        private NodeProjectSerializer projectSerializer;
        public ConnectionManager connectionManager;
        /// <summary>
        /// InitializeManagers calls into this without a null check, so the scene has to assign it
        /// before Start runs.
        /// </summary>
        [SerializeField] private ControlPanelManager controlPanelManager;
        /// <summary>
        /// When left unassigned, InitializeManagers logs an error and skips widget panel setup
        /// instead of throwing.
        /// </summary>
        [SerializeField] private WidgetPanelManager widgetPanelManager;
        
        public VisualElement NodeEditorContentArea => windowContentArea;

        // True while the pointer is over the node editor content, tracked via pointer enter/leave.
        public static bool IsNodeEditorActive { get; private set; }

        // UI for node editor
        private VisualElement topBar;
        /// <summary>
        /// Hidden while the active project has no parentProject; OnProjectChanged toggles it on
        /// every project switch.
        /// </summary>
        private Button groupBackButton;
        private DropdownField projectDropdown;
        /// <summary>
        /// At most one node picker is open; null means closed. Showing a new picker always closes
        /// the previous one first.
        /// </summary>
        public NodeCreatorWindow nodeCreator;
        /// <summary>
        /// When set, both OnNodeCreated and PlacementProject put new nodes here instead of the
        /// active project.
        /// </summary>
        private NodeProject nodePlacementOverride;
        /// <summary>
        /// Created only after callbacks are registered in Start and disposed in OnDestroy.
        /// </summary>
        private CustomNodeViewGuard customNodeViewGuard;

        
        // Node editor
        private EditableComboBox graphComboBox;

        private NodeProject previousProject;


        public VisualElement PannableArea => pannnableArea;
        public NodeEditorMinimap Minimap => minimap;

        public NodeProjectManager ProjectManager => projectManager;

        public ControlPanelManager ControlPanels => controlPanelManager;

        public NodeProjectSerializer NodeProjectSerializer => projectSerializer;

        public WidgetPanelManager WidgetPanelManager => widgetPanelManager;
        /// <summary>
        /// Recorded when the user picks an entry in the node creator and cleared by the next
        /// OnNodeCreated; while null, new nodes get a random position.
        /// </summary>
        public Vector2? LastSpawnPosition { get; private set; }
        /// <summary>
        /// The override wins; otherwise the active project, or null if the project manager has not
        /// been created yet.
        /// </summary>
        public NodeProject PlacementProject => nodePlacementOverride ?? projectManager?.ActiveProject;
        /// <summary>
        /// Passes the active project (possibly null) to CustomNodeSync.IsReadOnly; the result
        /// blocks editing shortcuts and stops the node creator from opening.
        /// </summary>
        public bool IsActiveProjectReadOnly => CustomNodeSync.IsReadOnly(projectManager?.ActiveProject);

        /// <summary>
        /// Mirrors the override into the connection manager so nodes and connections target the
        /// same project; pair every call with ClearActiveProjectOverride.
        /// </summary>
        public void SetActiveProjectOverride(NodeProject project)
        {
            nodePlacementOverride = project;
            connectionManager?.SetActiveProjectOverride(project);
        }

        public void ClearActiveProjectOverride()
        {
            nodePlacementOverride = null;
            connectionManager?.ClearActiveProjectOverride();
        }

        /// <summary>
        /// Completed in Start's finally block, so callers awaiting WaitForStartupReady resume even
        /// if startup throws partway through.
        /// </summary>
        private readonly UniTaskCompletionSource startupReadySource = new();
        public UniTask WaitForStartupReady => startupReadySource.Task;

        // Search
        private const int MaxSearchResults = 40;
        /// <summary>
        /// Ancestor that IsInsideSearchUI looks for when deciding whether a top bar click should
        /// dismiss the results.
        /// </summary>
        private VisualElement searchContainer;
        private VisualElement searchResultPanel;
        /// <summary>
        /// Replaced on every ShowSearchResults call; pressing Return jumps to the entry at index 0.
        /// </summary>
        private List<NodeSearchHit> currentSearchHits = new();

        // Port picker
        private VisualElement portPicker;

        // Render culling — lines and nodes are only visited when their bounds overlap the visible area
        private const float CullMargin = 200f;
        /// <summary>
        /// Padding in unscaled canvas units, multiplied by the zoom scale before use; at zoom 0.5 a
        /// line's bounds grow by 50 on each side.
        /// </summary>
        private const float LineBulge = 100f;

        // Node count (dirty-checked to avoid per-frame allocation)
        private int lastNodeCount = -1;

        /// <summary>
        /// Keeps a single EdgeManager alive; Destroy(gameObject) removes the whole duplicate
        /// object, including any other components on it.
        /// </summary>
        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Order matters: the UI must exist before the managers, because projectManager is built on
        /// transformedArea and the serializer uses the panel managers; CommandManager must exist
        /// before SetCurrentProject is called on it.
        /// </summary>
        private async void Start()
        {
            try
            {
                // Plugins are loaded before any UI or manager is built.
                PluginLoader.instance?.LoadPlugins();

                // Initialize UI Toolkit
                await InitializeUI();

                // Create managers
                InitializeManagers();

                // Create module factory
                InitializeModuleFactory();

                // Create command manager
                InitializeCommandManager();

                // Register for node creation callbacks
                RegisterCallbacks();
                // Created only after the callbacks are wired, and disposed in OnDestroy.
                customNodeViewGuard = new CustomNodeViewGuard(this);

                // Every startup begins with one project named "Default".
                var defaultProject = projectManager.CreateNewProject("Default");
                CommandManager.instance?.SetCurrentProject(defaultProject);
            }
            finally
            {
                // TrySetResult does not throw if the source is already completed; running in
                // finally releases waiters whether startup succeeded or not.
                startupReadySource.TrySetResult();
            }
        }

        /// <summary>
        /// Adds CommandManager, GraphHistory and Clipboard to this GameObject only when their
        /// singletons are missing, so no second copy is ever added and the added ones share this
        /// object's lifetime.
        /// </summary>
        private void InitializeCommandManager()
        {
            if (CommandManager.instance == null)
            {
                gameObject.AddComponent<CommandManager>();
            }

            if (GraphHistory.instance == null)
            {
                gameObject.AddComponent<GraphHistory>();
            }

            if (Clipboard.instance == null)
            {
                gameObject.AddComponent<Clipboard>();
            }
        }

        /// <summary>
        /// Waits for UIManager before touching it, then builds the window content as a stack:
        /// pannable area, top bar, then minimap, later children drawing above earlier ones.
        /// </summary>
        private async UniTask InitializeUI()
        {
            await UIManager.instance.WaitForInitialize;

            // The window id is a new GUID in "N" format (32 hex digits without hyphens), so each
            // run gets a distinct id.
            var (window, nodeEditorWindow, windowContentArea) = UIManager.instance.ShowEmptyWindow(
                "NodeEditor", new Vector2(100, 100), new Vector2(400, 300),
                Guid.NewGuid().ToString("N"),
                false);

            window.isDefaultWindow = true;
            this.Content.window = window;

            this.nodeEditorWindow = nodeEditorWindow;
            this.windowContentArea = windowContentArea;

            // Scoped to the node editor window, so the node styles do not leak into other windows.
            nodeEditorWindow.styleSheets.Add(nodeStyleSheet);

            pannnableArea = new VisualElement();
            pannnableArea.name = "PannnableArea";
            pannnableArea.style.position = Position.Absolute;
            pannnableArea.style.left = 0;
            // Leaves the top 40 units for the top bar, which CreateTopBar builds with height 40.
            pannnableArea.style.top = 40;
            pannnableArea.style.right = 0;
            pannnableArea.style.bottom = 0;
            windowContentArea.Add(pannnableArea);

            transformedArea = new VisualElement();
            transformedArea.name = "TransformedContent";
            transformedArea.style.position = Position.Absolute;
            transformedArea.style.left = 0;
            transformedArea.style.top = 0;
            // Fills the pannable area at 100% so the pan/zoom transform starts from the full
            // visible size.
            transformedArea.style.width = Length.Percent(100f);
            transformedArea.style.height = Length.Percent(100f);
            pannnableArea.Add(transformedArea);
            
            // Listens for input on the pannable area but applies the pan and zoom transform to
            // transformedArea.
            panZoomManipulator = new PanZoomManipulator(pannnableArea, transformedArea);
            this.pannnableArea.AddManipulator(panZoomManipulator);
            
            // Box selection works in transformedArea's coordinates, so its rectangle follows the
            // current pan and zoom.
            boxSelectionManipulator = new BoxSelectionManipulator(transformedArea, transformedArea);
            this.pannnableArea.AddManipulator(boxSelectionManipulator);
            
            // TrickleDown runs this before any child's handler, so search results and the node
            // creator are dealt with before nodes see the press.
            pannnableArea.RegisterCallback<PointerDownEvent>(OnPannnableAreaPointerDown, TrickleDown.TrickleDown);
            
            // Built after the pannable area, so the top bar is a later sibling and draws over the
            // canvas.
            CreateTopBar();
            
            // Added last so the minimap draws above both the canvas and the top bar.
            minimap = new NodeEditorMinimap(panZoomManipulator, transformedArea);
            windowContentArea.Add(minimap);
            
            // Handles shortcuts when the editor content lives in a panel other than the app root panel.
            windowContentArea.RegisterCallback<KeyDownEvent>(OnDetachedKeyDown);

            // Drives IsNodeEditorActive from pointer enter/leave on the editor content.
            windowContentArea.RegisterCallback<PointerEnterEvent>(_ => IsNodeEditorActive = true);
            // Pointer enter and leave on the whole content area set the flag, so the top bar
            // counts as inside the editor too.
            windowContentArea.RegisterCallback<PointerLeaveEvent>(_ => IsNodeEditorActive = false);

            // DOM ノードの編集操作（追加・移動・削除・リネーム・接続）をスナップショットとして履歴に記録する。
            GraphHistory.TrackEditSurface(windowContentArea);
        }

        // Routes keyboard shortcuts for the detached case (editor content outside the app root panel).
        // Mirrors HandleKeyboardInput's action wiring.
        private void OnDetachedKeyDown(KeyDownEvent evt)
        {
            // While a grouping command is running, all shortcuts are ignored.
            if (GroupSelectionCommand.IsRunning)
            {
                return;
            }
            // Null when UIManager or its Root is missing; the panel comparison below then only
            // matches a content area that is itself not in a panel.
            var appPanel = UIManager.instance?.Root?.panel;
            // When the content sits in the app root panel, or Input also saw the key while the
            // pointer is over the editor, HandleKeyboardInput in Update already handles it.
            // Returning here keeps each shortcut from firing twice.
            if (windowContentArea.panel == appPanel || (IsNodeEditorActive && Input.GetKeyDown(evt.keyCode)))
            {
                return;
            }
            // Keys typed into text inputs are left alone; matching on type names containing
            // "TextInput" or "Field" also covers field types other than TextField.
            if (evt.target is TextField
                || (evt.target?.GetType().Name ?? string.Empty).Contains("TextInput")
                || (evt.target?.GetType().Name ?? string.Empty).Contains("Field"))
            {
                return;
            }
            // Command counts as Ctrl here, so the same shortcuts work on macOS.
            bool ctrl = evt.ctrlKey || evt.commandKey;
            bool shift = evt.shiftKey;
            // In a read-only project, Delete and Ctrl with Z, Y, V, D or G are consumed and do
            // nothing; copy, select-all and Escape still pass through.
            if (IsActiveProjectReadOnly && IsEditingKey(evt.keyCode, ctrl))
            {
                evt.StopPropagation();
                return;
            }
            if (ctrl)
            {
                switch (evt.keyCode)
                {
                    case KeyCode.Z:
                        if (shift)
                        {
                            GraphHistory.instance?.Redo();
                        }
                        else
                        {
                            GraphHistory.instance?.Undo();
                        }
                        evt.StopPropagation();
                        return;
                    case KeyCode.Y:
                        GraphHistory.instance?.Redo();
                        evt.StopPropagation();
                        return;
                    // Copy runs directly rather than through CommandManager, unlike paste and
                    // duplicate below.
                    case KeyCode.C:
                        {
                            // ToList takes a snapshot of the selection; a null SelectionManager
                            // gives null and the copy is skipped.
                            var selected = SelectionManager.instance?.GetSelectedNodes().ToList();
                            if (selected != null && selected.Count > 0)
                            {
                                new CopyCommand(selected).Execute();
                            }
                        }
                        evt.StopPropagation();
                        return;
                    case KeyCode.V:
                        CommandManager.instance?.Execute(new PasteCommand());
                        evt.StopPropagation();
                        return;
                    case KeyCode.D:
                        {
                            var selected = SelectionManager.instance?.GetSelectedNodes().ToList();
                            if (selected != null && selected.Count > 0)
                            {
                                CommandManager.instance?.Execute(new DuplicateCommand(selected));
                            }
                        }
                        evt.StopPropagation();
                        return;
                    case KeyCode.G:
                        if (shift)
                        {
                            UngroupCommand.Execute();
                        }
                        else
                        {
                            GroupSelectionCommand.Execute();
                        }
                        evt.StopPropagation();
                        return;
                    case KeyCode.A:
                        // Adds every module of the active project to the current selection; with
                        // no active project the loop runs zero times.
                        foreach (var behaviour in projectManager?.ActiveProject?.modules ?? Enumerable.Empty<Module>())
                        {
                            SelectionManager.instance?.Select(behaviour, true);
                        }
                        evt.StopPropagation();
                        return;
                }
            }
            // Delete needs no modifier.
            if (evt.keyCode == KeyCode.Delete)
            {
                SelectionManager.instance?.DeleteSelected();
                evt.StopPropagation();
                return;
            }
            // Escape is the last check, so it needs no return after stopping propagation.
            if (evt.keyCode == KeyCode.Escape)
            {
                SelectionManager.instance?.ClearSelection();
                evt.StopPropagation();
            }
        }

        /// <summary>
        /// Asks UIManager to center the window created in InitializeUI; calling this before that
        /// window exists passes null.
        /// </summary>
        public void CenterWindow()
        {
            UIManager.instance.CenterWindow(this.Content.window);
        }

        /// <summary>
        /// The project manager is built first because the connection manager and serializer both
        /// take it; the serializer is linked to the panel managers before they initialize and
        /// register their panels.
        /// </summary>
        private void InitializeManagers()
        {
            // Initialize project manager with content area
            projectManager = new NodeProjectManager(transformedArea);
            // Fires when the active project changes; OnProjectChanged syncs history, combo box,
            // connections, node count and port subscriptions.
            projectManager.OnProjectChanged += OnProjectChanged;
            new NodeZoomNavigator(panZoomManipulator, projectManager);

            // Initialize connection manager
            connectionManager = new ConnectionManager(projectManager);
            // A port dragged onto empty space opens a node creator filtered to nodes that can
            // connect to that port.
            connectionManager.OnDragReleasedOnEmpty += ShowNodeCreatorForPortDrag;

            // Initialize project serializer
            projectSerializer = new NodeProjectSerializer(projectManager, this);
            projectSerializer.SetConnectionManager(connectionManager);
            projectSerializer.OnProjectNameChanged += OnProjectNameChanged;
            projectSerializer.SetControlPanelManager(controlPanelManager);
            // Initialize must come before RegisterAllPanels, which is the order used for both
            // panel managers here.
            controlPanelManager.Initialize(projectSerializer);
            controlPanelManager.RegisterAllPanels();
            if (widgetPanelManager == null)
            {
                Debug.LogError("[EdgeManager] widgetPanelManager が未割り当てです。シーンの WidgetPanelManager をインスペクタで割り当ててください");
                return;
            }
            projectSerializer.SetWidgetPanelManager(widgetPanelManager);
            widgetPanelManager.Initialize(projectSerializer);
            widgetPanelManager.RegisterAllPanels();
        }
        
        /// <summary>
        /// Adds a ModuleFactory only when none exists, so the node creator has a factory to call.
        /// </summary>
        private void InitializeModuleFactory()
        {
            if (ModuleFactory.instance == null)
            {
                gameObject.AddComponent<ModuleFactory>();
            }
        }
        
        /// <summary>
        /// Subscribes to the global node registry; OnDestroy removes both handlers when the
        /// registry still exists.
        /// </summary>
        private void RegisterCallbacks()
        {
            NodeRegistry.instance.OnNodeCreated += OnNodeCreated;
            NodeRegistry.instance.OnNodeDestroyed += OnNodeDestroyed;
        }

        /// <summary>
        /// Re-subscribes every port found under transformedArea; before the UI is built this does
        /// nothing.
        /// </summary>
        public void RefreshPortSubscriptions()
        {
            if (transformedArea != null)
            {
                connectionManager?.SubscribeToAllPorts(transformedArea);
            }
        }

        #region Top Bar UI
        
        /// <summary>
        /// Builds the 40-high bar laid out as a row: action buttons on the left, a growing spacer,
        /// then the node count label pushed to the right edge.
        /// </summary>
        private void CreateTopBar()
        {
            topBar = new VisualElement();
            topBar.name = "TopBar";
            topBar.style.position = Position.Absolute;
            topBar.style.left = 0;
            topBar.style.top = 0;
            topBar.style.right = 0;
            topBar.style.height = 40;
            topBar.style.backgroundColor = new Color(0.15f, 0.15f, 0.16f);
            topBar.style.flexDirection = FlexDirection.Row;
            topBar.style.alignItems = Align.Center;
            topBar.style.paddingLeft = 10;
            topBar.style.paddingRight = 10;
            topBar.style.borderBottomWidth = 1;
            topBar.style.borderBottomColor = new Color(0.08f, 0.08f, 0.09f);
            topBar.pickingMode = PickingMode.Position;
            topBar.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Clicks outside the search UI dismiss the overlay results.
                if (!IsInsideSearchUI(evt.target as VisualElement)) HideSearchResults();
                // Stops the press from bubbling on to windowContentArea and its ancestors.
                evt.StopPropagation();
            });

            // Import
            var importGroupButton = CreateTopBarButton("Import Group");
            // Imported groups are placed at a fixed position of (200, 160).
            importGroupButton.clicked += () => projectSerializer?.ImportGroup(new Vector2(200, 160));
            topBar.Add(importGroupButton);
            
            // Center window button
            var centerButton = CreateTopBarIconButton("⌂");
            // Resets pan and zoom to the manipulator's initial transform.
            centerButton.clicked += () => panZoomManipulator.ResetTransform();
            topBar.Add(centerButton);

            // Navigate to the spatially adjacent node
            var navLeftButton = CreateTopBarIconButton("←");
            // Each arrow moves to the nearest node in that direction, wrapping to the far edge
            // when none lies that way.
            navLeftButton.clicked += () => NavigateToNode(-1, 0);
            topBar.Add(navLeftButton);
            var navUpButton = CreateTopBarIconButton("↑");
            navUpButton.clicked += () => NavigateToNode(0, -1);
            topBar.Add(navUpButton);
            var navDownButton = CreateTopBarIconButton("↓");
            navDownButton.clicked += () => NavigateToNode(0, 1);
            topBar.Add(navDownButton);
            var navRightButton = CreateTopBarIconButton("→");
            navRightButton.clicked += () => NavigateToNode(1, 0);
            topBar.Add(navRightButton);

            // Back to parent project button (hidden at root)
            groupBackButton = CreateTopBarButton("↑ Up");
            groupBackButton.clicked += () =>
            {
                // At the root project parentProject is null and the click does nothing.
                var parent = projectManager.ActiveProject?.parentProject;
                if (parent != null) projectManager.SetActiveProject(parent);
            };
            // Hidden at first; OnProjectChanged shows it once the active project has a parent.
            groupBackButton.style.display = DisplayStyle.None;
            topBar.Add(groupBackButton);
            
            // Node search
            topBar.Add(CreateNodeSearchField());

            // Adjust Layout tidies the graph in place; Auto Layout repositions it from scratch.
            var adjustLayoutButton = CreateTopBarButton("Adjust Layout");
            // Both layout buttons act on whatever project is active at click time.
            adjustLayoutButton.clicked += () => NodeAutoLayout.Tidy(projectManager.ActiveProject);
            topBar.Add(adjustLayoutButton);

            var autoLayoutButton = CreateTopBarButton("Auto Layout");
            autoLayoutButton.clicked += () => NodeAutoLayout.Arrange(projectManager.ActiveProject);
            topBar.Add(autoLayoutButton);

            // Spacer
            var spacer = new VisualElement();
            // Takes all spare width so the node count label ends up at the right edge.
            spacer.style.flexGrow = 1;
            topBar.Add(spacer);

            // Node count label
            var nodeCountLabel = new Label("Nodes: 0");
            nodeCountLabel.name = "NodeCountLabel";
            nodeCountLabel.style.fontSize = 12;
            nodeCountLabel.style.color = new Color(0.7f, 0.7f, 0.7f);
            topBar.Add(nodeCountLabel);
            
            windowContentArea.Add(topBar);
        }
        
        /// <summary>
        /// Refuses to delete the only remaining project, then asks for confirmation before
        /// deleting.
        /// </summary>
        private async void OnDeleteProject()
        {
            if (projectManager?.ActiveProject == null) return;
            if (projectManager.Projects.Count <= 1)
            {
                Debug.LogWarning("[EdgeManager] Cannot delete the last project");
                await DialogManager.Instance.ShowMessageAsync("Cannot delete the last project");
                return;
            }

            // The target is captured before awaiting the dialog, so the project deleted is the one
            // active when the action began even if the active project changes while the dialog is
            // open.
            var targetProject = projectManager.ActiveProject;
            string projectName = targetProject.projectName;
            bool confirmed = await DialogManager.Instance.ShowYesNoAsync(
                $"Delete \"{projectName}\"?",
                new Vector2(250, 120));
            if (!confirmed) return;
            if (projectManager.DeleteProject(targetProject))
            {
                UpdateGraphComboBoxChoices();
                Debug.Log($"[EdgeManager] Deleted project: {projectName}");
            }
        }

        /// <summary>
        /// Lists project names in the combo box, leaving out app-scope projects; does nothing
        /// before the combo box or manager exists.
        /// </summary>
        private void UpdateGraphComboBoxChoices()
        {
            if (graphComboBox == null || projectManager == null) return;
            var choices = projectManager.Projects
                .Where(p => !p.IsAppScope)
                .Select(p => p.projectName)
                .ToList();
            graphComboBox.Choices = choices;
        }
        
        /// <summary>
        /// Fixed 30-wide square-ish button that does not shrink, sized for a single glyph.
        /// </summary>
        private Button CreateTopBarIconButton(string glyph)
        {
            var button = CreateTopBarButton(glyph);
            button.style.width = 30;
            button.style.paddingLeft = 0;
            button.style.paddingRight = 0;
            button.style.flexShrink = 0;
            return button;
        }

        /// <summary>
        /// Shared style for every top bar button: 28 high, clipped text, flat dark background that
        /// lightens while the mouse is over it.
        /// </summary>
        private Button CreateTopBarButton(string text)
        {
            var button = new Button();
            button.text = text;
            button.style.height = 28;
            button.style.overflow = Overflow.Hidden;
            button.style.textOverflow = TextOverflow.Clip;
            button.style.paddingLeft = 12;
            button.style.paddingRight = 12;
            button.style.marginRight = 4;
            button.style.fontSize = 12;
            button.style.backgroundColor = new Color(0.2f, 0.2f, 0.22f);
            button.style.borderTopWidth = 0;
            button.style.borderBottomWidth = 0;
            button.style.borderLeftWidth = 0;
            button.style.borderRightWidth = 0;
            button.style.borderTopLeftRadius = 3;
            button.style.borderTopRightRadius = 3;
            button.style.borderBottomLeftRadius = 3;
            button.style.borderBottomRightRadius = 3;
            button.style.color = new Color(0.9f, 0.9f, 0.9f);
            button.pickingMode = PickingMode.Position;
            button.RegisterCallback<PointerDownEvent>(evt => { });
            // The hover color is set inline and restored on leave, so it overrides style sheet
            // hover rules.
            button.RegisterCallback<MouseEnterEvent>(evt => button.style.backgroundColor = new Color(0.28f, 0.28f, 0.3f));
            button.RegisterCallback<MouseLeaveEvent>(evt => button.style.backgroundColor = new Color(0.2f, 0.2f, 0.22f));

            return button;
        }
        
        /// <summary>
        /// Names the new project from the current count plus one; with two projects it becomes
        /// "NodeGraph_3".
        /// </summary>
        private void OnNewProject()
        {
            string projectName = $"NodeGraph_{projectManager.Projects.Count + 1}";
            projectManager.CreateNewProject(projectName);
            UpdateGraphComboBoxChoices();
        }
        
        private void ShowRenameDialog()
        {
            var project = projectManager?.ActiveProject;
        }
        
        private void OnSaveProject()
        {
            projectSerializer.SaveProject();
        }
        
        private void OnLoadProject()
        {
            projectSerializer.LoadProject();
        }
        
        /// <summary>
        /// Keeps everything tied to the active project in step: command target, history baseline,
        /// combo box, connection lines, node count, back button and port subscriptions.
        /// </summary>
        private void OnProjectChanged(NodeProject project)
        {
            CommandManager.instance?.SetCurrentProject(project);
            // Gives the history a starting snapshot for this project so its first edit can be
            // undone.
            GraphHistory.instance?.EnsureBaseline(project);
            previousProject = project;

            if (graphComboBox != null)
            {
                // Sets the shown name before refreshing the choices.
                graphComboBox.Value = project.projectName;
                UpdateGraphComboBoxChoices();
            }
            
            // Redraws lines right away instead of waiting for the next Update.
            RefreshConnections();
            UpdateNodeCount();
            if (groupBackButton != null)
                groupBackButton.style.display = project.parentProject != null ? DisplayStyle.Flex : DisplayStyle.None;
            // The newly shown nodes' ports need subscribing so drags from them work.
            RefreshPortSubscriptions();
        }

        private void OnProjectNameChanged(string projectName)
        {
        }

        /// <summary>
        /// Updates the line of each connection in the active project; no-op when there is none.
        /// </summary>
        private void RefreshConnections()
        {
            if (projectManager.ActiveProject == null) return;
            
            foreach (var connection in projectManager.ActiveProject.connections)
            {
                connectionManager.UpdateConnectionLine(connection);
            }
        }

        /// <summary>
        /// Searches all projects for the one that owns the module, whether or not it is currently active.
        /// Returns null when no project owns it.
        /// </summary>
        public NodeProject FindOwningProject(SymeVex.ModularSystemV2.Module module)
        {
            // Linear scan over every project; the first project whose module list contains the
            // module wins.
            if (module == null || projectManager == null) return null;
            return projectManager.Projects.FirstOrDefault(candidate => candidate.modules.Contains(module));
        }

        /// <summary>
        /// Switches the editor to the project that owns <paramref name="module"/>, pans the viewport to its node,
        /// and (when an endpoint id is supplied) pulses the matching control endpoint anchor on that node.
        /// Returns false when the module has no owning project.
        /// </summary>
        public bool RevealModule(SymeVex.ModularSystemV2.Module module, string endpointId = null)
        {
            // Returns false without changing anything when the module, manager or canvas is
            // missing, or no project owns the module.
            if (module == null || projectManager == null || pannnableArea == null) return false;
            var owner = FindOwningProject(module);
            if (owner == null) return false;
            // Switches even when the owner is already active.
            projectManager.SetActiveProject(owner);

            // Defer pan/select until the newly active project's nodes have been laid out.
            pannnableArea.schedule.Execute(() =>
            {
                Node node = module.GeneratedNode;
                if (node == null) return;
                panZoomManipulator?.PanTo(GetNodeCenter(node));
                SelectionManager.instance?.Select(module, addToSelection: false);
                if (!string.IsNullOrEmpty(endpointId))
                {
                    ControlEndpointAnchors.Pulse(module, endpointId);
                }
            }).ExecuteLater(50);
            return true;
        }
        
        #endregion
        
        #region Find Node

        /// <summary>
        /// Search box in the top bar: focusing rebuilds the search index, typing refreshes the
        /// results, Return jumps to the first hit and Escape clears and blurs.
        /// </summary>
        private VisualElement CreateNodeSearchField()
        {
            // Container sized like other top bar items
            var container = new VisualElement();
            // Saved so IsInsideSearchUI can tell search clicks from other top bar clicks.
            searchContainer = container;
            container.style.width = 200;
            container.style.minWidth = 110;
            // Allows the box to narrow from 200 down to its 110 minimum when the bar runs out of
            // room.
            container.style.flexShrink = 1;
            container.style.marginRight = 4;
            container.style.flexDirection = FlexDirection.Row;
            container.style.alignItems = Align.Center;
            container.Add(CreateSearchIcon());

            // Search field
            var searchField = new TextField();
            searchField.style.flexGrow = 1;
            searchField.name = "NodeSearchField";
            searchField.tooltip = Loc.T("Search nodes");
            searchField.style.marginTop = 0;
            searchField.style.marginBottom = 0;
            searchField.style.marginLeft = 0;
            searchField.style.marginRight = 0;
            searchField.style.minHeight = 26;
            searchField.style.fontSize = 12;
            // Prevent the node editor's outside-click deselect from firing when clicking this field.
            searchField.AddToClassList("non-draggable-node-ui");
            container.Add(searchField);

            searchField.RegisterCallback<FocusInEvent>(_ =>
            {
                // The index is rebuilt from all projects each time the field gains focus, so nodes
                // added since the last search are found.
                NodeSearch.BuildIndex(projectManager);
                ShowSearchResults(searchField.value);
            });
            searchField.RegisterValueChangedCallback(evt =>
            {
                ShowSearchResults(evt.newValue);
            });
            searchField.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Return opens the first best match without leaving the editor context.
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    if (currentSearchHits.Count > 0) JumpToSearchHit(currentSearchHits[0]);
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    // Clears the text without raising a change event, then hides the results
                    // directly.
                    searchField.SetValueWithoutNotify("");
                    ShowSearchResults("");
                    searchField.Blur();
                    evt.StopPropagation();
                }
            });

            // Result panel floats below the field
            searchResultPanel = new VisualElement();
            searchResultPanel.style.position = Position.Absolute;
            searchResultPanel.style.top = 32;
            searchResultPanel.style.width = 320;
            searchResultPanel.style.maxHeight = 320;
            searchResultPanel.style.backgroundColor = NodeListTheme.ChipBg;
            searchResultPanel.style.display = DisplayStyle.None;
            // Shares the class that stops the canvas from treating clicks here as deselect or
            // node-picker clicks.
            searchResultPanel.AddToClassList("non-draggable-node-ui");
            container.Add(searchResultPanel);

            return container;
        }

        // Drawn rather than an emoji glyph, which UI Toolkit fonts may lack.
        private VisualElement CreateSearchIcon()
        {
            var icon = new VisualElement
            {
                style =
                {
                    width = 16,
                    height = 16,
                    flexShrink = 0,
                    marginRight = 5
                },
                pickingMode = PickingMode.Ignore
            };
            var ring = new VisualElement();
            ring.style.position = Position.Absolute;
            ring.style.left = 1;
            ring.style.top = 1;
            ring.style.width = 10;
            ring.style.height = 10;
            ring.style.borderTopWidth = 1.5f;
            ring.style.borderBottomWidth = 1.5f;
            ring.style.borderLeftWidth = 1.5f;
            ring.style.borderRightWidth = 1.5f;
            ring.style.borderTopColor = NodeListTheme.TextMuted;
            ring.style.borderBottomColor = NodeListTheme.TextMuted;
            ring.style.borderLeftColor = NodeListTheme.TextMuted;
            ring.style.borderRightColor = NodeListTheme.TextMuted;
            ring.style.borderTopLeftRadius = 5;
            ring.style.borderTopRightRadius = 5;
            ring.style.borderBottomLeftRadius = 5;
            ring.style.borderBottomRightRadius = 5;
            icon.Add(ring);

            var handle = new VisualElement();
            handle.style.position = Position.Absolute;
            handle.style.left = 10;
            handle.style.top = 11;
            handle.style.width = 6;
            handle.style.height = 1.5f;
            handle.style.backgroundColor = NodeListTheme.TextMuted;
            handle.style.rotate = new Rotate(new Angle(45, AngleUnit.Degree));
            icon.Add(handle);
            return icon;
        }

        /// <summary>
        /// Rebuilds the results panel from scratch on every call.
        /// </summary>
        private void ShowSearchResults(string query)
        {
            if (searchResultPanel == null) return;
            searchResultPanel.Clear();
            // currentSearchHits is replaced before the empty-query check, so Return acts on
            // whatever NodeSearch.Find gives for an empty query.
            currentSearchHits = NodeSearch.Find(query);
            if (string.IsNullOrEmpty(query))
            {
                searchResultPanel.style.display = DisplayStyle.None;
                return;
            }
            searchResultPanel.style.display = DisplayStyle.Flex;
            // Keeps the panel above its siblings in the search container.
            searchResultPanel.BringToFront();
            if (currentSearchHits.Count == 0)
            {
                searchResultPanel.Add(CreateSearchNoticeRow(Loc.T("No matching nodes")));
                return;
            }

            var scrollView = new ScrollView();
            scrollView.style.maxHeight = 300;
            searchResultPanel.Add(scrollView);
            // Caps the rows at MaxSearchResults; with 55 hits, 40 rows are shown and the notice
            // reports "+15 more".
            int shownCount = Mathf.Min(currentSearchHits.Count, MaxSearchResults);
            for (int i = 0; i < shownCount; i++)
            {
                // Every row after the first gets a top border as a separator.
                scrollView.Add(CreateSearchResultRow(currentSearchHits[i], i > 0));
            }
            if (currentSearchHits.Count > shownCount)
            {
                // Added to the panel outside the scroll view, so the notice stays visible below
                // the list.
                searchResultPanel.Add(CreateSearchNoticeRow(Loc.T("+{0} more — refine the search", currentSearchHits.Count - shownCount)));
            }
        }

        private Label CreateSearchNoticeRow(string text)
        {
            return new Label(text)
            {
                style =
                {
                    paddingLeft = 8, paddingRight = 8,
                    paddingTop = 6, paddingBottom = 6,
                    fontSize = 10,
                    color = NodeListTheme.TextMuted
                },
                pickingMode = PickingMode.Ignore
            };
        }

        /// <summary>
        /// One clickable result: module title on top, then breadcrumb and matched term on a muted
        /// second line.
        /// </summary>
        private VisualElement CreateSearchResultRow(NodeSearchHit hit, bool showSeparator)
        {
            var captured = hit;
            var row = new VisualElement();
            row.style.paddingLeft = 8;
            row.style.paddingRight = 8;
            row.style.paddingTop = 5;
            row.style.paddingBottom = 5;
            if (showSeparator)
            {
                row.style.borderTopWidth = 1;
                row.style.borderTopColor = NodeListTheme.Border;
            }

            // Without this class the editor's outside-click handling would treat a click on the row as a deselect.
            row.AddToClassList("non-draggable-node-ui");

            var nameLabel = new Label(captured.Module.DisplayTitle);
            nameLabel.style.fontSize = 12;
            nameLabel.style.color = NodeListTheme.TextSelected;
            nameLabel.pickingMode = PickingMode.Ignore;
            row.Add(nameLabel);

            // With a breadcrumb the line reads "breadcrumb · term"; without one it is just the
            // matched term.
            var breadcrumbLabel = new Label((string.IsNullOrEmpty(captured.Breadcrumb) ? "" : captured.Breadcrumb + " · ")
                + captured.MatchedTerm);
            breadcrumbLabel.style.fontSize = 10;
            breadcrumbLabel.style.color = NodeListTheme.TextMuted;
            breadcrumbLabel.pickingMode = PickingMode.Ignore;
            row.Add(breadcrumbLabel);

            row.RegisterCallback<PointerEnterEvent>(_ => row.style.backgroundColor = NodeListTheme.Hover);
            row.RegisterCallback<PointerLeaveEvent>(_ => row.style.backgroundColor = Color.clear);
            row.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the left button (0) jumps; other buttons fall through.
                if (evt.button != 0) return;
                JumpToSearchHit(captured);
                evt.StopPropagation();
            });

            return row;
        }
        
        /// <summary>
        /// Switches project when the hit lives elsewhere, then pans and selects on the node's
        /// scheduler so the node's resolved layout is used.
        /// </summary>
        private void JumpToSearchHit(NodeSearchHit hit)
        {
            if (hit?.Module == null) return;
            if (hit.Project != null && projectManager.ActiveProject != hit.Project)
            {
                projectManager.SetActiveProject(hit.Project);
            }
            var node = hit.Module.GeneratedNode;
            if (node == null) return;

            // Runs on the node's scheduler, so the pan waits for the node to be in a panel with
            // its layout resolved.
            node.schedule.Execute(() =>
            {
                panZoomManipulator.PanTo(GetNodeCenter(node));
                SelectionManager.instance?.Select(hit.Module, addToSelection: false);
            });

            // Hidden at once, before the scheduled pan runs.
            if (searchResultPanel != null)
                searchResultPanel.style.display = DisplayStyle.None;
        }

        /// <summary>True when the element lies inside the search container.</summary>
        private bool IsInsideSearchUI(VisualElement element)
        {
            // Walks up the parent chain from the clicked element; a null element returns false.
            var current = element;
            while (current != null)
            {
                if (current == searchContainer) return true;
                current = current.parent;
            }
            return false;
        }

        private void HideSearchResults()
        {
            if (searchResultPanel != null)
                searchResultPanel.style.display = DisplayStyle.None;
        }

        #endregion

        #region Node Navigation

        /// <summary>
        /// Pans from the current view center to the chosen node and selects its behaviour; nothing
        /// happens when the active project has no nodes.
        /// </summary>
        private void NavigateToNode(int directionX, int directionY = 0)
        {
            Vector2 currentViewCenter = panZoomManipulator.GetViewCenter();
            var nearestNode = FindNearestNode(currentViewCenter, directionX, directionY);
            if (nearestNode != null)
            {
                Vector2 nodeCenter = GetNodeCenter(nearestNode);
                panZoomManipulator.PanTo(nodeCenter);
                SelectionManager.instance?.Select(nearestNode.Behaviour);
            }
        }

        /// <summary>
        /// Finds the nearest node from a given position.
        /// directionX: 1 = right, -1 = left, 0 = no horizontal filtering
        /// directionY: 1 = down, -1 = up, 0 = no vertical filtering
        /// When no node lies in the requested direction, wraps to the node at the opposite edge.
        /// </summary>
        private Node FindNearestNode(Vector2 fromPosition, int directionX = 0, int directionY = 0)
        {
            // Modules without a generated node are skipped, so only nodes that exist on the canvas
            // are candidates.
            var modules = projectManager?.ActiveProject?.modules;
            if (modules == null || modules.Count == 0) return null;

            var allNodes = modules.Select(m => m.GeneratedNode).Where(n => n != null).ToList();
            if (allNodes.Count == 0) return null;

            // directionX=0,directionY=0 means "any direction" — return nearest regardless of position
            if (directionX == 0 && directionY == 0)
                return allNodes.OrderBy(n => Vector2.Distance(GetNodeCenter(n), fromPosition)).FirstOrDefault();

            // Filter nodes in the specified direction (10px tolerance to exclude the current node)
            var candidates = allNodes
                .Where(n =>
                {
                    Vector2 c = GetNodeCenter(n);
                    // Example: from x=100 moving right, a node centered at x=105 is excluded and
                    // one at x=111 is kept; an axis whose direction is 0 accepts any position.
                    bool inX = directionX > 0 ? c.x > fromPosition.x + 10f : directionX < 0 ? c.x < fromPosition.x - 10f : true;
                    bool inY = directionY > 0 ? c.y > fromPosition.y + 10f : directionY < 0 ? c.y < fromPosition.y - 10f : true;
                    return inX && inY;
                })
                .OrderBy(n => Vector2.Distance(GetNodeCenter(n), fromPosition))
                .ToList();

            // When nothing lies ahead, moving right wraps to the leftmost node, moving left to the
            // rightmost, and likewise vertically; when both axes are set, the horizontal wrap
            // wins.
            if (candidates.Count == 0)
            {
                // Fallback: no node found in that direction — wrap around to the node at the opposite edge
                if (directionX != 0)
                    return directionX > 0
                        ? allNodes.OrderBy(n => GetNodeCenter(n).x).FirstOrDefault()
                        : allNodes.OrderByDescending(n => GetNodeCenter(n).x).FirstOrDefault();
                if (directionY != 0)
                    return directionY > 0
                        ? allNodes.OrderBy(n => GetNodeCenter(n).y).FirstOrDefault()
                        : allNodes.OrderByDescending(n => GetNodeCenter(n).y).FirstOrDefault();
            }

            // Nearest by straight-line distance among the nodes that passed the filter.
            return candidates.FirstOrDefault();
        }

        /// <summary>
        /// Uses resolved layout values in the node's parent coordinates; left 100, top 50, width
        /// 200, height 80 gives (200, 90).
        /// </summary>
        private Vector2 GetNodeCenter(Node node)
        {
            float left = node.resolvedStyle.left;
            float top = node.resolvedStyle.top;
            float width = node.resolvedStyle.width;
            float height = node.resolvedStyle.height;
            return new Vector2(left + width / 2, top + height / 2);
        }

        #endregion

        #region NodeCreator
        
        /// <summary>
        /// Closes search results on any press, then decides whether a right-click should open the
        /// node creator or a left-click should close it.
        /// </summary>
        private void OnPannnableAreaPointerDown(PointerDownEvent evt)
        {
            HideSearchResults();

            // Right-click opens the node picker unless the event came from something that owns it.
            if (evt.button == 1)
            {
                // A right-click on anything inside a node's own fields or buttons, or an inline
                // parameter field, is left to that element.
                VisualElement target = evt.target as VisualElement;
                while (target != null)
                {
                    // Node UI fields/buttons handle their own context menus.
                    if (target.ClassListContains("non-draggable-node-ui")) return;
                    // Inline parameter fields (wheel-drag adjustment) also need their own right-click.
                    if (target.ClassListContains("port-inline-field")) return;
                    target = target.parent;
                }
            }

            // Presses whose position falls inside the minimap's rectangle are left to the minimap.
            if (minimap != null)
            {
                Vector2 localInMinimap = minimap.WorldToLocal(evt.position);
                if (minimap.ContainsPoint(localInMinimap)) return;
            }

            // Presses inside the open creator are left to it; a left or right press outside closes
            // it, and a right press also reopens it at the cursor.
            if (nodeCreator != null)
            {
                Vector2 localInCreator = nodeCreator.WorldToLocal(evt.position);
                if (nodeCreator.ContainsPoint(localInCreator)) return;

                // click or right-click outside → close; right-click also opens creator at new position
                if (evt.button == 0 || evt.button == 1)
                {
                    nodeCreator.RemoveFromHierarchy();
                    nodeCreator = null;
                    if (evt.button == 1)
                    {
                        // windowPos places the menu in pannable-area space; spawnPos converts it
                        // into transformed space, where the node will be placed.
                        Vector2 windowPos = pannnableArea.WorldToLocal(evt.position);
                        Vector2 spawnPos = panZoomManipulator.PannnableToTransformed(windowPos);
                        ShowNodeCreator(windowPos, spawnPos);
                        evt.StopPropagation();
                    }
                    return;
                }
            }

            // Right-click opens the node creator at the cursor position.
            if (evt.button == 1)
            {
                Vector2 windowPos = pannnableArea.WorldToLocal(evt.position);
                Vector2 spawnPos = panZoomManipulator.PannnableToTransformed(windowPos);
                ShowNodeCreator(windowPos, spawnPos);
                evt.StopPropagation();
            }
        }


        /// <summary>
        /// Always closes any open creator first; in a read-only project it stops there, so nothing
        /// opens.
        /// </summary>
        private void ShowNodeCreator(Vector2 windowPosition, Vector2 spawnPosition, Func<NodeInfo, bool> filter = null, Port portDragSource = null)
        {
            CloseNodeCreator();
            if (IsActiveProjectReadOnly) return;
            nodeCreator = new NodeCreatorWindow(windowPosition, filter);
            nodeCreator.OnBackgroundClicked += () => CloseNodeCreator();
            // Right-clicking the creator's background reopens it at that spot without the filter
            // or port source.
            nodeCreator.OnBackgroundRightClicked += worldPos =>
            {
                Vector2 windowPos = pannnableArea.WorldToLocal(worldPos);
                Vector2 newSpawnPos = panZoomManipulator.PannnableToTransformed(windowPos);
                ShowNodeCreator(windowPos, newSpawnPos);
            };
            nodeCreator.OnNodeSelected += (nodeInfo, _) =>
            {
                // Recorded before the factory call; OnNodeCreated reads it for the next created
                // node and then clears it.
                LastSpawnPosition = spawnPosition;

                var module = ModuleFactory.instance?.CreateModuleFromNodeInfo(nodeInfo, spawnPosition);

                // Auto-connecting only happens when the creator was opened from a port drag and
                // the new module has a node.
                if (portDragSource != null && module != null && module.GeneratedNode != null)
                {
                    AutoConnect(portDragSource, module.GeneratedNode, windowPosition);
                }

                CloseNodeCreator();
            };
            pannnableArea.Add(nodeCreator);
        }

        /// <summary>
        /// Opens the creator at the drop point, listing only nodes that NodePortFilter says are
        /// compatible with the dragged port.
        /// </summary>
        private void ShowNodeCreatorForPortDrag(Port draggedPort, Vector2 worldPos)
        {
            if (draggedPort == null) return;
            Vector2 windowPos = pannnableArea.WorldToLocal(worldPos);
            Vector2 spawnPos = panZoomManipulator.PannnableToTransformed(windowPos);
            ShowNodeCreator(windowPos, spawnPos,
                filter: n => NodePortFilter.IsCompatible(n, draggedPort),
                portDragSource: draggedPort);
        }

        /// <summary>
        /// Connects the dragged port to the new node: an output source looks at the new node's
        /// inputs and an input source at its outputs.
        /// </summary>
        private void AutoConnect(Port source, Node newNode, Vector2 menuPos)
        {
            if (source == null || newNode == null) return;

            List<Port> matchingPorts = source.Direction == PortDirection.Output
                ? newNode.GetInputPorts()
                : newNode.GetOutputPorts();

            var compatible = new List<Port>();
            foreach (var p in matchingPorts)
            {
                if (connectionManager != null && connectionManager.CanConnect(source, p))
                    compatible.Add(p);
            }

            // With no compatible port nothing is connected; with exactly one the connection is
            // made directly; with more, a picker lets the user choose.
            if (compatible.Count == 0) return;

            if (compatible.Count == 1)
            {
                CreateConnectionPublic(source, compatible[0]);
                return;
            }

            // Only one port picker is open at a time.
            ClosePortPicker();
            var picker = new PortPickerMenu(menuPos, compatible);
            picker.OnPortChosen += port =>
            {
                CreateConnectionPublic(source, port);
                ClosePortPicker();
            };
            picker.OnDismissed += ClosePortPicker;
            portPicker = picker;
            pannnableArea.Add(picker);
            // Gives the picker keyboard focus straight away.
            picker.Focus();
        }

        private void ClosePortPicker()
        {
            if (portPicker != null)
            {
                portPicker.RemoveFromHierarchy();
                portPicker = null;
            }
        }
        
        /// <summary>
        /// Safe to call when nothing is open.
        /// </summary>
        public void CloseNodeCreator()
        {
            if (nodeCreator != null)
            {
                nodeCreator.RemoveFromHierarchy();
                nodeCreator = null;
            }
        }
        
        /// <summary>
        /// Places a new node and adds it to the placement project; resolves the project the same
        /// way as PlacementProject.
        /// </summary>
        private void OnNodeCreated(NodeBehaviour behaviour, Node node)
        {
            var project = nodePlacementOverride ?? projectManager.ActiveProject;
            // With no project the node is neither placed nor recorded, and LastSpawnPosition is
            // left for the next node.
            if (project == null) return;

            if (LastSpawnPosition != null)
            {
                node.SetPosition(LastSpawnPosition.Value);

                if (behaviour is Module module && module.moduleData != null)
                {
                    // Saved data gets the same position with z set to 0.
                    module.moduleData.position = new Vector3(LastSpawnPosition.Value.x, LastSpawnPosition.Value.y, 0);
                }

                LastSpawnPosition = null;
            }
            else
            {
                // Random.Range with int arguments excludes the maximum, so x falls in 100..499 and
                // y in 100..399.
                float posX = UnityEngine.Random.Range(100, 500);
                float posY = UnityEngine.Random.Range(100, 400);
                node.SetPosition(new Vector2(posX, posY));

                if (behaviour is Module module && module.moduleData != null)
                {
                    module.moduleData.position = new Vector3(posX, posY, 0);
                }
            }
            
            // Insert the node before the connection layer so cables stay drawn above node panels.
            // New nodes go just before the connection draw layer rather than appended, so they
            // never end up above the cables. If the layer is not in the container, IndexOf returns
            // -1 and the node is appended instead.
            int connectionLayerIndex = project.nodeContainer.IndexOf(project.connectionDrawLayer);
            if (connectionLayerIndex >= 0)
                project.nodeContainer.Insert(connectionLayerIndex, node);
            else
                project.nodeContainer.Add(node);

            // Only Module behaviours are added to the project's module list, which drives culling,
            // counting, search and select-all.
            if (behaviour is Module moduleForProject)
            {
                project.modules.Add(moduleForProject);
            }

            // Subscribe the new node's ports.
            connectionManager.SubscribeToAllPorts(transformedArea);
        }
        
        private void OnNodeDestroyed(NodeBehaviour behaviour, Node node)
        {
        }
        
        #endregion
        
        #region Connection Management
        
        /// <summary>
        /// Returns false when there is no connection manager.
        /// </summary>
        public bool CreateConnectionPublic(Port fromPort, Port toPort, bool startMuted = false)
        {
            return connectionManager != null && connectionManager.CreateConnectionPublic(fromPort, toPort, startMuted);
        }

        /// <summary>Forwards the mute MIDI mappings of the connection between the two ports to the connection manager for restoring.</summary>
        public void RestoreMuteMidiMappingsFor(Port fromPort, Port toPort, List<MidiMapping> mappings)
        {
            // Does nothing when there is no connection manager.
            connectionManager?.RestoreMuteMidiMappingsFor(fromPort, toPort, mappings);
        }

        /// <summary>
        /// Only connections of the active project are returned; an empty sequence when none is
        /// active.
        /// </summary>
        public IEnumerable<EdgeConnection> GetAllConnections()
        {
            return projectManager.ActiveProject?.connections ?? Enumerable.Empty<EdgeConnection>();
        }
        
        #endregion
        
        #region Input Handling
        
        /// <summary>
        /// Per-frame order: pan/zoom animation, connection lines and culling, layer order, keyboard
        /// shortcuts, node count, minimap.
        /// </summary>
        private void Update()
        {
            panZoomManipulator?.ProcessAutoScroll();
            panZoomManipulator?.ProcessZoomAnimation();

            var project = projectManager?.ActiveProject;
            if (project != null)
            {
                // One cull rectangle per frame is shared by every line and node.
                var view = GetCullRect();
                foreach (var info in project.connections)
                {
                    UpdateConnectionLineForProject(project, info, view);
                }
                // Passing the editor panel means nodes shown in another panel are never hidden by
                // this culling.
                CullOffscreenNodes(project, view, pannnableArea.panel);
            }

            // Keep the connection layers last so connections render above nodes.
            if (project != null)
            {
                var container = project.nodeContainer;
                var front = project.connectionFrontLayer;
                int childCount = container.childCount;
                bool correctOrder = front != null
                    ? childCount >= 2 && container[childCount - 2] == project.connectionDrawLayer && container[childCount - 1] == front
                    : childCount >= 1 && container[childCount - 1] == project.connectionDrawLayer;
                if (!correctOrder)
                {
                    // Bringing the draw layer forward first and then the front layer leaves the
                    // front layer as the very last child.
                    project.connectionDrawLayer.BringToFront();
                    front?.BringToFront();
                }
            }

            HandleKeyboardInput();

            // Update node count
            UpdateNodeCount();
            
            minimap?.UpdateMinimap();
        }

        /// <summary>
        /// Redraws one connection and hides it when its padded bounds fall outside the cull
        /// rectangle.
        /// </summary>
        private void UpdateConnectionLineForProject(NodeProject project, EdgeConnection info, Rect view)
        {
            // Despite the names, fromLocal and toLocal hold world-space port centers; they are
            // converted below for drawing and used unconverted for culling.
            Vector2 fromLocal = info.FromPort.GetWorldCenter();
            Vector2 toLocal = info.ToPort.GetWorldCenter();

            Vector2 drawFrom = project.connectionDrawLayer.WorldToLocal(fromLocal);
            Vector2 drawTo = project.connectionDrawLayer.WorldToLocal(toLocal);

            info.DrawLine.SetPoints(drawFrom, drawTo);
            info.HitBox.SetPoints(drawFrom, drawTo);
            info.UpdateMutePosition(drawFrom, drawTo);

            // Pad the endpoint bounds so the curve's bulge is not culled early.
            float bulge = LineBulge * panZoomManipulator.GetZoomScale();
            // World-space bounds padded by the scaled bulge; from (0,0) to (300,100) at zoom 2
            // gives (-200,-200) to (500,300).
            var lineBounds = Rect.MinMaxRect(
                Mathf.Min(fromLocal.x, toLocal.x) - bulge, Mathf.Min(fromLocal.y, toLocal.y) - bulge,
                Mathf.Max(fromLocal.x, toLocal.x) + bulge, Mathf.Max(fromLocal.y, toLocal.y) + bulge);
            // Only visibility changes, so hidden lines keep their layout and points.
            var visibility = lineBounds.Overlaps(view) ? Visibility.Visible : Visibility.Hidden;
            info.DrawLine.style.visibility = visibility;
            info.HitBox.style.visibility = visibility;
            if (info.MuteToggle != null)
            {
                info.MuteToggle.style.visibility = visibility;
            }
        }

        /// <summary>
        /// worldBound of the canvas grown by CullMargin on every side; an 800x600 area at the
        /// origin gives (-200,-200) to (1000,800).
        /// </summary>
        private Rect GetCullRect()
        {
            var area = pannnableArea.worldBound;
            return Rect.MinMaxRect(area.xMin - CullMargin, area.yMin - CullMargin,
                                   area.xMax + CullMargin, area.yMax + CullMargin);
        }

        /// <summary>
        /// Hides nodes outside the view using visibility only, so their layout is untouched; null
        /// modules and nodes with no generated element are skipped.
        /// </summary>
        private static void CullOffscreenNodes(NodeProject project, Rect view, IPanel editorPanel)
        {
            foreach (var module in project.modules)
            {
                var node = module?.GeneratedNode;
                if (node == null || node.panel != editorPanel) continue;
                node.style.visibility = node.worldBound.Overlaps(view) ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Polls Unity Input for shortcuts while the content lives in the app root panel; most
        /// actions also require the pointer to be over the editor.
        /// </summary>
        private void HandleKeyboardInput()
        {
            if (GroupSelectionCommand.IsRunning) return;
            // Any field that wants raw keys turns off all shortcuts for this frame.
            if (IsTextFieldFocused())
                return;

            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool cmd = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            bool modifier = ctrl || cmd;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // In a read-only project, pressing any editing key this frame ends the whole handler,
            // so Escape and select-all are also skipped that frame.
            if (IsNodeEditorActive && IsActiveProjectReadOnly)
            {
                foreach (KeyCode key in EditingKeys)
                {
                    if (Input.GetKeyDown(key) && IsEditingKey(key, modifier))
                    {
                        return;
                    }
                }
            }

            // Undo Manager コマンド
            if (modifier && IsNodeEditorActive)
            {
                // Ctrl+Z undoes; Ctrl+Shift+Z and Ctrl+Y both redo.
                if (Input.GetKeyDown(KeyCode.Z) && !shift)
                {
                    GraphHistory.instance?.Undo();
                }
                if (Input.GetKeyDown(KeyCode.Z) && shift)
                {
                    GraphHistory.instance?.Redo();
                }
                if (Input.GetKeyDown(KeyCode.Y))
                {
                    GraphHistory.instance?.Redo();
                }
            }

            // Clipboard コマンド
            if (modifier && IsNodeEditorActive)
            {
                // Copy runs the command directly instead of through CommandManager, as in the
                // detached handler.
                if (Input.GetKeyDown(KeyCode.C))
                {
                    var selectedNodes = SelectionManager.instance?.GetSelectedNodes().ToList();
                    if (selectedNodes != null && selectedNodes.Count > 0)
                    {
                        var copyCmd = new CopyCommand(selectedNodes);
                        copyCmd.Execute();
                        Debug.Log($"[EdgeManager] Copied {selectedNodes.Count} nodes");
                    }
                }
                if (Input.GetKeyDown(KeyCode.V))
                {
                    // Paste with zero offset.
                    CommandManager.instance?.Execute(new PasteCommand());
                }
                if (Input.GetKeyDown(KeyCode.D))
                {
                    var selectedNodes = SelectionManager.instance?.GetSelectedNodes().ToList();
                    if (selectedNodes != null && selectedNodes.Count > 0)
                    {
                        CommandManager.instance?.Execute(new DuplicateCommand(selectedNodes));
                    }
                }
                if (Input.GetKeyDown(KeyCode.G))
                {
                    if (shift)
                        UngroupCommand.Execute();
                    else
                        GroupSelectionCommand.Execute();
                }
            }

            // Delete, unlike Escape and select-all below, requires the pointer to be over the
            // editor.
            if (Input.GetKeyDown(KeyCode.Delete) && IsNodeEditorActive)
            {
                SelectionManager.instance?.DeleteSelected();
            }

            // Escape clears the selection whatever the pointer position.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                SelectionManager.instance?.ClearSelection();
            }

            // Select-all adds the modules of the active project only.
            if (modifier && Input.GetKeyDown(KeyCode.A))
            {
                foreach (var behaviour in projectManager?.ActiveProject?.modules ?? Enumerable.Empty<Module>())
                {
                    SelectionManager.instance?.Select(behaviour, addToSelection: true);
                }
            }
        }

        /// <summary>
        /// Delegates to KeyboardFocusGuard to decide whether a focused control wants raw key input.
        /// </summary>
        private bool IsTextFieldFocused()
        {
            return KeyboardFocusGuard.WantsRawKeyboardInput();
        }

        /// <summary>
        /// lastNodeCount starts at -1, so the first call with an active project always writes the
        /// label.
        /// </summary>
        private void UpdateNodeCount()
        {
            var label = topBar?.Q<Label>("NodeCountLabel");
            if (label == null) return;
            if (projectManager.ActiveProject == null) return;
            int count = projectManager.ActiveProject.modules.Count;
            // Skip rewriting identical text to avoid a per-frame string allocation and relayout.
            if (count == lastNodeCount) return;
            lastNodeCount = count;
            label.text = $"Nodes: {count}";
        }
        
        #endregion
        
        #region Serialization Support
        
        /// <summary>
        /// Returns a fresh empty list when there is no connection manager.
        /// </summary>
        public List<EdgeSaveData> GetEdgeSaveData()
        {
            return connectionManager?.GetEdgeSaveData() ?? new List<EdgeSaveData>();
        }
        
        public void RemoveConnection(EdgeConnection connection)
        {
            connectionManager?.RemoveConnection(connection);
        }

        /// <summary>
        /// Null when no serializer has been created.
        /// </summary>
        public NodeProjectInformation SerializeProjectSnapshot(NodeProject project)
        {
            return projectSerializer?.SerializeProject(project);
        }

        /// <summary>
        /// Points the connection manager at the target project only for the duration of
        /// reconciliation; finally clears the override even on cancellation or failure.
        /// nodePlacementOverride is not touched.
        /// </summary>
        internal async UniTask ReconcileEdgesForHistory(List<EdgeSaveData> edges, IEnumerable<Module> modules, CancellationToken ct, NodeProject targetProject)
        {
            if (connectionManager == null) return;
            connectionManager.SetActiveProjectOverride(targetProject);
            try
            {
                var reconciler = new EdgeReconciler(connectionManager, new RestoreReport());
                await reconciler.ReconcileAsync(edges, modules, ct, 600);
            }
            finally
            {
                connectionManager.ClearActiveProjectOverride();
            }
        }
        
        public NodeProject GetActiveProject()
        {
            return projectManager?.ActiveProject;
        }
        
        /// <summary>
        /// Returns a new empty list when the project manager is not created yet.
        /// </summary>
        public IReadOnlyList<NodeProject> GetAllProjects()
        {
            return projectManager?.Projects ?? new List<NodeProject>();
        }

        /// <summary>
        /// Disposes the guard and connection manager and unhooks the registry handlers added in
        /// RegisterCallbacks.
        /// </summary>
        private void OnDestroy()
        {
            customNodeViewGuard?.Dispose();
            connectionManager?.Dispose();
            if (NodeRegistry.instance != null)
            {
                NodeRegistry.instance.OnNodeCreated -= OnNodeCreated;
                NodeRegistry.instance.OnNodeDestroyed -= OnNodeDestroyed;
            }
        }

        /// <summary>
        /// Keys polled for the read-only check; C and A are not listed, so copy and select-all
        /// still work in read-only projects.
        /// </summary>
        private static readonly KeyCode[] EditingKeys = new[]
        {
            KeyCode.Delete, KeyCode.Z, KeyCode.Y, KeyCode.V, KeyCode.D, KeyCode.G
        };
        
        #endregion

        #region Read-only DOM actions
        /// <summary>
        /// Delete counts as editing on its own; Z, Y, V, D and G count only with a modifier. So Z
        /// alone is false, Ctrl+Z true and Ctrl+C false.
        /// </summary>
        private static bool IsEditingKey(KeyCode key, bool modifier)
        {
            if (key == KeyCode.Delete) return true;
            return modifier && (key == KeyCode.Z || key == KeyCode.Y || key == KeyCode.V || key == KeyCode.D || key == KeyCode.G);
        }
        #endregion
    }
}
