/*
 * Points the camera's output at the FxedContentController's render texture once at startup.
 */
using UnityEngine;

public class LayerGroupCameraController : MonoBehaviour
{
    [SerializeField]
    private FxedContentController fxedContentController;


    [SerializeField]
    private Camera _camera;


    private void Start()
    {
        _camera.targetTexture = fxedContentController._RenderTexture;
    }
}
