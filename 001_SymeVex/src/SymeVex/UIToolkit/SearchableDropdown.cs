/*
 * A combobox row shows the label of the option whose id matches the current value, and a popup
 * lets the user search the options and pick one. Options come from a provider function that is
 * called again on every read, so the list can change between calls. Every user-driven value change
 * goes through Apply, which raises ValueChanged only on a real change. While the popup is open,
 * the `popup` field holds it and serves as the open/closed flag. The popup sits at the top of the
 * element tree, and the favorites store is looked up by favoritesKey.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using KeyCode = UnityEngine.KeyCode;

namespace SymeVex.UIToolkit
{
    // Node-popup dropdown with incremental search for the inspector modules.
    //
    // The combobox row (label + value) renders like PopupField, but the value
    // is an explicit option id instead of an index into display names.
    //
    // Clicking (or pressing Enter/Space while focused) opens a popup anchored to
    // the value row with a highlighted-row search field on top. Typing a
    // character while focused opens the popup with that character as the query.
    // The Favorites section is shown only while the query is empty and is
    // re-read on every Rebuild.
    public class SearchableDropdown : VisualElement
    {
        /// <summary>
        /// Used as the ListView's fixed item height, the row height and the unit for list height.
        /// For example, 20 entries give 20 * 22 = 440, which is capped at ListMaxHeight 320, so the
        /// list scrolls.
        /// </summary>
        const float RowHeight = 22f;
        const float ListMaxHeight = 320f;
        /// <summary>
        /// Popup width follows the owner's width, clamped: an owner 100 wide gives a 220 wide
        /// popup, and one 500 wide gives 360.
        /// </summary>
        const float PopupMinWidth = 220f;
        const float PopupMaxWidth = 360f;
        const float ValueMinWidth = 140f;

        /// <summary>
        /// Null provider or null result both become an empty array in CurrentOptions, so callers
        /// never see null.
        /// </summary>
        private readonly Func<IReadOnlyList<ControlOption>> optionsProvider;
        /// <summary>
        /// When null, the popup builds no Favorites section and hides the star column.
        /// </summary>
        private readonly string favoritesKey;
        private readonly Label valueLabel;
        /// <summary>
        /// Non-null exactly while a popup is open; OnPointerDown, OnKeyDown and OpenPopup branch on
        /// it.
        /// </summary>
        private DropdownPopup popup;

        /// <summary>
        /// May match no option; IndexOf then falls back to index 0, so the first option's label is
        /// displayed.
        /// </summary>
        private string currentValue;

        public event Action<string> ValueChanged;
        public string Value => this.currentValue;

        public SearchableDropdown (string label, Func<IReadOnlyList<ControlOption>> optionsProvider, string favoritesKey = null)
        {
            this.optionsProvider = optionsProvider;
            this.favoritesKey = favoritesKey;
            // Focusable with a tab index so KeyDownEvent and NavigationMoveEvent reach this
            // element.
            this.focusable = true;
            this.tabIndex = 0;
            this.AddToClassList("non-draggable-node-ui");
            this.AddToClassList("keyboard-capture");
            this.style.flexDirection = FlexDirection.Row;
            this.style.alignItems = Align.Center;
            this.style.flexGrow = 1f;
            this.style.minWidth = 0f;

            if (!string.IsNullOrEmpty(label))
            {
                Label labelElement = new Label(label);
                labelElement.AddToClassList("unity-base-field__label");
                this.Add(labelElement);
            }

            VisualElement input = new VisualElement();
            input.AddToClassList("unity-base-popup-field__input");
            input.style.flexDirection = FlexDirection.Row;
            input.style.alignItems = Align.Center;
            input.style.flexGrow = 1f;
            // Grow + shrink-to-0 basis, so the value row takes the free space regardless of how long its content is.
            input.style.flexShrink = 1f;
            input.style.flexBasis = 0f;
            input.style.minWidth = SearchableDropdown.ValueMinWidth;

            this.valueLabel = new Label();
            this.valueLabel.style.flexGrow = 1f;
            // Takes its own slice of the value row's free space rather than glueing its width to its content, so a long value name gets truncated with "..." instead of pushing every sibling off to the right.
            this.valueLabel.style.flexShrink = 1f;
            this.valueLabel.style.minWidth = 0f;
            this.valueLabel.style.overflow = Overflow.Hidden;
            this.valueLabel.style.whiteSpace = WhiteSpace.NoWrap;
            this.valueLabel.style.textOverflow = TextOverflow.Ellipsis;
            this.valueLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            input.Add(this.valueLabel);

            VisualElement arrow = new VisualElement();
            arrow.AddToClassList("unity-base-popup-field__arrow");
            input.Add(arrow);

            this.Add(input);

            this.RegisterCallback<PointerDownEvent>(this.OnPointerDown, TrickleDown.NoTrickleDown);
            this.RegisterCallback<KeyDownEvent>(this.OnKeyDown, TrickleDown.NoTrickleDown);
            this.RegisterCallback<NavigationMoveEvent>(this.OnNavigationMove, TrickleDown.NoTrickleDown);
            // The popup is attached to the root, not to this element, so it would outlive a
            // detached dropdown unless closed here; there is no panel to focus, hence focusOwner
            // false.
            this.RegisterCallback<DetachFromPanelEvent>(_ => this.ClosePopup(focusOwner: false), TrickleDown.NoTrickleDown);
        }

        /// <summary>
        /// Stores the value and updates the label with no equality check and no ValueChanged event.
        /// </summary>
        public void SetValueWithoutNotify (string value)
        {
            this.currentValue = value;
            this.RefreshLabel();
        }

        /// <summary>
        /// Re-reads the options, so the label follows a provider whose list has changed.
        /// </summary>
        public void Refresh () => this.RefreshLabel();

        /// <summary>
        /// Routed through Apply, so listeners are notified only when the value differs.
        /// </summary>
        public void SelectValue (string value) => this.Apply(value);

        public string DisplayText => this.valueLabel.text;

        private IReadOnlyList<ControlOption> CurrentOptions ()
        {
            return this.optionsProvider?.Invoke() ?? Array.Empty<ControlOption>();
        }

        /// <summary>
        /// Returns 0 rather than -1 when nothing matches, so an unknown value is treated as the
        /// first option. Step then moves from there: an unknown value with delta +1 selects index
        /// 1.
        /// </summary>
        private static int IndexOf (IReadOnlyList<ControlOption> options, string value)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].Value == value) return i;
            }

            return 0;
        }

        private void RefreshLabel ()
        {
            IReadOnlyList<ControlOption> options = this.CurrentOptions();
            // Guards against indexing an empty list; in that case the label and tooltip become
            // empty.
            string label = options.Count > 0
                ? options[SearchableDropdown.IndexOf(options, this.currentValue)].Label
                : string.Empty;
            this.valueLabel.text = label;
            // The tooltip repeats the label because an ellipsis may truncate the visible text.
            this.tooltip = label;
        }

        // Emits only when the value actually changes.
        private void Apply (string value)
        {
            // String equality is ordinal, and two nulls compare equal, so re-applying the same
            // value is silent.
            if (this.currentValue == value) return;

            this.currentValue = value;
            this.RefreshLabel();
            this.ValueChanged?.Invoke(value);
        }

        // Arrow keys step through the options without opening the popup.
        private void Step (int delta)
        {
            IReadOnlyList<ControlOption> options = this.CurrentOptions();
            if (options.Count == 0) return;

            // Clamped, not wrapped: at index 0 an Up press yields 0 again, and Apply then returns
            // early.
            int next = Mathf.Clamp(SearchableDropdown.IndexOf(options, this.currentValue) + delta, 0, options.Count - 1);
            this.Apply(options[next].Value);
        }

        private void OnPointerDown (PointerDownEvent evt)
        {
            // Only the primary button toggles the popup.
            if (evt.button != 0) return;

            this.Focus();
            // A second click while open closes without re-focusing, since the element was just
            // focused above.
            if (this.popup == null) this.OpenPopup(string.Empty);
            else this.ClosePopup(focusOwner: false);
            // Keeps the press from bubbling to ancestors once it has toggled the popup.
            evt.StopPropagation();
        }

        private void OnKeyDown (KeyDownEvent evt)
        {
            if (this.popup != null)  // Typed characters still reach the search field through normal retargeting while the popup is open, nothing extra to capture here.
            {
                return;
            }

            switch (evt.keyCode)
            {
                case KeyCode.UpArrow:
                    this.Step(-1);
                    evt.StopPropagation();
                    break;
                case KeyCode.DownArrow:
                    this.Step(1);
                    evt.StopPropagation();
                    break;
                case KeyCode.Return:
                case KeyCode.Space:
                case KeyCode.KeypadEnter:
                    this.OpenPopup(string.Empty);
                    evt.StopPropagation();
                    break;
                case KeyCode.Escape:
                    this.Blur();
                    evt.StopPropagation();
                    break;
                default:
                    // Only a printable, non-whitespace character without Ctrl or Command opens the
                    // popup seeded with that character. Pressing "b" opens it with the query "b".
                    // Space never reaches here because it is handled above.
                    if (evt.character != '\0' && !char.IsControl(evt.character) && !evt.commandKey && !evt.ctrlKey && !char.IsWhiteSpace(evt.character))
                    {
                        this.OpenPopup(evt.character.ToString());
                        evt.StopPropagation();
                    }
                    break;
            }
        }

        // Keeps Up/Down from moving focus away, since they step the value.
        private void OnNavigationMove (NavigationMoveEvent evt)
        {
            // Left and Right are left to normal focus navigation.
            if (evt.direction != NavigationMoveEvent.Direction.Up &&
                evt.direction != NavigationMoveEvent.Direction.Down)
            {
                return;
            }

            evt.StopPropagation();
            // Also asks the focus controller to skip its default handling, so focus stays put.
            this.focusController?.IgnoreEvent(evt);
        }

        private void OpenPopup (string initialSearch)
        {
            // Prevents a second popup and refuses to open while detached, when there is no panel
            // or meaningful worldBound.
            if (this.popup != null || this.panel == null) return;

            // Climbs to the topmost ancestor so the full-size backdrop spans the whole tree.
            VisualElement root = this;
            while (root.parent != null) root = root.parent;
            this.popup = new DropdownPopup(this, root, initialSearch);
            root.Add(this.popup);
        }

        private void ClosePopup (bool focusOwner)
        {
            if (this.popup == null) return;

            // The field is cleared before removal, so the dropdown reads as closed from here on
            // and a later OpenPopup builds a fresh popup.
            DropdownPopup closing = this.popup;
            this.popup = null;
            closing.RemoveFromHierarchy();
            // Keyboard and selection closes return focus to the dropdown so arrow keys keep
            // working; toggle clicks and detach pass false.
            if (focusOwner && this.panel != null) this.Focus();
        }

        /// <summary>
        /// A transparent backdrop filling the root holds an absolutely positioned box with the
        /// search field, list and empty label. `entries` is a flat mix of header and option rows
        /// that the ListView binds by index. `highlighted` indexes into it, with -1 meaning none.
        /// </summary>
        private sealed class DropdownPopup : VisualElement
        {
            private enum EntryKind { Header, Option }

            /// <summary>
            /// Only the fields for its kind are set; header entries carry a default option.
            /// </summary>
            private struct Entry
            {
                public EntryKind kind;
                public string headerText;
                public ControlOption option;
            }

            private readonly SearchableDropdown owner;
            /// <summary>
            /// Captured because arrow keys apply values live, so Escape can restore the value from
            /// before opening.
            /// </summary>
            private readonly string valueAtOpen;
            private readonly List<Entry> entries = new();
            private readonly TextField searchField;
            private readonly ListView list;
            private readonly Label emptyLabel;
            private int highlighted = -1;

            public DropdownPopup (SearchableDropdown owner, VisualElement root, string initialSearch)
            {
                this.owner = owner;
                this.valueAtOpen = owner.currentValue;
                this.AddToClassList("node-editor-popup");
                this.style.position = Position.Absolute;
                this.style.left = this.style.top = this.style.right = this.style.bottom = 0f;

                VisualElement box = new VisualElement();
                box.style.position = Position.Absolute;
                box.style.backgroundColor = NodeListTheme.ChipBg;
                box.style.borderTopWidth = box.style.borderRightWidth = box.style.borderBottomWidth = box.style.borderLeftWidth = 1f;
                box.style.borderTopColor = box.style.borderRightColor = box.style.borderBottomColor = box.style.borderLeftColor = NodeListTheme.Border;
                box.style.paddingTop = box.style.paddingBottom = 4f;

                Rect ownerRect = owner.worldBound;
                // Both points use the owner's bottom edge, so their difference is the owner width
                // in root coordinates, and the min point is the anchor below its bottom-left
                // corner.
                Vector2 ownerLocalMin = root.WorldToLocal(new Vector2(ownerRect.xMin, ownerRect.yMax));
                Vector2 ownerLocalMax = root.WorldToLocal(new Vector2(ownerRect.xMax, ownerRect.yMax));
                box.style.width = Mathf.Clamp(ownerLocalMax.x - ownerLocalMin.x, SearchableDropdown.PopupMinWidth, SearchableDropdown.PopupMaxWidth);

                this.searchField = new TextField();
                this.searchField.style.marginLeft = this.searchField.style.marginRight = 4f;
                this.searchField.style.marginBottom = 4f;
                this.searchField.textEdition.placeholder = SymeVex.Localization.Loc.T("Search");
                this.searchField.SetValueWithoutNotify(initialSearch);
                this.searchField.RegisterCallback<ChangeEvent<string>>(_ => this.Rebuild(keepHighlightValue: false), TrickleDown.NoTrickleDown);
                // Registered for the trickle-down phase so these keys are handled before the inner
                // text input sees them, and StopImmediatePropagation stops it from processing
                // them.
                this.searchField.RegisterCallback<KeyDownEvent>(this.OnSearchKeyDown, TrickleDown.TrickleDown);
                box.Add(this.searchField);

                this.list = new ListView();
                this.list.fixedItemHeight = RowHeight;
                this.list.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
                this.list.selectionType = SelectionType.None;
                this.list.makeItem = this.MakeRow;
                this.list.bindItem = this.BindRow;
                this.list.itemsSource = this.entries;
                this.list.horizontalScrollingEnabled = false;
                box.Add(this.list);

                this.emptyLabel = new Label(SymeVex.Localization.Loc.T("No matches"));
                this.emptyLabel.style.color = NodeListTheme.TextMuted;
                this.emptyLabel.style.paddingLeft = 8f;
                this.emptyLabel.style.paddingTop = this.emptyLabel.style.paddingBottom = 4f;
                box.Add(this.emptyLabel);

                // Presses inside the box stop here instead of bubbling past it to the root.
                box.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
                this.Add(box);
                // The box is anchored 2 units below the owner's bottom-left corner, then handed to
                // PopupClamp.KeepInside with that position and a 6 margin value.
                PopupClamp.KeepInside(box, new Vector2(ownerLocalMin.x, ownerLocalMin.y + 2f), 6f);

                // Clicks on the backdrop outside the box close the popup.
                this.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == this) owner.ClosePopup(focusOwner: true); }, TrickleDown.TrickleDown);

                // Passing true highlights the current value even when the popup opened with a
                // typed character.
                this.Rebuild(keepHighlightValue: true);

                // Deferred because the popup joins the panel only after this constructor returns,
                // in OpenPopup. The caret goes to the end so an initial typed character can be
                // followed by more typing.
                this.searchField.schedule.Execute(() =>
                {
                    this.searchField.Focus();
                    this.searchField.SelectRange(this.searchField.value.Length, this.searchField.value.Length);
                }).ExecuteLater(30);
            }

            private void Rebuild (bool keepHighlightValue)
            {
                IReadOnlyList<ControlOption> options = this.owner.CurrentOptions();
                // Trimmed, so a whitespace-only query counts as empty and shows the full list with
                // favorites.
                string query = this.searchField.value?.Trim() ?? string.Empty;

                this.entries.Clear();
                if (query.Length == 0)
                {
                    if (this.owner.favoritesKey != null)
                    {
                        List<ControlOption> favorites = new List<ControlOption>();
                        foreach (ControlOption option in options)
                        {
                            // Favorites keep the provider's order, and each favorite appears again
                            // under the All header.
                            if (DropdownFavorites.Contains(this.owner.favoritesKey, option.Value)) favorites.Add(option);
                        }

                        if (favorites.Count > 0)
                        {
                            this.entries.Add(new Entry { kind = EntryKind.Header, headerText = SymeVex.Localization.Loc.T("Favorites") });
                            foreach (ControlOption option in favorites) this.entries.Add(new Entry { kind = EntryKind.Option, option = option });
                            // The All header appears only when there is a Favorites section to
                            // separate it from.
                            this.entries.Add(new Entry { kind = EntryKind.Header, headerText = SymeVex.Localization.Loc.T("All") });
                        }
                    }

                    foreach (ControlOption option in options) this.entries.Add(new Entry { kind = EntryKind.Option, option = option });
                }
                else
                {
                    foreach (ControlOption option in options)
                    {
                        if (DropdownPopup.Matches(option, query)) this.entries.Add(new Entry { kind = EntryKind.Option, option = option });
                    }
                }

                this.list.style.height = Mathf.Min(this.entries.Count * RowHeight, ListMaxHeight);
                this.list.style.display = this.entries.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                this.emptyLabel.style.display = this.entries.Count > 0 ? DisplayStyle.None : DisplayStyle.Flex;

                // With an empty query or on open, the current value is highlighted. FindOption
                // returns its first occurrence, which is the Favorites copy when present.
                // Otherwise the first match is highlighted, or -1 when nothing matches.
                this.highlighted = keepHighlightValue || query.Length == 0
                    ? this.FindOption(this.owner.currentValue)
                    : this.NextOption(-1, 1);
                this.list.RefreshItems();
                if (this.highlighted >= 0) this.list.ScrollToItem(this.highlighted);
            }

            private static bool Matches (ControlOption option, string query)
            {
                // Case-insensitive substring match on either label or id; the query "ve" matches
                // the label "Move". A null label or id counts as empty.
                return (option.Label ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (option.Value ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            private int FindOption (string value)
            {
                for (int i = 0; i < this.entries.Count; i++)
                {
                    if (this.entries[i].kind == EntryKind.Option && this.entries[i].option.Value == value) return i;
                }

                // An unmatched value falls back to the first option row, or -1 when there is none.
                return this.NextOption(-1, 1);
            }

            /// <summary>
            /// Walks from `from` in `direction`, skipping header rows. It returns `from` unchanged
            /// at either end, so the highlight stops at the first or last option. With from -1 and
            /// no options it returns -1.
            /// </summary>
            private int NextOption (int from, int direction)
            {
                for (int i = from + direction; i >= 0 && i < this.entries.Count; i += direction)
                {
                    if (this.entries[i].kind == EntryKind.Option) return i;
                }

                return from;
            }

            private void OnSearchKeyDown (KeyDownEvent evt)
            {
                switch (evt.keyCode)
                {
                    case KeyCode.UpArrow:
                    case KeyCode.DownArrow:
                        // Moving the highlight also applies the value, so ValueChanged fires on
                        // each step; Escape can undo this.
                        int next = this.NextOption(this.highlighted, evt.keyCode == KeyCode.UpArrow ? -1 : 1);
                        // Skips empty lists (-1) and steps that hit the end and return the same
                        // index.
                        if (next >= 0 && next != this.highlighted)
                        {
                            this.highlighted = next;
                            this.list.RefreshItems();
                            this.list.ScrollToItem(this.highlighted);
                            this.owner.Apply(this.entries[this.highlighted].option.Value);
                        }
                        evt.StopImmediatePropagation();
                        break;
                    case KeyCode.Return:
                    case KeyCode.KeypadEnter:
                        // With no highlighted option, Enter just closes without changing the
                        // value.
                        if (this.highlighted >= 0 && this.entries[this.highlighted].kind == EntryKind.Option)
                        {
                            this.owner.Apply(this.entries[this.highlighted].option.Value);
                        }
                        this.owner.ClosePopup(focusOwner: true);
                        evt.StopImmediatePropagation();
                        break;
                    case KeyCode.Escape:
                        // Restores the value from opening; this fires ValueChanged only if arrow
                        // keys had changed it.
                        this.owner.Apply(this.valueAtOpen);
                        this.owner.ClosePopup(focusOwner: true);
                        evt.StopImmediatePropagation();
                        break;
                }
            }

            /// <summary>
            /// The ListView reuses rows for different indices, so these callbacks read the index
            /// and option id from userData, which BindRow rewrites on each bind.
            /// </summary>
            private VisualElement MakeRow ()
            {
                VisualElement row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.height = RowHeight;
                row.style.paddingLeft = 8f;
                row.style.paddingRight = 4f;

                Label text = new Label { name = "text" };
                text.style.flexGrow = 1f;
                text.style.flexShrink = 1f;
                text.style.minWidth = 0f;
                text.style.overflow = Overflow.Hidden;
                text.style.whiteSpace = WhiteSpace.NoWrap;
                text.style.textOverflow = TextOverflow.Ellipsis;
                text.style.unityTextAlign = TextAnchor.MiddleLeft;
                row.Add(text);

                Label star = new Label { name = "star" };
                star.style.width = 20f;
                star.style.unityTextAlign = TextAnchor.MiddleCenter;
                star.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button != 0) return;

                    evt.StopPropagation();
                    // userData holds the option id set by BindRow; header rows hide the star, so
                    // they do not reach here.
                    if (star.userData is string value && this.owner.favoritesKey != null)
                    {
                        DropdownFavorites.Toggle(this.owner.favoritesKey, value);
                        // Rebuilds so the Favorites section reflects the toggle while the current
                        // value stays highlighted.
                        this.Rebuild(keepHighlightValue: true);
                    }
                }, TrickleDown.NoTrickleDown);
                row.Add(star);

                row.RegisterCallback<PointerEnterEvent>(_ =>
                {
                    // Hover moves only the highlight, not the value; RefreshItems rebinds every
                    // row so the colors update.
                    if (row.userData is not int index || this.entries[index].kind != EntryKind.Option) return;

                    this.highlighted = index;
                    this.list.RefreshItems();
                }, TrickleDown.NoTrickleDown);
                row.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // A click on an option applies it and closes; a header row ignores it.
                    if (evt.button != 0 || row.userData is not int index || this.entries[index].kind != EntryKind.Option) return;

                    evt.StopPropagation();
                    this.owner.Apply(this.entries[index].option.Value);
                    this.owner.ClosePopup(focusOwner: true);
                }, TrickleDown.NoTrickleDown);

                return row;
            }

            private void BindRow (VisualElement row, int index)
            {
                // Stored for the hover, click and star callbacks registered in MakeRow.
                row.userData = index;
                Entry entry = this.entries[index];
                Label text = row.Q<Label>("text");
                Label star = row.Q<Label>("star");

                if (entry.kind == EntryKind.Header)
                {
                    text.text = entry.headerText;
                    text.style.color = NodeListTheme.TextMuted;
                    text.style.fontSize = 10f;
                    row.style.backgroundColor = Color.clear;
                    star.style.display = DisplayStyle.None;
                    return;
                }

                bool isHighlighted = index == this.highlighted;
                text.text = entry.option.Label;
                text.style.color = isHighlighted ? NodeListTheme.TextSelected : NodeListTheme.Text;
                // Resets the 10 font size a recycled row may keep from an earlier header binding;
                // colors and background are likewise set on every bind.
                text.style.fontSize = StyleKeyword.Null;
                row.style.backgroundColor = isHighlighted ? NodeListTheme.Selected : Color.clear;

                // Long labels are truncated with an ellipsis, so the full label is shown on hover.
                row.tooltip = entry.option.Label;

                if (this.owner.favoritesKey == null)
                {
                    star.style.display = DisplayStyle.None;
                    return;
                }

                // Favorite state is read on every bind, so a toggle shows after the Rebuild that
                // follows it.
                bool favorited = DropdownFavorites.Contains(this.owner.favoritesKey, entry.option.Value);
                star.style.display = DisplayStyle.Flex;
                star.text = favorited ? "★" : "☆";
                star.style.color = favorited ? NodeListTheme.TextSelected : NodeListTheme.TextMuted;
                star.userData = entry.option.Value;
            }
        }
    }
}
