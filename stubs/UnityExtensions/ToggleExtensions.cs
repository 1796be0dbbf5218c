// Stand-in for the UnityExtensions helper library (UnityExtensions): uGUI Toggle extension setting the state
// without raising onValueChanged.
using UnityEngine.UI;

namespace UnityExtensions
{
    public static partial class ToggleExtensions
    {
        public static void SetIsOnWithoutCallback(this Toggle toggle, bool isOn) => toggle.SetIsOnWithoutNotify(isOn);
    }
}
