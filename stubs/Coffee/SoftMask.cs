// Stand-in for UI Soft Mask (Coffee.UISoftMask): components that mask uGUI graphics with a soft-edged image.
// Nothing is drawn here; the components only carry their enabled state.
using UnityEngine;

namespace Coffee.UISoftMask
{
    public partial class SoftMask : MonoBehaviour { }

    public partial class SoftMaskable : MonoBehaviour { }
}
