/*
 * Opens the OSC monitor window through UIManager one frame after start and marks it as a default
 * window. It keeps the window, its content and its OSCText label for other code to use; until
 * Start resumes, Content and oscText stay unset.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class OSCMonitorViewManager : MonoBehaviour
    {
        [SerializeField]
        private VisualTreeAsset oscMonitorView;
        public ViewContent Content = new ViewContent();

        public Label oscText;

        private async void Start()
        {
            // wait for SwitcherViewManager to initialize
            await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
            // Positional arguments give the id OSCMonitor: not renamable, can minimize, cannot
            // close.
            var (window, visualElement) = UIManager.instance.ShowWindow(oscMonitorView, "OSC Monitor", new Vector2(100f, 100f), new Vector2(400, 300), "OSCMonitor", false, true, false);
            window.isDefaultWindow = true;
            Content.window = window;
            Content.visualElement = visualElement;
            oscText = Content.window.Q<Label>("OSCText");
        }

        public void CenterWindow()
        {
            UIManager.instance.CenterWindow(Content.window);
        }
    }
}
