/*
 * Listens to every message from the shared OSC manager and forwards the first argument to
 * intOutput. A message is used only when its address exactly matches currentOSCAddress and that
 * argument is an int.
 */
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class OSCIntInputModule : OSCInputModule
    {
        [Header("In/Out")]
        [SerializeField] private IntOutput intOutput;

        protected override void SetupEvent()
        {
            base.SetupEvent();
            
            OSCManagerWrapper.Instance.oscManager.OnDataReceived.Subscribe((message =>
            {
                if (message.address == currentOSCAddress.Value && message.values[0] is int)
                {
                    int value = (int)message.values[0];
                    intOutput.OnNext(value);
                }
            })).AddTo(this);
        }
    }
}
