// Stand-in for TestCards (TestCards.TestOverlay): a component that overlays a test card on the screen; nothing is
// drawn here, only its enabled state is kept.
using UnityEngine;

namespace TestCards
{
    public partial class TestOverlay : MonoBehaviour { }
}
