/*
 * A graph node that holds an editable list of strings and outputs the entry picked by an integer
 * index, wrapping the index around the list length so that any value, negative ones included,
 * lands on an entry. The index and the list live in a serializable data object. Loading copies the
 * stored index into the input port, and saving copies the port's current value back. Changes to
 * the index, to an entry's text, or to the list's length each go through Publish, which sends the
 * chosen string to the output and updates the header label.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Variable", "StringArray", "Pick string by Index (wraps)", 12, "StringArray")]
    public class StringArrayModule : Module
    {
        [SerializeField] private StringArrayModuleData data;

        [InputPort("Index", "Index")]
        public IntInput indexInput = new IntInput(true);

        [OutputPort("Out", "Value")]
        public StringOutput output = new StringOutput();

        private VisualElement rowsContainer;
        private Label headerLabel;

        [Serializable]
        public class StringArrayModuleData : PolymorphicModuleData
        {
            public int index;
            public List<string> values = new List<string>();
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new StringArrayModuleData { moduleType = ModuleType.Normal, moduleID = id };
            // New nodes start with two empty entries, so the index wraps between 0 and 1 until
            // more entries are added.
            data.values = new List<string> { "", "" };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<StringArrayModuleData>(baseData, rawJson, out var d))
            {
                data = d;
                // Stored data without a values list gets an empty one, which WrappedIndex then
                // reports as -1.
                if (data.values == null) data.values = new List<string>();
                moduleData = data;
                indexInput.Value = data.index;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            indexInput.OnIntChanged.Subscribe(_ => Publish()).AddTo(this);
            indexInput.Value = data.index;
            Publish();
        }

        private int WrappedIndex()
        {
            int count = data.values.Count;
            // -1 marks an empty list, and Publish turns it into an empty string output.
            if (count == 0) return -1;
            // C# % keeps the sign of the dividend, so a negative index gives a negative remainder
            // and adding count maps it into range. For example, index -1 with 3 entries gives -1 %
            // 3 = -1, which becomes 2, and index 7 gives 1.
            int i = indexInput.Value % count;
            if (i < 0) i += count;
            return i;
        }

        private void Publish()
        {
            int i = WrappedIndex();
            if (i < 0)
            {
                output.OnNext("");
                // headerLabel stays null until InitCustomUI runs, so Publish can be called before
                // the UI exists and only the output is updated.
                if (headerLabel != null) headerLabel.text = "(empty)";
                return;
            }
            output.OnNext(data.values[i] ?? "");
            if (headerLabel != null) headerLabel.text = $"[{i}]";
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
                data.values.Add("");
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
                // A C# for-loop variable is shared across iterations, so each closure needs its
                // own copy. Otherwise every row's callbacks would see the final value of i.
                int idx = i;
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;

                var idxLabel = new Label(idx.ToString());
                idxLabel.style.width = 16;
                idxLabel.style.fontSize = 9;
                row.Add(idxLabel);

                var field = new TextField { value = data.values[idx] ?? "" };
                field.style.flexGrow = 1;
                field.RegisterValueChangedCallback(evt =>
                {
                    // A callback from a row whose entry has since been removed is ignored rather
                    // than indexing past the end.
                    if (idx < data.values.Count)
                    {
                        data.values[idx] = evt.newValue;
                        Publish();
                    }
                });
                row.Add(field);

                var removeBtn = new Button(() =>
                {
                    if (idx < data.values.Count)
                    {
                        // Removing an entry shifts the later entries down, so the rows are rebuilt
                        // to renumber their labels and recapture their indices.
                        data.values.RemoveAt(idx);
                        RebuildRows();
                        Publish();
                    }
                })
                { text = "-" };
                removeBtn.style.width = 20;
                row.Add(removeBtn);

                rowsContainer.Add(row);
            }
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (StringArrayModuleData)md;
            // The live input value is written into the data here, so the index that was in use is
            // restored on the next load.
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
