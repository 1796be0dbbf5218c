/*
 * Sends the latest integer from its In port to the configured OSC address whenever it changes; the
 * inherited Trigger port resends that stored value.
 */
using System;
using UniRx;
using SymeVex.UIToolkit;
using TMPro;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "OSCIntOutput", "OSCIntOutput", HelpKey = "OSCIntOutput")]
    public class OSCIntOutputModule : OSCOutputModule
    {
        [InputPort("In", "In")]
        private IntInput intInput = new IntInput(true);
        /// <summary>
        /// Last received value, kept so a trigger can resend it without new input.
        /// </summary>
        private int currentValue;

        protected override void SetupEvent()
        {
            base.SetupEvent();

            intInput.OnIntChanged.Subscribe(value => { currentValue = value; SendOSCMessage(); }).AddTo(this);
        }

        protected override void SendOSCMessage()
        {
            Send(currentValue);
        }
    }
}
