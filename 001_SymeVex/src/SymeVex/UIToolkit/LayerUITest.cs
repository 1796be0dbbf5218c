using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Empty test component. Start only waits one Update frame, and neither serialized field is
    /// used.
    /// </summary>
    public class LayerUITest : MonoBehaviour
    {
        [SerializeField]
        VisualTreeAsset layer;

        [SerializeField]
        RenderTexture rt;

        // Start is called before the first frame update
        async void Start()
        {
            await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
        }

        // Update is called once per frame
        void Update()
        {

        }
    }
}
