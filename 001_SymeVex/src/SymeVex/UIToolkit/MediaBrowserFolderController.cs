/*
 * Drives the folder column of a media browser. It turns the manager's folder list into one
 * ListView whose rows are "All", "Random", one row per external source provider, then each virtual
 * folder, and it turns pointer input on those rows into selection events, folder reordering,
 * content copy or move, and context-menu actions. The first 2 + provider-count rows are special,
 * so a virtual folder's position in Folders is its display index minus that count. Initialize
 * calls RefreshFolderList first because binding, hit-testing and the pointer handlers all read
 * displayGroups. Drag state lives in the drag-drop handler: DraggingFolderIndex at zero or above
 * means a folder drag, and IsDragging means a content drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.VirtualFileSystem;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Handles folder list management, selection, drag-drop reordering, and folder context menus for MediaBrowserView.
    /// </summary>
    public class MediaBrowserFolderController
    {
        // References
        private readonly MediaBrowserView view;
        private readonly VisualElement root;
        private readonly ListView folderListView;
        private readonly VirtualFileSystemManager vfsManager;
        private readonly MediaBrowserDragDropHandler dragDropHandler;
        /// <summary>
        /// Never null after construction, so the Count and Any calls below need no null checks.
        /// </summary>
        private readonly List<IExternalSourceProvider> externalProviders;

        // Data
        private List<SymeVex.VirtualFileSystem.VirtualFolder> folders;
        /// <summary>
        /// Row names in display order; a label's userData is an index into this list, so it must be
        /// rebuilt whenever folders or providers change.
        /// </summary>
        private List<string> displayGroups;
        /// <summary>
        /// Names of folders to tint red in the list; it is replaced wholesale by UpdateUsedFolders.
        /// </summary>
        public HashSet<string> UsedFolders { get; } = new HashSet<string>();
        public List<SymeVex.VirtualFileSystem.VirtualFolder> Folders => folders;

        // Events
        public event Action<string> OnFolderSelected;
        public event Action OnRandomModeSelected;
        public event Action<IExternalSourceProvider> OnExternalSourceSelected;
        public event Action OnFoldersChanged;

        // Scale
        private float listScale = 1f;
        private const float ScaleStep = 0.2f;
        private const float MinScale = 0.4f;
        private const float MaxScale = 2.0f;
        private const float DefaultListItemHeight = 25f;
        private const float DefaultListFontSize = 14f;

        // Drag tracking
        private Vector2 folderPointerDownPos;
        private bool isFolderPointerDown;
        /// <summary>
        /// Display index of the row pressed with the left button, or -1 when no press is being
        /// tracked; a folder drag starts only if the move happens on this same row.
        /// </summary>
        private int pointerDownFolderIndex = -1;
        /// <summary>
        /// Distance in panel units the pointer must travel from the press point before a press
        /// turns into a folder drag, so an ordinary click still selects.
        /// </summary>
        private const float FolderDragThreshold = 5f;

        // Right-click position tracking
        private Vector2 lastRightClickPos;

        // CSS class names for drop targets
        private const string DropTargetClass = "file-drop-target";
        private const string FolderDropTargetClass = "folder-drop-target";

        public MediaBrowserFolderController(
            MediaBrowserView view,
            VisualElement root,
            ListView folderListView,
            VirtualFileSystemManager vfsManager,
            MediaBrowserDragDropHandler dragDropHandler,
            List<IExternalSourceProvider> externalProviders = null)
        {
            this.view = view;
            this.root = root;
            this.folderListView = folderListView;
            this.vfsManager = vfsManager;
            this.dragDropHandler = dragDropHandler;
            // A null provider list becomes empty, which leaves the special rows as just "All" and
            // "Random".
            this.externalProviders = externalProviders ?? new List<IExternalSourceProvider>();
        }

        /// <summary>
        /// Initialize folder list
        /// </summary>
        public void Initialize()
        {
            RefreshFolderList();

            // Right-click on the list (folder or empty area)
            folderListView.RegisterCallback<PointerDownEvent>(OnFolderListPointerDown, TrickleDown.NoTrickleDown);

            // Select first item by default (All folder)
            if (displayGroups.Count > 0)
            {
                // Selecting row 0 ("All") raises OnFolderSelected with null through the selection
                // handler.
                folderListView.selectedIndex = 0;
            }
        }

        /// <summary>
        /// Handle pointer down on folder list for right-click detection (empty area).
        /// </summary>
        private void OnFolderListPointerDown(PointerDownEvent evt)
        {
            if (evt.button == 1)
            {
                lastRightClickPos = evt.position;

                // Hit-test to determine if this is on a folder or empty area
                int folderIndex = GetFolderIndexAtPosition(evt.position);
                // GetFolderIndexAtPosition clamps into range, so a click below the last row
                // resolves to the last row rather than to no row.
                string folderName = folderIndex >= 0 && folderIndex < displayGroups.Count
                    ? displayGroups[folderIndex]
                    : null;

                // Special rows get no rename or delete menu, so right-clicking one falls back to
                // the "New Folder" menu.
                if (folderName != null && !IsSpecialFolder(folderName))
                {
                    // Right-click on a folder → show folder context menu
                    OnFolderRightClicked(folderName);
                }
                else
                {
                    // Right-click on empty area → show "New Folder" directly
                    ShowNewFolderMenu();
                }
                // Stops the event so nothing above the list handles the same right-click again.
                evt.StopPropagation();
            }
        }

        /// <summary>
        /// Show "New Folder" menu directly without per-item context menu.
        /// </summary>
        private void ShowNewFolderMenu()
        {
            var menu = new GenericDropdownMenu();
            menu.AddItem("New Folder", false, () => CreateNewFolder());
            menu.DropDown(new Rect(lastRightClickPos, Vector2.zero), root);
        }

        /// <summary>
        /// Change list scale by delta
        /// </summary>
        public void ChangeScale(float delta)
        {
            // Steps past the limits are absorbed: at 1.8, +0.2 gives 2.0, and a further +0.2 stays
            // at 2.0.
            listScale = Mathf.Clamp(listScale + delta, MinScale, MaxScale);
            ApplyScale();
        }

        /// <summary>
        /// Reset list scale to 1.0
        /// </summary>
        public void ResetScale()
        {
            listScale = 1f;
            ApplyScale();
        }

        /// <summary>
        /// Apply current scale to ListView elements
        /// </summary>
        private void ApplyScale()
        {
            folderListView.fixedItemHeight = DefaultListItemHeight * listScale;
            // Rebuild rebinds every row, which is what applies the new font size computed in
            // BindFolderItem.
            folderListView.Rebuild();
        }

        // ==================== Folder List ====================

        public void RefreshFolderList()
        {
            // Takes the folder list from the manager; reorder and drop calls later pass this same
            // list back to the drag-drop handler.
            folders = vfsManager.VFS.folders;

            // Build display group list
            displayGroups = new List<string> { "All", "Random" };
            foreach (var provider in externalProviders)
            {
                displayGroups.Add(provider.FolderName);
            }
            // Order matters: provider rows must come before the virtual folders, because the
            // reorder code and the drop indicator treat every index below 2 + provider count as
            // special.
            displayGroups.AddRange(folders.Select(f => f.name));

            folderListView.makeItem = () =>
            {
                var folderItem = new Label();
                folderItem.AddToClassList("folder-item");
                return folderItem;
            };

            folderListView.bindItem = BindFolderItem;
            // Uses the current scale so a refresh keeps the zoom level the user chose.
            folderListView.fixedItemHeight = DefaultListItemHeight * listScale;
            folderListView.itemsSource = displayGroups;
            folderListView.selectionType = SelectionType.Single;

            // Removing before adding keeps repeated refreshes from attaching the handler more than
            // once and firing selection events twice.
            folderListView.selectionChanged -= OnFolderSelectionChanged;
            folderListView.selectionChanged += OnFolderSelectionChanged;
        }

        /// <summary>
        /// Show the "New Folder" context menu at the specified world position.
        /// </summary>
        public void ShowNewFolderMenuAt(Vector2 worldPos)
        {
            lastRightClickPos = worldPos;
            ShowNewFolderMenu();
        }

        /// <summary>
        /// Maps the chosen row to one of three events. "Random" starts random mode, a provider row
        /// hands out that provider, and any other row raises OnFolderSelected with its name, or
        /// null for "All". An empty selection gives a null name, which also ends in
        /// OnFolderSelected(null).
        /// </summary>
        private void OnFolderSelectionChanged(System.Collections.Generic.IEnumerable<object> items)
        {
            var selectedItem = items.FirstOrDefault() as string;

            if (selectedItem == "Random")
            {
                OnRandomModeSelected?.Invoke();
            }
            else if (TryGetExternalProvider(selectedItem, out var provider))
            {
                OnExternalSourceSelected?.Invoke(provider);
            }
            else
            {
                OnFolderSelected?.Invoke(selectedItem == "All" ? null : selectedItem);
            }

            // Rebinds rows so the selection colour moves to the new row, since BindFolderItem
            // colours by selectedIndex.
            folderListView.RefreshItems();
        }

        // ==================== Item Binding ====================

        private void BindFolderItem(VisualElement element, int index)
        {
            var label = element as Label;
            // ListView recycles labels, so every visual state below is set on each bind rather
            // than only when the label is created.
            string groupName = displayGroups[index];

            label.text = groupName;
            label.style.fontSize = DefaultListFontSize * listScale;

            // Colour priority: selected row first, then special rows (never tinted), then used
            // folders in translucent red, otherwise clear.
            if (folderListView.selectedIndex == index)
            {
                label.style.backgroundColor = new Color(0.8f, 0.2f, 0.5f);
            }
            else if (IsSpecialFolder(groupName))
            {
                label.style.backgroundColor = Color.clear;
            }
            else if (UsedFolders.Contains(groupName))
            {
                label.style.backgroundColor = new Color(1f, 0f, 0f, 0.3f);
            }
            else
            {
                label.style.backgroundColor = Color.clear;
            }

            // Stores the display index on the label; the pointer handlers and TryResolveFolderName
            // read it back to find the row's name.
            label.userData = index;

            if (IsSpecialFolder(groupName))
            {
                // Special folders are not drop targets
                label.RemoveFromClassList(DropTargetClass);
                label.RemoveFromClassList(FolderDropTargetClass);
            }
            else
            {
                // Regular rows are marked as drop targets for both content drops and folder drops;
                // special rows have these classes taken off, because a recycled label may have
                // served a regular row before.
                if (!label.ClassListContains(DropTargetClass))
                {
                    label.AddToClassList(DropTargetClass);
                }
                if (!label.ClassListContains(FolderDropTargetClass))
                {
                    label.AddToClassList(FolderDropTargetClass);
                }
            }

            // Remove events first to prevent duplicate registration
            label.UnregisterCallback<PointerDownEvent>(OnLabelPointerDown, TrickleDown.NoTrickleDown);
            label.UnregisterCallback<PointerMoveEvent>(OnLabelPointerMove, TrickleDown.NoTrickleDown);
            label.UnregisterCallback<PointerUpEvent>(OnLabelPointerUp, TrickleDown.NoTrickleDown);
            label.UnregisterCallback<PointerEnterEvent>(OnLabelPointerEnter, TrickleDown.NoTrickleDown);
            label.UnregisterCallback<PointerLeaveEvent>(OnLabelPointerLeave, TrickleDown.NoTrickleDown);

            label.RegisterCallback<PointerDownEvent>(OnLabelPointerDown, TrickleDown.NoTrickleDown);
            label.RegisterCallback<PointerMoveEvent>(OnLabelPointerMove, TrickleDown.NoTrickleDown);
            label.RegisterCallback<PointerUpEvent>(OnLabelPointerUp, TrickleDown.NoTrickleDown);
            label.RegisterCallback<PointerEnterEvent>(OnLabelPointerEnter, TrickleDown.NoTrickleDown);
            label.RegisterCallback<PointerLeaveEvent>(OnLabelPointerLeave, TrickleDown.NoTrickleDown);
        }

        // ==================== Label Pointer Events ====================

        private void OnLabelPointerDown(PointerDownEvent evt)
        {
            var label = evt.currentTarget as Label;
            int index = (int)label.userData;
            string folderName = displayGroups[index];

            // "All"/"Random" folders can be selected but not dragged/renamed/reordered
            if (evt.button == 0)
            {
                // Records where the press began and on which row; OnLabelPointerMove compares
                // against both before starting a drag.
                folderPointerDownPos = evt.position;
                isFolderPointerDown = true;
                pointerDownFolderIndex = index;

                // Capturing the pointer sends the following move and up events to this label even
                // after the pointer leaves it, which is what lets the up handler finish a drag
                // started here.
                label.CapturePointer(evt.pointerId);
            }
        }

        private void OnLabelPointerMove(PointerMoveEvent evt)
        {
            var label = evt.currentTarget as Label;
            int index = (int)label.userData;
            string folderName = displayGroups[index];

            // Drag starts only for the row that was pressed, never for a special row, and only
            // after moving more than 5 units; for example, a press at (10,10) and a move to
            // (13,14) is exactly 5 away and does not start a drag.
            if (isFolderPointerDown && pointerDownFolderIndex == index && !IsSpecialFolder(folderName) &&
                Vector2.Distance(folderPointerDownPos, evt.position) > FolderDragThreshold)
            {
                // A negative index means no folder drag is under way, so a drag is started only
                // once per press.
                if (dragDropHandler.DraggingFolderIndex < 0)
                {
                    dragDropHandler.StartFolderDrag(index);
                }
            }
        }

        private void OnLabelPointerUp(PointerUpEvent evt)
        {
            var label = evt.currentTarget as Label;
            int index = (int)label.userData;
            string folderName = displayGroups[index];

            label.ReleasePointer(evt.pointerId);

            // Finishes a left-button press. With no folder drag running it is a click and selects
            // the row; otherwise the release point decides where the dragged folder goes.
            if (evt.button == 0 && isFolderPointerDown)
            {
                if (dragDropHandler.DraggingFolderIndex < 0)
                {
                    folderListView.selectedIndex = index;
                }

                if (dragDropHandler.DraggingFolderIndex >= 0)
                {
                    // Under capture this label is the pressed row, not the row under the pointer,
                    // so the drop row is found by hit-testing the release position.
                    int dropIndex = GetFolderIndexAtPosition(evt.position);
                    // Display indices below this count are special rows, which a folder can't be
                    // dropped on.
                    int specialCount = 2 + externalProviders.Count;
                    if (dropIndex >= specialCount && dragDropHandler.DraggingFolderIndex != dropIndex)
                    {
                        Debug.Log($"[FolderController] Reorder: from={dragDropHandler.DraggingFolderIndex} to={dropIndex}");
                        // Converts display indices to positions in folders; with one provider
                        // (count 3), dragging row 5 onto row 3 calls ReorderFolder(2, 0).
                        dragDropHandler.ReorderFolder(
                            dragDropHandler.DraggingFolderIndex - specialCount,
                            dropIndex - specialCount,
                            folders
                        );
                        // Rebuilds the rows in the new order before reselecting, so the moved
                        // folder ends up selected at its new row.
                        RefreshFolderList();
                        folderListView.selectedIndex = dropIndex;
                    }
                }

                // Runs whether or not a reorder happened, so an aborted drag or a drop onto a
                // special row also clears the drag state.
                dragDropHandler.EndFolderDrag();
                isFolderPointerDown = false;
                pointerDownFolderIndex = -1;
            }

            // Drag-to-folder: copy, or with ALT and a reorderable folder, drop (move).
            // Special folders do not accept dropped content.
            if (dragDropHandler.IsDragging && !IsSpecialFolder(folderName))
            {
                // Content goes in as a move only when ALT is held and the view reports a
                // reorderable folder; otherwise it is copied.
                if (evt.altKey && view.TryGetReorderableFolder(out var reorderableFolder))
                {
                    dragDropHandler.DropContentOnFolder(folderName, folders);
                }
                else
                {
                    dragDropHandler.CopyContentToFolder(folderName, folders);
                }
            }
        }

        /// <summary>
        /// Get folder index from screen position in the ListView
        /// </summary>
        private int GetFolderIndexAtPosition(Vector2 screenPos)
        {
            var listWorldBound = folderListView.worldBound;
            var scrollView = folderListView.Q<ScrollView>();
            float scrollY = scrollView?.scrollOffset.y ?? 0;
            float relativeY = screenPos.y - listWorldBound.y + scrollY;
            float itemHeight = folderListView.fixedItemHeight;
            int index = Mathf.FloorToInt(relativeY / itemHeight);

            if (index < 0) index = 0;
            if (index >= displayGroups.Count) index = displayGroups.Count - 1;

            return index;
        }

        private void OnLabelPointerEnter(PointerEnterEvent evt)
        {
            var label = evt.currentTarget as Label;
            int index = (int)label.userData;
            string folderName = displayGroups[index];

            if (dragDropHandler.IsDragging && !IsSpecialFolder(folderName))
            {
                // Highlights a possible drop target while content is dragged; OnLabelPointerLeave
                // undoes this.
                label.style.backgroundColor = new Color(0.3f, 0.6f, 1f, 0.5f);
            }

            // Folder reorder: show insert marker
            int specialCount = 2 + externalProviders.Count;
            // The insert marker is shown only over regular folder rows, matching the range
            // OnLabelPointerUp accepts as a drop index.
            if (dragDropHandler.DraggingFolderIndex >= 0 && index >= specialCount)
            {
                dragDropHandler.ShowFolderDropIndicator(label, index);
            }
        }

        /// <summary>
        /// Restore the correct background color when pointer leaves a folder item.
        /// Priority: dragging(selected) > dragging(not selected) > normal.
        /// </summary>
        private void OnLabelPointerLeave(PointerLeaveEvent evt)
        {
            var label = evt.currentTarget as Label;
            int index = (int)label.userData;
            string folderName = displayGroups[index];
            bool isSelected = folderListView.selectedIndex == index;

            // Only a content drag changes colours on enter, so colours are restored only while one
            // is running; the selected colour set here differs from the bind colour until the next
            // rebind.
            if (dragDropHandler.IsDragging)
            {
                if (isSelected)
                {
                    label.style.backgroundColor = new Color(1f, 0.4f, 0.6f, 0.8f);
                }
                else if (UsedFolders.Contains(folderName))
                {
                    label.style.backgroundColor = new Color(1f, 0f, 0f, 0.3f);
                }
                else
                {
                    label.style.backgroundColor = Color.clear;
                }
            }

            // Folder reorder: hide insert marker
            if (dragDropHandler.DraggingFolderIndex >= 0)
            {
                dragDropHandler.HideFolderDropIndicator();
            }
        }

        // ==================== Special Folder Check ====================

        public bool IsSpecialFolder(string folderName)
        {
            if (folderName == "All" || folderName == "Random") return true;
            return externalProviders.Any(p => p.FolderName == folderName);
        }

        /// <summary>
        /// Resolve a folder name from a drop target element if it resolves to a non-special folder.
        /// </summary>
        public bool TryResolveFolderName(VisualElement dropTarget, out string folderName)
        {
            folderName = null;

            if (dropTarget == null || !dropTarget.ClassListContains(FolderDropTargetClass))
            {
                return false;
            }

            if (!(dropTarget.userData is int folderIndex))
            {
                return false;
            }

            if (folderIndex < 0 || folderIndex >= displayGroups.Count)
            {
                return false;
            }

            string resolvedName = displayGroups[folderIndex];
            if (IsSpecialFolder(resolvedName))
            {
                return false;
            }

            folderName = resolvedName;
            return true;
        }

        public bool TryGetExternalProvider(string folderName, out IExternalSourceProvider provider)
        {
            // Takes the first provider whose FolderName matches; a null or unknown name returns
            // false with a null provider.
            provider = externalProviders.FirstOrDefault(p => p.FolderName == folderName);
            return provider != null;
        }

        // ==================== Folder Context Menu ====================

        private void OnFolderRightClicked(string folderName)
        {
            var menu = new GenericDropdownMenu();
            // Each action captures the folder name, and Rename and Delete look the folder up again
            // by that name when chosen.
            menu.AddItem("New Folder", false, () => CreateNewFolder());
            menu.AddSeparator("");
            menu.AddItem("Rename", false, () => ShowRenameFolderDialog(folderName));
            menu.AddItem("Delete", false, () => DeleteFolderAsync(folderName).Forget());

            var folder = vfsManager.FindFolderByName(folderName);
            if (folder != null)
            {
                menu.AddSeparator("");
                // The boolean marks the current sort mode as checked in the menu.
                menu.AddItem("Sort: Manual", folder.sortMode == FolderSortMode.Manual,
                    () => SetFolderSortMode(folder, FolderSortMode.Manual));
                menu.AddItem("Sort: File Name", folder.sortMode == FolderSortMode.OsName,
                    () => SetFolderSortMode(folder, FolderSortMode.OsName));
            }

            menu.DropDown(new Rect(lastRightClickPos, Vector2.zero), root);
        }

        private void SetFolderSortMode(VirtualFolder folder, FolderSortMode mode)
        {
            vfsManager.SetFolderSortMode(folder, mode);
            // Only the sort mode changes and the names stay the same, so the rows are not rebuilt;
            // listeners are just told to reload.
            OnFoldersChanged?.Invoke();
        }

        private void CreateNewFolder()
        {
            // Numbered from the current folder count; with three folders the new one is called
            // "New Folder 4".
            string newFolderName = $"New Folder {folders.Count + 1}";
            vfsManager.CreateFolder(newFolderName);
            RefreshFolderList();
            OnFoldersChanged?.Invoke();
            Debug.Log($"[MediaBrowser] Created folder: {newFolderName}");
        }

        /// <summary>
        /// Show rename dialog as an absolute-positioned overlay at the right-click position.
        /// </summary>
        private void ShowRenameFolderDialog(string oldFolderName)
        {
            var folder = vfsManager.FindFolderByName(oldFolderName);
            if (folder == null)
            {
                Debug.LogWarning($"[MediaBrowser] Folder not found: {oldFolderName}");
                return;
            }

            Rect rootBound = root.worldBound;
            // The dialog is absolutely positioned inside root, so the panel-space click point is
            // made relative to root's own bounds.
            float localX = lastRightClickPos.x - rootBound.x;
            float localY = lastRightClickPos.y - rootBound.y;

            VisualElement dialog = new VisualElement();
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

            var textField = new TextField();
            textField.value = oldFolderName;
            textField.style.color = Color.white;
            textField.style.width = 200;
            dialog.Add(textField);

            VisualElement buttonRow = new VisualElement();
            buttonRow.style.flexDirection = FlexDirection.Row;
            buttonRow.style.marginTop = 8;

            Button okButton = new Button(() =>
            {
                // The trimmed name is applied only when it is not empty and differs from the old
                // one; otherwise OK just closes the dialog like Cancel.
                string newName = textField.value.Trim();
                if (!string.IsNullOrEmpty(newName) && newName != oldFolderName)
                {
                    vfsManager.RenameFolder(folder, newName);
                    RefreshFolderList();
                    OnFoldersChanged?.Invoke();
                }
                root.Remove(dialog);
            }) { text = "OK" };

            Button cancelButton = new Button(() =>
            {
                root.Remove(dialog);
            }) { text = "Cancel" };

            buttonRow.Add(okButton);
            buttonRow.Add(cancelButton);
            dialog.Add(buttonRow);

            root.Add(dialog);

            // Focus and select text after layout
            dialog.schedule.Execute(() =>
            {
                // Focuses the inner text input element of the TextField, and selects the text so
                // typing replaces the old name.
                var textInput = textField.Q(className: "unity-text-input");
                textInput?.Focus();
                textField.SelectAll();
            }).ExecuteLater(1);
        }

        private async UniTaskVoid DeleteFolderAsync(string folderName)
        {
            var folder = vfsManager.FindFolderByName(folderName);
            if (folder == null)
            {
                Debug.LogWarning($"[MediaBrowser] Folder not found: {folderName}");
                return;
            }

            // The count decides whether to ask: with no items that belong only to this folder, it
            // is deleted without a prompt.
            int exclusiveCount = vfsManager.CountExclusiveContents(folder);

            if (exclusiveCount > 0)
            {
                bool result = await DialogManager.Instance.ShowYesNoAsync(
                    $"Delete folder \"{folderName}\" and {exclusiveCount} item(s) from library?\n\n(The original files will not be deleted)",
                    new Vector2(400, 150));

                if (!result)
                    return;
            }

            // Items in use by a layer are passed in so the manager moves them to Uncategorized
            // instead of deleting them; a message reports how many were moved.
            var usedContentIds = view.layerSelector.GetUsedContentIds();
            var (deletedItems, movedItems) = vfsManager.DeleteFolder(folder, usedContentIds);

            if (movedItems > 0)
            {
                await DialogManager.Instance.ShowMessageAsync(
                    $"{movedItems} item(s) currently used by a layer were moved to Uncategorized instead of being deleted.");
            }

            // Rebuilds the rows after the folder is gone so no label keeps an index to a row that
            // no longer exists.
            RefreshFolderList();
            OnFoldersChanged?.Invoke();
            Debug.Log($"[MediaBrowser] Deleted folder: {folderName} (deleted {deletedItems}, moved {movedItems})");
        }

        // ==================== Folder Navigation ====================

        public void SelectPrevFolder()
        {
            int current = folderListView.selectedIndex;
            // Stays put at the first row; setting selectedIndex fires the selection handler, so
            // moving also raises the matching folder event.
            if (current > 0)
            {
                folderListView.selectedIndex = current - 1;
                Debug.Log($"[FolderController] SelectPrevFolder → index {current - 1}");
            }
        }

        public void SelectNextFolder()
        {
            int current = folderListView.selectedIndex;
            // Stays put at the last row; with no selection (-1) the next row is row 0, "All".
            if (current < displayGroups.Count - 1)
            {
                folderListView.selectedIndex = current + 1;
                Debug.Log($"[FolderController] SelectNextFolder → index {current + 1}");
            }
        }

        /// <summary>
        /// Selects a folder by name
        /// </summary>
        public void SelectFolderByName(string folderName)
        {
            // Returns when the name is empty or the list has not been built yet.
            if (string.IsNullOrEmpty(folderName) || displayGroups == null)
            {
                return;
            }

            // Searches display names, so special rows such as "All" or a provider row can be
            // selected this way too.
            int index = displayGroups.IndexOf(folderName);
            if (index >= 0)
            {
                // Selection is set only when it changes, so no selection event is raised again,
                // but the row is still scrolled into view.
                if (folderListView.selectedIndex != index)
                {
                    folderListView.selectedIndex = index;
                }
                folderListView.ScrollToItem(index);
                Debug.Log($"[FolderController] SelectFolderByName → '{folderName}' (index {index})");
            }
        }

        // ==================== Used Folders ====================

        public void UpdateUsedFolders(HashSet<string> usedFolderNames)
        {
            // Copies the given names into the controller's own set, then rebinds rows so the red
            // tint follows the new set.
            UsedFolders.Clear();
            foreach (var folderName in usedFolderNames)
            {
                UsedFolders.Add(folderName);
            }
            folderListView.RefreshItems();
        }
    }
}
