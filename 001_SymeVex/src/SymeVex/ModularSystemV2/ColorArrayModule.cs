/*
 * Node that outputs one color picked from an editable list, chosen by an integer index input that
 * wraps around the list length. Publish is the single path to the output: it is run whenever the
 * index changes, the list is edited, the UI is built or data is refreshed. The list lives in
 * data.values, so edits made in the UI are saved directly, while the index is saved from the
 * input's current value. RebuildRows recreates every row after a structural change so that each
 * row's captured index stays correct.
 */
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using Cysharp.Threading.Tasks;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Color", "ColorArray", "Pick color by Index (wraps)", 13, "ColorArray")]
    public class ColorArrayModule : Module
    {
        [Serializable]
        public class ColorArrayModuleData : PolymorphicModuleData
        {
            public int index;
            /// <summary>
            /// Stored inline in the module data, so edits to this list are part of what gets saved.
            /// </summary>
            public System.Collections.Generic.List<Color> values = new System.Collections.Generic.List<Color>();
        }

        [SerializeField] private ColorArrayModuleData data;

        [InputPort("Index", "Index")]
        public IntInput indexInput = new IntInput(true);

        [OutputPort("Out", "Color")]
        public ColorOutput output = new ColorOutput();

        /// <summary>
        /// Both stay null until InitCustomUI runs; RebuildRows and Publish check for that and skip
        /// UI work until then.
        /// </summary>
        private VisualElement rowsContainer;
        private Label headerLabel;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ColorArrayModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            // A new node starts with two colors, white and black.
            data.values = new System.Collections.Generic.List<Color> { Color.white, Color.black };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if(PolymorphicModuleData.TryCast(baseData, rawJson, out ColorArrayModuleData casted))
            {
                data = casted;
                // A missing list is replaced with an empty one, so Count and indexing in
                // WrappedIndex and RebuildRows stay valid.
                if (data.values == null)
                {
                    data.values = new System.Collections.Generic.List<Color>();
                }
                moduleData = data;
                indexInput.Value = data.index;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            indexInput.OnIntChanged.Subscribe(_ => Publish()).AddTo(this);

            // Publish is also called directly, so the output is set without relying on a change
            // notification from assigning the value.
            indexInput.Value = data.index;
            Publish();
        }

        /// <summary>
        /// Returns the index reduced into the range 0 to Count-1, or -1 when the list is empty. C#
        /// % keeps the sign of the left operand, hence the fix-up. With 3 colors, index 7 gives 1
        /// and index -1 gives -1 plus 3, which is 2.
        /// </summary>
        private int WrappedIndex()
        {
            int size = data.values.Count;
            if (size == 0) return -1;
            int i = indexInput.Value % size;
            if (i < 0) i += size;
            return i;
        }

        private void Publish()
        {
            int wrapped = WrappedIndex();
            // An empty list emits Color.clear and shows "(empty)" in place of an index.
            if (wrapped >= 0)
            {
                output.OnNext(data.values[wrapped]);
                if (headerLabel != null)
                    headerLabel.text = $"[{wrapped}]";
            }
            else
            {
                output.OnNext(Color.clear);
                if (headerLabel != null)
                    headerLabel.text = "(empty)";
            }
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            headerLabel = new Label();
            headerLabel.style.fontSize = 10;
            container.Add(headerLabel);

            rowsContainer = new VisualElement();
            container.Add(rowsContainer);
            RebuildRows();

            var addBtn = new Button(() =>
            {
                data.values.Add(Color.white);
                RebuildRows();
                Publish();
            })
            { text = "+ Add" };
            container.Add(addBtn);

            GeneratedNode.AddContent(container);
            Publish();
        }

        private void RebuildRows()
        {
            if (rowsContainer == null) return;
            rowsContainer.Clear();

            for (int i = 0; i < data.values.Count; i++)
            {
                // Copied per iteration so each row's closures capture their own index and not the
                // shared loop variable.
                int idx = i;

                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Column;
                row.style.marginBottom = 2;

                var topRow = new VisualElement();
                topRow.style.flexDirection = FlexDirection.Row;
                topRow.style.alignItems = Align.Center;

                var indexLabel = new Label(idx.ToString());
                indexLabel.style.width = 16;
                indexLabel.style.fontSize = 9;
                topRow.Add(indexLabel);

                var preview = new VisualElement();
                preview.style.flexGrow = 1;
                preview.style.height = 18;
                preview.style.backgroundColor = data.values[idx];
                preview.style.borderTopLeftRadius = 3;
                preview.style.borderTopRightRadius = 3;
                preview.style.borderBottomLeftRadius = 3;
                preview.style.borderBottomRightRadius = 3;
                preview.AddToClassList("non-draggable-node-ui");
                topRow.Add(preview);

                var removeBtn = new Button(() =>
                {
                    // Guards against an index that is no longer in the list; after any removal the
                    // rows are rebuilt, which renumbers them.
                    if (idx < data.values.Count)
                    {
                        data.values.RemoveAt(idx);
                        RebuildRows();
                        Publish();
                    }
                })
                { text = "-" };
                removeBtn.style.width = 20;
                topRow.Add(removeBtn);

                row.Add(topRow);

                var picker = new SynapseColorPicker();
                // The picker starts hidden; clicking the preview swatch toggles it.
                picker.style.display = DisplayStyle.None;
                picker.style.width = 200;
                picker.style.marginTop = 2;
                picker.SliderMode = ColorSliderMode.HSV;
                picker.ShowModeDropdown = false;
                picker.ShowAlpha = true;
                picker.Value = data.values[idx];
                picker.AddToClassList("non-draggable-node-ui");
                picker.OnColorChanged.Subscribe(c =>
                {
                    if (idx < data.values.Count)
                    {
                        // Writes into the list and updates the swatch in place, without a full
                        // rebuild, so the open picker keeps its state while it is dragged.
                        data.values[idx] = c;
                        preview.style.backgroundColor = c;
                        Publish();
                    }
                }).AddTo(this);
                row.Add(picker);

                bool open = false;
                preview.RegisterCallback<ClickEvent>(evt =>
                {
                    open = !open;
                    picker.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
                    // Stops the click at the swatch so parent elements do not also handle it.
                    evt.StopPropagation();
                });

                rowsContainer.Add(row);
            }
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (ColorArrayModuleData)md;
            // Only the index needs copying here, since the colors already live in data.values.
            data.index = indexInput.Value;
            return data;
        }

        public override void RefreshFromData()
        {
            RebuildRows();
            Publish();
        }
    }
}
