/*
 * Shared base for two-operand float nodes. A and B live in ReactiveProperties, each fed by its
 * input port or a text field. Any change to either calls the subclass's OutResult, which reads
 * both current values and emits on the Result port. Both values are saved with the module and
 * restored on load.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    public abstract class CalculateFloatModule : Module
    {
        [Serializable]
        public class CalculateFloatModuleData : PolymorphicModuleData
        {
            public float valueA;
            public float valueB;
        }

        /// <summary>
        /// Holds the saved A and B; it is refreshed from the live values only when
        /// GetDerivedModuleData runs.
        /// </summary>
        [SerializeField] protected CalculateFloatModuleData calculateFloatModuleData;

        #region port

        [InputPort("A", "A", 0)]
        protected FloatInput floatInputA = new FloatInput(false);

        [InputPort("B", "B", 0)]
        protected FloatInput floatInputB = new FloatInput(false);

        [OutputPort("Result", "Result", 0)]
        protected FloatOutput floatOutput = new FloatOutput();

        #endregion

        #region Parameter

        /// <summary>
        /// Written by both the text fields and the input ports, so the latest write wins.
        /// </summary>
        public ReactiveProperty<float> currentValueA = new ReactiveProperty<float>();
        public ReactiveProperty<float> currentValueB = new ReactiveProperty<float>();

        #endregion

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            calculateFloatModuleData = new CalculateFloatModuleData();
            calculateFloatModuleData.moduleType = ModuleType.Normal;
            calculateFloatModuleData.moduleID = id;
            return calculateFloatModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<CalculateFloatModuleData>(baseData, rawJson, out CalculateFloatModuleData data))
            {
                calculateFloatModuleData = data;
                // Setting the values here also emits a result if the subscriptions in SetupEvent
                // already exist.
                currentValueA.Value = calculateFloatModuleData.valueA;
                currentValueB.Value = calculateFloatModuleData.valueB;
                moduleData = calculateFloatModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // UniRx sends the current value on subscribe, so OutResult runs once for each property
            // while events are set up, before any input arrives.
            currentValueA.Subscribe(value =>
            {
                OutResult();
            }).AddTo(this);
            currentValueB.Subscribe(value =>
            {
                OutResult();
            }).AddTo(this);

            // The noded inputs drive the values
            floatInputA.OnFloatChanged.Subscribe(a => currentValueA.Value = a).AddTo(this);
            floatInputB.OnFloatChanged.Subscribe(b => currentValueB.Value = b).AddTo(this);
        }

        public override void InitCustomUI()
        {
            // Each field edits its property directly, so typed values and port values go through
            // the same recompute.
            TextField fieldA = ModuleUIHelper.CreateFloatField(currentValueA, this);
            GeneratedNode.AddContent(fieldA);

            TextField fieldB = ModuleUIHelper.CreateFloatField(currentValueB, this);
            GeneratedNode.AddContent(fieldB);
        }


        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            calculateFloatModuleData = (CalculateFloatModuleData)md;

            // Copies the live A and B into the data before it is saved.
            calculateFloatModuleData.valueA = currentValueA.Value;
            calculateFloatModuleData.valueB = currentValueB.Value;
                      
            md = calculateFloatModuleData;
            return md;
        }

        /// <summary>
        /// Called after every change to A or B; implementations read currentValueA and
        /// currentValueB and push the result to floatOutput.
        /// </summary>
        protected abstract void OutResult();
    }
}
