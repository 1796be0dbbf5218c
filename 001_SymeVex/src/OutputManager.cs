/*
 * Waits until the Spout receiver has a texture, then shows it in the RawImage once and sets the
 * layout to its width-to-height ratio.
 */
using Cysharp.Threading.Tasks;
using Klak.Spout;
using UnityEngine;
using UnityEngine.UI;

public class OutputManager : MonoBehaviour
{
    [SerializeField]
    private SpoutReceiver spoutReceiver;
    [SerializeField]
    private RawImage rawImage;
    [SerializeField]
    private AspectRatioFitter aspectRatioFitter;

    /// <summary>
    /// The float cast keeps the ratio fractional, so 1920 by 1080 gives about 1.78 rather than 1.
    /// </summary>
    private async void Start()
    {
        // Spout で映像を受信するまで待機
        while (spoutReceiver.receivedTexture == null)
        {
            // Checks once per frame without blocking, and keeps waiting while no stream arrives.
            await UniTask.DelayFrame(1);
        }

        // 映像を RawImage に描画
        rawImage.texture = spoutReceiver.receivedTexture;

        // 映像の縦横比を取得して AspectRatioFitter に設定
        aspectRatioFitter.aspectRatio = (float)spoutReceiver.receivedTexture.width / spoutReceiver.receivedTexture.height;
    }
}
