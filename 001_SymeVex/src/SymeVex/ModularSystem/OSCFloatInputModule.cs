/*
 * Listens to every message from the shared OSC manager and forwards the first argument to
 * floatOutput. A message is used only when its address exactly matches currentOSCAddress and that
 * argument is a float.
 */
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class OSCFloatInputModule : OSCInputModule
    {
        [Header("In/Out")]
        [SerializeField] private FloatOutput floatOutput;

        protected override void SetupEvent()
        {
            base.SetupEvent();
            
            OSCManagerWrapper.Instance.oscManager.OnDataReceived.Subscribe((message =>
            {
                if (message.address == currentOSCAddress.Value && message.values[0] is float)
                {
                    float value = (float)message.values[0];
                    floatOutput.OnNext(value);
                }
            })).AddTo(this);
        }
    }
}
