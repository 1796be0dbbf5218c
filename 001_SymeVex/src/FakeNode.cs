using Cysharp.Threading.Tasks;
using RendaRo;
using UnityEngine;
using UnityEngine.UI;

public class FakeNode : MonoBehaviour
{
    [SerializeField] private LayerUISettingsManager layerUISettingsManager;

    // Start is called before the first frame update
    void Start()
    {

    }

    /// <summary>
    /// Passes null as the custom content. The serialized manager must be assigned, or this throws.
    /// </summary>
    private void InputRenderTexture()
    {
        layerUISettingsManager.SetUpCustomContentUI(null);
    }
    
}
