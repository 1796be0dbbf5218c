/*
 * Emits a bool on the output port for each OSC message whose address equals currentOSCAddress and
 * whose first argument is a bool. Other messages, including messages with no arguments, are
 * dropped. The subscription is disposed with the module.
 */
#nullable enable
using System;
using UniRx;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "OSCBoolInput", "OSCBoolInput", 0, "OSCBoolInput")]
    public class OSCBoolInputModule : OSCInputModule
    {
        [OutputPort("Output", "Bool Output")]
        private BoolOutput boolOutput = new BoolOutput();
        /// <summary>
        /// イベントの設定
        /// </summary>
        protected override void SetupEvent()
        {
            OSCManagerWrapper.Instance.oscManager.OnDataReceived.Subscribe(message =>
            {
                if (message.address == currentOSCAddress.Value && message.values.Length > 0 && message.values[0] is bool value)
                {
                    var val = (bool)message.values[0];
                    boolOutput.OnNext(val);
                }
            }).AddTo(this);
        }
    }
}
