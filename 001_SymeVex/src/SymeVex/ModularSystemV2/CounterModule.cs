/*
 * Counts pulses on a trigger port within a range set by min and max, and publishes the count on an
 * integer output. The four reactive properties hold the live state; the serialized data object is
 * read into them when created or loaded and is filled from them only when saved. Port inputs, the
 * node's editor fields and the control panel all write those properties, and every count step or
 * typed count goes through ClampOrLoop so the count lands inside the range. SetupEvent reads
 * counterModuleData at its end, so the data must be created or loaded first.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using Cysharp.Threading.Tasks;
using UniRx;
using NodeCategoryAttribute = SymeVex.UIToolkit.NodeCategoryAttribute;
using InputPortAttribute = SymeVex.UIToolkit.InputPortAttribute;
using OutputPortAttribute = SymeVex.UIToolkit.OutputPortAttribute;
using TriggerInput = SymeVex.UIToolkit.TriggerInput;
using IntInput = SymeVex.UIToolkit.IntInput;
using IntOutput = SymeVex.UIToolkit.IntOutput;
using BoolInput = SymeVex.UIToolkit.BoolInput;
using SynapseToggle = SymeVex.UIToolkit.SynapseToggle;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation", "Counter", "Counter", 0, "Counter")]
    public class CounterModule : Module
    {
        /// <summary>
        /// Serialized form of the counter; its defaults match the initial values of the reactive
        /// properties below.
        /// </summary>
        [Serializable]
        public class CounterModuleData : PolymorphicModuleData
        {
            public int currentCount = 0;
            public int minValue = 0;
            public int maxValue = 100;
            public bool loop = true;
        }
        [SerializeField]
        CounterModuleData counterModuleData;

        [InputPort("Count", "Count Trigger", 0)]
        public TriggerInput countTrigger = new TriggerInput(true);
        [InputPort("Reset", "Reset Trigger", 1)] 
        public TriggerInput resetTrigger = new TriggerInput(true);
        [InputPort("Min", "Min Value", 2)]
        public IntInput minValueInput = new IntInput(false);
        [InputPort("Max", "Max Value", 3)]
        public IntInput maxValueInput = new IntInput(false);
        [InputPort("Loop", "Loop", 4)]
        public BoolInput loopInput = new BoolInput(false);

        [OutputPort("Out", "Count Output", 0)]
        public IntOutput countOutput = new IntOutput();

        /// <summary>
        /// Live state shared by ports, editor fields and control UI; a UniRx ReactiveProperty only
        /// notifies when the new value differs, which keeps the two-way UI bindings below from
        /// echoing back and forth.
        /// </summary>
        public ReactiveProperty<int> currentCount = new ReactiveProperty<int>(0);
        public ReactiveProperty<int> minValue = new ReactiveProperty<int>(0);
        public ReactiveProperty<int> maxValue = new ReactiveProperty<int>(100);
        public ReactiveProperty<bool> loop = new ReactiveProperty<bool>(true);

        /// <summary>
        /// Builds default data for a new node and copies it into the reactive properties, so state
        /// and data agree before SetupEvent runs.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            counterModuleData = new CounterModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                currentCount = 0,
                minValue = 0,
                maxValue = 100,
                loop = true
            };
            currentCount.Value = counterModuleData.currentCount;
            minValue.Value = counterModuleData.minValue;
            maxValue.Value = counterModuleData.maxValue;
            loop.Value = counterModuleData.loop;
            return counterModuleData;
        }

        /// <summary>
        /// Returns false and leaves the live state untouched when the stored data is not a
        /// CounterModuleData; on success the loaded values replace the live ones and the base
        /// moduleData refers to the same object.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out CounterModuleData data))
            {
                counterModuleData = data;
                currentCount.Value = counterModuleData.currentCount;
                minValue.Value = counterModuleData.minValue;
                maxValue.Value = counterModuleData.maxValue;
                loop.Value = counterModuleData.loop;
                moduleData = counterModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Subscribing emits the current value at once, so the output carries a count as soon
            // as events are set up.
            currentCount.Subscribe(value => { countOutput.OnNext(value); }).AddTo(this);

            // Port changes to min, max or loop do not move the count; a count left outside the new
            // range is only corrected by the next pulse or typed count.
            minValueInput.OnIntChanged.Subscribe(value => { minValue.Value = value; }).AddTo(this);
            maxValueInput.OnIntChanged.Subscribe(value => { maxValue.Value = value; }).AddTo(this);
            loopInput.OnBoolChanged.Subscribe(value => { loop.Value = value; }).AddTo(this);

            countTrigger.OnTriggerChanged.Subscribe(_ =>
                {
                    // Direction follows the range: with min 5 and max 2 the count steps down, and
                    // with equal bounds it does not step, though ClampOrLoop still pulls it onto
                    // that single value.
                    if (maxValue.Value > minValue.Value)
                        currentCount.Value++;
                    else if (maxValue.Value < minValue.Value)
                        currentCount.Value--;
                    // Without looping the count is clamped and stays at the limit.
                    ClampOrLoop();
                })
            .AddTo(this);
            // Reset skips ClampOrLoop because min is always one of the range's bounds.
            resetTrigger.OnTriggerChanged.Subscribe(_ => { currentCount.Value = minValue.Value; }).AddTo(this);

            // Forced notifies reach every subscriber even when the value is unchanged, so the
            // output port sends the restored count after loading.
            currentCount.SetValueAndForceNotify(counterModuleData.currentCount);
            minValue.SetValueAndForceNotify(counterModuleData.minValue);
            maxValue.SetValueAndForceNotify(counterModuleData.maxValue);
            loop.SetValueAndForceNotify(counterModuleData.loop);
        }

        private void ClampOrLoop()
        {
            // Only out-of-range values are touched. When looping, past max wraps to min and below
            // min wraps to max, so with min 0, max 3 and loop on, 3 steps to 4 and then back to 0.
            // Otherwise the count is clamped to the range.
            bool ascending = maxValue.Value >= minValue.Value;
            // Bounds come from Math.Max and Math.Min so a reversed range works: with min 5, max 2
            // and loop on, a count of 1 is below 2, ascending is false, and it wraps to min 5, the
            // top of that downward run.
            if (currentCount.Value > Math.Max(minValue.Value, maxValue.Value))
            {
                if (loop.Value)
                    currentCount.Value = ascending ? minValue.Value : maxValue.Value;
                else
                    currentCount.Value = Math.Max(minValue.Value, maxValue.Value);
            }
            else if (currentCount.Value < Math.Min(minValue.Value, maxValue.Value))
            {
                if (loop.Value)
                    currentCount.Value = ascending ? maxValue.Value : minValue.Value;
                else
                    currentCount.Value = Math.Min(minValue.Value, maxValue.Value);
            }
        }

        /// <summary>
        /// Builds the node's editor fields, each bound both ways to a reactive property.
        /// </summary>
        public override void InitCustomUI()
        {
            VisualElement fieldsContainer = new VisualElement();
            fieldsContainer.style.flexDirection = FlexDirection.Column;
            fieldsContainer.AddToClassList("non-draggable-node-ui");

            // The second argument is the field's maximum text length.
            IntegerField countField = new IntegerField("Count", 1000);
            countField.value = currentCount.Value;
            // A typed value goes through the same wrap rule as a pulse, so with loop on and min 0,
            // max 100, typing 150 becomes 0. With loop off it becomes 100.
            countField.RegisterValueChangedCallback(evt =>
            {
                currentCount.Value = evt.newValue;
                ClampOrLoop();
            });
            // SetValueWithoutNotify keeps a value arriving from elsewhere from re-entering the
            // callback above and running ClampOrLoop again.
            currentCount.Subscribe(value => { countField.SetValueWithoutNotify(value); }).AddTo(this);
            fieldsContainer.Add(countField);

            IntegerField minField = new IntegerField("Min", 1000);
            minField.value = minValue.Value;
            // Typed min and max are stored as given, without reordering the bounds or clamping the
            // count.
            minField.RegisterValueChangedCallback(evt => { minValue.Value = evt.newValue; });
            minValue.Subscribe(value => { minField.SetValueWithoutNotify(value); }).AddTo(this);
            fieldsContainer.Add(minField);

            IntegerField maxField = new IntegerField("Max", 1000);
            maxField.value = maxValue.Value;
            maxField.RegisterValueChangedCallback(evt => { maxValue.Value = evt.newValue; });
            maxValue.Subscribe(value => { maxField.SetValueWithoutNotify(value); }).AddTo(this);
            fieldsContainer.Add(maxField);

            VisualElement loopRow = new VisualElement();
            loopRow.style.flexDirection = FlexDirection.Row;
            loopRow.style.alignItems = Align.Center;
            loopRow.style.marginTop = 4;
            Label loopLabel = new Label("Loop");
            loopLabel.style.width = 50;
            loopRow.Add(loopLabel);
            SynapseToggle loopToggle = new SynapseToggle();
            loopToggle.BorderColor = Color.white;
            loopToggle.OnColor = Color.white;
            loopToggle.Value = loop.Value;
            loopToggle.OnValueChanged.Subscribe(value => { loop.Value = value; }).AddTo(this);
            loop.Subscribe(value => { loopToggle.Value = value; }).AddTo(this);
            loopRow.Add(loopToggle);
            fieldsContainer.Add(loopRow);

            GeneratedNode.AddContent(fieldsContainer);
        }
        /// <summary>
        /// Writes the live values into the object passed in, which then becomes counterModuleData;
        /// md must be a CounterModuleData, as the cast throws InvalidCastException otherwise.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            counterModuleData = (CounterModuleData)md;
            counterModuleData.currentCount = currentCount.Value;
            counterModuleData.minValue = minValue.Value;
            counterModuleData.maxValue = maxValue.Value;
            counterModuleData.loop = loop.Value;
            md = counterModuleData;
            return md;
        }

        /// <summary>
        /// Runtime panel with a live count label plus Reset and Count buttons that repeat what the
        /// reset and count triggers do, without going through the ports.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            VisualElement root = new VisualElement();
            Label countLabel = new Label();
            currentCount.Subscribe(value => { countLabel.text = $"Count: {value}"; }).AddTo(this);
            root.Add(countLabel);
            Button resetButton = new Button(() => { currentCount.Value = minValue.Value; });
            resetButton.text = "Reset";
            root.Add(resetButton);
            Button countButton = new Button(() =>
            {
                if (maxValue.Value > minValue.Value)
                    currentCount.Value++;
                else if (maxValue.Value < minValue.Value)
                    currentCount.Value--;
                ClampOrLoop();
            });
            countButton.text = "Count";
            root.Add(countButton);
            return root;
        }
    }
}
