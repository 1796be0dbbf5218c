/*
 * Runs pointer-driven drag and drop for a media browser and moves content between virtual folders.
 * A content drag copies the dragged items, builds a floating stack of up to three thumbnails, and
 * tracks the pointer through callbacks on the panel's visual tree. While the pointer moves it
 * highlights the file-drop target or layer target underneath; on release it sends the first item's
 * path to a file-drop target or assigns that item to a registered content target. Folder moves and
 * reference copies go through the file-system manager, alongside a folder-reorder indicator and a
 * move-to-folder dropdown with an inline new-folder dialog. Initialize must run before any drag so
 * the pointer callbacks exist. Content-drag state is shared by all the handlers and reset by
 * EndContentDrag; folder drags keep their own index, where -1 means no folder drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.VirtualFileSystem;
using SymeVex.Content;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Handles drag and drop operations for the media browser.
    /// Supports content reordering, moving between folders, and folder reordering.
    /// </summary>
    public class MediaBrowserDragDropHandler
    {
        /// <summary>
        /// Source of the current folder name, the grid selection and each item's source path.
        /// </summary>
        private readonly MediaBrowserView view;
        /// <summary>
        /// Parent for the folder indicator and the new-folder dialog, and the fallback parent for
        /// the drag preview when no panel tree is registered.
        /// </summary>
        private readonly VisualElement root;
        private readonly VirtualFileSystemManager vfsManager;

        // Content dragging state
        private VisualElement dragPreview;
        /// <summary>
        /// Always the first entry of draggingContents while a drag is active, and null once
        /// EndContentDrag has run.
        /// </summary>
        private PolymorphicContentData draggingContent;
        /// <summary>
        /// Replaced by a fresh copy at each drag start and cleared at drag end; DraggingContents
        /// exposes this same instance.
        /// </summary>
        private List<PolymorphicContentData> draggingContents = new List<PolymorphicContentData>();
        /// <summary>
        /// Matched to draggingContents by index for the first three preview slots. StartContentDrag
        /// stores the caller's list itself, so EndContentDrag clears that caller's list object.
        /// </summary>
        private List<Texture2D> draggingTextures = new List<Texture2D>();  // Actual textures for preview
        private bool isDragging;

        // Folder dragging state
        private int draggingFolderIndex = -1;
        /// <summary>
        /// Created by StartFolderDrag, hidden until ShowFolderDropIndicator places it, and removed
        /// by EndFolderDrag.
        /// </summary>
        private VisualElement folderDragIndicator;

        // Pointer capture safety
        private VisualElement panelRoot;
        /// <summary>
        /// Layer element currently shown as hovered; it is cleared through LayerDropTarget.SetHover
        /// when the pointer leaves it or the drag ends.
        /// </summary>
        private VisualElement layerHoverElement;
        // Generic drop target currently hovered while dragging grid content.
        private VisualElement fileDropHoverElement;
        // Cached file-drop candidates for the current gesture.
        private List<VisualElement> dragFileDropTargets;

        // Events
        public event Action OnContentMoved;                    // When content is moved between folders
        public event Action OnFolderReordered;                 // When folders are reordered

        // Properties
        public bool IsDragging => isDragging;
        public PolymorphicContentData DraggingContent => draggingContent;
        public List<PolymorphicContentData> DraggingContents => draggingContents;
        public int DraggingFolderIndex => draggingFolderIndex;

        /// <summary>
        /// Only stores its references; no event callbacks exist until Initialize is called.
        /// </summary>
        public MediaBrowserDragDropHandler(MediaBrowserView view, VisualElement root, VirtualFileSystemManager vfsManager)
        {
            this.view = view;
            this.root = root;
            this.vfsManager = vfsManager;
        }

        /// <summary>
        /// Wires the callbacks on root and, through attach and detach events, on whatever panel
        /// tree root belongs to.
        /// </summary>
        public void Initialize()
        {
            // Register global pointer move for drag preview
            root.RegisterCallback<PointerMoveEvent>(OnRootPointerMove, TrickleDown.NoTrickleDown);
            // The root-level move handler does nothing. The root-level release ends folder drags,
            // and it ends content drags when no panel tree is registered.
            root.RegisterCallback<PointerUpEvent>(OnRootPointerUp, TrickleDown.NoTrickleDown);

            // Track when root is attached to panel so we can register panel-level
            // callbacks. PointerMove fires for ALL pointers on every frame, enabling
            // pointer capture even when the pointer is outside the panel window.
            root.RegisterCallback<AttachToPanelEvent>(OnRootAttachToPanel);
            root.RegisterCallback<DetachFromPanelEvent>(OnRootDetachFromPanel);

            // Register panel-level callbacks if root is already attached
            if (root.panel != null)
            {
                // AttachToPanelEvent does not fire for an attachment that already happened, so a
                // root that is already attached is registered here directly.
                RegisterPanelRootCallbacks(root.panel.visualTree);
            }
        }

        private void OnRootAttachToPanel(AttachToPanelEvent evt)
        {
            if (root.panel != null)
            {
                // RegisterPanelRootCallbacks returns early for the tree it already holds, so
                // repeated attach events register nothing twice.
                RegisterPanelRootCallbacks(root.panel.visualTree);
            }
        }

        private void OnRootDetachFromPanel(DetachFromPanelEvent evt)
        {
            // After this, panelRoot is null, so a content drag can only be ended by
            // OnRootPointerUp or an explicit EndContentDrag.
            UnregisterPanelRootCallbacks();
        }

        /// <summary>
        /// Register PointerMoveEvent and PointerUpEvent on the panel's visual tree.
        /// These fire for ALL pointers even when pointer capture is active on a
        /// child element being destroyed. This guarantees the drag state is
        /// cleaned up when the user releases the mouse button.
        /// </summary>
        private void RegisterPanelRootCallbacks(VisualElement tree)
        {
            // Returns early for a null tree or the tree already registered, so a second
            // registration never stacks handlers on the same element.
            if (tree == null || panelRoot == tree)
                return;

            // If already registered on a different element, cleanup first
            if (panelRoot != null)
            {
                // An active drag is ended before switching trees, so its preview, parented under
                // the old tree, is removed rather than left behind.
                if (isDragging) EndContentDrag();
                UnregisterPanelRootCallbacks();
            }
            // Becomes the coordinate space for the preview and for Pick, because evt.position on
            // these handlers is in this tree's panel coordinates.
            panelRoot = tree;

            // Bubble-phase handlers: move updates the preview and hover, and release resolves the
            // drop.
            panelRoot.RegisterCallback<PointerMoveEvent>(OnPanelPointerMove, TrickleDown.NoTrickleDown);
            panelRoot.RegisterCallback<PointerUpEvent>(OnPanelPointerUp, TrickleDown.NoTrickleDown);

            // Panel-level backup: always fires (even if child has pointer capture)
            panelRoot.RegisterCallback<PointerUpEvent>(OnPanelPointerUpSafety, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Each removal repeats the TrickleDown value used at registration; a different value would
        /// not match the registered callback.
        /// </summary>
        private void UnregisterPanelRootCallbacks()
        {
            if (panelRoot == null)
                return;

            panelRoot.UnregisterCallback<PointerMoveEvent>(OnPanelPointerMove, TrickleDown.NoTrickleDown);
            panelRoot.UnregisterCallback<PointerUpEvent>(OnPanelPointerUp, TrickleDown.NoTrickleDown);
            panelRoot.UnregisterCallback<PointerUpEvent>(OnPanelPointerUpSafety, TrickleDown.TrickleDown);
            panelRoot = null;
        }

        /// <summary>
        /// Start a content drag operation
        /// </summary>
        public void StartContentDrag(PolymorphicContentData content, Vector2 startPos, Texture2D texture)
        {
            // Convert single content to list
            var contents = new List<PolymorphicContentData> { content };
            // A null texture gives an empty list, so the single preview slot falls back to a grey
            // fill.
            var textures = texture != null ? new List<Texture2D> { texture } : new List<Texture2D>();
            StartContentDrag(contents, startPos, textures);
        }

        /// <summary>
        /// Start a content drag operation with multiple items
        /// </summary>
        public void StartContentDrag(List<PolymorphicContentData> contents, Vector2 startPos, List<Texture2D> textures)
        {
            // A null or empty list is ignored, leaving any drag already in progress untouched.
            if (contents == null || contents.Count == 0) return;

            // A leftover drag or preview from an earlier gesture is torn down first, so at most
            // one preview exists.
            if (isDragging || dragPreview != null)
            {
                EndContentDrag();
            }

            isDragging = true;
            // Copied so later changes to the caller's selection list cannot alter the set being
            // dragged.
            draggingContents = new List<PolymorphicContentData>(contents);
            draggingContent = contents[0];  // Primary content for simple cases
            draggingTextures = textures ?? new List<Texture2D>();

            // Runs after the state is set, because the preview reads draggingContents and
            // draggingTextures.
            CreateStackedDragPreview(startPos);
        }

        private void CreateStackedDragPreview(Vector2 startPos)
        {
            // PickingMode.Ignore keeps the preview out of Pick, so hover and drop resolve to what
            // lies under it.
            dragPreview = new VisualElement();
            dragPreview.style.position = Position.Absolute;
            dragPreview.pickingMode = PickingMode.Ignore;

            int totalCount = draggingContents.Count;
            // For example, five items give three slots and a badge reading 5; one item gives one
            // slot and no badge.
            int stackCount = Mathf.Min(totalCount, 3); // Show up to 3 stacked previews

            // Create stacked thumbnails (back to front)
            for (int i = stackCount - 1; i >= 0; i--)
            {
                // Looping from the highest index down adds slot 0 last, so the first item's
                // thumbnail is drawn on top.
                var stackItem = new VisualElement();
                stackItem.style.position = Position.Absolute;
                stackItem.style.width = 70;
                stackItem.style.height = 70;
                // Each slot moves 6 px right and down per index and fades by 0.15: slot 0 sits at
                // (0,0) with opacity 0.9, and slot 2 at (12,12) with opacity 0.6.
                stackItem.style.left = i * 6;
                stackItem.style.top = i * 6;
                stackItem.style.opacity = 0.9f - (i * 0.15f);
                stackItem.style.borderTopLeftRadius = 4;
                stackItem.style.borderTopRightRadius = 4;
                stackItem.style.borderBottomLeftRadius = 4;
                stackItem.style.borderBottomRightRadius = 4;
                stackItem.pickingMode = PickingMode.Ignore;

                // Use actual texture if available
                if (i < draggingTextures.Count && draggingTextures[i] != null)
                {
                    // Texture i belongs to content i; a missing or null texture gets the grey fill
                    // instead.
                    stackItem.style.backgroundImage = new StyleBackground(draggingTextures[i]);
                }
                else
                {
                    stackItem.style.backgroundColor = new Color(0.4f, 0.4f, 0.4f, 0.9f);
                }

                // Add border for better visibility
                stackItem.style.borderTopWidth = 1;
                stackItem.style.borderBottomWidth = 1;
                stackItem.style.borderLeftWidth = 1;
                stackItem.style.borderRightWidth = 1;
                stackItem.style.borderTopColor = new Color(0, 0, 0, 0.3f);
                stackItem.style.borderBottomColor = new Color(0, 0, 0, 0.3f);
                stackItem.style.borderLeftColor = new Color(0, 0, 0, 0.3f);
                stackItem.style.borderRightColor = new Color(0, 0, 0, 0.3f);

                dragPreview.Add(stackItem);
            }

            // Add count badge if multiple items
            if (totalCount > 1)
            {
                // Shows the full item count, not just the number of visible slots.
                var countBadge = new Label(totalCount.ToString());
                countBadge.style.position = Position.Absolute;
                // The negative offsets push the badge past the container's top-right corner.
                countBadge.style.right = -8;
                countBadge.style.top = -8;
                countBadge.style.backgroundColor = new Color(0.2f, 0.5f, 1f, 1f);
                countBadge.style.color = Color.white;
                countBadge.style.fontSize = 12;
                countBadge.style.unityFontStyleAndWeight = FontStyle.Bold;
                countBadge.style.paddingLeft = 6;
                countBadge.style.paddingRight = 6;
                countBadge.style.paddingTop = 2;
                countBadge.style.paddingBottom = 2;
                countBadge.style.borderTopLeftRadius = 10;
                countBadge.style.borderTopRightRadius = 10;
                countBadge.style.borderBottomLeftRadius = 10;
                countBadge.style.borderBottomRightRadius = 10;
                countBadge.style.unityTextAlign = TextAnchor.MiddleCenter;
                countBadge.pickingMode = PickingMode.Ignore;
                dragPreview.Add(countBadge);
            }

            // Size container to fit all stacked items
            dragPreview.style.width = 70 + (stackCount - 1) * 6;
            // The container spans all slots: three slots give 70 + 2·6 = 82 px, one slot gives 70
            // px.
            dragPreview.style.height = 70 + (stackCount - 1) * 6;

            // Add to the panel (or window) root so position is in panel/screen coords,
            // consistent with PointerEvent.position from global callbacks.
            (panelRoot ?? root).Add(dragPreview);
            // Positioned immediately so the preview appears at the pointer before the first move
            // event.
            UpdateDragPreview(startPos);
        }

        /// <summary>
        /// Update the drag preview position
        /// </summary>
        private void UpdateDragPreview(Vector2 panelPos)
        {
            if (dragPreview != null)
            {
                // Position relative to the root element (panel/screen coords).
                // Used for preview positioning only, not for coordinate comparison.
                dragPreview.style.left = panelPos.x - 40;
                // Subtracting 40 puts the pointer 40 px right of and below the container's corner,
                // inside the 70 px front thumbnail.
                dragPreview.style.top = panelPos.y - 40;
            }
        }

        /// <summary>
        /// End the content drag operation
        /// </summary>
        public void EndContentDrag()
        {
            // Every step checks or resets its own state, so calling this with no drag active
            // changes nothing.
            if (dragPreview != null)
            {
                dragPreview.RemoveFromHierarchy();
                dragPreview = null;
            }

            // Hover is cleared before the state is reset, so highlighted targets receive their
            // un-hover notification.
            ClearLayerHover();
            ClearFileDropHover();
            // Dropping the cache makes the next gesture query the file-drop targets again.
            dragFileDropTargets = null;
            isDragging = false;
            draggingContent = null;
            draggingContents.Clear();
            draggingTextures.Clear();
        }

        /// <summary>
        /// Drop content onto a folder (move)
        /// </summary>
        public void DropContentOnFolder(string targetFolderName, List<VirtualFolder> folders)
        {
            // With nothing being dragged it returns without calling EndContentDrag.
            if (draggingContents.Count == 0)
            {
                return;
            }

            // An unknown folder name ends the drag with no change.
            var targetFolder = vfsManager.FindFolderByName(targetFolderName);
            if (targetFolder == null)
            {
                EndContentDrag();
                return;
            }

            int movedCount = 0;
            // The folder currently shown, matched by name ignoring case; null when the name is
            // empty or matches no folder.
            var sourceFolder = GetSourceFolder(folders, view.GetCurrentFolderName());

            foreach (var content in draggingContents)
            {
                // When a source folder is known, items not listed in it are skipped; with no
                // source folder every dragged item is considered.
                if (sourceFolder != null && !sourceFolder.contentGuids.Contains(content.uniqueName))
                    continue;

                // The folder the item actually lives in; it may be null when no folder lists it,
                // and is then passed as the source to MoveContent.
                var contentSourceFolder = GetContentSourceFolder(content, folders, sourceFolder);
                // Compared by reference, so items already in the target are neither moved nor
                // counted.
                if (targetFolder != contentSourceFolder)
                {
                    vfsManager.MoveContent(content.uniqueName, contentSourceFolder, targetFolder);
                    movedCount++;
                }
            }

            if (movedCount > 0)
            {
                // Raised once after all the moves, and only if at least one item moved.
                OnContentMoved?.Invoke();
                Debug.Log($"[MediaBrowser] Moved {movedCount} items to folder '{targetFolderName}'");
            }

            // Runs on every path past the target lookup, moved or not.
            EndContentDrag();
        }

        /// <summary>
        /// Copy content reference to another folder (same content, different folder)
        /// </summary>
        public void CopyContentToFolder(string targetFolderName, List<VirtualFolder> folders)
        {
            // Unlike a move, an empty drag here is still ended.
            if (draggingContents.Count == 0)
            {
                EndContentDrag();
                return;
            }

            var targetFolder = vfsManager.FindFolderByName(targetFolderName);
            if (targetFolder == null)
            {
                EndContentDrag();
                return;
            }

            int copiedCount = 0;
            foreach (var content in draggingContents)
            {
                // Counted only when the manager reports success; the item stays in its current
                // folders, so it ends up listed in both.
                if (vfsManager.AddContentReference(content.uniqueName, targetFolder))
                {
                    copiedCount++;
                }
            }

            if (copiedCount > 0)
            {
                // Reuses OnContentMoved, so listeners refresh the same way for copies as for
                // moves.
                OnContentMoved?.Invoke();  // Refresh grid
                Debug.Log($"[MediaBrowser] Copied {copiedCount} reference(s) to folder '{targetFolderName}'");
            }

            EndContentDrag();
        }

        /// <summary>
        /// Move a single content to a folder (used by drop menu)
        /// </summary>
        public void MoveContentToFolder(PolymorphicContentData content, VirtualFolder fromFolder, VirtualFolder toFolder)
        {
            // No check compares the two folders, and OnContentMoved is raised regardless of what
            // MoveContent does.
            vfsManager.MoveContent(content.uniqueName, fromFolder, toFolder);
            OnContentMoved?.Invoke();
            // A null fromFolder is logged as Unknown; toFolder.name is read directly.
            Debug.Log($"[MediaBrowser] Moved '{content.uniqueName}' from '{fromFolder?.name ?? "Unknown"}' to '{toFolder.name}'");
        }

        /// <summary>
        /// Move multiple contents to a folder (used by right-click menu)
        /// </summary>
        public void MoveContentsToFolder(List<PolymorphicContentData> contents, VirtualFolder toFolder, List<VirtualFolder> folders, string sourceFolderName = null)
        {
            int movedCount = 0;
            // A null or empty sourceFolderName gives no source folder, so no item is filtered out.
            var sourceFolder = GetSourceFolder(folders, sourceFolderName);

            foreach (var content in contents)
            {
                // Same filter as DropContentOnFolder: only items listed in the named source folder
                // are moved.
                if (sourceFolder != null && !sourceFolder.contentGuids.Contains(content.uniqueName))
                    continue;

                var contentSourceFolder = GetContentSourceFolder(content, folders, sourceFolder);
                if (toFolder != contentSourceFolder)
                {
                    vfsManager.MoveContent(content.uniqueName, contentSourceFolder, toFolder);
                    movedCount++;
                }
            }
            if (movedCount > 0)
            {
                OnContentMoved?.Invoke();
                Debug.Log($"[MediaBrowser] Moved {movedCount} items to '{toFolder.name}'");
            }
        }

        /// <summary>
        /// Returns null for a null or empty name or when no folder matches.
        /// </summary>
        private VirtualFolder GetSourceFolder(List<VirtualFolder> folders, string sourceFolderName)
        {
            if (string.IsNullOrEmpty(sourceFolderName))
                return null;

            // The match ignores case, and the first folder in list order wins, so "Clips" and
            // "clips" resolve to whichever comes first.
            return folders.FirstOrDefault(f => string.Equals(f.name, sourceFolderName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Picks the folder to move an item out of when the item may be listed in several.
        /// </summary>
        private VirtualFolder GetContentSourceFolder(PolymorphicContentData content, List<VirtualFolder> folders, VirtualFolder preferredSourceFolder)
        {
            // Example: an item listed in A and B while B is shown resolves to B.
            if (preferredSourceFolder != null && preferredSourceFolder.contentGuids.Contains(content.uniqueName))
                return preferredSourceFolder;

            // Otherwise the first folder in list order that lists the item is used, or null when
            // none does.
            return folders.FirstOrDefault(folder => folder.contentGuids.Contains(content.uniqueName));
        }

        #region Folder Reordering

        /// <summary>
        /// Start a folder drag operation for reordering
        /// </summary>
        public void StartFolderDrag(int folderIndex)
        {
            // The index is stored as given; ShowFolderDropIndicator compares target indices
            // against it.
            draggingFolderIndex = folderIndex;
            CreateFolderDragIndicator();
        }

        private void CreateFolderDragIndicator()
        {
            folderDragIndicator = new VisualElement();
            folderDragIndicator.style.position = Position.Absolute;
            folderDragIndicator.style.height = 3;
            folderDragIndicator.style.backgroundColor = new Color(0.3f, 0.6f, 1f, 1f);
            folderDragIndicator.style.display = DisplayStyle.None;
            // Added to root, so the position set later is relative to root's layout.
            root.Add(folderDragIndicator);
        }

        /// <summary>
        /// Show drop indicator for folder reordering
        /// </summary>
        public void ShowFolderDropIndicator(VisualElement label, int targetIndex)
        {
            // Does nothing unless StartFolderDrag created the indicator.
            if (folderDragIndicator == null) return;

            var labelRect = label.worldBound;
            var rootRect = root.worldBound;

            float indicatorY;
            // Picks the edge for the line. Dragging index 3 onto 1 puts it on the label's top
            // edge; dragging onto 5 puts it on the bottom edge. A target equal to the source also
            // gets the bottom edge.
            if (targetIndex < draggingFolderIndex)
            {
                // worldBound values are converted to root-relative coordinates by subtracting
                // root's world origin.
                indicatorY = labelRect.y - rootRect.y;
            }
            else
            {
                indicatorY = labelRect.y - rootRect.y + labelRect.height;
            }

            folderDragIndicator.style.left = labelRect.x - rootRect.x;
            folderDragIndicator.style.top = indicatorY;
            folderDragIndicator.style.width = labelRect.width;
            folderDragIndicator.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Hide the folder drop indicator
        /// </summary>
        public void HideFolderDropIndicator()
        {
            if (folderDragIndicator != null)
            {
                folderDragIndicator.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Reorder a folder in the list
        /// </summary>
        public void ReorderFolder(int fromIndex, int toIndex, List<VirtualFolder> folders)
        {
            // The manager applies the reorder by index; listeners rebuild their view through
            // OnFolderReordered.
            vfsManager.MoveFolder(fromIndex, toIndex);
            OnFolderReordered?.Invoke();
        }

        /// <summary>
        /// End the folder drag operation
        /// </summary>
        public void EndFolderDrag()
        {
            if (folderDragIndicator != null)
            {
                // Resetting the index to -1 stops OnRootPointerUp from ending this drag again.
                root.Remove(folderDragIndicator);
                folderDragIndicator = null;
            }
            draggingFolderIndex = -1;
        }

        #endregion

        #region Drop Menu

        /// <summary>
        /// Show "Move to Folder" context menu at position (single item)
        /// </summary>
        public void ShowMoveToFolderMenu(PolymorphicContentData content, Vector2 position, List<VirtualFolder> folders, string sourceFolderName = null)
        {
            // A right-clicked item that is part of the selection acts for the whole selection;
            // otherwise only that item is acted on.
            var contents = view.ThumbnailGridController.SelectedContents;
            if (contents.Count == 0 || !contents.Contains(content))
            {
                contents = new List<PolymorphicContentData> { content };
            }
            ShowMoveToFolderMenu(contents, position, folders, sourceFolderName);
        }

        /// <summary>
        /// Show "Move to Folder" context menu at position (multiple items)
        /// </summary>
        public void ShowMoveToFolderMenu(List<PolymorphicContentData> contents, Vector2 position, List<VirtualFolder> folders, string sourceFolderName = null)
        {
            if (contents == null || contents.Count == 0) return;

            var menu = new GenericDropdownMenu();

            // The header names the single file, or gives a count such as "Move 4 items".
            string headerText = contents.Count == 1
                ? $"Move: {GetFileName(contents[0])}"
                : $"Move {contents.Count} items";

            menu.AddDisabledItem(headerText, false);
            menu.AddSeparator("");

            foreach (var folder in folders)
            {
                string folderName = folder.name;
                var targetFolder = folder;
                // Each item captures its own folder, and the contents list is read when the item
                // is chosen, not when the menu is built.
                menu.AddItem(folderName, false, () =>
                {
                    MoveContentsToFolder(contents, targetFolder, folders, sourceFolderName);
                });
            }

            menu.AddSeparator("");

            // Opens the inline dialog at the same position to create a folder and move into it.
            menu.AddItem("+ New Folder...", false, () =>
            {
                ShowMoveToNewFolderDialog(contents, position, folders, sourceFolderName);
            });

            // A zero-size rect anchors the menu at the given position.
            menu.DropDown(new Rect(position, Vector2.zero), root, false);
        }

        private void ShowMoveToNewFolderDialog(List<PolymorphicContentData> contents, Vector2 position, List<VirtualFolder> folders, string sourceFolderName = null)
        {
            // The menu position is converted to root-local coordinates for the absolutely placed
            // dialog.
            var rootRect = root.worldBound;
            float localX = position.x - rootRect.x;
            float localY = position.y - rootRect.y;

            var dialog = new VisualElement();
            dialog.style.position = Position.Absolute;
            dialog.style.left = localX;
            dialog.style.top = localY;
            dialog.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f, 1f);
            dialog.style.paddingTop = 8;
            dialog.style.paddingBottom = 8;
            dialog.style.paddingLeft = 8;
            dialog.style.paddingRight = 8;
            dialog.style.borderTopLeftRadius = 4;
            dialog.style.borderTopRightRadius = 4;
            dialog.style.borderBottomLeftRadius = 4;
            dialog.style.borderBottomRightRadius = 4;

            var label = new Label("New folder name:");
            label.style.color = Color.white;
            label.style.marginBottom = 4;
            dialog.Add(label);

            var textField = new TextField();
            // The suggested name counts existing folders, for example "New Folder 5" with four
            // folders; it is not checked against existing names.
            textField.value = $"New Folder {folders.Count + 1}";
            textField.style.color = Color.white;
            textField.style.width = 200;
            dialog.Add(textField);

            var buttonContainer = new VisualElement();
            buttonContainer.style.flexDirection = FlexDirection.Row;
            buttonContainer.style.marginTop = 8;

            var okButton = new Button(() =>
            {
                var folderName = textField.value.Trim();
                // A blank or whitespace-only name closes the dialog without creating a folder.
                if (!string.IsNullOrEmpty(folderName))
                {
                    // The created folder becomes the move target, with the same source-folder
                    // filter as the menu items.
                    var newFolder = vfsManager.CreateFolder(folderName);
                    MoveContentsToFolder(contents, newFolder, folders, sourceFolderName);
                    Debug.Log($"[MediaBrowser] Created folder '{folderName}' and moved {contents.Count} items");
                }
                // The dialog is removed after either outcome of OK.
                root.Remove(dialog);
            });
            okButton.text = "OK";

            var cancelButton = new Button(() =>
            {
                root.Remove(dialog);
            });
            cancelButton.text = "Cancel";

            buttonContainer.Add(okButton);
            buttonContainer.Add(cancelButton);
            dialog.Add(buttonContainer);

            root.Add(dialog);

            // Focus is deferred to a scheduled callback at least 1 ms later, after the dialog has
            // been added to root.
            dialog.schedule.Execute(() =>
            {
                // The inner input element is found by its built-in name and focused, and the
                // default text is selected so typing replaces it.
                var input = textField.Q<VisualElement>("unity-text-input");
                input?.Focus();
                textField.SelectAll();
            }).ExecuteLater(1);
        }

        private string GetFileName(PolymorphicContentData contentData)
        {
            // Type patterns are tested top to bottom; file-based types show their file name
            // without extension, and anything unmatched falls back to uniqueName, then "Unknown".
            return contentData switch
            {
                ExternalVideoContent externalVideo => externalVideo.sourceName,
                NDIContent ndiContent => ndiContent.ndiName,
                HapContent hapContent => System.IO.Path.GetFileNameWithoutExtension(hapContent.filePath),
                VideoContent videoContent => System.IO.Path.GetFileNameWithoutExtension(videoContent.filePath),
                VLCContent vlcContent => System.IO.Path.GetFileNameWithoutExtension(vlcContent.filePath),
                ImageContent imageContent => System.IO.Path.GetFileNameWithoutExtension(imageContent.filePath),
                ShaderContent shaderContent => System.IO.Path.GetFileNameWithoutExtension(shaderContent.filePath),
                TempContent tempContent => System.IO.Path.GetFileNameWithoutExtension(tempContent.filePath),
                _ => contentData.uniqueName ?? "Unknown"
            };
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Left empty so the root registration stays in place while the panel handler does the
        /// work.
        /// </summary>
        private void OnRootPointerMove(PointerMoveEvent evt)
        {
            // Handled by the panel-level callback registered in RegisterPanelRootCallbacks
        }

        private void OnRootPointerUp(PointerUpEvent evt)
        {
            // A release that bubbles through root ends a folder drag. A content drag is left to the
            // panel-level handler, which resolves the drop, unless no panel callbacks are registered.
            if (isDragging && panelRoot == null)
            {
                // End the content drag directly
                EndContentDrag();
            }

            // Only the indicator and index are cleared here; the reorder itself happens in
            // ReorderFolder.
            if (draggingFolderIndex >= 0)
            {
                // End the folder drag directly
                EndFolderDrag();
            }
        }

        /// <summary>
        /// PointerMove on the panel root: updates drag preview and layer/file hover.
        /// </summary>
        private void OnPanelPointerMove(PointerMoveEvent evt)
        {
            // Moves outside a content drag are ignored.
            if (!isDragging) return;

            // evt.position is in panel coordinates, matching the preview's parent.
            UpdateDragPreview(evt.position);

            // Pick returns the topmost pickable element; the preview is skipped because it ignores
            // picking.
            var picked = panelRoot?.panel?.Pick(evt.position);
            // File-drop targets take priority: while one is found, any layer hover is cleared.
            var targetFile = FindFileDropTarget(picked, evt.position);
            if (targetFile != null)
            {
                ClearLayerHover();
                // Hover is sent only when the target changes, so each target gets one hover-on on
                // entry and one hover-off on exit.
                if (targetFile != fileDropHoverElement)
                {
                    ClearFileDropHover();
                    fileDropHoverElement = targetFile;
                    SendFileDragHover(targetFile, true);
                }
            }
            else
            {
                ClearFileDropHover();
                // LayerDropTarget resolves the picked element to the element that shows the
                // highlight.
                if (picked != null && LayerDropTarget.TryResolve(picked, out var layerId, out var hoverElement))
                {
                    if (hoverElement != layerHoverElement)
                    {
                        ClearLayerHover();
                        layerHoverElement = hoverElement;
                        LayerDropTarget.SetHover(hoverElement, true);
                    }
                }
                else
                {
                    ClearLayerHover();
                }
            }
        }

        /// <summary>
        /// Finds the file-drop target under the pointer, first by ancestry and then by geometry.
        /// </summary>
        private VisualElement FindFileDropTarget(VisualElement picked, Vector2 panelPos)
        {
            // Checks the picked element and each ancestor first.
            for (var current = picked; current != null; current = current.parent)
            {
                if (IsGenericFileDropTarget(current)) return current;
            }

            // Falls back to a geometry search when the picked element is not inside a target, for
            // example when another element covers the target.
            if (picked == null || panelRoot == null) return null;
            // Candidates must share the picked element's window, so a target in another window is
            // never chosen.
            var sourceWindow = ExternalDragDropHandler.FindWindowAncestor(picked);
            if (sourceWindow == null) return null;

            // The candidate list is built once per gesture; EndContentDrag discards it.
            if (dragFileDropTargets == null)
            {
                dragFileDropTargets = new List<VisualElement>();
                // Gathers elements with the file-drop-target class that also pass the generic
                // file-drop check.
                panelRoot.Query(null, "file-drop-target").ForEach(e =>
                {
                    if (IsGenericFileDropTarget(e))
                        dragFileDropTargets.Add(e);
                });
            }

            // Scans from the end, so when candidates overlap, the one later in query order wins.
            for (int i = dragFileDropTargets.Count - 1; i >= 0; i--)
            {
                var candidate = dragFileDropTargets[i];
                // worldBound and panelPos are both in panel coordinates.
                if (!candidate.worldBound.Contains(panelPos)) continue;
                if (ExternalDragDropHandler.FindWindowAncestor(candidate) != sourceWindow) continue;
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// Delegates to ExternalDragDropHandler so pointer drags and external drags recognize the
        /// same targets.
        /// </summary>
        private static bool IsGenericFileDropTarget(VisualElement element) =>
            ExternalDragDropHandler.IsGenericFileDropTarget(element);

        /// <summary>
        /// Tells a target to show or hide its hover state through a pooled event.
        /// </summary>
        private static void SendFileDragHover(VisualElement target, bool hovering)
        {
            if (target == null) return;
            // The pooled event is returned to the pool when the using scope ends, after SendEvent.
            using var evt = FileDragHoverEvent.GetPooled(hovering);
            evt.target = target;
            target.SendEvent(evt);
        }

        private void ClearFileDropHover()
        {
            // Sends a hover-off only when a target is hovered.
            if (fileDropHoverElement == null) return;
            SendFileDragHover(fileDropHoverElement, false);
            fileDropHoverElement = null;
        }

        /// <summary>
        /// PointerUp on the panel root: resolves drop target.
        /// Fires for ALL pointers even with pointer capture.
        /// </summary>
        private void OnPanelPointerUp(PointerUpEvent evt)
        {
            // A release outside a content drag is ignored.
            if (!isDragging) return;

            // The drop is resolved from a fresh Pick at the release position, with the same target
            // rules as the move handler.
            var picked = panelRoot?.panel?.Pick(evt.position);
            var targetFile = FindFileDropTarget(picked, evt.position);
            if (targetFile != null)
            {
                // Only the first dragged item's path is sent, even in a multi-item drag.
                DropFirstDraggingContentPath(targetFile);
                EndContentDrag();
                return;
            }

            // Releasing over nothing, or over an element that is not a layer target, ends the drag
            // with no effect.
            if (picked == null || !LayerDropTarget.TryResolve(picked, out var layerId, out _))
            {
                EndContentDrag();
                return;
            }

            // The resolved layer id is looked up as a content target id.
            AssignFirstDraggingContentToTarget(layerId);
            EndContentDrag();
        }

        /// <summary>
        /// PointerUp in the trickle-down phase on panel root.
        /// A node can keep pointer capture after the drop target window closes.
        /// </summary>
        private void OnPanelPointerUpSafety(PointerUpEvent evt)
        {
            // Runs in the trickle-down phase, so it sees the release before the bubble-phase drop
            // handler.
            if (!isDragging) return;

            // Schedule verification instead of ending immediately.
            // Cross-window drop should clean up after the drop is processed.
            panelRoot?.schedule.Execute(() =>
            {
                // isDragging is checked again when the scheduled callback runs; a drop resolved by
                // OnPanelPointerUp has cleared it by then, so only a drag left open is ended here.
                if (isDragging)
                {
                    EndContentDrag();
                }
            });
        }

        /// <summary>
        /// Targeted drop: 指定された content target に drag 中の content を割当てる。
        /// Target は <see cref="ContentTargetRegistry"/> に登録されている必要がある。
        /// Authorize gate は Target 側で実施。
        /// </summary>
        private void AssignFirstDraggingContentToTarget(string targetId)
        {
            // Assigns the first dragged item to the content target registered under targetId.
            if (draggingContents.Count == 0) return;

            // An id with no registered target is logged and skipped; the caller still ends the
            // drag.
            var target = ContentTargetRegistry.FindById(targetId);
            if (target == null)
            {
                Debug.Log($"[MediaBrowser] Drop: target '{targetId}' is not an assignable content target; skip");
                return;
            }

            // Only the first item is assigned, even in a multi-item drag.
            var content = draggingContents[0];
            target.AssignContent(content);
            Debug.Log($"[MediaBrowser] Drop: assigned '{content.uniqueName}' to target '{targetId}'");
        }

        /// <summary>
        /// Sends the first dragged item's source path to a file-drop target as a files-dropped
        /// event.
        /// </summary>
        private void DropFirstDraggingContentPath(VisualElement target)
        {
            if (draggingContents.Count == 0) return;
            // The view resolves the path; items without one are logged and skipped.
            string path = view.ResolveSourcePath(draggingContents[0]);
            if (string.IsNullOrEmpty(path))
            {
                Debug.Log($"[MediaBrowser] Drop: '{draggingContents[0].uniqueName}' has no file path; skip");
                return;
            }

            // Wraps the single path in an array to fit the files-dropped event.
            using var evt = FilesDroppedEvent.GetPooled(new[] { path });
            evt.target = target;
            target.SendEvent(evt);
        }

        /// <summary>
        /// Turns off the layer highlight and forgets the element, so the next hover starts clean.
        /// </summary>
        private void ClearLayerHover()
        {
            if (layerHoverElement != null)
            {
                LayerDropTarget.SetHover(layerHoverElement, false);
                layerHoverElement = null;
            }
        }

        #endregion
    }
}
