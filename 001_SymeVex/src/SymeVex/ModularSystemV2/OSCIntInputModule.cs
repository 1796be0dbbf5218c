/*
 * Emits an int on the output port for each OSC message whose address equals currentOSCAddress and
 * whose first argument is an int. Other messages, including messages with no arguments, are
 * dropped. The subscription is disposed with the module.
 */
#nullable enable
using System;
using UniRx;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "OSCIntInput", "OSCIntInput", 0, "OSCIntInput")]
    public class OSCIntInputModule : OSCInputModule
    {
        [OutputPort("Output", "Int Output")]
        private IntOutput intOutput = new IntOutput();

        /// <summary>
        /// イベントの設定
        /// </summary>
        protected override void SetupEvent()
        {
            OSCManagerWrapper.Instance.oscManager.OnDataReceived.Subscribe(message =>
            {
                if (message.address == currentOSCAddress.Value && message.values.Length > 0 && message.values[0] is int value)
                {
                    var val = (int)message.values[0];
                    intOutput.OnNext(val);
                }
            }).AddTo(this);
        }
    }
}
