using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class LayerToggleContentTextureManager : MonoBehaviour
{
    [SerializeField] private RawImage thisRawImage;
    [SerializeField] private RawImage targetRawImage;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        // Joins the parent's ToggleGroup so only one layer toggle is selected at a time.
        ToggleGroup toggleGroup = base.gameObject.transform.parent.gameObject.GetComponent<ToggleGroup>();
        base.gameObject.GetComponent<Toggle>().group = toggleGroup;

        GetRenderTextureForPreview().Forget();
    }

    /// <summary>
    /// Polls every frame until the target has a texture, then shares that texture for the preview.
    /// </summary>
    private async UniTaskVoid GetRenderTextureForPreview()
    {
        // targetRawImage
        while (targetRawImage.texture == null)
        {
            await UniTask.Yield();
        }
        thisRawImage.texture = targetRawImage.texture;
    }
}
