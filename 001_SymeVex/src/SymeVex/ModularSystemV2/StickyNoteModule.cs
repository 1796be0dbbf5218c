/*
 * Provides an annotation module whose state lives in five reactive properties (text, colour index,
 * size, opacity, font size) that sit between the serialized StickyNoteData and a private node
 * view. ApplyDataToProperties normalises the stored values and writes them into the properties.
 * The subscriptions made in InitCustomUI then push each value to the label, the edit field and the
 * node, and GetDerivedModuleData copies the properties back for saving. The nested node builds a
 * hover toolbar and a resize grip, and it reports picks and drags only through events, so each
 * user change passes through the module's properties before the view changes.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;
using SymeVex.Localization;

namespace SymeVex.ModularSystemV2
{
    // A sticky note for annotating a patch.
    [NodeCategory("System", "Sticky Note", "Sticky note for annotating the patch", 0, "StickyNote", false)]
    public class StickyNoteModule : Module
    {
        /// <summary>
        /// Each constant is assigned as the VisualElement name of the matching part. The chip names
        /// are shared by every chip in their group, so they do not single out one chip.
        /// </summary>
        public const string BodyLabelName = "StickyNoteBody";
        public const string BodyEditFieldName = "StickyNoteEdit";
        public const string ColorChipName = "StickyNoteColorChip";
        public const string ResizeGripName = "StickyNoteResizeGrip";
        public const string ToolbarName = "StickyNoteToolbar";
        public const string OpacityStepName = "StickyNoteOpacityStep";
        public const string FontSizeStepName = "StickyNoteFontSizeStep";

        /// <summary>
        /// Serialized form of the note. Its defaults match the initial values of the reactive
        /// properties below: 220 by 140, opacity 1 and font size 13. Stored values can be out of
        /// range; ApplyDataToProperties normalises them on the way in.
        /// </summary>
        [System.Serializable]
        public class StickyNoteData : PolymorphicModuleData
        {
            public int colorIndex;
            public string text = "";
            public float width = 220f;
            public float height = 140f;
            public float opacity = 1f;
            public float fontSize = 13f;
        }

        /// <summary>
        /// After a load this is the same object as the base moduleData. GetDerivedModuleData
        /// rebinds it to whatever instance it is handed.
        /// </summary>
        [SerializeField] private StickyNoteData noteData;

        private StickyNoteNode noteNode;
        private Label bodyLabel;
        private TextField bodyEditField;
        /// <summary>
        /// True while the edit field is shown. It makes BeginEdit and EndEdit no-ops when called a
        /// second time.
        /// </summary>
        private bool isEditing;

        /// <summary>
        /// Each property is the single source for its part of the view. Toolbar events, the resize
        /// grip, the edit field and the text control endpoint all write here, and the subscriptions
        /// in InitCustomUI clamp the value and apply it.
        /// </summary>
        public UniRx.ReactiveProperty<string> text = new UniRx.ReactiveProperty<string>("");
        public UniRx.ReactiveProperty<int> colorIndex = new UniRx.ReactiveProperty<int>(0);
        public UniRx.ReactiveProperty<Vector2> size = new UniRx.ReactiveProperty<Vector2>(new Vector2(220f, 140f));
        public UniRx.ReactiveProperty<float> opacity = new UniRx.ReactiveProperty<float>(1f);
        public UniRx.ReactiveProperty<float> fontSize = new UniRx.ReactiveProperty<float>(13f);

        public override Node CreateNode() => new StickyNoteNode();

        // Decorative: leave it where the user put it.
        public override bool ParticipatesInAutoLayout => false;

        /// <summary>
        /// Creates fresh data with the StickyNoteData defaults. The properties are not touched
        /// here; InitCustomUI copies these defaults into them later.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            noteData = new StickyNoteData();
            noteData.moduleType = ModuleType.Normal;
            noteData.moduleID = id;
            return noteData;
        }

        /// <summary>
        /// When the cast fails, current state is left as it is and false is returned. On success,
        /// moduleData is pointed at the same object so the base and this class share it. If the UI
        /// does not exist yet, the properties still take the values, and the later subscriptions
        /// see them because UniRx Subscribe emits the current value at once.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out StickyNoteData data))
            {
                noteData = data;
                moduleData = noteData;
                ApplyDataToProperties();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing to wire here. All subscriptions are made in InitCustomUI, once the node exists.
        /// </summary>
        protected override void SetupEvent()
        {
        }

        public override void InitCustomUI()
        {
            // If the generated node is not a StickyNoteNode, no UI is built and the properties
            // stay unobserved. BeginEdit, EndEdit and EnclosedNodes all tolerate the resulting
            // null fields.
            noteNode = GeneratedNode as StickyNoteNode;
            if (noteNode == null)
            {
                return;
            }

            bodyLabel = new Label();
            bodyLabel.name = BodyLabelName;
            bodyLabel.style.flexGrow = 1f;
            bodyLabel.style.whiteSpace = WhiteSpace.Normal;
            bodyLabel.style.overflow = Overflow.Hidden;
            bodyLabel.style.color = StickyNoteTheme.Ink;
            // A double press (clickCount 2) on the label switches to edit mode. Single presses are
            // ignored by this handler.
            bodyLabel.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.clickCount == 2)
                {
                    BeginEdit();
                }
            });

            bodyEditField = new TextField();
            bodyEditField.name = BodyEditFieldName;
            bodyEditField.multiline = true;
            bodyEditField.style.flexGrow = 1;
            bodyEditField.style.whiteSpace = WhiteSpace.Normal;
            // The field starts hidden; BeginEdit and EndEdit swap the display of the field and the
            // label. Every keystroke is written to text.Value, so the property holds the text
            // while typing, not only when editing ends.
            bodyEditField.style.display = DisplayStyle.None;
            bodyEditField.RegisterValueChangedCallback(evt => text.Value = evt.newValue);
            // Losing focus or pressing Escape ends editing. Neither reverts the text, because each
            // change was already written. StopPropagation keeps Escape from reaching handlers
            // further up the tree.
            bodyEditField.RegisterCallback<FocusOutEvent>(_ => EndEdit());
            bodyEditField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Escape)
                {
                    EndEdit();
                    evt.StopPropagation();
                }
            });

            noteNode.AddContent(bodyLabel);
            noteNode.AddContent(bodyEditField);

            // Subscribe fires at once with the current value, so the label is filled immediately.
            // A null value is replaced by an empty string and the handler returns; the nested
            // notification carrying that empty string does the update. Empty text shows a
            // localized placeholder in muted ink. The field is only updated when it differs, and
            // without notifying, so its own change callback is not re-entered.
            text.Subscribe(value =>
            {
                if (value == null)
                {
                    text.Value = "";
                    return;
                }
                bool empty = value.Length == 0;
                bodyLabel.text = empty ? Loc.T("Double-click to edit") : value;
                bodyLabel.style.color = empty ? StickyNoteTheme.InkMuted : StickyNoteTheme.Ink;
                if (bodyEditField.value != value)
                {
                    bodyEditField.SetValueWithoutNotify(value);
                }
            }).AddTo(this);

            // The same pattern is used by all four subscriptions below. The value is normalised;
            // if that changes it, the normalised value is written back and the handler returns,
            // and the nested notification applies it. The node therefore only ever receives
            // normalised values.
            colorIndex.Subscribe(index =>
            {
                int normalized = StickyNoteTheme.NormalizeIndex(index);
                if (normalized != index)
                {
                    colorIndex.Value = normalized;
                    return;
                }
                noteNode.SetPaper(normalized);
            }).AddTo(this);

            size.Subscribe(value =>
            {
                Vector2 clamped = StickyNoteTheme.ClampSize(value);
                if (clamped.x != value.x || clamped.y != value.y)
                {
                    size.Value = clamped;
                    return;
                }
                noteNode.SetNoteSize(clamped);
            }).AddTo(this);

            opacity.Subscribe(value =>
            {
                float clamped = StickyNoteTheme.ClampOpacity(value);
                if (clamped != value)
                {
                    opacity.Value = clamped;
                    return;
                }
                noteNode.SetOpacity(clamped);
            }).AddTo(this);

            fontSize.Subscribe(value =>
            {
                float clamped = StickyNoteTheme.ClampFontSize(value);
                if (clamped != value)
                {
                    fontSize.Value = clamped;
                    return;
                }
                // The size is applied to both the label and the field, so switching between
                // viewing and editing does not change the text size.
                bodyLabel.style.fontSize = clamped;
                bodyEditField.style.fontSize = clamped;
                noteNode.SetFontSizeSelection(clamped);
            }).AddTo(this);

            // The node only raises events. These handlers route them into the properties, so
            // clamping and persistence happen in one place. OnModuleDestroy removes them.
            noteNode.OnResized += HandleResized;
            noteNode.OnColorPicked += HandleColorPicked;
            noteNode.OnOpacityPicked += HandleOpacityPicked;
            noteNode.OnFontSizePicked += HandleFontSizePicked;
            // Places the note behind its siblings. The node's BringToFrontOnPointerDown override
            // returns false, so clicking the note does not raise it above the nodes it annotates.
            noteNode.SendToBack();

            // Runs after the subscriptions exist, so the stored values reach the view. If noteData
            // is null, the properties keep the values the subscriptions already applied.
            ApplyDataToProperties();
        }

        /// <summary>
        /// Each handler only assigns the value. ReactiveProperty skips notification when the new
        /// value equals the old one, so repeated identical move events cause no work.
        /// </summary>
        private void HandleResized(Vector2 value)
        {
            size.Value = value;
        }

        private void HandleColorPicked(int index)
        {
            colorIndex.Value = index;
        }

        private void HandleOpacityPicked(float value)
        {
            opacity.Value = value;
        }

        private void HandleFontSizePicked(float value)
        {
            fontSize.Value = value;
        }

        /// <summary>
        /// The null checks cover the case where InitCustomUI returned early. The field is loaded
        /// with the current text without notifying. Focus and SelectAll are deferred through the
        /// scheduler until after the display change made just above.
        /// </summary>
        private void BeginEdit()
        {
            if (bodyEditField == null || bodyLabel == null || isEditing)
            {
                return;
            }
            isEditing = true;
            bodyEditField.SetValueWithoutNotify(text.Value ?? "");
            bodyLabel.style.display = DisplayStyle.None;
            bodyEditField.style.display = DisplayStyle.Flex;
            bodyEditField.schedule.Execute(() =>
            {
                bodyEditField.Focus();
                bodyEditField.SelectAll();
            });
        }

        /// <summary>
        /// Only swaps visibility back. No commit is needed, because the value-changed callback has
        /// already written every edit.
        /// </summary>
        private void EndEdit()
        {
            if (bodyEditField == null || bodyLabel == null || !isEditing)
            {
                return;
            }
            isEditing = false;
            bodyEditField.style.display = DisplayStyle.None;
            bodyLabel.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Each value is normalised before it is assigned, so notifications carry in-range values.
        /// Called after a load, at the end of InitCustomUI and from RefreshFromData.
        /// </summary>
        private void ApplyDataToProperties()
        {
            if (noteData == null)
            {
                return;
            }
            text.Value = noteData.text ?? "";
            colorIndex.Value = StickyNoteTheme.NormalizeIndex(noteData.colorIndex);
            size.Value = StickyNoteTheme.ClampSize(new Vector2(noteData.width, noteData.height));
            opacity.Value = StickyNoteTheme.ClampOpacity(noteData.opacity);
            fontSize.Value = StickyNoteTheme.ClampFontSize(noteData.fontSize);
        }

        /// <summary>
        /// Returns an empty list when no node exists, such as before UI creation or after
        /// OnModuleDestroy.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<Node> EnclosedNodes() =>
            noteNode == null ? System.Array.Empty<Node>() : noteNode.FindEnclosedNodes();

        public override void RefreshFromData()
        {
            ApplyDataToProperties();
        }

        /// <summary>
        /// Yields the base endpoints first, then one text endpoint bound to the text property.
        /// Writes from outside therefore go through the same subscription as typing.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (ControlEndpoint endpoint in base.GetControlEndpoints())
            {
                yield return endpoint;
            }
            yield return new TextEndpoint("text", "Text", text, 0);
        }

        /// <summary>
        /// The cast throws InvalidCastException if md is not StickyNoteData. The copied values are
        /// the clamped property values, with size split into width and height.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            noteData = (StickyNoteData)md;
            noteData.text = text.Value;
            noteData.colorIndex = colorIndex.Value;
            noteData.width = size.Value.x;
            noteData.height = size.Value.y;
            noteData.opacity = opacity.Value;
            noteData.fontSize = fontSize.Value;
            return noteData;
        }

        /// <summary>
        /// Detaches the node event handlers. Clearing noteNode makes EnclosedNodes return an empty
        /// list afterwards. The reactive subscriptions are tied to the module through AddTo and are
        /// not disposed here.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (noteNode != null)
            {
                noteNode.OnResized -= HandleResized;
                noteNode.OnColorPicked -= HandleColorPicked;
                noteNode.OnOpacityPicked -= HandleOpacityPicked;
                noteNode.OnFontSizePicked -= HandleFontSizePicked;
                noteNode = null;
            }
        }

        // The note's own visuals: paper fill, hover toolbar and resize grip; the node's title bar and
        // side columns are hidden.
        private sealed class StickyNoteNode : Node
        {
            /// <summary>
            /// Raised by the toolbar chips and the resize grip. The node does not apply these
            /// changes itself; it waits for the module to call SetPaper, SetOpacity, SetNoteSize or
            /// SetFontSizeSelection.
            /// </summary>
            public event System.Action<Vector2> OnResized;
            public event System.Action<int> OnColorPicked;
            public event System.Action<float> OnOpacityPicked;
            public event System.Action<float> OnFontSizePicked;

            protected override bool BringToFrontOnPointerDown => false;

            private readonly VisualElement chrome;
            private readonly VisualElement resizeGrip;
            private readonly System.Collections.Generic.List<VisualElement> colorChips = new System.Collections.Generic.List<VisualElement>();
            private readonly System.Collections.Generic.List<VisualElement> opacityChips = new System.Collections.Generic.List<VisualElement>();
            private readonly System.Collections.Generic.List<VisualElement> fontSizeChips = new System.Collections.Generic.List<VisualElement>();
            /// <summary>
            /// resizing and resizePointerId track one grip drag by one pointer at a time. Together
            /// with hovered, resizing decides whether the chrome is visible, so the grip stays
            /// shown while dragged beyond the note's edge.
            /// </summary>
            private bool resizing;
            private int resizePointerId = PointerId.invalidPointerId;
            private bool hovered;
            /// <summary>
            /// Cached so ApplyPaper can rebuild the fill whenever either the colour or the opacity
            /// changes.
            /// </summary>
            private int paperIndex;
            private float paperOpacity = 1f;

            public StickyNoteNode()
            {
                // No node chrome of any kind: the paper is the whole note.
                header.style.display = DisplayStyle.None;
                leftColumn.style.display = DisplayStyle.None;
                rightColumn.style.display = DisplayStyle.None;
                // The starting 220 by 140 size matches the module defaults. maxWidth is cleared so
                // SetNoteSize can make the note wider.
                style.minWidth = 120f;
                style.maxWidth = StyleKeyword.None;
                style.width = 220f;
                style.height = 140f;
                body.style.flexGrow = 1;
                body.style.paddingLeft = 10f;
                body.style.paddingRight = 10f;
                body.style.paddingTop = 8f;
                body.style.paddingBottom = 8f;
                centerColumn.style.flexGrow = 1;
                centerColumn.style.paddingLeft = 0;
                centerColumn.style.paddingRight = 0;

                // BuildChrome must run before SetupResize, because SetupResize registers callbacks
                // on the resizeGrip it returns.
                chrome = BuildChrome(out resizeGrip);
                Add(chrome);
                SetupResize();

                RegisterCallback<PointerEnterEvent>(_ =>
                {
                    hovered = true;
                    UpdateChromeVisibility();
                });
                RegisterCallback<PointerLeaveEvent>(_ =>
                {
                    hovered = false;
                    UpdateChromeVisibility();
                });

                // By this point the colour chips exist, so chip 0 is marked as selected along with
                // the default paper.
                SetPaper(0);
            }

            /// <summary>
            /// Stores the index as given but marks the chip by its normalised index. The module
            /// already passes normalised values.
            /// </summary>
            public void SetPaper(int index)
            {
                paperIndex = index;
                ApplyPaper();
                for (int i = 0; i < colorChips.Count; ++i)
                {
                    SetSelected(colorChips[i], i == StickyNoteTheme.NormalizeIndex(index));
                }
            }

            /// <summary>
            /// Chips are built in OpacitySteps order, so index i matches step i. A chip is selected
            /// only on an approximate match, so an opacity that falls between steps leaves every
            /// chip unselected. SetFontSizeSelection works the same way with FontSizeSteps.
            /// </summary>
            public void SetOpacity(float opacity)
            {
                paperOpacity = opacity;
                ApplyPaper();
                for (int i = 0; i < opacityChips.Count; ++i)
                {
                    SetSelected(opacityChips[i], Mathf.Approximately(StickyNoteTheme.OpacitySteps[i], opacity));
                }
            }

            public void SetFontSizeSelection(float fontSize)
            {
                for (int i = 0; i < fontSizeChips.Count; ++i)
                {
                    SetSelected(fontSizeChips[i], Mathf.Approximately(StickyNoteTheme.FontSizeSteps[i], fontSize));
                }
            }

            /// <summary>
            /// Each opacity chip is repainted with the current paper colour at its own step
            /// opacity, so the chips preview how the note would look.
            /// </summary>
            private void ApplyPaper()
            {
                style.backgroundColor = StickyNoteTheme.Paper(paperIndex, paperOpacity);
                for (int i = 0; i < opacityChips.Count; ++i)
                {
                    opacityChips[i].style.backgroundColor = StickyNoteTheme.Paper(paperIndex, StickyNoteTheme.OpacitySteps[i]);
                }
            }

            // Dragging the note carries along every node it fully encloses.
            protected override System.Collections.Generic.IEnumerable<Node> GetDragCompanions(PointerDownEvent evt) =>
                FindEnclosedNodes();

            // Holding Alt drags the note on its own.
            protected override bool DragsAlone(PointerDownEvent evt) => evt.altKey;

            /// <summary>
            /// Example: a note laid out at (100,100) with size 220 by 140 spans x 100 to 320 and y
            /// 100 to 240. A node at (120,130) sized 80 by 40 spans 120 to 200 and 130 to 170, so
            /// it is included. One at (300,130) with width 80 reaches x 380 and is left out. Edges
            /// may touch, partial overlaps are excluded, and only sibling Nodes with a non-null
            /// Behaviour are considered.
            /// </summary>
            public System.Collections.Generic.IReadOnlyList<Node> FindEnclosedNodes()
            {
                var found = new System.Collections.Generic.List<Node>();
                if (parent == null)
                {
                    return found;
                }
                Rect mine = layout;
                foreach (var candidate in parent.Children())
                {
                    if (candidate == this)
                    {
                        continue;
                    }
                    if (!(candidate is Node other) || other.Behaviour == null)
                    {
                        continue;
                    }
                    Rect otherRect = other.layout;
                    if (otherRect.xMin >= mine.xMin &&
                        otherRect.xMax <= mine.xMax &&
                        otherRect.yMin >= mine.yMin &&
                        otherRect.yMax <= mine.yMax)
                    {
                        found.Add(other);
                    }
                }
                return found;
            }

            /// <summary>
            /// Applies the size as given. Clamping is done by the size subscription and by the
            /// resize handler before this is called.
            /// </summary>
            public void SetNoteSize(Vector2 value)
            {
                style.width = value.x;
                style.height = value.y;
            }

            /// <summary>
            /// The chrome overlay covers the whole note, is hidden until hover, and ignores
            /// picking, so presses on its empty area reach the note while its children stay
            /// pickable. The grip is a 14 by 14 square in the bottom-right corner.
            /// </summary>
            private VisualElement BuildChrome(out VisualElement grip)
            {
                var chrome = new VisualElement
                {
                    style =
                    {
                        position = Position.Absolute,
                        left = 0f,
                        top = 0f,
                        right = 0f,
                        bottom = 0f,
                        display = DisplayStyle.None
                    },
                    pickingMode = PickingMode.Ignore
                };
                chrome.Add(BuildToolbar());

                grip = new VisualElement();
                grip.name = ResizeGripName;
                grip.style.position = Position.Absolute;
                grip.style.right = 0f;
                grip.style.bottom = 0f;
                grip.style.width = 14f;
                grip.style.height = 14f;
                grip.style.backgroundColor = StickyNoteTheme.InkMuted;
                grip.style.borderTopLeftRadius = 7f;
                grip.tooltip = Loc.T("Drag to resize");
                grip.AddToClassList("non-draggable-node-ui");
                chrome.Add(grip);
                return chrome;
            }

            /// <summary>
            /// The toolbar sits 28 units above the note's top edge. It holds three chip groups
            /// (colours, opacities, text sizes) with separators between them.
            /// </summary>
            private VisualElement BuildToolbar()
            {
                var toolbar = new VisualElement();
                toolbar.name = ToolbarName;
                toolbar.style.position = Position.Absolute;
                toolbar.style.left = 0f;
                toolbar.style.top = -28f;
                toolbar.style.paddingBottom = 4f;
                toolbar.style.flexDirection = FlexDirection.Row;
                toolbar.AddToClassList("non-draggable-node-ui");

                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.height = 24f;
                row.style.paddingLeft = 4f;
                row.style.paddingRight = 4f;
                row.style.backgroundColor = StickyNoteTheme.ToolbarBack;
                StyleRadius(row, 6f);
                toolbar.Add(row);

                for (int i = 0; i < StickyNoteTheme.Papers.Length; ++i)
                {
                    // A per-iteration copy is needed because a C# for-loop variable is shared
                    // across iterations. Without it, every lambda would see the final index.
                    int captured = i;
                    var chip = CreateStepChip(StickyNoteModule.ColorChipName, 14f, () => OnColorPicked?.Invoke(captured));
                    chip.style.backgroundColor = StickyNoteTheme.Paper(captured);
                    StyleRadius(chip, 7f);
                    colorChips.Add(chip);
                    row.Add(chip);
                }

                row.Add(CreateSeparator());

                for (int i = 0; i < StickyNoteTheme.OpacitySteps.Length; ++i)
                {
                    float captured = StickyNoteTheme.OpacitySteps[i];
                    var chip = CreateStepChip(StickyNoteModule.OpacityStepName, 14f, () => OnOpacityPicked?.Invoke(captured));
                    // The tooltip shows the step as a whole-number percentage, so a step of 0.5
                    // shows "50%".
                    chip.tooltip = $"{Loc.T("Opacity")} {Mathf.RoundToInt(captured * 100f)}%";
                    StyleRadius(chip, 2f);
                    opacityChips.Add(chip);
                    row.Add(chip);
                }

                row.Add(CreateSeparator());

                for (int i = 0; i < StickyNoteTheme.FontSizeSteps.Length; ++i)
                {
                    float captured = StickyNoteTheme.FontSizeSteps[i];
                    var chip = CreateStepChip(StickyNoteModule.FontSizeStepName, 18f, () => OnFontSizePicked?.Invoke(captured));
                    chip.tooltip = $"{Loc.T("Text size")} {captured:0}";
                    StyleRadius(chip, 3f);
                    var sample = new Label("A");
                    sample.pickingMode = PickingMode.Ignore;
                    // The sample glyph grows with the chip's position, 9, 12, 15 and so on, not
                    // with the step value. The tooltip shows the actual step, so 13 shows as "13".
                    sample.style.fontSize = (float)(9 + i * 3);
                    sample.style.color = StickyNoteTheme.ToolbarInk;
                    sample.style.unityTextAlign = TextAnchor.MiddleCenter;
                    sample.style.flexGrow = 1;
                    chip.Add(sample);
                    fontSizeChips.Add(chip);
                    row.Add(chip);
                }

                return toolbar;
            }

            /// <summary>
            /// Every chip starts unselected, and the Set methods mark the right one later. Only the
            /// primary button (0) picks. StopPropagation keeps the press from reaching the note's
            /// own pointer handlers.
            /// </summary>
            private VisualElement CreateStepChip(string name, float size, System.Action onPicked)
            {
                var chip = new VisualElement
                {
                    name = name,
                    style =
                    {
                        width = size,
                        height = size,
                        marginLeft = 2f,
                        marginRight = 2f,
                        borderTopWidth = 2f,
                        borderBottomWidth = 2f,
                        borderLeftWidth = 2f,
                        borderRightWidth = 2f
                    }
                };
                SetSelected(chip, false);
                chip.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button != 0)
                    {
                        return;
                    }
                    onPicked();
                    evt.StopPropagation();
                });
                return chip;
            }

            private static VisualElement CreateSeparator()
            {
                return new VisualElement
                {
                    pickingMode = PickingMode.Ignore,
                    style =
                    {
                        width = 1f,
                        height = 16f,
                        marginLeft = 4f,
                        marginRight = 4f,
                        backgroundColor = StickyNoteTheme.ToolbarSeparator
                    }
                };
            }

            /// <summary>
            /// CreateStepChip gives every chip a 2-unit border on all sides; selection only changes
            /// that border's colour.
            /// </summary>
            private static void SetSelected(VisualElement chip, bool selected)
            {
                Color border = selected ? StickyNoteTheme.StepSelected : StickyNoteTheme.StepIdle;
                chip.style.borderTopColor = border;
                chip.style.borderBottomColor = border;
                chip.style.borderLeftColor = border;
                chip.style.borderRightColor = border;
            }

            private static void StyleRadius(VisualElement element, float radius)
            {
                element.style.borderTopLeftRadius = radius;
                element.style.borderTopRightRadius = radius;
                element.style.borderBottomLeftRadius = radius;
                element.style.borderBottomRightRadius = radius;
            }

            /// <summary>
            /// A primary-button press on the grip captures the pointer. Each move reports a new
            /// size, the pointer-up releases the capture, and losing the capture or cancelling also
            /// clears the state so resizing cannot stay stuck.
            /// </summary>
            private void SetupResize()
            {
                resizeGrip.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button != 0 || resizing)
                    {
                        return;
                    }
                    resizing = true;
                    resizePointerId = evt.pointerId;
                    PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
                    UpdateChromeVisibility();
                    evt.StopPropagation();
                });

                resizeGrip.RegisterCallback<PointerMoveEvent>(evt =>
                {
                    if (!resizing || evt.pointerId != resizePointerId)
                    {
                        return;
                    }
                    // The pointer is converted into the note's own coordinates, measured from its
                    // top-left corner, so the local point is the wanted size. A pointer at local
                    // (300,180) requests 300 by 180 before clamping.
                    Vector2 local = this.WorldToLocal(evt.position);
                    OnResized?.Invoke(StickyNoteTheme.ClampSize(local));
                    evt.StopPropagation();
                });

                resizeGrip.RegisterCallback<PointerUpEvent>(evt =>
                {
                    if (!resizing || evt.pointerId != resizePointerId)
                    {
                        return;
                    }
                    if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
                    {
                        PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
                    }
                    ClearResizeState();
                    evt.StopPropagation();
                });

                // The capture was lost some other way, so the state is cleared without releasing.
                resizeGrip.RegisterCallback<PointerCaptureOutEvent>(evt =>
                {
                    if (evt.pointerId != resizePointerId)
                    {
                        return;
                    }
                    ClearResizeState();
                });

                resizeGrip.RegisterCallback<PointerCancelEvent>(evt =>
                {
                    if (evt.pointerId != resizePointerId)
                    {
                        return;
                    }
                    if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
                    {
                        PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
                    }
                    ClearResizeState();
                });
            }

            private void ClearResizeState()
            {
                resizing = false;
                resizePointerId = PointerId.invalidPointerId;
                UpdateChromeVisibility();
            }

            /// <summary>
            /// The chrome is shown while the pointer is over the note or a resize is in progress,
            /// and hidden otherwise.
            /// </summary>
            private void UpdateChromeVisibility()
            {
                chrome.style.display = (hovered || resizing) ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }
}
