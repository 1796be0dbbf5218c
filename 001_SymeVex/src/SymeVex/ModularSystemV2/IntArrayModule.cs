/*
 * Keeps an editable list of ints and outputs the element chosen by the Index input, wrapping the
 * index into the list. Index changes drive Publish, which sends the chosen value out and updates
 * the header label. The UI shows one editable row per value plus an add button, and each edit goes
 * into data.values before rows are rebuilt and the value republished.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Variable", "IntArray", "Pick int by Index (wraps)", 10, "IntArray", false, null)]
    public class IntArrayModule : Module
    {
        [SerializeField] private IntArrayModuleData data;

        [InputPort("Index", "Index", 0)] public IntInput indexInput = new IntInput(true);
        [OutputPort("Out", "Value", 0)] public IntOutput output = new IntOutput();

        private VisualElement rowsContainer;
        private Label headerLabel;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new IntArrayModuleData { moduleType = ModuleType.Normal, moduleID = id };
            // Fresh modules hold the two values 0 and 1.
            data.values = new List<int> { 0, 1 };
            return data;
        }
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<IntArrayModuleData>(baseData, rawJson, out var loaded))
            {
                data = loaded;
                // A loaded record without a list gets an empty one, so later Count and indexing
                // calls stay valid.
                if (data.values == null) data.values = new List<int>();
                moduleData = data;
                // Puts the saved index back on the input before setup publishes.
                indexInput.Value = data.index;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            indexInput.OnIntChanged.Subscribe(_ => Publish()).AddTo(this);
            indexInput.Value = data.index;
            // Explicit call so setup always emits a value, whether or not setting the index raised
            // a change.
            Publish();
        }

        /// <summary>
        /// Wraps the index into 0..n-1: with 4 values, index 9 gives 1 and index -3 gives -3 + 4 =
        /// 1. An empty list yields -1.
        /// </summary>
        private int WrappedIndex()
        {
            var n = data.values.Count;
            if (n == 0) return -1;
            var i = indexInput.Value % n;
            if (i < 0) i += n;
            return i;
        }

        private void Publish()
        {
            var i = WrappedIndex();
            // An empty list sends 0; the header is written only once InitCustomUI has created it.
            if (i < 0) { output.OnNext(0); if (headerLabel != null) headerLabel.text = "(empty)"; return; }
            output.OnNext(data.values[i]);
            if (headerLabel != null) headerLabel.text = $"[{i}] = {data.values[i]}";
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
            // Must follow the creation of rowsContainer, because RebuildRows does nothing while it
            // is null.
            RebuildRows();

            var addBtn = new Button(() => { data.values.Add(0); RebuildRows(); Publish(); }) { text = "+ Add" };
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
                // Captured copy so each row's handlers address their own slot.
                int idx = i;
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;

                var label = new Label(idx.ToString()); label.style.width = 16; label.style.fontSize = 9;
                row.Add(label);

                var f = new IntegerField { value = data.values[idx] };
                f.style.flexGrow = 1f;
                // Ignores an edit from a row whose slot is now past the end of the list.
                f.RegisterValueChangedCallback(evt => { if (idx < data.values.Count) { data.values[idx] = evt.newValue; Publish(); } });
                row.Add(f);

                // Removal shifts later values down, so rows are rebuilt to renumber labels and
                // rebind handlers.
                var btn = new Button(() => { if (idx < data.values.Count) { data.values.RemoveAt(idx); RebuildRows(); Publish(); } }) { text = "-" };
                btn.style.width = 20;
                row.Add(btn);

                rowsContainer.Add(row);
            }
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (IntArrayModuleData)md;
            // Stores the current input index; the values are not copied here.
            data.index = indexInput.Value;
            return data;
        }

        /// <summary>
        /// Redraws rows from data and re-emits the selected value.
        /// </summary>
        public override void RefreshFromData() { RebuildRows(); Publish(); }

        [Serializable]
        public class IntArrayModuleData : PolymorphicModuleData
        {
            public int index;
            public List<int> values = new List<int>();
        }
    }
}
