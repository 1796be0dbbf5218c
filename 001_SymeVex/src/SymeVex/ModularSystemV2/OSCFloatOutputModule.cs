/*
 * Sends each value arriving on the float input port as an OSC message through the base class's
 * Send. The value is cached in currentValue first, so the parameterless SendOSCMessage always
 * sends the latest value received.
 */
using System;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "OSCFloatOutput", "OSCFloatOutput", 0, "OSCFloatOutput")]
    public class OSCFloatOutputModule : OSCOutputModule
    {
        [InputPort("In", "In")]
        private FloatInput floatInput = new FloatInput(true);
        private float currentValue;

        /// <summary>
        /// イベントの設定
        /// </summary>
        protected override void SetupEvent()
        {
            base.SetupEvent();

            floatInput.OnFloatChanged.Subscribe(value =>
            {
                currentValue = value;
                SendOSCMessage();
            }).AddTo(this);
        }

        /// <summary>
        /// OSCメッセージの送信（派生クラスでオーバーライド）
        /// </summary>
        protected override void SendOSCMessage()
        {
            Send(currentValue);
        }
    }
}
