/*
 * Counts incoming triggers and emits one output trigger each time the count reaches the divide
 * value, then starts counting again. The Reset trigger zeroes the count without emitting anything.
 * The divide value is clamped to 1–16 and held in a reactive property. That property is linked
 * both ways with the Divide port, loaded from module data and written back on save. Only the
 * divide value is saved; the running counter is not.
 */
using System;
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UObject = UnityEngine.Object;
using UnityUI = UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "Trigger Divide", "Pass 1 of every N triggers", 17, "TriggerDivide")]
    public class TriggerDivideModule : Module
    {
        private const int MinDivide = 1;
        private const int MaxDivide = 16;
        private const int DefaultDivide = 2;

        [InputPort("In", "In", 0)]
        public TriggerInput inTrigger = new TriggerInput(isActive: true);

        [InputPort("Divide", "Divide", 1)]
        public IntInput divideInput = new IntInput(isActive: true);

        [InputPort("Reset", "Reset", 2)]
        public TriggerInput resetTrigger = new TriggerInput(isActive: true);

        [OutputPort("Out", "Out", 0)]
        public TriggerOutput outTrigger = new TriggerOutput();

        [Serializable]
        public class TriggerDivideModuleData : PolymorphicModuleData
        {
            public int divide = DefaultDivide;
        }

        [SerializeField] private TriggerDivideModuleData divideData;
        public readonly ReactiveProperty<int> currentDivide = new ReactiveProperty<int>(DefaultDivide);

        /// <summary>
        /// Triggers received since the last output; the code keeps it between 0 and divide−1, and
        /// the status label shows it.
        /// </summary>
        private int counter;
        private int fireCount;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            divideData = new TriggerDivideModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return divideData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (TryCast(baseData, rawJson, out TriggerDivideModuleData loaded))
            {
                divideData = loaded;
                moduleData = divideData;
                ApplyDataToWrappers();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            currentDivide.Subscribe(value =>
            {
                int clamped = Mathf.Clamp(value, MinDivide, MaxDivide);
                if (clamped != value)
                {
                    // Reassigning re-enters this callback with the in-range value, which is then
                    // synced to the port.
                    currentDivide.Value = clamped;
                    return;
                }

                if (divideInput.Value != clamped) divideInput.Value = clamped;
                // Lowering the divide value below the current count resets the count. Example:
                // counter 5 with divide changed to 3 becomes 0, so the label never shows "5 / 3".
                if (counter >= clamped) counter = 0;
            }).AddTo(this);

            divideInput.OnIntChanged.Subscribe(value => currentDivide.Value = value).AddTo(this);

            inTrigger.OnTriggerChanged.Subscribe(_ =>
            {
                counter++;
                // Example with divide 3: the first and second triggers return here, and the third
                // fires and resets the count. With divide 1, every trigger passes.
                if (counter < Mathf.Clamp(currentDivide.Value, MinDivide, MaxDivide)) return;

                counter = 0;
                fireCount++;
                outTrigger.OnNext();
            }).AddTo(this);

            resetTrigger.OnTriggerChanged.Subscribe(_ => counter = 0).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (divideData == null) return;

            currentDivide.Value = Mathf.Clamp(divideData.divide, MinDivide, MaxDivide);
        }

        public override void InitCustomUI()
        {
            var ui = new UnityUI.VisualElement();

            var divideField = ModuleUIHelper.CreateIntField(currentDivide, this);
            divideField.label = "Divide";
            divideField.AddToClassList("non-draggable-node-ui");
            ui.Add(divideField);
            RegisterMidiControl("divide", v =>
            {
                // The MIDI value maps across 1–16. Example: v 0.5 gives 8.5, which rounds to even,
                // giving 8.
                currentDivide.Value = Mathf.RoundToInt(Mathf.Lerp(MinDivide, MaxDivide, v));
            }, divideField);

            ui.Add(new TriggerStatusLabel(
                () => $"{counter} / {Mathf.Clamp(currentDivide.Value, MinDivide, MaxDivide)}",
                () => fireCount));

            GeneratedNode.AddContent(ui);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            divideData = (TriggerDivideModuleData)md;
            // Clamped on save so out-of-range data is never written.
            divideData.divide = Mathf.Clamp(currentDivide.Value, MinDivide, MaxDivide);
            return divideData;
        }

        protected override void OnModuleDestroy()
        {
            inTrigger.Dispose();
            divideInput.Dispose();
            resetTrigger.Dispose();
        }
    }
}
