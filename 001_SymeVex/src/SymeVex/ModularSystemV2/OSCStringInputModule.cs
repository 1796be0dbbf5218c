/*
 * Listens to every OSC message the shared manager receives and forwards the first argument to the
 * String output when the address matches exactly and that argument is a string; other messages are
 * ignored.
 */
using SymeVex.UIToolkit;
using uOSC;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "OSCStringInput", "OSCStringInput", HelpKey = "OSCStringInput")]
    public class OSCStringInputModule : OSCInputModule
    {
        [OutputPort("Output", "String Output")]
        private StringOutput stringOutput = new StringOutput();

        protected override void SetupEvent()
        {
            OSCManagerWrapper.Instance.oscManager.OnDataReceived.Subscribe(message =>
            {
                if (message.address != currentOSCAddress.Value)
                {
                    return;
                }
                // Messages without arguments are skipped before index 0 is read.
                if (message.values == null || message.values.Length == 0)
                {
                    return;
                }
                if (message.values[0] is string value)
                {
                    stringOutput.OnNext(value);
                }
            }).AddTo(this);
        }
    }

}
