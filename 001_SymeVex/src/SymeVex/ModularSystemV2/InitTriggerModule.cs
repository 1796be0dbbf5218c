/*
 * Fires Out once after the module's Update calls have accumulated Delay seconds of frame time. The
 * delay comes from saved data, is clamped non-negative, is kept in currentDelay and tracks later
 * changes on the Delay port. A Fire button on the node fires immediately and sets the same latch,
 * so the timed trigger does not follow.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Fires a single trigger <c>Delay</c> seconds after this graph starts.
    /// </summary>
    [NodeCategory("Operation", "Init Trigger", "Fires once, Delay seconds after load", 25, "InitTrigger")]
    public class InitTriggerModule : Module
    {
        [InputPort("Delay", "Delay", 0)]
        public FloatInput delayInput = new FloatInput(true);

        [OutputPort("Out", "Trigger", 0)]
        public TriggerOutput triggerOutput = new TriggerOutput();

        [Serializable]
        public class InitTriggerModuleData : PolymorphicModuleData
        {
            public float delay = 0.5f;
        }

        [SerializeField] private InitTriggerModuleData initModuleData;

        /// <summary>
        /// Matches the data default and is used when no saved data is loaded.
        /// </summary>
        private float currentDelay = 0.5f;
        private float elapsed;
        private bool fired;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            initModuleData = new InitTriggerModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            return initModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<InitTriggerModuleData>(baseData, rawJson, out var data))
            {
                initModuleData = data;
                // A negative saved delay becomes 0, so the trigger fires on the first Update.
                currentDelay = Mathf.Max(0f, data.delay);

                delayInput.Value = currentDelay;

                moduleData = initModuleData;
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            // Puts the current delay on the port before subscribing, so the port shows the loaded
            // or default value.
            delayInput.Value = currentDelay;
            delayInput.OnFloatChanged
                .Subscribe(v => currentDelay = Mathf.Max(0f, v))
                .AddTo(this);
        }

        private void Update()
        {
            if (fired)
            {
                return;
            }

            // Uses scaled frame time, e.g. a 0.5 s delay at 60 fps fires after about 30 frames.
            elapsed += Time.deltaTime;
            if (elapsed >= currentDelay)
            {
                // Nothing in this module clears fired, so the timed trigger fires at most once per
                // instance.
                fired = true;
                triggerOutput.OnNext();
            }
        }

        public override void InitCustomUI()
        {
            var button = new UnityEngine.UIElements.Button(() =>
            {
                // A manual press fires every time it is clicked and cancels any timed trigger
                // still pending.
                fired = true;
                triggerOutput.OnNext();
            }) { text = "Fire" };

            GeneratedNode.AddContent(button);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            initModuleData = (InitTriggerModuleData)md;
            // Saves the clamped currentDelay, so a negative port value is stored as 0.
            initModuleData.delay = currentDelay;

            return initModuleData;
        }
    }
}
