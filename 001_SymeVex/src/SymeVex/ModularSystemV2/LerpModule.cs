/*
 * Linearly interpolates between two floats for a graph node and pushes the result to its output
 * port. Three reactive properties hold A, B and T; they are loaded from saved data, copied into
 * the input ports during event setup and shown as text fields. Any change to a port, a property or
 * the trigger recomputes and emits the output, and saving writes the current values back.
 */
using System;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math", "Lerp", "lerp", 0, "lerp")]
    public class LerpModule : Module
    {
        [Serializable]
        public class LerpModuleData : PolymorphicModuleData
        {
            public float a;
            public float b;
            public float t;
        }

        [SerializeField] private LerpModuleData lerpModuleData;

        [InputPort("A", "A")] public FloatInput inputA = new FloatInput(true);
        [InputPort("B", "B")] public FloatInput inputB = new FloatInput(true);
        [InputPort("T", "T")] public FloatInput inputT = new FloatInput(true);
        [InputPort("Trigger", "Trigger")] public TriggerInput triggerInput = new TriggerInput(true);
        
        [OutputPort("Out", "Out")] public FloatOutput output = new FloatOutput();

        /// <summary>
        /// Defaults 0, 1 and 0.5 match the values OnInitializeDerivedModuleData writes, so a new
        /// node outputs 0.5.
        /// </summary>
        public ReactiveProperty<float> valueA = new ReactiveProperty<float>(0f);
        public ReactiveProperty<float> valueB = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> valueT = new ReactiveProperty<float>(0.5f);

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            lerpModuleData = new LerpModuleData();
            lerpModuleData.moduleType = ModuleType.Normal;
            lerpModuleData.moduleID = id;
            lerpModuleData.a = 0f;
            lerpModuleData.b = 1f;
            lerpModuleData.t = 0.5f;
            return lerpModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out LerpModuleData lm))
            {
                lerpModuleData = lm;
                valueA.Value = lerpModuleData.a;
                valueB.Value = lerpModuleData.b;
                valueT.Value = lerpModuleData.t;
                // Points the base data at the cast instance so later saves reuse this object.
                moduleData = lerpModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Seeds the ports before subscribing, so this copy does not reach the handlers below.
            inputA.Value = valueA.Value;
            inputB.Value = valueB.Value;
            inputT.Value = valueT.Value;

            // Writing a new value into the property also fires its own subscription, so one port
            // change can emit output twice.
            inputA.OnFloatChanged.Subscribe(value => { valueA.Value = value; CalculateAndOutput(); }).AddTo(this);
            inputB.OnFloatChanged.Subscribe(value => { valueB.Value = value; CalculateAndOutput(); }).AddTo(this);
            inputT.OnFloatChanged.Subscribe(value => { valueT.Value = value; CalculateAndOutput(); }).AddTo(this);
            triggerInput.OnTriggerChanged.Subscribe(_ => CalculateAndOutput()).AddTo(this);

            // A ReactiveProperty pushes its current value on subscribe, so setup emits output at
            // once, e.g. Lerp(0, 1, 0.5) = 0.5.
            valueA.Subscribe(_ => CalculateAndOutput()).AddTo(this);
            valueB.Subscribe(_ => CalculateAndOutput()).AddTo(this);
            valueT.Subscribe(_ => CalculateAndOutput()).AddTo(this);
        }

        private void CalculateAndOutput()
        {
            // Mathf.Lerp clamps T to [0,1]: with A=2 and B=6, T=0.25 gives 3 and T=1.5 gives 6.
            float result = Mathf.Lerp(valueA.Value, valueB.Value, valueT.Value);
            output.OnNext(result);
        }

        public override void InitCustomUI()
        {
            TextField fieldA = ModuleUIHelper.CreateFloatField(valueA, this, "F2");
            TextField fieldB = ModuleUIHelper.CreateFloatField(valueB, this, "F2");
            TextField fieldT = ModuleUIHelper.CreateFloatField(valueT, this, "F2");

            GeneratedNode.AddContent(fieldA);
            GeneratedNode.AddContent(fieldB);
            GeneratedNode.AddContent(fieldT);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws InvalidCastException if md is not a LerpModuleData.
            lerpModuleData = (LerpModuleData)md;
            lerpModuleData.a = valueA.Value;
            lerpModuleData.b = valueB.Value;
            lerpModuleData.t = valueT.Value;
            md = lerpModuleData;
            return md;
        }
    }
}
