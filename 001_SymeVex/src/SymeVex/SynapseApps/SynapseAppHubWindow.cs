/*
 * Builds and drives a UI Toolkit window that lists app projects from a SynapseAppRuntime and lets
 * the user create, add, start, stop, reload, inspect and unlink them, plus start or stop an MCP
 * server. Open stores the runtime and subscribes to its InstancesChanged event; the first call
 * builds the UI asynchronously through UIManager, and every later instance change rebuilds the
 * project list from scratch. Each rebuild disposes the reactive state subscriptions held in
 * rowSubscriptions and clears the info-panel map, then recreates one row per project:
 * single-instance projects get one row, multi-instance projects get a header plus a sub-row per
 * slot. Folder picking goes through the Crosstales FileBrowser with a one-shot completion handler
 * guarded by folderPickMode. The MCP controls are kept in step with the server by a 500 ms poll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Crosstales.FB;
using Cysharp.Threading.Tasks;
using SymeVex.SynapseApps.DevTools;
using SymeVex.UIToolkit;
using SymeVex.Utility;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.SynapseApps
{
    /// <summary>Entry window, shown through <see cref="UIManager"/>, that lists app projects
    /// and creates, adds, opens and manages them.</summary>
    public sealed class SynapseAppHubWindow : MonoBehaviour
    {
        /// <summary>State dot colors.</summary>
        private static Color StateColor(SynapseAppState state)
        {
            // Running, the two transitional states and Failed each get their own colour; Stopped
            // and any other value fall to the grey default, which is also the colour a new dot
            // starts with.
            switch (state)
            {
                case SynapseAppState.Running:
                    return new Color(0.30f, 0.72f, 0.38f);
                case SynapseAppState.Starting:
                case SynapseAppState.Reloading:
                    return new Color(0.85f, 0.66f, 0.15f);
                case SynapseAppState.Failed:
                    return new Color(0.85f, 0.28f, 0.28f);
                default:
                    return new Color(0.38f, 0.38f, 0.38f);
            }
        }

        #region UI Elements
        /// <summary>
        /// Window id passed to UIManager.ShowEmptyWindow when the window is first shown.
        /// </summary>
        private const string WindowId = "synapse-app-hub";
        private Window window;
        private ScrollView projectList;
        private TextField projectNameField;
        private VisualElement newProjectRow;
        private Label newProjectDestination;
        /// <summary>
        /// Id of a project to highlight and scroll to on the next list rebuild; set after a create
        /// or add and cleared only once the scroll has run.
        /// </summary>
        private string highlightedProjectId;
        private Label statusLabel;
        /// <summary>
        /// Set by Open; RefreshProjectList does nothing while it is null, and OnDestroy uses it to
        /// unsubscribe.
        /// </summary>
        private SynapseAppRuntime runtime;
        /// <summary>
        /// Holds every state subscription made by the current rows; RefreshProjectList and
        /// OnDestroy clear it, which disposes the subscriptions so callbacks stop touching rows
        /// that were thrown away.
        /// </summary>
        private readonly CompositeDisposable rowSubscriptions = new CompositeDisposable();
        /// <summary>
        /// Info panels currently attached, keyed by project, so ToggleInfo can remove an open one;
        /// cleared on every rebuild because the rows they hang from are discarded.
        /// </summary>
        private readonly Dictionary<SynapseAppProject, VisualElement> infoPanels = new Dictionary<SynapseAppProject, VisualElement>();
        /// <summary>
        /// Console windows keyed by project id for single-instance projects and by InstanceId for
        /// slots, so a repeated Console click focuses the existing window.
        /// </summary>
        private readonly Dictionary<string, AppConsoleWindow> consoleWindows = new Dictionary<string, AppConsoleWindow>();
        /// <summary>
        /// Set only at the end of OpenAsync, after the UI exists; until then Open starts OpenAsync
        /// again instead of refreshing.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Which operation the pending folder picker serves; None means no picker is open and a new
        /// one may start.
        /// </summary>
        private enum FolderPickMode
        {
            None,
            NewProjectParent,
            AddProject,
        }

        private FolderPickMode folderPickMode;
        private Toggle mcpToggle;
        private IntegerField mcpPortField;
        private Label mcpStatusLabel;

        /// <summary>
        /// Height shared by the top bar, the new-project row, the MCP row, project summary lines
        /// and slot sub-rows.
        /// </summary>
        private const int RowHeight = 26;   /* shared control-row height (bar, new-project row, dev rows) */
        private const int LabelFontSize = 12;   /* labels and inputs: one shared size */
        private const int SmallFontSize = 11;   /* secondary rows: paths, status, info */

        private static VisualElement CreateStateDot()
        {
            // Starts with the Stopped colour; ApplyStateDot recolours it when the real state is
            // known.
            return new VisualElement
            {
                style =
                {
                    width = 8,
                    height = 8,
                    flexShrink = 0,
                    marginRight = 8,
                    backgroundColor = StateColor(SynapseAppState.Stopped),
                },
            };
        }

        private static void ApplyStateDot(VisualElement dot, SynapseAppState state)
        {
            // The tooltip shows the enum name, so hovering the dot gives the state in text.
            dot.style.backgroundColor = StateColor(state);
            dot.tooltip = state.ToString();
        }

        /// <summary>Flat styling for text inputs: zero margins (4 right), no border and a dark
        /// (ChipBg) input area. <paramref name="width"/> 0 keeps the flex width.</summary>
        private static void StyleFlatInput(VisualElement field, float width = 0)
        {
            field.style.marginTop = 0;
            field.style.marginBottom = 0;
            field.style.marginLeft = 0;
            field.style.marginRight = 4;
            field.style.fontSize = LabelFontSize;
            field.style.color = NodeListTheme.TextSelected;
            // Width 0, the default, leaves the field to flex layout; BuildMcpRow passes 60 for the
            // port field.
            if (width > 0)
            {
                field.style.width = width;
            }

            // The inner input element is found by its USS class, whose value is the same for every
            // type argument, so the query also works on the IntegerField used for the port. If no
            // match is found only the outer field is styled.
            VisualElement input = field.Q(className: TextInputBaseField<string>.inputUssClassName);
            if (input != null)
            {
                input.style.backgroundColor = NodeListTheme.ChipBg;
                input.style.color = NodeListTheme.TextSelected;
                input.style.paddingTop = 2;
                input.style.paddingBottom = 2;
                input.style.borderTopWidth = 0;
                input.style.borderRightWidth = 0;
                input.style.borderBottomWidth = 0;
                input.style.borderLeftWidth = 0;
            }
        }

        /// <summary>Flat toggle styling: Text color for the toggle and its label.</summary>
        private static void StyleFlatToggle(Toggle toggle)
        {
            // Sets the font size on the toggle and colours its label element separately, since the
            // label may not take the colour from the toggle's own style.
            toggle.style.fontSize = SmallFontSize;
            toggle.style.color = NodeListTheme.Text;
            Label label = toggle.labelElement;
            if (label != null)
            {
                label.style.color = NodeListTheme.Text;
            }
        }

        private static Label CreateTag(string text)
        {
            // Small chip-style label used for the "dev", "multi" and slot-count tags in row
            // summaries.
            return new Label(text)
            {
                style =
                {
                    marginRight = 6,
                    paddingLeft = 5,
                    paddingRight = 5,
                    fontSize = SmallFontSize,
                    color = NodeListTheme.Text,
                    backgroundColor = NodeListTheme.ChipBg,
                },
            };
        }

        private static Label CreatePathLabel(string path)
        {
            // Wrapping path label placed at the bottom of a row's detail panel, so long folder
            // paths break across lines.
            return new Label(path)
            {
                style =
                {
                    marginTop = 2,
                    fontSize = 11,
                    color = NodeListTheme.TextMuted,
                    whiteSpace = WhiteSpace.Normal,
                },
            };
        }

        /// <summary>Flat button styling on a dark ChipBg surface with square corners.
        /// Explicit 0 margins: UI Toolkit buttons default to 3px.</summary>
        private static Button StyleFlat(Button button, bool primary = false)
        {
            // Fixed 22 px height keeps every button the same size inside the 26 px rows.
            button.style.height = 22;
            button.style.marginTop = 0;
            button.style.marginBottom = 0;
            button.style.marginLeft = 0;
            button.style.marginRight = 4;
            button.style.paddingLeft = 10;
            button.style.paddingRight = 10;
            button.style.borderTopWidth = 0;
            button.style.borderRightWidth = 0;
            button.style.borderBottomWidth = 0;
            button.style.borderLeftWidth = 0;
            button.style.borderTopLeftRadius = 0;
            button.style.borderTopRightRadius = 0;
            button.style.borderBottomLeftRadius = 0;
            button.style.borderBottomRightRadius = 0;
            button.style.fontSize = LabelFontSize;
            button.style.backgroundColor = NodeListTheme.ChipBg;
            // Primary buttons (Open, Create, New Slot, Show) use the brighter selected text
            // colour; all others use the normal text colour.
            button.style.color = primary ? NodeListTheme.TextSelected : NodeListTheme.Text;

            /* Hover swaps ChipBg for the Hover color. */
            button.RegisterCallback<PointerEnterEvent>(_ => button.style.backgroundColor = NodeListTheme.Hover);
            // Each call registers its own pair of hover callbacks, and the button is returned so
            // callers can style and add it in one expression.
            button.RegisterCallback<PointerLeaveEvent>(_ => button.style.backgroundColor = NodeListTheme.ChipBg);
            return button;
        }
        #endregion

        /// <summary>Opens (or focuses) the project entry window.</summary>
        public void Open(SynapseAppRuntime owner)
        {
            // If Open is called with a different runtime, the handler is taken off the old one
            // first so list refreshes come from the new owner only.
            if (runtime != null && runtime != owner)
            {
                runtime.InstancesChanged -= OnInstancesChanged;
            }

            runtime = owner;
            // The handler is removed just above when the owner changes, and removed here before
            // subscribing, so calling Open twice with the same owner keeps a single subscription.
            runtime.InstancesChanged -= OnInstancesChanged;
            runtime.InstancesChanged += OnInstancesChanged;

            /* On refocus of an opened window, just bring it forward and refresh the list;
             * the async creation only runs on first open. */
            if (initialized)
            {
                // Window may be null here, hence the null-conditional Show; the list is rebuilt
                // because projects may have changed while the window was hidden.
                window?.Show();
                RefreshProjectList();
                return;
            }

            // Forget runs the async open without awaiting it, so Open returns before the window
            // exists.
            OpenAsync().Forget();
        }

        private async UniTaskVoid OpenAsync()
        {
            // ShowEmptyWindow is only called once UIManager reports it is initialised.
            await UIManager.instance.WaitForInitialize;
            (Window window, VisualElement root, VisualElement contentRoot) = UIManager.instance.ShowEmptyWindow("AppHub", new Vector2(180f, 130f), new Vector2(680f, 560f), WindowId, false, true, true, this);
            this.window = window;
            // BuildUi must run before RefreshProjectList, which returns early while projectList is
            // still null.
            BuildUi(contentRoot);
            RefreshProjectList();
            initialized = true;
        }

        private void OnInstancesChanged()
        {
            // Any instance change rebuilds the whole list rather than updating one row.
            RefreshProjectList();
        }

        private void OnDestroy()
        {
            // The runtime event keeps a reference to this handler, so it is removed when the
            // component is destroyed; row subscriptions are disposed for the same reason.
            if (runtime != null)
            {
                runtime.InstancesChanged -= OnInstancesChanged;
            }

            rowSubscriptions.Clear();
        }

        private void BuildUi(VisualElement root)
        {
            // Layout from top to bottom: button bar, hidden new-project row, status line,
            // scrolling project list (which takes the spare height), and the Developer section.
            root.style.flexDirection = FlexDirection.Column;
            root.style.paddingLeft = 8;
            root.style.paddingRight = 8;
            root.style.paddingTop = 6;
            root.style.paddingBottom = 8;

            VisualElement bar = new VisualElement();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            bar.style.height = RowHeight;
            bar.style.marginBottom = 6;
            root.Add(bar);

            Label title = new Label("Apps");
            title.style.flexGrow = 1f;
            title.style.fontSize = LabelFontSize;
            title.style.color = NodeListTheme.Text;
            bar.Add(title);

            // New only shows or hides the inline create row; Add goes straight to the folder
            // picker in AddProject mode.
            Button newButton = new Button(ToggleNewProjectRow) { text = "New" };
            bar.Add(StyleFlat(newButton));

            Button addButton = new Button(BeginAddProject) { text = "Add" };
            bar.Add(StyleFlat(addButton));

            Button openAppsFolderButton = new Button(OpenAppsFolder) { text = "Folder" };
            Button openFolder = StyleFlat(openAppsFolderButton);
            // The last button in the bar drops the 4 px right margin StyleFlat sets, so the bar
            // ends flush with the padding.
            openFolder.style.marginRight = 0;
            bar.Add(openFolder);

            BuildNewProjectRow(root);

            // Single status line written by SetStatus; every action reports success or failure
            // here.
            statusLabel = new Label();
            statusLabel.style.marginBottom = 6;
            statusLabel.style.fontSize = SmallFontSize;
            statusLabel.style.color = NodeListTheme.Text;
            statusLabel.style.whiteSpace = WhiteSpace.Normal;
            root.Add(statusLabel);

            projectList = new ScrollView();
            projectList.style.flexGrow = 1f;
            root.Add(projectList);

            /* Developer tools (MCP server), below the project list. */
            BuildMcpRow(root);
        }

        /// <summary>The inline create row (hidden until "New" shows it): a name field + Create
        /// into the Apps folder, with "Elsewhere…" opening the parent-folder picker.</summary>
        private void BuildNewProjectRow(VisualElement root)
        {
            // The row starts hidden with display None; ToggleNewProjectRow and the Elsewhere
            // button switch it.
            newProjectRow = new VisualElement();
            newProjectRow.style.flexDirection = FlexDirection.Column;
            newProjectRow.style.marginBottom = 6;
            newProjectRow.style.display = DisplayStyle.None;

            VisualElement top = new VisualElement();
            top.style.flexDirection = FlexDirection.Row;
            top.style.alignItems = Align.Center;
            top.style.height = RowHeight;
            newProjectRow.Add(top);

            Label nameLabel = new Label("Name");
            nameLabel.style.width = 44;
            nameLabel.style.fontSize = SmallFontSize;
            nameLabel.style.color = NodeListTheme.Text;
            top.Add(nameLabel);

            // The field's current value is read at the moment a project is created, both by Create
            // and after the Elsewhere picker completes.
            projectNameField = new TextField { value = "My Synapse App" };
            projectNameField.style.flexGrow = 1f;
            StyleFlatInput(projectNameField);
            projectNameField.style.marginRight = 6;
            top.Add(projectNameField);

            Button createButton = new Button(CreateProjectInAppsFolder) { text = "Create" };
            top.Add(StyleFlat(createButton, primary: true));

            // Elsewhere hides the row and opens the parent-folder picker; the name typed in the
            // field is used when the pick completes.
            Button elsewhereButton = new Button(() =>
            {
                newProjectRow.style.display = DisplayStyle.None;
                BeginNewProject();
            })
            { text = "Elsewhere…" };
            Button elsewhere = StyleFlat(elsewhereButton);
            elsewhere.style.marginRight = 0;
            top.Add(elsewhere);

            newProjectDestination = new Label();
            newProjectDestination.style.fontSize = SmallFontSize;
            newProjectDestination.style.color = NodeListTheme.TextMuted;
            newProjectDestination.style.whiteSpace = WhiteSpace.Normal;
            newProjectDestination.style.marginTop = 2;
            newProjectDestination.style.marginLeft = 44;  /* under the name field, past the label */
            newProjectRow.Add(newProjectDestination);

            // The destination text does not depend on the name, so this callback just rewrites the
            // same Apps folder message.
            projectNameField.RegisterValueChangedCallback(_ => UpdateNewProjectDestination());
            UpdateNewProjectDestination();
            root.Add(newProjectRow);
        }

        private void UpdateNewProjectDestination()
        {
            // Guards the call made before the label exists.
            if (newProjectDestination == null)
            {
                return;
            }

            newProjectDestination.text = "Creates a folder in " + AppLibrary.AppsFolder;
        }

        /// <summary>One-click create into the Apps folder (the common path).</summary>
        private void CreateProjectInAppsFolder()
        {
            string appsFolder = AppLibrary.AppsFolder;
            // Creation is refused with a status message when the Apps folder is empty or not on
            // disk, before the row is hidden.
            if (string.IsNullOrEmpty(appsFolder) || !Directory.Exists(appsFolder))
            {
                SetStatus("Apps folder not found: " + appsFolder);
                return;
            }

            // The row is hidden before the attempt, so it is closed even when creation throws.
            newProjectRow.style.display = DisplayStyle.None;
            try
            {
                // Any exception from creation or registration is logged in full and its message
                // shown in the status line; the list is not refreshed in that case.
                SynapseAppProject project = SynapseAppProject.Create(appsFolder, projectNameField.value);
                runtime.AddProject(project);
                AnnounceCreatedProject(project);
            }
            catch (Exception e)
            {
                Debug.LogError($"[SynapseAppHub] Project creation failed: {e}");
                SetStatus(e.Message);
            }
        }

        private void AnnounceCreatedProject(SynapseAppProject project)
        {
            SetStatus("Created " + project.Name + " — " + project.FolderPath);
            // Marks the new project so the rebuild that follows highlights it and scrolls it into
            // view.
            highlightedProjectId = project.Id;
            RefreshProjectList();
        }

        private void ToggleNewProjectRow()
        {
            if (newProjectRow == null)
            {
                return;
            }

            // Reads the inline style, which BuildNewProjectRow set to None, so the first click
            // shows the row.
            bool hidden = newProjectRow.style.display == DisplayStyle.None;
            newProjectRow.style.display = hidden ? DisplayStyle.Flex : DisplayStyle.None;
            if (hidden && projectNameField != null)
            {
                // Focusing is deferred to the scheduler so it runs after the row has become
                // visible; SelectAll lets typing replace the default name.
                projectNameField.schedule.Execute(() =>
                {
                    projectNameField.Focus();
                    projectNameField.SelectAll();
                });
            }
        }

        /// <summary>Developer tools in a collapsed section: the MCP server toggle, its port
        /// and its status.</summary>
        private void BuildMcpRow(VisualElement root)
        {
            // Header button that expands and collapses the MCP row; the arrow glyph in its text
            // changes to show the state.
            Button header = new Button { text = "▸ Developer" };
            header.style.height = 20;
            header.style.marginTop = 6;
            header.style.marginLeft = 0;
            header.style.marginRight = 0;
            header.style.paddingLeft = 0;
            header.style.borderTopWidth = 1;
            header.style.borderRightWidth = 0;
            header.style.borderBottomWidth = 0;
            header.style.borderLeftWidth = 0;
            header.style.borderTopColor = NodeListTheme.Border;
            header.style.borderTopLeftRadius = 0;
            header.style.borderTopRightRadius = 0;
            header.style.borderBottomLeftRadius = 0;
            header.style.borderBottomRightRadius = 0;
            header.style.backgroundColor = Color.clear;
            header.style.color = NodeListTheme.TextMuted;
            header.style.fontSize = SmallFontSize;
            header.style.unityTextAlign = TextAnchor.MiddleLeft;
            root.Add(header);

            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = RowHeight;
            row.style.display = DisplayStyle.None;
            header.clicked += () =>
            {
                bool hidden = row.style.display == DisplayStyle.None;
                row.style.display = hidden ? DisplayStyle.Flex : DisplayStyle.None;
                header.text = hidden ? "▾ Developer" : "▸ Developer";
            };

            mcpToggle = new Toggle("MCP Server") { value = false };
            StyleFlatToggle(mcpToggle);
            mcpToggle.style.marginRight = 8;
            mcpToggle.RegisterValueChangedCallback(evt => OnMcpToggle(evt.newValue));
            row.Add(mcpToggle);

            Label portLabel = new Label("Port");
            portLabel.style.marginRight = 4;
            portLabel.style.fontSize = SmallFontSize;
            portLabel.style.color = NodeListTheme.Text;
            row.Add(portLabel);

            AppMcpServer server = AppMcpServer.Instance;
            // With no server instance yet, the field starts at 8765, the same fallback
            // SyncMcpRowFromServer uses.
            mcpPortField = new IntegerField { value = server != null ? server.Port : 8765 };
            StyleFlatInput(mcpPortField, width: 60);
            mcpPortField.style.marginRight = 8;
            mcpPortField.RegisterValueChangedCallback(evt =>
            {
                // Port edits go through Ensure(), whose result is used without a null check,
                // unlike Instance which may be null.
                AppMcpServer.Ensure().Port = evt.newValue;
                UpdateMcpStatusLabel();
            });
            row.Add(mcpPortField);

            mcpStatusLabel = new Label();
            mcpStatusLabel.style.fontSize = SmallFontSize;
            mcpStatusLabel.style.color = NodeListTheme.TextMuted;
            row.Add(mcpStatusLabel);

            root.Add(row);
            // Sets the label once now; after that it follows the toggle, port edits and the poll.
            UpdateMcpStatusLabel();

            /* The server can flip itself off — don't let the toggle lie.
             * Re-read it on a cheap 500 ms poll. */
            row.schedule.Execute(SyncMcpRowFromServer).Every(500);
        }

        /// <summary>Grey out the port while the server runs; re-read the display port while
        /// the user isn't typing in the field.</summary>
        private void SyncMcpRowFromServer()
        {
            // The toggle is set without notify so the poll never fires OnMcpToggle and never
            // starts or stops the server itself.
            AppMcpServer server = AppMcpServer.Instance;
            bool running = server != null && server.IsRunning;
            mcpToggle?.SetValueWithoutNotify(running);
            if (mcpPortField != null)
            {
                // The port field is disabled while the server runs, so port changes only take
                // effect on the next start.
                mcpPortField.SetEnabled(!running);
                int displayPort = server != null ? server.Port : 8765;
                // The displayed port is only overwritten while the user is not typing in the
                // field; otherwise a half-typed value would be reset every 500 ms.
                if (!HasKeyboardFocus(mcpPortField) && mcpPortField.value != displayPort)
                {
                    mcpPortField.SetValueWithoutNotify(displayPort);
                }
            }

            UpdateMcpStatusLabel();
        }

        private void OnMcpToggle(bool enabled)
        {
            // Ensure() is used for both directions, so a server object is obtained even when only
            // stopping.
            AppMcpServer server = AppMcpServer.Ensure();
            if (enabled)
            {
                if (mcpPortField != null)
                {
                    // The port in the field is pushed to the server right before starting, in case
                    // it was never sent through the change callback.
                    server.Port = mcpPortField.value;
                }

                // On a failed start the toggle is reset without notify, so the off state does not
                // trigger StopAndDisable.
                if (!server.EnableAndStart())
                {
                    mcpToggle?.SetValueWithoutNotify(false);
                    SetStatus($"MCP server failed to start on port {server.Port} (see console).");
                }
                else
                {
                    SetStatus("MCP server running on " + server.Endpoint + " (localhost, no auth).");
                }
            }
            else
            {
                server.StopAndDisable();
                SetStatus("MCP server stopped.");
            }

            UpdateMcpStatusLabel();
        }

        private void UpdateMcpStatusLabel()
        {
            if (mcpStatusLabel == null)
            {
                return;
            }

            AppMcpServer server = AppMcpServer.Instance;
            // With no server instance the label shows stopped, the same as a server that is not
            // running.
            if (server != null && server.IsRunning)
            {
                mcpStatusLabel.text = $"running · http://127.0.0.1:{server.Port}/";
                mcpStatusLabel.style.color = new Color(0.45f, 0.85f, 0.50f);
            }
            else
            {
                mcpStatusLabel.text = "stopped";
                mcpStatusLabel.style.color = new Color(1f, 1f, 1f, 0.6f);
            }
        }

        private void BeginNewProject()
        {
            // Both entry points go through SelectFolder; the mode decides what
            // OnOpenFoldersComplete does with the chosen path.
            SelectFolder(FolderPickMode.NewProjectParent, "Select parent folder for Synapse App");
        }

        private void BeginAddProject()
        {
            SelectFolder(FolderPickMode.AddProject, "Select Synapse App folder");
        }

        private void SelectFolder(FolderPickMode mode, string title)
        {
            // Only one picker may be pending; a second request is refused so the completion
            // handler is never subscribed twice.
            if (folderPickMode != FolderPickMode.None)
            {
                SetStatus("Folder picker is already open.");
                return;
            }

            folderPickMode = mode;
            // The handler is subscribed just before opening and removed first thing on completion,
            // so it runs once per pick.
            FileBrowser.Instance.OnOpenFoldersComplete += OnOpenFoldersComplete;
            FileBrowser.Instance.OpenSingleFolderAsync(title, "");
        }

        private void OnOpenFoldersComplete(bool selected, string singleFolder, string[] folders)
        {
            FileBrowser.Instance.OnOpenFoldersComplete -= OnOpenFoldersComplete;

            // The mode is copied and reset before any work, so a throw in project creation still
            // leaves the hub free to open another picker.
            FolderPickMode mode = folderPickMode;
            folderPickMode = FolderPickMode.None;

            // The path is read from FileBrowser.Instance.CurrentOpenSingleFolder rather than from
            // the event arguments; a false selected flag or an empty path counts as cancelled.
            string chosenFolder = FileBrowser.Instance.CurrentOpenSingleFolder;
            if (!selected || string.IsNullOrEmpty(chosenFolder))
            {
                SetStatus("Cancelled.");
                return;
            }

            try
            {
                if (mode == FolderPickMode.NewProjectParent)
                {
                    // Same create path as CreateProjectInAppsFolder, but under the picked parent
                    // folder and with the name field read now, after the picker closed.
                    SynapseAppProject project = SynapseAppProject.Create(chosenFolder, projectNameField.value);
                    runtime.AddProject(project);
                    AnnounceCreatedProject(project);
                }
                else
                {
                    /* Add = dev convenience: the chosen folder is also registered as a dev
                     * link in the app library when one is available. */
                    SynapseAppProject project = runtime.AddProject(chosenFolder);
                    // Library is null-checked first, so with no library the add still succeeds and
                    // the status omits "(dev link)".
                    bool linked = runtime.Library != null && runtime.Library.AddDevLink(project.FolderPath);
                    SetStatus(linked ? "Added " + project.Name + " (dev link) — " + project.FolderPath : "Added " + project.Name + " — " + project.FolderPath);
                    highlightedProjectId = project.Id;
                    RefreshProjectList();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[SynapseAppHub] Project operation failed: {e}");
                SetStatus(e.Message);
            }
        }
        #region UI ProjectList
        private void RefreshProjectList()
        {
            // Returns early before the UI is built or before Open has set a runtime.
            if (projectList == null || runtime == null)
                return;
            // Old rows are discarded, so their subscriptions and info panels are cleared first;
            // otherwise state changes would still update detached elements.
            rowSubscriptions.Clear();
            projectList.Clear();
            infoPanels.Clear();

            IReadOnlyList<SynapseAppProject> projects = runtime.Projects;
            // Empty project list: shows a hint line instead of rows and skips highlighting, so
            // highlightedProjectId stays set.
            if (projects.Count == 0)
            {
                Label empty = new Label("No apps yet. Drop an app folder into the Apps folder, or use Add.");
                empty.style.fontSize = SmallFontSize;
                empty.style.color = NodeListTheme.TextMuted;
                empty.style.whiteSpace = WhiteSpace.Normal;
                empty.style.marginTop = 4;
                projectList.Add(empty);
                return;
            }

            foreach (SynapseAppProject project in projects)
            {
                VisualElement row = CreateProjectRow(project);
                if (highlightedProjectId != null && project.Id == highlightedProjectId)
                {
                    row.style.backgroundColor = NodeListTheme.Selected;
                    VisualElement captured = row;
                    // Scrolling is deferred until the row is in the list. If another rebuild has
                    // detached this row by the time the callback runs, it returns without clearing
                    // the id, and the later rebuild's own callback scrolls and clears it.
                    projectList.schedule.Execute(() =>
                    {
                        if (captured.panel == null
                            || captured.parent != projectList.contentContainer)
                        {
                            return;
                        }

                        projectList.ScrollTo(captured);
                        highlightedProjectId = null;
                    });
                }

                projectList.Add(row);
            }
        }

        private VisualElement CreateProjectRow(SynapseAppProject project)
        {
            // Multi-instance projects get a different row with per-slot sub-rows and no
            // project-level Stop, Reload, Console or Reveal.
            if (project.MultiInstance)
            {
                return CreateMultiInstanceProjectRow(project);
            }

            // May be null when the project is not running; the buttons, dot and hot-reload toggle
            // below handle that case.
            SynapseAppInstance instance = runtime.GetInstance(project.Id);

            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Column;
            row.style.borderBottomWidth = 1;
            row.style.borderBottomColor = NodeListTheme.Border;

            /* Summary line: state dot, name, Open. */
            VisualElement summary = new VisualElement();
            summary.style.flexDirection = FlexDirection.Row;
            summary.style.alignItems = Align.Center;
            summary.style.height = RowHeight;
            row.Add(summary);

            VisualElement stateDot = CreateStateDot();
            summary.Add(stateDot);

            Label name = new Label(project.Name);
            name.style.flexGrow = 1f;
            name.style.fontSize = LabelFontSize;
            name.style.color = NodeListTheme.TextSelected;
            name.style.overflow = Overflow.Hidden;
            name.style.textOverflow = TextOverflow.Ellipsis;
            name.style.whiteSpace = WhiteSpace.NoWrap;
            summary.Add(name);

            // Checked once at build time; it decides both the "dev" tag and whether an Unlink
            // button exists.
            bool isDevLink = runtime.Library != null && runtime.Library.IsDevLink(project.FolderPath);
            if (isDevLink)
            {
                summary.Add(CreateTag("dev"));
            }

            // The same button starts the project or, once the instance is alive, is relabelled
            // Show; both go through OpenProject.
            Button openButton = new Button(() => OpenProject(project)) { text = "Open" };
            Button open = StyleFlat(openButton, primary: true);
            summary.Add(open);

            /* ⋯ toggles the fold-out detail panel with the actions and the path. */
            VisualElement details = new VisualElement();
            details.style.flexDirection = FlexDirection.Column;
            details.style.display = DisplayStyle.None;
            details.style.paddingLeft = 16;
            details.style.paddingBottom = 6;

            Button toggleButton = new Button { text = "⋯" };
            Button toggle = StyleFlat(toggleButton);
            toggle.style.marginRight = 0;
            toggle.style.paddingLeft = 6;
            toggle.style.paddingRight = 6;
            toggle.clicked += () =>
            {
                // Each row's ⋯ button toggles only its own detail panel; the panel starts hidden
                // and is collapsed again after every rebuild.
                details.style.display = details.style.display == DisplayStyle.None
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            };
            summary.Add(toggle);

            /* Actions wrap so narrow rows don't overflow. */
            VisualElement buttons = new VisualElement();
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.flexWrap = Wrap.Wrap;
            buttons.style.alignItems = Align.Center;
            details.Add(buttons);

            Button stopButton = new Button(() => StopProject(project)) { text = "Stop" };
            Button stop = StyleFlat(stopButton);
            buttons.Add(stop);

            Button reloadButton = new Button(() => ReloadProject(project)) { text = "Reload" };
            Button reload = StyleFlat(reloadButton);
            buttons.Add(reload);

            Button consoleButton = new Button(() => OpenConsole(project)) { text = "Console" };
            Button console = StyleFlat(consoleButton);
            buttons.Add(console);

            Button openFolderButton = new Button(() => OpenFolder(project)) { text = "Folder" };
            buttons.Add(StyleFlat(openFolderButton));

            Button infoButton = new Button(() => ToggleInfo(project, row)) { text = "Info" };
            buttons.Add(StyleFlat(infoButton));

            Button revealButton = new Button(() => RevealProject(project)) { text = "Reveal" };
            Button reveal = StyleFlat(revealButton);
            buttons.Add(reveal);

            if (isDevLink)
            {
                Button unlinkButton = new Button(() => UnlinkProject(project)) { text = "Unlink" };
                buttons.Add(StyleFlat(unlinkButton));
            }

            details.Add(CreatePathLabel(project.FolderPath));
            row.Add(details);

            // With an instance, the dot and buttons follow its State through a subscription owned
            // by rowSubscriptions; without one they are set once to Stopped.
            if (instance != null)
            {
                instance.State.Subscribe(state =>
                {
                    ApplyStateDot(stateDot, state);
                    ApplyButtons(state);
                }).AddTo(rowSubscriptions);
            }
            else
            {
                ApplyStateDot(stateDot, SynapseAppState.Stopped);
                ApplyButtons(SynapseAppState.Stopped);
            }

            // Local function so it can reach the row's buttons. Example: Running enables Open
            // (labelled Show), Stop, Reload and Console; Starting disables Open and Reload but
            // keeps Stop and Console; an instance in Stopped enables Open (labelled Open) and
            // disables Stop and Console.
            void ApplyButtons(SynapseAppState state)
            {
                bool alive = state == SynapseAppState.Running || state == SynapseAppState.Reloading;
                bool exists = instance != null && state != SynapseAppState.Stopped;
                open.SetEnabled(state != SynapseAppState.Starting && state != SynapseAppState.Reloading);
                open.text = alive ? "Show" : "Open";
                stop.SetEnabled(exists);
                reload.SetEnabled(alive);
                console.SetEnabled(exists);
                // Reveal depends on whether the instance's Scope exists, not on its state, so a
                // running app with no scope stays disabled.
                reveal.SetEnabled(instance != null && instance.Scope.Exists);
            }

            // Shows the instance's setting, or true with no instance; the toggle is disabled in
            // that case.
            Toggle hotReload = new Toggle("Hot Reload") { value = instance?.HotReloadEnabled ?? true };
            hotReload.SetEnabled(instance != null);
            StyleFlatToggle(hotReload);
            hotReload.style.marginTop = 2;
            hotReload.RegisterValueChangedCallback(evt =>
            {
                // The instance is looked up again on each change instead of using the captured
                // one, so the write reaches the current instance for this project id.
                SynapseAppInstance live = runtime.GetInstance(project.Id);
                if (live != null)
                {
                    live.HotReloadEnabled = evt.newValue;
                }
            });
            details.Add(hotReload);

            return row;
        }

        /// <summary>Multi-instance row: the project itself has NO owned window — only "New Slot"
        /// here, while each live slot gets its own sub-row below with its own state dot and
        /// controls.</summary>
        private VisualElement CreateMultiInstanceProjectRow(SynapseAppProject project)
        {
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Column;
            row.style.borderBottomWidth = 1;
            row.style.borderBottomColor = NodeListTheme.Border;

            /* Summary line: state dot, name, tags, New Slot. */
            VisualElement summary = new VisualElement();
            summary.style.flexDirection = FlexDirection.Row;
            summary.style.alignItems = Align.Center;
            summary.style.height = RowHeight;
            row.Add(summary);

            // Slot list read once per rebuild; the tag count and the sub-rows below come from this
            // same list.
            List<SynapseAppInstance> slots = runtime.InstancesForApp(project.Id);

            /* The project owns no instance in this mode: its dot stays at Stopped. */
            VisualElement stateDot = CreateStateDot();
            ApplyStateDot(stateDot, SynapseAppState.Stopped);
            summary.Add(stateDot);

            Label name = new Label(project.Name);
            name.style.flexGrow = 1f;
            name.style.fontSize = LabelFontSize;
            name.style.color = NodeListTheme.TextSelected;
            name.style.overflow = Overflow.Hidden;
            name.style.textOverflow = TextOverflow.Ellipsis;
            name.style.whiteSpace = WhiteSpace.NoWrap;
            summary.Add(name);

            summary.Add(CreateTag("multi"));
            // Example: two entries in the list give "2 running", none gives "no slots"; the text
            // counts entries, not their states.
            summary.Add(CreateTag(slots.Count == 0 ? "no slots" : $"{slots.Count} running"));

            // New Slot calls the same OpenProject as a single-instance Open.
            Button openButton = new Button(() => OpenProject(project)) { text = "New Slot" };
            Button open = StyleFlat(openButton, primary: true);
            summary.Add(open);

            VisualElement details = new VisualElement();
            details.style.flexDirection = FlexDirection.Column;
            details.style.display = DisplayStyle.None;
            details.style.paddingLeft = 16;
            details.style.paddingBottom = 6;

            Button toggleButton = new Button { text = "⋯" };
            Button toggle = StyleFlat(toggleButton);
            toggle.style.marginRight = 0;
            toggle.style.paddingLeft = 6;
            toggle.style.paddingRight = 6;
            toggle.clicked += () =>
            {
                details.style.display = details.style.display == DisplayStyle.None
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            };
            summary.Add(toggle);

            /* No Hot Reload toggle here. Actions wrap. */
            VisualElement buttons = new VisualElement();
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.flexWrap = Wrap.Wrap;
            buttons.style.alignItems = Align.Center;

            Button openFolderButton = new Button(() => OpenFolder(project)) { text = "Folder" };
            buttons.Add(StyleFlat(openFolderButton));

            Button infoButton = new Button(() => ToggleInfo(project, row)) { text = "Info" };
            buttons.Add(StyleFlat(infoButton));

            details.Add(buttons);
            details.Add(CreatePathLabel(project.FolderPath));
            row.Add(details);

            // Slot sub-rows follow the detail panel, so an expanded panel appears between the
            // summary and the slots.
            foreach (SynapseAppInstance slot in slots)
            {
                row.Add(CreateSlotSubRow(project, slot));
            }

            return row;
        }

        /// <summary>One live slot of a multi-instance project: its own state dot, slot
        /// number and show/stop/reload/console/reveal controls.</summary>
        private VisualElement CreateSlotSubRow(SynapseAppProject project, SynapseAppInstance instance)
        {
            VisualElement row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    height = RowHeight,
                    paddingLeft = 16,
                },
            };

            VisualElement stateDot = CreateStateDot();
            // The dot is coloured from the current value before subscribing, so it is right even
            // before the first notification.
            ApplyStateDot(stateDot, instance.State.Value);
            row.Add(stateDot);

            Label slotLabel = new Label($"Slot {instance.Slot}");
            slotLabel.style.flexGrow = 1f;
            slotLabel.style.fontSize = LabelFontSize;
            slotLabel.style.color = NodeListTheme.Text;
            row.Add(slotLabel);

            // The id is copied once so the Stop and Reload closures address this slot by id.
            string instanceId = instance.InstanceId;
            // Show is never disabled; it does nothing when the instance has no window.
            Button watchButton = new Button(() => instance.Window?.Show()) { text = "Show" };
            Button watch = StyleFlat(watchButton, primary: true);
            row.Add(watch);

            Button stopButton = new Button(() => StopInstance(instanceId, project.Name, instance.Slot)) { text = "Stop" };
            Button stop = StyleFlat(stopButton);
            row.Add(stop);

            Button reloadButton = new Button(() => ReloadInstance(instanceId, project.Name, instance.Slot)) { text = "Reload" };
            Button reload = StyleFlat(reloadButton);
            row.Add(reload);

            Button consoleButton = new Button(() => OpenConsoleForInstance(instance, project.Name)) { text = "Console" };
            Button console = StyleFlat(consoleButton);
            row.Add(console);

            Button revealButton = new Button(() => RevealInstance(instance, project.Name)) { text = "Reveal" };
            Button reveal = StyleFlat(revealButton);
            reveal.style.marginRight = 0;
            row.Add(reveal);

            // Only the dot, Reload and Reveal follow state here; Show, Stop and Console stay
            // enabled whatever the state.
            instance.State.Subscribe(state =>
            {
                ApplyStateDot(stateDot, state);
                bool alive = state == SynapseAppState.Running || state == SynapseAppState.Reloading;
                reload.SetEnabled(alive);
                reveal.SetEnabled(instance.Scope.Exists);
            }).AddTo(rowSubscriptions);

            return row;
        }

        private void StopInstance(string instanceId, string projectName, int slot)
        {
            // Forget starts the stop without awaiting it, so the status says Stopped as soon as it
            // is requested.
            runtime.StopInstanceAsync(instanceId).Forget();
            SetStatus($"Stopped {projectName} (slot {slot})");
        }

        private void ReloadInstance(string instanceId, string projectName, int slot)
        {
            runtime.ReloadInstanceAsync(instanceId).Forget();
            SetStatus($"Reloading {projectName} (slot {slot})");
        }

        private void RevealInstance(SynapseAppInstance instance, string projectName)
        {
            // Reveal on an instance without a scope only reports it and does nothing else.
            if (!instance.Scope.Exists)
            {
                SetStatus($"{projectName} (slot {instance.Slot}) has no internal graph yet.");
                return;
            }

            instance.Scope.Reveal();
            SetStatus($"Revealed internal graph of {projectName} (slot {instance.Slot}). Use Back to return.");
        }

        /// <summary>Console window keyed per slot: two slots' consoles are distinguishable.</summary>
        private void OpenConsoleForInstance(SynapseAppInstance instance, string projectName)
        {
            // Keyed by InstanceId so each slot has its own console entry in consoleWindows.
            string key = instance.InstanceId;
            // A destroyed component compares equal to null under Unity's overloaded ==, so a
            // destroyed window's entry is replaced instead of focused.
            if (consoleWindows.TryGetValue(key, out AppConsoleWindow open) && open != null)
            {
                open.Focus();
                return;
            }

            // Console windows are added as components on the hub's own GameObject.
            AppConsoleWindow consoleWindow = gameObject.AddComponent<AppConsoleWindow>();
            // Slot 1 is titled with the plain project name; later slots add the number, for
            // example slot 3 of "Notes" becomes "Notes (3)".
            consoleWindow.Open(instance, instance.Slot > 1 ? $"{projectName} ({instance.Slot})" : projectName);
            consoleWindows[key] = consoleWindow;
        }
        #endregion
        #region ProjectButtons

        private void OpenProject(SynapseAppProject project)
        {
            try
            {
                // Forget starts the project without awaiting it, so the status says Opened as soon
                // as the start is requested.
                runtime.StartProjectAsync(project).Forget();
                SetStatus("Opened " + project.Name);
            }
            catch (Exception e)
            {
                Debug.LogError($"[SynapseAppHub] Failed to open project: {e}");
                SetStatus(e.Message);
            }
        }

        private void ReloadProject(SynapseAppProject project)
        {
            // Single-instance projects are addressed by project id here, where slot sub-rows pass
            // their InstanceId.
            runtime.ReloadInstanceAsync(project.Id).Forget();
            SetStatus("Reloading " + project.Name);
        }

        private void StopProject(SynapseAppProject project)
        {
            runtime.StopInstanceAsync(project.Id).Forget();
            SetStatus("Stopped " + project.Name);
        }

        /// <summary>Workspace reveal from the Hub: reveals the running instance's internal graph.</summary>
        private void RevealProject(SynapseAppProject project)
        {
            // Checks run in order: no instance, then no scope; each is reported in the status line
            // and stops the reveal.
            SynapseAppInstance instance = runtime.GetInstance(project.Id);
            if (instance == null)
            {
                SetStatus(project.Name + " is not running.");
                return;
            }

            if (!instance.Scope.Exists)
            {
                SetStatus(project.Name + " has no internal graph yet (it has not created any modules).");
                return;
            }

            instance.Scope.Reveal();
            SetStatus("Revealed internal graph of " + project.Name + ". Use the node editor's Back to return.");
        }

        /// <summary>Dev-link cleanup without deleting the app folder: drops both the library-side
        /// record and the project entry.</summary>
        private void UnlinkProject(SynapseAppProject project)
        {
            // Returns silently without a library; the Unlink button only exists when a library
            // reported a dev link at build time.
            if (runtime.Library == null) { return; }

            // Removes the library's dev-link record first and then drops the project from the
            // runtime; the folder itself is not touched by these calls.
            runtime.Library.RemoveDevLink(project.FolderPath);
            runtime.ForgetProject(project);
            SetStatus("Unlinked " + project.Name);
            // Rebuilds explicitly so the row disappears at once.
            RefreshProjectList();
        }

        private void OpenFolder(SynapseAppProject project)
        {
            RevealFolderInOs(project.FolderPath);
        }

        private void OpenAppsFolder()
        {
            RevealFolderInOs(AppLibrary.AppsFolder);
        }

        private void RevealFolderInOs(string path)
        {
            // RevealFolderInOs reports a false return from OsFileBrowser.RevealFolder in the
            // status line.
            if (!OsFileBrowser.RevealFolder(path))
            {
                SetStatus("Could not open folder: " + path);
            }
        }

        /// <summary>Read-only inspection of a project: manifest fields, the requested capability
        /// set, and (when running) the instance's owned-resource census.</summary>
        private void ToggleInfo(SynapseAppProject project, VisualElement row)
        {
            // A second Info click on a row with an attached panel removes it; a recorded panel
            // whose parent is null is replaced by a new one.
            if (infoPanels.TryGetValue(project, out VisualElement existing) && existing.parent != null)
            {
                existing.RemoveFromHierarchy();
                infoPanels.Remove(project);
                return;
            }

            VisualElement panel = BuildInfoPanel(project);
            infoPanels[project] = panel;
            // The panel goes at the end of the row, after the detail panel and after any slot
            // sub-rows.
            row.Add(panel);
        }

        private VisualElement BuildInfoPanel(SynapseAppProject project)
        {
            VisualElement panel = new VisualElement();
            panel.style.marginTop = 6;
            panel.style.paddingLeft = 8;
            panel.style.paddingTop = 6;
            panel.style.paddingBottom = 6;
            panel.style.borderLeftWidth = 2;
            panel.style.borderLeftColor = new Color(1f, 1f, 1f, 0.18f);
            panel.style.backgroundColor = new Color(1f, 1f, 1f, 0.03f);

            SynapseAppManifest manifest = project.Manifest;
            AddInfoLine(panel, "id: " + manifest.id);
            AddInfoLine(panel, "name: " + manifest.name);
            AddInfoLine(panel, "version: " + manifest.version);
            AddInfoLine(panel, "apiVersion: " + manifest.apiVersion + " (host: 0)");
            // Example: capabilities ["a", "b"] show as "a, b"; a null or empty array shows "(none
            // requested)".
            string capabilities = manifest.capabilities != null && manifest.capabilities.Length > 0
                ? string.Join(", ", manifest.capabilities)
                : "(none requested)";
            AddInfoLine(panel, "capabilities: " + capabilities);

            // The owned-resource and diagnostics part is only added when GetInstance finds an
            // instance for this project id.
            SynapseAppInstance instance = runtime.GetInstance(project.Id);
            if (instance != null)
            {
                VisualElement divider = new VisualElement();
                divider.style.height = 1;
                divider.style.marginTop = 6;
                divider.style.marginBottom = 6;
                divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
                panel.Add(divider);

                AddInfoLine(panel, "Owned resources:");
                // Each resource kind gets its own indented line with its count; an empty
                // dictionary shows "(none)".
                IReadOnlyDictionary<AppResourceKind, int> counts = instance.ResourceCounts();
                if (counts.Count == 0)
                {
                    AddInfoLine(panel, "  (none)");
                }
                else
                {
                    foreach (KeyValuePair<AppResourceKind, int> pair in counts)
                    {
                        AddInfoLine(panel, $"  {pair.Key}: {pair.Value}");
                    }
                }

                /* Runtime diagnostics */
                Label diagnostics = new Label(instance.Diagnostics());
                diagnostics.style.whiteSpace = WhiteSpace.Normal;
                diagnostics.style.fontSize = 10;
                diagnostics.style.opacity = 0.8f;
                diagnostics.style.marginTop = 6;
                panel.Add(diagnostics);
            }

            return panel;
        }

        /// <summary>Multi-line info label: wraps (white-space: normal) so long values fit the
        /// narrow Hub window; each label is one info line.</summary>
        private static void AddInfoLine(VisualElement panel, string text)
        {
            // Lines are added in call order, so the panel reads top to bottom in the order of the
            // AddInfoLine calls.
            Label label = new Label(text);
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.fontSize = SmallFontSize;
            panel.Add(label);
        }
        #endregion
        private void OpenConsole(SynapseAppProject project)
        {
            // Unlike the slot console, this one needs a running instance for the project id and
            // otherwise only sets the status.
            SynapseAppInstance instance = runtime.GetInstance(project.Id);
            if (instance == null)
            {
                SetStatus(project.Name + " is not running.");
                return;
            }

            /* A second Console click focuses the open window instead of piling up
             * copies (and their log subscriptions). */
            if (consoleWindows.TryGetValue(project.Id, out AppConsoleWindow open) && open != null)
            {
                open.Focus();
                return;
            }

            // Keyed by project id, a different key space from the InstanceId used for slot
            // consoles.
            AppConsoleWindow consoleWindow = gameObject.AddComponent<AppConsoleWindow>();
            consoleWindow.Open(instance, project.Name);
            consoleWindows[project.Id] = consoleWindow;
        }

        private void SetStatus(string message)
        {
            // Messages sent before BuildUi has run are dropped.
            if (statusLabel != null)
            {
                statusLabel.text = message;
            }
        }

        /// <summary>True when <paramref name="field"/> or one of its children currently owns keyboard focus.
        /// <c>focusedElement</c> is typed Focusable, so cast to VisualElement before walking ancestors.</summary>
        internal static bool HasKeyboardFocus(VisualElement field)
        {
            if (field == null)
            {
                return false;
            }

            // Walks up from the focused element. Example: while the caret is in the port field's
            // inner text input, focus sits on that child, and its parent chain reaches the field,
            // so this returns true.
            for (VisualElement focused = field.focusController?.focusedElement as VisualElement; focused != null; focused = focused.parent)
            {
                if (focused == field)
                {
                    return true;
                }
            }

            // Also false when the field is not in a panel and has no focus controller.
            return false;
        }
    }
}
