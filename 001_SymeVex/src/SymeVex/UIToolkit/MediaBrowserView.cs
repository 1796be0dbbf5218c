/*
 * Opens a media browser window from a UXML template and connects the controllers that run it:
 * folders, content filtering, the thumbnail grid, drag and drop, tag editing, layer assignment and
 * MIDI. Control flows one way for display. A folder, random or external-source choice from the
 * folder controller goes to the content filter, and its OnFilterChanged resets the grid to the
 * first page and redraws it with FilteredContents. The set of content ids used by layers comes
 * from the layer selector. It marks thumbnails and folders, labels the delete items and blocks
 * bulk deletion. Init must run once before anything else, because every other member reads fields
 * it assigns.
 */
using System;
using System.IO;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using SymeVex.VirtualFileSystem;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.Utility;
using SymeVex.SemanticSearch;
using Klak.VJUI;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// A MonoBehaviour whose GameObject lives as long as its UI window: closing the window destroys
    /// the GameObject, and that removes the view from the manager's list.
    /// </summary>
    public class MediaBrowserView : MonoBehaviour
    {
        /// <summary>Resolves a content's source file to absolute path for external tools. Null if not file-backed.</summary>
        public string ResolveSourcePath(PolymorphicContentData content) => contentFilter?.ResolveSourcePath(content);
        /// <summary>
        /// The UXML template that QueryElements passes to UIManager.ShowWindow; every element this
        /// class queries by name must exist in it.
        /// </summary>
        [SerializeField] private VisualTreeAsset mediaBrowserTemplate = null;

        /// <summary>
        /// The visual tree returned by ShowWindow. All elements are queried from it, and it anchors
        /// the dropdown menus.
        /// </summary>
        private VisualElement root;
        /// <summary>
        /// Assigned in QueryElements. Init also uses its scheduler to delay MIDI setup.
        /// </summary>
        public Window window;

        private ScrollView thumbnailGrid;
        private TextField searchField;
        private ListView folderListView;
        private LayerDropdown layerDropdown;

        // Scale buttons
        private LayerButton listExpansionButton;
        private LayerButton listReductionButton;
        private LayerButton listScaleResetButton;
        private LayerButton thumbnailExpansionButton;
        private LayerButton thumbnailReductionButton;
        private LayerButton thumbnailScaleResetButton;

        // Pagination buttons
        private Button prevPageButton;
        private Button nextPageButton;
        private Label pageLabel;

        // Folder navigation buttons
        private Button prevFolderButton;
        private Button nextFolderButton;

        // Zoom label
        private Label zoomLabel;

        // Compact layout labels
        private Label currentFolderLabel;
        private Label semanticStatusLabel;

        // Management UI
        private DropdownField sortField;
        private VisualElement selectionBar;
        private Label selectionCountLabel;
        private Button bulkMoveButton;
        private Button bulkTagButton;
        private Button bulkRegenButton;
        private Button bulkDeleteButton;
        private Button clearSelectionButton;
        
        private ContentsBrowserManager contentsBrowserManager;
        private MediaBrowserFolderController folderController;
        private MediaBrowserThumbnailGrid thumbnailGridController;
        private MediaBrowserContentFilter contentFilter;
        private MediaBrowserDragDropHandler dragDropHandler;
        private MediaBrowserTagEditor tagEditor;
        /// <summary>
        /// Public so other code can reach layer assignment. Its GetUsedContentIds result drives the
        /// in-use marks and the delete guards.
        /// </summary>
        public MediaBrowserLayerSelector layerSelector;
        private MediaBrowserMidiController midiController;
        /// <summary>
        /// Filled in Init in this order: Spout/Syphon, NDI, node graph, then any semantic
        /// recommendation providers. The folder controller gets the same list instance and shows
        /// each provider as a pseudo-folder.
        /// </summary>
        private List<IExternalSourceProvider> externalProviders;
        private VirtualFileSystemManager vfsManager;
        private ILayerList layerList;
        private Vector2 lastRightClickPos;
        
        /// <summary>
        /// The selection bar and the right-click bulk menu appear only when at least this many
        /// thumbnails are selected, so a single selection keeps the per-item menu.
        /// </summary>
        private const int BulkSelectionThreshold = 2;

        public MediaBrowserFolderController FolderController => folderController;
        public MediaBrowserThumbnailGrid ThumbnailGridController => thumbnailGridController;

        /// <summary>
        /// Set once in Init. It is also passed to the MIDI controller so each browser can hold its
        /// own mapping.
        /// </summary>
        public int BrowserIndex { get; private set; }

        public event Action OnThumbnailsUpdated;

        /// <summary>
        /// Builds the whole view. Optional providers that are null are left out of the
        /// external-source list. The steps run in a fixed order: elements are queried, then
        /// sub-components are built from them, then events are bound to those components, and only
        /// then are the components initialized.
        /// </summary>
        public void Init(ContentsBrowserManager cbm, VirtualFileSystemManager vfs, ILayerList ll,
            HapThumbnailFactory htf, VideoThumbnailFactory vtf, ShaderThumbnailFactory shf,
            int browserIndex = 0, SpoutSyphonSourceProvider spoutSyphonProv = null,
            NDISourceProvider ndiProv = null, NodeGraphSourceProvider nodeProv = null)
        {
            contentsBrowserManager = cbm;
            vfsManager = vfs;
            layerList = ll;
            BrowserIndex = browserIndex;

            // A recommendation provider is added only when the semantic index manager exists and
            // reports IsAvailable. Otherwise only the passed-in live-source providers appear.
            externalProviders = new List<IExternalSourceProvider>();
            if (spoutSyphonProv != null) externalProviders.Add(spoutSyphonProv);
            if (ndiProv != null) externalProviders.Add(ndiProv);
            if (nodeProv != null) externalProviders.Add(nodeProv);

            // Enabled recommendation providers get a pseudo-folder of their own.
            var semanticManager = SemanticIndexManager.Instance;
            if (semanticManager != null && semanticManager.IsAvailable)
            {
                foreach (var provider in semanticManager.EnabledRecommendationProviders)
                    externalProviders.Add(provider);
            }

            // QueryElements must come first. CreateSubComponents hands the fields it assigns
            // (root, folder list, grid, search field, dropdown) to the constructors, and
            // SetupEventBindings subscribes to the objects CreateSubComponents creates.
            QueryElements();
            CreateSubComponents(htf, vtf, shf);
            SetupEventBindings();
            SetupScaleButtons();
            SetupManagementUI();

            // These Initialize calls run after the handlers are attached, so any event raised
            // while initializing already reaches the filter, grid and labels.
            folderController.Initialize();
            contentFilter.Initialize(searchField);
            thumbnailGridController.Initialize(prevPageButton, nextPageButton, pageLabel);
            layerSelector.Initialize();
            dragDropHandler.Initialize();

            // Initialize MIDI Controller
            midiController = new MediaBrowserMidiController(this, browserIndex);
            // Delay MIDI initialization to allow registry data to be loaded
            window.schedule.Execute(() =>
            {
                // Runs through the UI Toolkit scheduler about 100 ms after Init returns. Until
                // then, SetMidiData still reaches the controller, but it has not been initialized
                // yet.
                midiController.Initialize();
                Debug.Log("[MediaBrowserView] MidiController initialized (delayed)");
            }).ExecuteLater(100);

            // Fills the used-content marks, then selects the null folder. The folder handler
            // treats a null folder as the "All" view.
            UpdateUsedContents();
            contentFilter.SelectFolder(null);
            UpdateZoomLabel();
        }

        /// <summary>
        /// Releases MIDI resources and removes this view from the manager's list. This view must be
        /// in that list, because an index of -1 makes RemoveAt throw.
        /// </summary>
        public void Delete()
        {
            midiController?.Dispose();
            int index = contentsBrowserManager.MediaBrowserViewList.IndexOf(this);
            contentsBrowserManager.MediaBrowserViewList.RemoveAt(index);
        }

        /// <summary>
        /// Reached when the GameObject is destroyed, including the destroy triggered by closing the
        /// window in QueryElements.
        /// </summary>
        private void OnDestroy()
        {
            Delete();
            midiController?.Dispose();
        }

        /// <summary>
        /// Both delegate to the MIDI controller. Before Init has run, Get returns null and Set does
        /// nothing.
        /// </summary>
        public void SetMidiData(MediaBrowserMidiData data) => midiController?.SetMidiData(data);
        public MediaBrowserMidiData GetMidiData() => midiController?.GetMidiData();

        /// <summary>
        /// Reloads the virtual file system from its source before redrawing. RefreshView alone only
        /// rebuilds the UI from data already loaded.
        /// </summary>
        public void Refresh()
        {
            vfsManager.ReloadContents();
            RefreshView();
        }

        /// <summary>
        /// Rebuilds the folder list, reapplies the filter, then reapplies the in-use marks, which
        /// also redraws the grid.
        /// </summary>
        public void RefreshView()
        {
            folderController.RefreshFolderList();
            contentFilter.Refresh();
            UpdateUsedContents();
            Debug.Log("[MediaBrowserView] Refreshed");
        }

        /// <summary>
        /// Can also hold an external provider's FolderName when a pseudo-folder is shown, and null
        /// or empty for the "All" view.
        /// </summary>
        public string GetCurrentFolderName() => contentFilter.CurrentFolder;

        public void SelectFolderByName(string folderName) => folderController?.SelectFolderByName(folderName);

        /// <summary>
        /// Navigates this browser to show the given content's location (folder or external-source
        /// pseudo-folder). Returns false if the content's location isn't represented by this browser.
        /// </summary>
        public bool TryRevealContent(PolymorphicContentData content)
        {
            if (content == null) return false;
            // Content can be referenced by several folders; the first folder in VFS order wins.
            // For example, if "Intro" and "Loops" both list the content, "Intro" is selected.
            var folder = vfsManager.VFS.folders.FirstOrDefault(f => f.contentGuids.Contains(content.uniqueName));
            if (folder != null)
            {
                SelectFolderByName(folder.name);
                return true;
            }
            // Content found in no library folder falls back to the pseudo-folder of the
            // live-source provider that matches its type.
            var provider = ResolveExternalProvider(content.contentType);
            if (provider != null)
            {
                SelectFolderByName(provider.FolderName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by content type and provider class, returning the first match in list order.
        /// Spout maps to the Spout/Syphon provider, NDI to the NDI provider and Node to the
        /// node-graph provider. Any other type returns null, so recommendation providers are never
        /// picked here.
        /// </summary>
        private IExternalSourceProvider ResolveExternalProvider(ContentType type)
        {
            foreach (var provider in externalProviders)
            {
                if (type == ContentType.Spout && provider is SpoutSyphonSourceProvider) return provider;
                if (type == ContentType.NDI && provider is NDISourceProvider) return provider;
                if (type == ContentType.Node && provider is NodeGraphSourceProvider) return provider;
            }
            return null;
        }

        /// <summary>
        /// Whether the given element is this browser's file-drop target.
        /// </summary>
        public bool ContainsDropTarget(VisualElement element)
            => root.Q("FileDropTarget") == element;

        #region Initialization

        private void QueryElements()
        {
            (Window targetWindow, VisualElement targetTree) = UIManager.instance.ShowWindow(
                mediaBrowserTemplate,
                "MediaBrowser",
                new Vector2(100, 100),
                new Vector2(400, 300),
                UnityEngine.Random.Range(0, 100).ToString(),
                true,
                true,
                true,
                this
            );

            // Later queries depend on this tree. A random string from 0 to 99 is passed to
            // ShowWindow for each browser, beside the fixed "MediaBrowser" title and default
            // position and size.
            root = targetTree;
            window = targetWindow;

            // Any pointer interaction with a browser makes it the "active" one for assignment target
            window.RegisterCallback<PointerDownEvent>(_ =>
            {
                // Registered in the trickle-down phase, so the browser becomes the active
                // assignment target even when a child element stops the event in its own handler.
                contentsBrowserManager?.NotifyBrowserActivated(this);
            }, TrickleDown.TrickleDown);
            // Ties the GameObject's lifetime to the window. AddTo(this) ends the subscription if
            // the GameObject goes first.
            targetWindow.OnDestroyAsObservable()
                .Subscribe(_ => Destroy(gameObject))
                .AddTo(this);

            // Q returns null when a name is missing from the template. The scale, navigation and
            // management elements are null-checked where they are used, but the search field,
            // dropdown and several buttons are dereferenced in ConfigureTooltips without a check.
            folderListView = root.Q<ListView>("DirectoryList");
            thumbnailGrid = root.Q<ScrollView>("ThumbnailArea");
            searchField = root.Q<TextField>("SearchField");

            // Scale buttons
            listExpansionButton = root.Q<LayerButton>("ListExpansionButton");
            listReductionButton = root.Q<LayerButton>("ListReductionButton");
            listScaleResetButton = root.Q<LayerButton>("ListScaleResetButton");
            thumbnailExpansionButton = root.Q<LayerButton>("ThumbnailExpansionButton");
            thumbnailReductionButton = root.Q<LayerButton>("ThumbnailReductionButton");
            thumbnailScaleResetButton = root.Q<LayerButton>("ThumbnailScaleResetButton");

            // Pagination buttons
            prevPageButton = root.Q<Button>("PrevPageButton");
            nextPageButton = root.Q<Button>("NextPageButton");
            pageLabel = root.Q<Label>("PageLabel");

            // Folder navigation buttons
            prevFolderButton = root.Q<Button>("PrevFolderButton");
            nextFolderButton = root.Q<Button>("NextFolderButton");

            // Zoom label
            zoomLabel = root.Q<Label>("ZoomLabel");

            // Compact labels
            currentFolderLabel = root.Q<Label>("CurrentFolderLabel");
            semanticStatusLabel = root.Q<Label>("SemanticStatusLabel");

            // Management UI
            sortField = root.Q<DropdownField>("SortField");
            selectionBar = root.Q<VisualElement>("SelectionBar");
            selectionCountLabel = root.Q<Label>("SelectionCountLabel");
            bulkMoveButton = root.Q<Button>("BulkMoveButton");
            bulkTagButton = root.Q<Button>("BulkTagButton");
            bulkRegenButton = root.Q<Button>("BulkRegenButton");
            bulkDeleteButton = root.Q<Button>("BulkDeleteButton");
            clearSelectionButton = root.Q<Button>("ClearSelectionButton");

            layerDropdown = root.Q<LayerDropdown>("TargetLayerDropdown");
            ConfigureTooltips();

            // Refreshes the in-use marks whenever focus enters the browser, so assignments made
            // from other browsers show up here.
            root.RegisterCallback<FocusInEvent>(_ =>
            {
                UpdateUsedContents();
            });
        }

        /// <summary>
        /// Requires every element it touches to be present in the template, since none is
        /// null-checked here.
        /// </summary>
        private void ConfigureTooltips()
        {
            searchField.tooltip = "Filter media by name";
            layerDropdown.tooltip = "Target layer for clicked media";
            prevFolderButton.tooltip = "Previous folder";
            nextFolderButton.tooltip = "Next folder";
            listExpansionButton.tooltip = "Increase folder list size";
            listReductionButton.tooltip = "Decrease folder list size";
            listScaleResetButton.tooltip = "Reset folder list size";
            thumbnailExpansionButton.tooltip = "Increase thumbnail size";
            thumbnailReductionButton.tooltip = "Decrease thumbnail size";
            thumbnailScaleResetButton.tooltip = "Reset thumbnail size";
            sortField.tooltip = "Sort media";
            prevPageButton.tooltip = "Previous page";
            nextPageButton.tooltip = "Next page";
        }

        /// <summary>
        /// The drag-and-drop handler is built first because the folder controller takes it as a
        /// constructor argument.
        /// </summary>
        private void CreateSubComponents(HapThumbnailFactory htf, VideoThumbnailFactory vtf, ShaderThumbnailFactory shf)
        {
            dragDropHandler = new MediaBrowserDragDropHandler(this, root, vfsManager);
            folderController = new MediaBrowserFolderController(this, root, folderListView, vfsManager, dragDropHandler, externalProviders);
            thumbnailGridController = new MediaBrowserThumbnailGrid(this, root, thumbnailGrid, htf, vtf, shf);
            contentFilter = new MediaBrowserContentFilter(vfsManager, root);
            tagEditor = new MediaBrowserTagEditor(root, vfsManager);
            layerSelector = new MediaBrowserLayerSelector(layerList, layerDropdown);
        }

        #endregion

        #region Event Bindings

        private void SetupEventBindings()
        {
            // Right-click on the compact "current folder" label (in its title-bar row) → create new folder menu
            currentFolderLabel?.parent?.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Button 1 is the right mouse button. Stopping propagation keeps the title-bar row
                // from also handling the press.
                if (evt.button == 1)
                {
                    folderController.ShowNewFolderMenuAt(evt.position);
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);

            // A null folder name is the "All" view, which the compact label shows as "All".
            folderController.OnFolderSelected += (folderName) =>
            {
                contentFilter.SelectFolder(folderName);
                if (currentFolderLabel != null) currentFolderLabel.text = folderName ?? "All";
            };

            folderController.OnRandomModeSelected += () =>
            {
                contentFilter.SetRandomMode();
                if (currentFolderLabel != null) currentFolderLabel.text = "Random";
            };

            thumbnailGridController.OnDisplayUpdated += () =>
            {
                OnThumbnailsUpdated?.Invoke();
            };

            // External source selected from folder list
            folderController.OnExternalSourceSelected += (provider) =>
            {
                contentFilter.SelectExternalSource(provider);
                if (currentFolderLabel != null) currentFolderLabel.text = provider.FolderName;
            };

            folderController.OnFoldersChanged += () =>
            {
                contentFilter.Refresh();
            };

            // Every filter change sends the grid back to its first page before redrawing, so a
            // narrower result never leaves it on a page past the end.
            contentFilter.OnFilterChanged += () =>
            {
                thumbnailGridController.ResetPage();
                thumbnailGridController.UpdateDisplay(contentFilter.FilteredContents);
            };

            // Refresh external source when it changes
            foreach (var provider in externalProviders)
            {
                // Each subscription closes over its own provider. It reloads the grid only while
                // that provider's pseudo-folder is shown, comparing by folder name, so changes in
                // other sources cost nothing.
                provider.OnSourcesChanged
                    .Subscribe(_ =>
                    {
                        if (contentFilter.CurrentFolder == provider.FolderName)
                            contentFilter.SelectExternalSource(provider);
                    })
                    .AddTo(this);
            }

            // Logs a type-specific identifier and then hands the content to the layer selector,
            // which assigns it to the target layer.
            thumbnailGridController.OnThumbnailClicked += (content) =>
            {
                // 詳細情報をログ出力
                switch (content)
                {
                    case VLCContent vlc:
                        Debug.Log($"[MediaBrowser] VLCContent filePath: {vlc.filePath}");
                        break;
                    case HapContent hap:
                        Debug.Log($"[MediaBrowser] HapContent filePath: {hap.filePath}");
                        break;
                    case ExternalVideoContent ext:
                        Debug.Log($"[MediaBrowser] ExternalVideoContent sourceName: {ext.sourceName}");
                        break;
                    case NDIContent ndi:
                        Debug.Log($"[MediaBrowser] NDIContent ndiName: {ndi.ndiName}");
                        break;
                    default:
                        Debug.Log($"[MediaBrowser] Content type: {content.GetType().FullName}");
                        break;
                }
                layerSelector.OnThumbnailClicked(content);
            };

            thumbnailGridController.OnThumbnailRightClicked += (content, pos) =>
            {
                // Left Ctrl plus right-click regenerates the thumbnail at once and skips the menu.
                // It reads the legacy Input manager, not the UI event's modifiers.
                if (Input.GetKey(KeyCode.LeftControl))
                {
                    thumbnailGridController.UpdateThumbnail(content);
                    return;
                }

                lastRightClickPos = pos;
                ShowThumbnailContextMenu(content, pos);
            };

            // プレビュー用ドラッグ開始（サムネイルクリック＆ドラッグ時）
            thumbnailGridController.OnThumbnailDragStarted += (content, pos, texture) =>
            {
                // Up to 3 selected thumbnails are taken for the drag preview.
                var selected = thumbnailGridController.SelectedContents;
                var thumbnails = thumbnailGridController.GetSelectedThumbnailTextures(3);
                // With one or no selection, only the clicked item is dragged, with its own texture
                // or no preview if the texture is null. With two or more selected, the whole
                // selection is dragged.
                if (selected.Count <= 1)
                {
                    // 単一選択時はクリックされたContentのみドラッグ
                    selected = new List<PolymorphicContentData> { content };
                    thumbnails = texture != null ? new List<Texture2D> { texture } : new List<Texture2D>();
                }
                dragDropHandler.StartContentDrag(selected, pos, thumbnails);
            };

            // A move changes folder membership, so both the folder counts and the shown contents
            // must be rebuilt.
            dragDropHandler.OnContentMoved += () =>
            {
                folderController.RefreshFolderList();
                contentFilter.Refresh();
            };

            dragDropHandler.OnFolderReordered += () =>
            {
                folderController.RefreshFolderList();
            };

            // Tags feed the filter, so an edit reapplies it.
            tagEditor.OnTagsChanged += () =>
            {
                contentFilter.Refresh();
            };

            // A new assignment changes which thumbnails and folders are marked as in use.
            layerSelector.OnContentAssigned += () =>
            {
                UpdateUsedContents();
            };

            // Connect semantic scores to thumbnail grid
            thumbnailGridController.GetSemanticScore = (name) =>
            {
                // Returns null when the filter has no semantic score for the name, which lets the
                // grid tell "no score" apart from a score of zero.
                return contentFilter.SemanticScores.TryGetValue(name, out float score) ? score : (float?)null;
            };

            // Sets the label once now, then again on every index progress event. The AddTo(this)
            // subscription ends with the GameObject.
            UpdateSemanticStatusLabel();
            var semanticManager = SemanticIndexManager.Instance;
            if (semanticManager != null)
            {
                semanticManager.OnIndexProgress
                    .Subscribe(_ => UpdateSemanticStatusLabel())
                    .AddTo(this);
            }
        }

        /// <summary>
        /// Sets the "Semantic ready/Indexing/not found" label in the compact top row,
        /// reflecting the shared SemanticIndexManager state.
        /// </summary>
        private void UpdateSemanticStatusLabel()
        {
            // Checks run in order: no manager clears the label, an unavailable manager reports
            // missing models, then indexing. For example, 40 of 100 indexed gives "Indexing
            // 40/100", and 100 of 100 with indexing stopped gives "Semantic ready".
            if (semanticStatusLabel == null) return;

            var mgr = SemanticIndexManager.Instance;
            if (mgr == null)
            {
                semanticStatusLabel.text = string.Empty;
                return;
            }
            if (!mgr.IsAvailable)
            {
                semanticStatusLabel.text = "Semantic: models not found";
                return;
            }
            if (mgr.IsIndexing || mgr.IndexedCount < mgr.TotalCount)
            {
                semanticStatusLabel.text = $"Indexing {mgr.IndexedCount}/{mgr.TotalCount}";
                return;
            }
            semanticStatusLabel.text = "Semantic ready";
        }

        /// <summary>
        /// Each press changes scale by 0.2. Only the thumbnail buttons refresh the zoom label,
        /// since it shows thumbnail scale only.
        /// </summary>
        private void SetupScaleButtons()
        {
            // List scale (+/-/⟳ cycle in the title bar); thumbnail scale (+/-/⟳ cycle above the grid)
            listExpansionButton?.RegisterCallback<ClickEvent>(_ => folderController.ChangeScale(0.2f));
            listReductionButton?.RegisterCallback<ClickEvent>(_ => folderController.ChangeScale(-0.2f));
            listScaleResetButton?.RegisterCallback<ClickEvent>(_ => folderController.ResetScale());
            thumbnailExpansionButton?.RegisterCallback<ClickEvent>(_ => { thumbnailGridController.ChangeScale(0.2f); UpdateZoomLabel(); });
            thumbnailReductionButton?.RegisterCallback<ClickEvent>(_ => { thumbnailGridController.ChangeScale(-0.2f); UpdateZoomLabel(); });
            thumbnailScaleResetButton?.RegisterCallback<ClickEvent>(_ => { thumbnailGridController.ResetScale(); UpdateZoomLabel(); });

            // Folder navigation buttons
            prevFolderButton?.RegisterCallback<ClickEvent>(_ => folderController.SelectPrevFolder());
            nextFolderButton?.RegisterCallback<ClickEvent>(_ => folderController.SelectNextFolder());
        }

        private void SetupManagementUI()
        {
            // Sort mode
            if (sortField != null)
            {
                // The choices must match the switch below. "Name" is set first, as the default
                // shown before any change.
                sortField.choices = new List<string> { "Name", "Date", "Type" };
                sortField.value = "Name";
                sortField.RegisterValueChangedCallback(evt =>
                {
                    // Any value other than "Date" or "Type" maps to Name sorting.
                    SortMode mode = evt.newValue switch
                    {
                        "Date" => SortMode.Date,
                        "Type" => SortMode.Type,
                        _ => SortMode.Name
                    };
                    contentFilter.SetSortMode(mode);
                });
            }

            // Selection changed
            thumbnailGridController.OnSelectionChanged += UpdateSelectionBar;

            // Bulk action buttons
            clearSelectionButton?.RegisterCallback<ClickEvent>(_ => thumbnailGridController.ClearSelection());
            bulkMoveButton?.RegisterCallback<ClickEvent>(_ => BulkMove(bulkMoveButton.worldBound.position));
            bulkTagButton?.RegisterCallback<ClickEvent>(_ => BulkTag(bulkTagButton.worldBound.position));
            bulkRegenButton?.RegisterCallback<ClickEvent>(_ => BulkRegenerateThumbnails());
            bulkDeleteButton?.RegisterCallback<ClickEvent>(_ => BulkDelete().Forget());

            // Run once so the bar starts hidden, as nothing is selected yet.
            UpdateSelectionBar();
        }

        /// <summary>
        /// Shows the bar only for a multi-selection outside external-source mode. For example, 1
        /// selected hides it and 3 selected shows "3 selected". The count label is left unchanged
        /// while hidden.
        /// </summary>
        private void UpdateSelectionBar()
        {
            if (selectionBar == null) return;

            int count = thumbnailGridController.SelectedContents.Count;
            bool show = count >= BulkSelectionThreshold && !contentFilter.IsExternalSourceMode;
            selectionBar.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show && selectionCountLabel != null) selectionCountLabel.text = $"{count} selected";
        }

        /// <summary>
        /// The move menu opens at the given screen position. The source folder lets the menu handle
        /// the folder the items come from.
        /// </summary>
        private void BulkMove(Vector2 position)
        {
            if (contentFilter.IsExternalSourceMode) return;
            var selected = thumbnailGridController.SelectedContents;
            if (selected.Count == 0) return;

            string sourceFolderName = GetMoveSourceFolderName();
            dragDropHandler.ShowMoveToFolderMenu(selected, position, folderController.Folders, sourceFolderName);
        }

        private void BulkTag(Vector2 position)
        {
            if (contentFilter.IsExternalSourceMode) return;
            var selected = thumbnailGridController.SelectedContents;
            if (selected.Count == 0) return;
            tagEditor.OpenBulkTagEditor(selected, position);
        }

        /// <summary>
        /// No empty check is needed, as an empty selection skips the loop.
        /// </summary>
        private void BulkRegenerateThumbnails()
        {
            if (contentFilter.IsExternalSourceMode) return;
            var selected = thumbnailGridController.SelectedContents;
            foreach (var content in selected)
            {
                thumbnailGridController.UpdateThumbnail(content);
            }
        }

        /// <summary>
        /// Deletes library entries for the selection after a confirmation. The selection is copied
        /// into a new list, so clearing or changing the grid's selection while the dialogs await
        /// does not change what gets deleted.
        /// </summary>
        private async UniTaskVoid BulkDelete()
        {
            if (contentFilter.IsExternalSourceMode) return;
            var selected = new List<PolymorphicContentData>(thumbnailGridController.SelectedContents);
            if (selected.Count == 0) return;

            // Stop deleting if any of the selected contents are currently used by a layer
            int usedCount = CountUsedContents(selected);
            // Unlike single-item deletion, bulk deletion never stops layers. If even one selected
            // item is in use, it reports the count and deletes nothing.
            if (usedCount > 0)
            {
                await DialogManager.Instance.ShowMessageAsync($"Cannot delete {usedCount} item(s) because they are currently used by a layer.");
                return;
            }

            bool confirmed = await DialogManager.Instance.ShowYesNoAsync(
                $"Delete {selected.Count} items from library?\n\n(The original files will not be deleted)",
                new Vector2(360, 130));

            if (!confirmed) return;

            // Only the library entries are removed. The confirmation text states that the files on
            // disk stay.
            foreach (var content in selected)
            {
                vfsManager.DeleteContent(content.uniqueName);
            }

            // The selection is cleared before refreshing, so the grid no longer holds the deleted
            // items as selected.
            thumbnailGridController.ClearSelection();
            contentFilter.Refresh();
            Debug.Log($"[MediaBrowser] Bulk deleted {selected.Count} items");
        }

        /// <summary>
        /// Updates the zoom label to show the current thumbnail scale as a percentage.
        /// </summary>
        private void UpdateZoomLabel()
        {
            if (zoomLabel != null)
            {
                // Scale is a factor, so 1.2 shows "120%" and 0.8 shows "80%".
                int percent = Mathf.RoundToInt(thumbnailGridController.ThumbnailScale * 100f);
                zoomLabel.text = $"{percent}%";
            }
        }

        /// <summary>
        /// Shows context menu for thumbnail right-click (update thumbnail, delete content).
        /// </summary>
        private void ShowThumbnailContextMenu(PolymorphicContentData content, Vector2 position)
        {
            // 複数選択中に選択済みのサムネイルを右クリックした場合は一括操作メニュー
            var selected = thumbnailGridController.SelectedContents;
            // A right-click on an item that belongs to a selection of two or more opens the bulk
            // menu. A right-click on an unselected item keeps the single-item menu even while
            // others are selected.
            if (!contentFilter.IsExternalSourceMode && selected.Count >= BulkSelectionThreshold && selected.Contains(content))
            {
                ShowBulkContextMenu(selected, position);
                return;
            }

            var menu = new GenericDropdownMenu();

            // Moving and removing need a library folder, so they are left out while a live-source
            // pseudo-folder is shown.
            if (!contentFilter.IsExternalSourceMode)
            {
                menu.AddItem("Move to...", false, () =>
                {
                    string sourceFolderName = GetMoveSourceFolderName();
                    dragDropHandler.ShowMoveToFolderMenu(content, position,
                        folderController.Folders, sourceFolderName);
                });

                // 通常フォルダ（All/Random以外）を表示中のときだけ、そのフォルダから参照を外せる。
                if (!contentFilter.IsRandomMode && !string.IsNullOrEmpty(contentFilter.CurrentFolder))
                {
                    // This runs only for a named, non-random view. If the name matches no folder,
                    // the "Remove from this folder" item is left out.
                    var currentFolder = vfsManager.FindFolderByName(contentFilter.CurrentFolder);
                    if (currentFolder != null)
                    {
                        menu.AddItem("Remove from this folder", false, () =>
                        {
                            // Removes only this folder's reference. The content stays in the
                            // library and in any other folder that lists it.
                            vfsManager.RemoveContentReference(content.uniqueName, currentFolder);
                            folderController.RefreshFolderList();
                            contentFilter.Refresh();
                            Debug.Log($"[MediaBrowser] Removed {content.uniqueName} from folder {currentFolder.name}");
                        });
                    }
                }

                menu.AddSeparator("");
            }

            // External sources（Spout/NDI）ではサムネイル更新・タグ・libraryからの削除を出さない。
            if (content.contentType != ContentType.Spout && content.contentType != ContentType.NDI)
            {
                // Spout and NDI content gets none of these items. Node content and file-backed
                // content do.
                menu.AddItem("Update Thumbnail", false, () =>
                {
                    thumbnailGridController.UpdateThumbnail(content);
                });

                menu.AddItem("Edit Tag", false, () =>
                {
                    tagEditor.OpenTagEditor(content, position);
                });

                menu.AddSeparator("");

                // The label only flags use; DeleteContentAsync then asks whether to stop the
                // layers playing it.
                string deleteLabel = IsContentUsed(content)
                    ? "Delete from Library (In Use)"
                    : "Delete from Library";
                menu.AddItem(deleteLabel, false, () =>
                {
                    DeleteContentAsync(content).Forget();
                });
            }

            // ファイルを持つコンテンツはOSのファイルブラウザで場所を表示（external sourcesは除く）
            if (TryGetContentFilePath(content, out _))
            {
                // Shown only for types whose switch gives a non-empty file path. The action itself
                // resolves the path through the content filter.
                menu.AddSeparator("");
                menu.AddItem("Open File Location", false, () =>
                {
                    RevealInOSFolder(content);
                });
            }

            // A zero-size rect makes the menu open at the click point, inside root.
            menu.DropDown(new Rect(position, Vector2.zero), root);
        }

        /// <summary>
        /// コンテンツの実ファイルパスを返す（ファイルを持つコンテンツのみ）。
        /// </summary>
        private static bool TryGetContentFilePath(PolymorphicContentData content, out string filePath)
        {
            // Maps each file-backed content type to its filePath. All other types give null, and
            // null or empty paths return false.
            filePath = content switch
            {
                HapContent hap => hap.filePath,
                VideoContent video => video.filePath,
                VLCContent vlc => vlc.filePath,
                ImageContent image => image.filePath,
                ShaderContent shader => shader.filePath,
                TempContent temp => temp.filePath,
                _ => null
            };
            return !string.IsNullOrEmpty(filePath);
        }

        /// <summary>
        /// Uses the filter's resolved source path, not the filePath field. Content with no
        /// resolvable path only logs a warning.
        /// </summary>
        private void RevealInOSFolder(PolymorphicContentData content)
        {
            // 共通セマンティクス: External sourceもファイルがあればファイルオープン
            string path = contentFilter.ResolveSourcePath(content);
            if (string.IsNullOrEmpty(path))
            {
                Debug.LogWarning("[MediaBrowser] Reveal: content has no resolvable file path (live source?)");
                return;
            }
            OsFileBrowser.RevealFile(path);
        }

        /// <summary>
        /// Gets the source folder name for move operations.
        /// Returns null for random mode/external sources/ungrouped content.
        /// </summary>
        private string GetMoveSourceFolderName()
        {
            // Returns a folder name only for a real folder view. Random mode, external sources and
            // the "All" view (a null or empty CurrentFolder) all give null, so the move menu has
            // no source folder.
            if (contentFilter.IsRandomMode || contentFilter.IsExternalSourceMode) return null;
            if (!string.IsNullOrEmpty(contentFilter.CurrentFolder))
            {
                return contentFilter.CurrentFolder;
            }
            // ungrouped content (empty folder name) has no source folder
            return null;
        }

        /// <summary>
        /// Every action uses the same selection list and click position. The delete entry is turned
        /// into a disabled item when any selected item is in use.
        /// </summary>
        private void ShowBulkContextMenu(List<PolymorphicContentData> selected, Vector2 position)
        {
            if (contentFilter.IsExternalSourceMode) return;
            var menu = new GenericDropdownMenu();
            int n = selected.Count;

            // A disabled header showing the count, for example "5 items selected".
            menu.AddDisabledItem($"{n} items selected", false);
            menu.AddSeparator("");

            if (!contentFilter.IsExternalSourceMode)
            {
                menu.AddItem($"Move {n} items to...", false, () => BulkMove(position));
            }
            menu.AddItem($"Tag {n} items...", false, () => BulkTag(position));
            menu.AddItem($"Regenerate {n} thumbnails", false, () => BulkRegenerateThumbnails());

            menu.AddSeparator("");
            // Matches the guard in BulkDelete. With 2 of 5 in use, the entry reads "Delete 5 items
            // from Library (2 in use)" and cannot be clicked.
            int usedCount = CountUsedContents(selected);
            if (usedCount > 0)
            {
                menu.AddDisabledItem($"Delete {n} items from Library ({usedCount} in use)", false);
            }
            else
            {
                menu.AddItem($"Delete {n} items from Library", false, () => BulkDelete().Forget());
            }

            menu.DropDown(new Rect(position, Vector2.zero), root);
        }

        /// <summary>
        /// Deletes one item after a confirmation that differs by use. An in-use item needs consent
        /// to stop playback, and the layers are stopped before the library entry is removed.
        /// </summary>
        private async UniTaskVoid DeleteContentAsync(PolymorphicContentData content)
        {
            // The name is taken before the dialogs, from the file name or else the unique name.
            string contentName = GetContentFileName(content);
            bool isUsed = IsContentUsed(content);

            if (isUsed)
            {
                bool confirmed = await DialogManager.Instance.ShowYesNoAsync(
                    $"\"{contentName}\" is currently used by a layer.\nStop playback and delete it from library?\n\n(The original file will not be deleted)",
                    new Vector2(380, 150));

                if (!confirmed)
                {
                    return;
                }

                // Stops every layer that plays this content, so no layer keeps a reference to an
                // entry about to be deleted.
                layerSelector.StopLayersUsingContent(content.uniqueName);
            }
            else
            {
                bool confirmed = await DialogManager.Instance.ShowYesNoAsync(
                    $"Delete \"{contentName}\" from library?\n\n(The original file will not be deleted)",
                    new Vector2(350, 130));

                if (!confirmed)
                {
                    return;
                }
            }

            vfsManager.DeleteContent(content.uniqueName);
            contentFilter.Refresh();
            Debug.Log($"[MediaBrowser] Deleted content: {content.uniqueName}");
        }

        /// <summary>
        /// Null content or content with an empty unique name counts as unused.
        /// </summary>
        private bool IsContentUsed(PolymorphicContentData content)
        {
            if (content == null || string.IsNullOrEmpty(content.uniqueName)) return false;
            var usedIds = layerSelector.GetUsedContentIds();
            return usedIds.Contains(content.uniqueName);
        }

        /// <summary>
        /// Fetches the used-id set once for the whole list. For example, three items with ids {a,
        /// b, c} and used ids {b, x} give 1. Null items and items with empty names are skipped.
        /// </summary>
        private int CountUsedContents(IEnumerable<PolymorphicContentData> contents)
        {
            var usedIds = layerSelector.GetUsedContentIds();
            int count = 0;
            foreach (var content in contents)
            {
                if (content != null && !string.IsNullOrEmpty(content.uniqueName) && usedIds.Contains(content.uniqueName))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Gives the file name without extension for file-backed types, so "clips/intro.mov"
        /// becomes "intro". TempContent and all other types fall back to uniqueName.
        /// </summary>
        private string GetContentFileName(PolymorphicContentData content)
        {
            string filePath = content switch
            {
                HapContent hap => hap.filePath,
                VideoContent video => video.filePath,
                VLCContent vlc => vlc.filePath,
                ImageContent image => image.filePath,
                ShaderContent shader => shader.filePath,
                _ => null
            };

            if (string.IsNullOrEmpty(filePath))
            {
                return content.uniqueName;
            }

            return Path.GetFileNameWithoutExtension(filePath);
        }

        #endregion

        /// <summary>
        /// Refills the grid's used-id collection in place rather than replacing it, then redraws
        /// the current filtered contents so the in-use marks show.
        /// </summary>
        public void UpdateUsedContents()
        {
            var usedContentIds = layerSelector.GetUsedContentIds();
            var usedFolders = layerSelector.GetUsedFolders(folderController.Folders);

            thumbnailGridController.UsedContentIds.Clear();
            foreach (var id in usedContentIds) thumbnailGridController.UsedContentIds.Add(id);

            folderController.UpdateUsedFolders(usedFolders);
            thumbnailGridController.UpdateDisplay(contentFilter.FilteredContents);
        }

        #region External Reorder (used by grid-hosted drag&drop)

        /// <summary>
        /// Whether an internal content drag is in progress, allowing this browser to act
        /// as a drop target for cross-grid reorder.
        /// </summary>
        public bool IsContentDragging => dragDropHandler != null && dragDropHandler.IsDragging;

        /// <summary>
        /// The contents being dragged (read-only snapshot).
        /// </summary>
        public IReadOnlyList<PolymorphicContentData> DraggingContents
        {
            // Returns an empty list instead of null when no drag handler exists yet.
            get
            {
                if (dragDropHandler == null) return new List<PolymorphicContentData>();
                return dragDropHandler.DraggingContents;
            }
        }

        /// <summary>
        /// Tries to get the currently shown regular folder (not random mode, external source
        /// or All). Null if reordering isn't possible here.
        /// </summary>
        public bool TryGetReorderableFolder(out VirtualFolder folder)
        {
            // Reordering needs a real folder. Random mode, external sources and the "All" view
            // return false with a null folder, and so does a name that finds no folder.
            folder = null;
            if (contentFilter.IsRandomMode || contentFilter.IsExternalSourceMode) return false;
            if (string.IsNullOrEmpty(contentFilter.CurrentFolder)) return false;
            folder = vfsManager.FindFolderByName(contentFilter.CurrentFolder);
            return folder != null;
        }

        /// <summary>
        /// Finalizes a grid-hosted reorder drop: filters dragged contents to those in
        /// the target folder, switches sort mode to Manual if needed, and moves them before
        /// the given content.
        /// </summary>
        public void HandleGridReorderDrop(VirtualFolder folder, PolymorphicContentData insertBefore)
        {
            // A null folder still ends the drag, so the drag state is never left open.
            if (folder == null)
            {
                dragDropHandler.EndContentDrag();
                return;
            }

            // Keeps only the dragged items that belong to the target folder. Items dragged from
            // elsewhere are ignored, not added.
            var draggedForFolder = dragDropHandler.DraggingContents
                .Where(c => folder.contentGuids.Contains(c.uniqueName))
                .Select(c => c.uniqueName)
                .ToList();
            string insertBeforeName = insertBefore?.uniqueName;

            // The drag ends before the empty check, so it ends even when nothing can be moved.
            dragDropHandler.EndContentDrag();

            if (draggedForFolder.Count == 0) return;

            // 既定のソートモードのフォルダの場合は、現在表示されている順序を
            // FreezeによってContentOrderListに固定してから Manual モードに切り替える
            if (folder.sortMode == default(FolderSortMode))
            {
                // The default sort mode has no stored order. The order shown now is frozen into
                // the folder, and the folder is switched to Manual, so the move starts from what
                // the user sees.
                var currentOrder = contentFilter.FilteredContents
                    .Select(c => c.uniqueName)
                    .ToList();
                vfsManager.FreezeFolderContentOrder(folder, currentOrder);
                vfsManager.SetFolderSortMode(folder, FolderSortMode.Manual);
            }

            // A null insertBefore name is passed on as is when there is no target item.
            vfsManager.MoveContentsWithinFolder(folder, draggedForFolder, insertBeforeName);
            RefreshOrderView();
        }

        /// <summary>
        /// Rebuilds the folder list and reapplies the filter so the grid shows the new order.
        /// </summary>
        private void RefreshOrderView()
        {
            folderController.RefreshFolderList();
            contentFilter.Refresh();
        }

        #endregion

        #region Layer management (delegates to MediaBrowserLayerSelector)

        /// <summary>
        /// These delegate to the layer selector, which owns the target dropdown and any fixed
        /// assignment target.
        /// </summary>
        public void RefreshLayerDropdown() => layerSelector.RefreshDropdown();
        public void SetFixedTarget(IContentAssignTarget target) => layerSelector.SetFixedTarget(target);
        public void ClearFixedLayer() => layerSelector.ClearFixedLayer();

        #endregion
    }
}
