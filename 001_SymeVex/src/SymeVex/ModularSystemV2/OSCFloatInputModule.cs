/*
 * Emits a float on the output port for each OSC message whose address equals currentOSCAddress and
 * whose first argument is a float. Other messages, including messages with no arguments, are
 * dropped, and the subscription is disposed with the module.
 */
#nullable enable
using System;
using UniRx;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "OSCFloatInput", "OSCFloatInput", 0, "OSCFloatInput")]
    public class OSCFloatInputModule : OSCInputModule
    {
        [OutputPort("Output", "Float Output")]
        private FloatOutput floatOutput = new FloatOutput();

        /// <summary>
        /// イベントの設定
        /// </summary>
        protected override void SetupEvent()
        {
            OSCManagerWrapper.Instance.oscManager.OnDataReceived.Subscribe(message =>
            {
                if (message.address == currentOSCAddress.Value && message.values.Length > 0 && message.values[0] is float value)
                {
                    var val = (float)message.values[0];
                    floatOutput.OnNext(val);
                }
            }).AddTo(this);
        }
    }
}
