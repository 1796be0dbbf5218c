/*
 * Opens the preview window one frame after start and finds its AspectRatioRenderTexture element.
 * It gives that element the master output render texture and exposes the element as the
 * aspectRatio reactive property. aspectRatio and aspectRatioRenderTexture stay null until Start
 * resumes after that frame.
 */
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class PreviewViewUIToolkit : MonoBehaviour
    {
        [SerializeField]
        private VisualTreeAsset preview;

        [SerializeField]
        private RenderTexture masterOutputRT;

        public ViewContent Content = new ViewContent();
        public ReactiveProperty<float> aspectRatio;

        public AspectRatioRenderTexture aspectRatioRenderTexture;

        private async void Start()
        {
            // wait for SwitcherViewManager to initialize
            await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
            // Same flags as the OSC monitor window: not renamable, can minimize, cannot close.
            var (window, visualElement) = UIManager.instance.ShowWindow(preview, "Preview", new Vector2(100f, 100f), new Vector2(400, 300), "Preview", false, true, false);
            window.isDefaultWindow = true;
            Content.window = window;
            Content.visualElement = visualElement;
            aspectRatioRenderTexture = Content.window.Q<AspectRatioRenderTexture>("AspectRatioRenderTexture");
            aspectRatioRenderTexture.Texture = masterOutputRT; // Assign masterOutputRT
            // AddTo(this) disposes the property when this component is destroyed.
            aspectRatio = aspectRatioRenderTexture.ToReactiveProperty().AddTo(this);
        }

        public void CenterWindow()
        {
            UIManager.instance.CenterWindow(Content.window);
        }
    }
}
