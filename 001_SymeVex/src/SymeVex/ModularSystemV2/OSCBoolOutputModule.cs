/*
 * Sends each value arriving on the bool input port as an OSC message through the base class's
 * Send. The value is cached in currentValue first, so the parameterless SendOSCMessage always
 * sends the latest value received.
 */
using System;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "OSCBoolOutput", "OSCBoolOutput", 0, "OSCBoolOutput")]
    public class OSCBoolOutputModule : OSCOutputModule
    {
        [InputPort("In", "In")]
        private BoolInput boolInput = new BoolInput(true);
        private bool currentValue;

        /// <summary>
        /// イベントの設定
        /// </summary>
        protected override void SetupEvent()
        {
            base.SetupEvent();

            boolInput.OnBoolChanged.Subscribe(value =>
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
