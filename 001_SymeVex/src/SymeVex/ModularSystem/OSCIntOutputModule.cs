/*
 * Stores each value from intInput and immediately sends it to currentOSCAddress. Keeping it in
 * currentValue lets a trigger from the base class resend the last value received.
 */
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class OSCIntOutputModule : OSCOutputModule
    {
        [Header("In/Out")]
        [SerializeField] private IntInput intInput;
        
        int currentValue;

        protected override void SetupEvent()
        {
            base.SetupEvent();
            
            intInput.OnIntChanged.Subscribe((value =>
            {
                currentValue = value;
                SendOSCMessage();
            })).AddTo(this);
        }

        protected override void SendOSCMessage()
        {
            OSCManagerWrapper.Instance.oscManager.SendOSCMessage(currentOSCAddress.Value, currentValue);
        }
    }
}
