/*
 * Sends each new string from its In port to the OSC address and stores that string in the module
 * data, so a reloaded project restores the last input without sending it.
 */
using TMPro;
using UnityEngine;
using UniRx;
using System;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "OSCStringOutput", "OSCStringOutput", HelpKey = "OSCStringOutput")]
    public class OSCStringOutputModule : OSCOutputModule
    {
        [InputPort("In", "In")]
        private StringInput stringInput = new StringInput(true);
        private string currentValue = "";

        // Suppresses sending while saved data is being applied to the input.
        private bool applyingData;

        protected override void SetupEvent()
        {
            base.SetupEvent();

            stringInput.OnStringChanged.Subscribe(value => {
                currentValue = value;
                if (!applyingData) SendOSCMessage();
            }).AddTo(this);
        }

        protected override void OnApplyData(OSCOutputModuleData data)
        {
            applyingData = true;
            try
            {
                // A null saved value becomes an empty string; currentValue is taken from the port
                // so a later trigger sends what was restored.
                stringInput.Value = data.stringValue ?? "";
                currentValue = stringInput.Value;
            }
            finally
            {
                applyingData = false;
            }
        }

        protected override void OnSaveData(OSCOutputModuleData data)
        {
            data.stringValue = stringInput.Value ?? "";
        }

        protected override void SendOSCMessage()
        {
            Send(currentValue ?? "");
        }
    }
}
