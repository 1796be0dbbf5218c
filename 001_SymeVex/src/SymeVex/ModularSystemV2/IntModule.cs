/*
 * Holds one integer and emits it on the Out port. The value lives in a reactive property that is
 * fed by the In port and by the node and control panel fields, and every change to it is forwarded
 * to Out. A trigger pulse sends the current value again even when it has not changed. The value is
 * written to the module data when saving and restored on load.
 */
#pragma warning disable CS0649
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Node that holds an int value and outputs it on change or on trigger
    /// </summary>
    [NodeCategory("Variable", "Int", "int", 0, "int")]
    public class IntModule : Module
    {
        #region Port

        [InputPort("In", "In", 0)]
        public IntInput inputA = new IntInput(false);

        [InputPort("Trigger", "Trigger", 0)]
        public TriggerInput triggerA = new TriggerInput(true);

        [OutputPort("Out", "Out", 0)]
        public IntOutput output = new IntOutput();

        public ReactiveProperty<int> currentValue = new ReactiveProperty<int>();

        #endregion

        #region Data

        [System.Serializable]
        public class IntModuleData : PolymorphicModuleData
        {
            public int value;
        }

        [SerializeField]
        private IntModuleData intModuleData;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            intModuleData = new IntModuleData();
            intModuleData.moduleType = ModuleType.Normal;
            intModuleData.moduleID = id;
            return intModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out IntModuleData md))
            {
                intModuleData = md;
                currentValue.Value = intModuleData.value;
                moduleData = intModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Subscribing emits the current value at once, so Out gets the stored value during
            // setup. After that only real changes pass, because ReactiveProperty drops repeats: 7
            // arriving on In while 7 is held sends nothing.
            currentValue
                .Subscribe(value =>
                {
                    output.OnNext(value);
                }).AddTo(this);

            inputA.OnIntChanged.Subscribe(value =>
            {
                currentValue.Value = value;
            }).AddTo(this);

            // The trigger path skips that repeat filter. While 7 is held, each pulse sends 7
            // again.
            triggerA.OnTriggerChanged.Subscribe(_ =>
            {
                output.OnNext(currentValue.Value);

            }).AddTo(this);
        }


        #endregion
        public override void InitCustomUI()
        {
            var field = ModuleUIHelper.CreateIntField(currentValue, this);
            GeneratedNode.AddContent(field);
        }

        /// <summary>
        /// Copies the live value into the data object passed in. md must be an IntModuleData, or
        /// the cast throws.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            intModuleData = (IntModuleData)md;
            intModuleData.value = currentValue.Value;
            md = intModuleData;
            return md;
        }

        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement();
            var label = new Label("Int");
            root.Add(label);
            var toggle = new IntegerField
            {
                value = currentValue.Value
            };
            toggle.RegisterValueChangedCallback(evt =>
            {
                currentValue.Value = evt.newValue;
            });
            root.Add(toggle);
            return root;
        }
    }
}
