/*
 * Holds a float until a trigger samples a new one, and keeps the held value across save and load.
 * The held field is the single source for both the output and the UI bar. shData only mirrors it
 * when GetDerivedModuleData runs. Loading, setup and refresh each push held out again, so
 * downstream nodes receive the restored value without waiting for a trigger.
 */
using System;
using UnityEngine;
using SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "SampleHold", "Hold value on trigger", 15, nodeName: "SampleHold")]
    public class SampleHoldModule : Module
    {
        [System.Serializable]
        public class SampleHoldModuleData : PolymorphicModuleData
        {
            public float held;
        }

        [SerializeField]
        SampleHoldModuleData shData;

        /// <summary>
        /// Starts at 0 for a new node. It is replaced by the saved value on load or refresh.
        /// </summary>
        float held;

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateMiniValueBar(() => held));
        }

        [InputPort("In", "In", 0)]
        public FloatInput inInput = new(true);
        [InputPort("Trig", "Sample Trigger", 1)]
        public TriggerInput sampleTrigger = new();

        [OutputPort("Out", "Held", 0)]
        public FloatOutput output = new();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            shData = new SampleHoldModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return shData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            SampleHoldModuleData loaded;
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out loaded))
            {
                shData = loaded;
                moduleData = shData;
                held = shData.held;
                output.OnNext(held);
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            sampleTrigger.OnTriggerChanged
                .Subscribe(_ =>
                {
                    // The value is read at the moment the trigger fires, so changes to In between
                    // triggers are ignored.
                    held = inInput.Value;
                    output.OnNext(held);
                })
                .AddTo(this);

            // Publishes the current hold once at setup, so connected nodes start with it.
            output.OnNext(held);
        }

        public override void RefreshFromData()
        {
            // With no data yet there is nothing to restore, so the current hold and output stay as
            // they are.
            if (shData == null)
            {
                return;
            }

            held = shData.held;
            output.OnNext(held);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            shData = (SampleHoldModuleData)md;
            // Saving captures the last sampled value, not the live In value.
            shData.held = held;
            return shData;
        }
    }
}
