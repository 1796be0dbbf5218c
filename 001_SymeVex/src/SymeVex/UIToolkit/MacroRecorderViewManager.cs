/*
 * Waits one frame after Start, then opens a fixed-size, maximizable "Macro Recorder" window from
 * the assigned VisualTreeAsset through UIManager. It stores the window and root element in Content
 * and looks up its named controls into public fields.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class MacroRecorderViewManager : MonoBehaviour
    {
        [SerializeField] private VisualTreeAsset oscMonitorView;
        public SynapseSlider slider;
        public ImageToggle playToggle;
        public ImageToggle recordToggle;
        public VJUITK.VJKnob speedKnob;

        public ViewContent Content = new ViewContent();


        private async void Start()
        {
            // 1フレーム待ってからウィンドウを表示
            await Cysharp.Threading.Tasks.UniTask.DelayFrame(1);

            var (window, element) = UIManager.instance.ShowWindow(oscMonitorView, "Macro Recorder", new Vector2(100, 100), new Vector2(400, 300), "MacroRecorder", resizable: false, maximizable: true);
            this.Content.window = window;
            this.Content.visualElement = element;

            // These lookups overwrite any Inspector assignment, with null where a name is missing
            // from the asset.
            slider = this.Content.window.Q<SynapseSlider>("Slider");
            playToggle = this.Content.window.Q<ImageToggle>("PlayToggle");
            recordToggle = this.Content.window.Q<ImageToggle>("RecordToggle");
            speedKnob = this.Content.window.Q<VJUITK.VJKnob>("SpeedKnob");
        }

        /// <summary>
        /// 現在アクティブなウィンドウを画面中央に配置
        /// </summary>
        public void CenterWindow()
        {
            // Content.window is set only after Start's one-frame delay, so an earlier call passes
            // null.
            UIManager.instance.CenterWindow(this.Content.window);
        }


    }
}
