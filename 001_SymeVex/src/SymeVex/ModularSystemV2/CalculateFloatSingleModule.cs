/*
 * Base for one-input float nodes. A derived class supplies OutResult, and this class calls it
 * whenever input A changes or the trigger fires, sending the value through the Result output.
 * Incoming A values are copied into currentValueA, which the editor float field also binds to, so
 * both wiring and manual edits pass through the same reactive property. Saving writes
 * currentValueA into the serialized data, and loading reads it back, which in turn can recompute
 * the output.
 */
using System;
using UnityEngine;
using UniRx;

using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UnityEngine.UIElements;


namespace SymeVex.ModularSystemV2
{
    public abstract class CalculateFloatSingleModule : Module
    {
        [SerializeField]
        protected CalculateFloatSingleModuleData singleModuleData;

        [InputPort("A", "A",0)]
        protected FloatInput floatInputA = new FloatInput(false);
        [InputPort("Trigger", "Trigger", 0)]
        protected TriggerInput triggerInput = new TriggerInput();
        [OutputPort("Result", "Result", 0)]
        protected FloatOutput floatOutput = new FloatOutput();


        /// <summary>
        /// Shared state read by OutResult. As a UniRx ReactiveProperty it notifies only when the
        /// value changes, so setting the same number twice does not recompute.
        /// </summary>
        public ReactiveProperty<float> currentValueA = new ReactiveProperty<float>();


        protected override void SetupEvent()
        {
            currentValueA.Subscribe(value =>
            {
                OutResult();
            }).AddTo(this);
            floatInputA.OnFloatChanged.Subscribe(a => { currentValueA.Value = a; }).AddTo(this);
            // The trigger recomputes even when A is unchanged, for example to re-send the same
            // result downstream.
            triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                OutResult();
            }).AddTo(this);
        }


        public override void InitCustomUI()
        {
            TextField floatField = ModuleUIHelper.CreateFloatField(currentValueA, this, "F2");
            GeneratedNode.AddContent(floatField);
        }



        protected abstract void OutResult();


        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            singleModuleData = new CalculateFloatSingleModuleData();
            singleModuleData.moduleType = ModuleType.Normal;
            singleModuleData.moduleID = id;
            return singleModuleData;
        }

         /// <summary>
         /// On a type mismatch nothing is changed and false is returned.
         /// </summary>
         protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<CalculateFloatSingleModuleData>(baseData, rawJson, out var derivedData))
            {
                singleModuleData = derivedData;
                currentValueA.Value = singleModuleData.valueA;

                moduleData = singleModuleData;
                return true;
            }
            return false;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            singleModuleData = (CalculateFloatSingleModuleData)md;

            singleModuleData.valueA = currentValueA.Value;

            md = singleModuleData;
            return md;
        }

        [System.Serializable]
        public class CalculateFloatSingleModuleData : PolymorphicModuleData
        {
            public float valueA;
        }

    }
}
