/*
 * Listens to every message from the shared OSC manager and forwards the first argument to
 * boolOutput. A message is used only when its address exactly matches currentOSCAddress and that
 * argument is a bool.
 */
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class OSCBoolInputModule : OSCInputModule
    {
        [Header("In/Out")]
        [SerializeField] private BoolOutput boolOutput;

        protected override void SetupEvent()
        {
            base.SetupEvent();
            
            OSCManagerWrapper.Instance.oscManager.OnDataReceived.Subscribe((message =>
            {
                if (message.address == currentOSCAddress.Value && message.values[0] is bool)
                {
                    bool value = (bool)message.values[0];
                    boolOutput.OnNext(value);
                }
            })).AddTo(this);
        }
    }
}
