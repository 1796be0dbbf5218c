/*
 * Stores each value from boolInput and immediately sends it to currentOSCAddress. Keeping it in
 * currentValue lets a trigger from the base class resend the last value received.
 */
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class OSCBoolOutputModule : OSCOutputModule
    {
        [Header("In/Out")]
        [SerializeField] private BoolInput boolInput;
        
        bool currentValue;

        protected override void SetupEvent()
        {
            base.SetupEvent();
            
            boolInput.OnBoolChanged.Subscribe((value =>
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
