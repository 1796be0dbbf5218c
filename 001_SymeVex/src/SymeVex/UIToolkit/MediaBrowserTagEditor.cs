/*
 * Lets a user add and remove string tags on one content item, or on several at once, through UI
 * Toolkit dropdown menus and a small text-entry popup. Both menus list every tag found across the
 * virtual file system's contents, with a check mark on tags already applied, and picking an entry
 * toggles it. The single-item menu also offers the item's autoTags that are not yet applied, to
 * approve one at a time or together. Each change writes the item as JSON to the content cache
 * folder, passes it to the VFS manager, then raises OnTagsChanged.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Content;
using SymeVex.VirtualFileSystem;

namespace SymeVex.UIToolkit
{
    public class MediaBrowserTagEditor
    {
        /// <summary>
        /// Dropdowns anchor to this element, and popups are added to and removed from it,
        /// positioned relative to its world bounds.
        /// </summary>
        private readonly VisualElement root;
        private readonly VirtualFileSystemManager vfsManager;

        public MediaBrowserTagEditor(VisualElement root, VirtualFileSystemManager vfsManager)
        {
            this.root = root;
            this.vfsManager = vfsManager;
        }

        public void OpenTagEditor(PolymorphicContentData content, Vector2 position)
        {
            var dropdown = new GenericDropdownMenu();
            foreach (var tag in GetAllExistingTags())
            {
                // hasTag is captured when the menu is built, so the click handler acts on that
                // snapshot. For example, if "sky" is present, the label reads "✓ sky" and a click
                // removes it.
                bool hasTag = content.tags?.Contains(tag) ?? false;
                // Unchecked labels get three leading spaces in place of the check mark and its
                // space.
                string tagItem = hasTag ? "✓ " + tag : "   " + tag;

                dropdown.AddItem(tagItem, false, () =>
                {
                    // Items that were never tagged may have a null list, so it is created on first
                    // edit.
                    if (content.tags == null) content.tags = new List<string>();

                    if (hasTag)
                        content.tags.Remove(tag);
                    else
                        content.tags.Add(tag);

                    SaveContentJson(content);
                    OnTagsChanged?.Invoke();
                });
            }

            // Suggestions are the autoTags not yet in tags. For example, autoTags [a,b,c] and tags
            // [b] give [a,c].
            var suggestions = content.autoTags != null
                ? content.autoTags.Where(t => content.tags == null || !content.tags.Contains(t)).ToList()
                : new List<string>();
            if (suggestions.Count > 0)
            {
                dropdown.AddSeparator("");
                dropdown.AddDisabledItem("✨ Suggested", false);
                foreach (var s in suggestions)
                {
                    var capturedTag = s;
                    dropdown.AddItem("✨ " + capturedTag, false, () =>
                    {
                        if (content.tags == null) content.tags = new List<string>();
                        if (!content.tags.Contains(capturedTag))
                            content.tags.Add(capturedTag);
                        // Removing the approved tag from autoTags keeps it from being suggested
                        // again.
                        content.autoTags?.Remove(capturedTag);
                        SaveContentJson(content);
                        OnTagsChanged?.Invoke();
                    });
                }
                // "Approve all" appears only for two or more suggestions, because with one the
                // single entry does the same thing.
                if (suggestions.Count >= 2)
                {
                    dropdown.AddItem("✨ Approve all", false, () =>
                    {
                        if (content.tags == null) content.tags = new List<string>();
                        // This iterates the suggestion list built when the menu opened, not the
                        // current autoTags.
                        foreach (var s in suggestions)
                        {
                            if (!content.tags.Contains(s)) content.tags.Add(s);
                            content.autoTags?.Remove(s);
                        }
                        SaveContentJson(content);
                        OnTagsChanged?.Invoke();
                    });
                }
            }
            dropdown.AddSeparator("");
            dropdown.AddItem("+ Add New Tag...", false, () =>
            {
                ShowAddTagDialog(content, position);
            });

            // A zero-size rect at the given position anchors the menu at that point.
            dropdown.DropDown(new Rect(position, Vector2.zero), root, false);
        }

        public void OpenBulkTagEditor(List<PolymorphicContentData> contents, Vector2 position)
        {
            if (contents == null || contents.Count == 0) return;

            var dropdown = new GenericDropdownMenu();
            foreach (var tag in GetAllExistingTags())
            {
                // allHave is true only when every selected item has the tag. Clicking then removes
                // it from all of them, and otherwise adds it only where it is missing. For
                // example, with 3 items where 2 have "x", the label is unchecked and a click adds
                // "x" to the third.
                bool allHave = contents.All(c => c.tags?.Contains(tag) ?? false);
                string tagItem = allHave ? "✓ " + tag : "   " + tag;

                dropdown.AddItem(tagItem, false, () =>
                {
                    foreach (var c in contents)
                    {
                        if (c.tags == null) c.tags = new List<string>();
                        if (allHave)
                            c.tags.Remove(tag);
                        else if (!c.tags.Contains(tag))
                            c.tags.Add(tag);
                        // Every item in the selection is saved, including those the click left
                        // unchanged.
                        SaveContentJson(c);
                    }
                    OnTagsChanged?.Invoke();
                });
            }
            dropdown.AddSeparator("");
            dropdown.AddItem("+ Add New Tag to " + contents.Count + " items...", false, () =>
            {
                ShowAddBulkTagDialog(contents, position);
            });

            dropdown.DropDown(new Rect(position, Vector2.zero), root, false);
        }

        private void ShowAddBulkTagDialog(List<PolymorphicContentData> contents, Vector2 position)
        {
            // position is in world coordinates, while the dialog is absolutely positioned inside
            // root, so root's origin is subtracted. For example, position (300,200) with root at
            // (100,50) gives left 200 and top 150.
            var worldBound = root.worldBound;
            var left = position.x - worldBound.x;
            var top = position.y - worldBound.y;

            var dialog = new VisualElement();
            dialog.style.position = Position.Absolute;
            dialog.style.left = left;
            dialog.style.top = top;
            dialog.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f, 1);
            dialog.style.paddingTop = 8;
            dialog.style.paddingBottom = 8;
            dialog.style.paddingLeft = 8;
            dialog.style.paddingRight = 8;
            dialog.style.borderTopLeftRadius = 4;
            dialog.style.borderTopRightRadius = 4;
            dialog.style.borderBottomLeftRadius = 4;
            dialog.style.borderBottomRightRadius = 4;

            var textField = new TextField();
            textField.style.color = Color.white;
            textField.style.width = 150;
            dialog.Add(textField);

            var buttonRow = new VisualElement();
            buttonRow.style.flexDirection = FlexDirection.Row;
            buttonRow.style.marginTop = 8;

            var okButton = new Button(() =>
            {
                // Input is trimmed, so blank or whitespace-only text adds nothing, but the dialog
                // still closes.
                var tag = textField.value.Trim();
                if (!string.IsNullOrEmpty(tag))
                {
                    foreach (var c in contents)
                    {
                        if (c.tags == null) c.tags = new List<string>();
                        // Only items that lacked the tag are saved. OnTagsChanged still fires even
                        // if no item changed.
                        if (!c.tags.Contains(tag))
                        {
                            c.tags.Add(tag);
                            SaveContentJson(c);
                        }
                    }
                    OnTagsChanged?.Invoke();
                }
                root.Remove(dialog);
            });
            okButton.text = "OK";

            var cancelButton = new Button(() => root.Remove(dialog));
            cancelButton.text = "Cancel";

            buttonRow.Add(okButton);
            buttonRow.Add(cancelButton);
            dialog.Add(buttonRow);

            root.Add(dialog);
            // Focus is scheduled for later rather than set now, after the dialog has been added to
            // root. The ?. skips it if no element named "unity-text-input" is found.
            dialog.schedule.Execute(() => textField.Q("unity-text-input")?.Focus()).ExecuteLater(1);
        }

        /// <summary>
        /// Builds the union of tags over all VFS contents, and the HashSet drops duplicates. A tag
        /// that no item carries any more drops out of the menus.
        /// </summary>
        private HashSet<string> GetAllExistingTags()
        {
            var tags = new HashSet<string>();
            foreach (var content in vfsManager.VFS.contents.Values)
            {
                if (content.tags != null)
                    foreach (var t in content.tags)
                        tags.Add(t);
            }
            return tags;
        }

        /// <summary>
        /// Single-item counterpart of the bulk dialog. Here saving and OnTagsChanged happen only
        /// when the tag was not already present.
        /// </summary>
        private void ShowAddTagDialog(PolymorphicContentData content, Vector2 position)
        {
            var worldBound = root.worldBound;
            var left = position.x - worldBound.x;
            var top = position.y - worldBound.y;

            var dialog = new VisualElement();
            dialog.style.position = Position.Absolute;
            dialog.style.left = left;
            dialog.style.top = top;
            dialog.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f, 1);
            dialog.style.paddingTop = 8;
            dialog.style.paddingBottom = 8;
            dialog.style.paddingLeft = 8;
            dialog.style.paddingRight = 8;
            dialog.style.borderTopLeftRadius = 4;
            dialog.style.borderTopRightRadius = 4;
            dialog.style.borderBottomLeftRadius = 4;
            dialog.style.borderBottomRightRadius = 4;

            var textField = new TextField();
            textField.style.color = Color.white;
            textField.style.width = 150;
            dialog.Add(textField);

            var buttonRow = new VisualElement();
            buttonRow.style.flexDirection = FlexDirection.Row;
            buttonRow.style.marginTop = 8;

            var okButton = new Button(() =>
            {
                var tag = textField.value.Trim();
                if (!string.IsNullOrEmpty(tag))
                {
                    if (content.tags == null) content.tags = new List<string>();
                    if (!content.tags.Contains(tag))
                    {
                        content.tags.Add(tag);
                        SaveContentJson(content);
                        OnTagsChanged?.Invoke();
                    }
                }
                root.Remove(dialog);
            });
            okButton.text = "OK";

            var cancelButton = new Button(() => root.Remove(dialog));
            cancelButton.text = "Cancel";

            buttonRow.Add(okButton);
            buttonRow.Add(cancelButton);
            dialog.Add(buttonRow);

            root.Add(dialog);
            dialog.schedule.Execute(() => textField.Q("unity-text-input")?.Focus()).ExecuteLater(1);
        }

        private void SaveContentJson(PolymorphicContentData contentData)
        {
            // The file path is built by plain concatenation, so contentCacheFolder must end with a
            // path separator. For example, uniqueName "clip1" gives folder + "clip1.json".
            string json = JsonUtility.ToJson(contentData);
            string contentCacheFolder = ContentPathManager.contentCacheFolder;
            AtomicJsonFile.Write(contentCacheFolder + contentData.uniqueName + ".json", json);
            // The JSON file is written before the VFS manager receives the updated tags.
            vfsManager.UpdateContentTags(contentData);
        }

        /// <summary>
        /// Raised after each applied tag edit, after saving. Cancelling a dialog does not raise it.
        /// </summary>
        public event Action OnTagsChanged;
    }
}
