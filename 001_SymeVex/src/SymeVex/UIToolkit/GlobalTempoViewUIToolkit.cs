/*
 * Opens the Global Tempo window from a UXML asset and exposes its controls as reactive streams for
 * a presenter. Init looks up the named elements, wraps the BPM field and tap button, and
 * subscribes two internal properties that drive the row of beat indicators: beatsPerBar decides
 * how many indicators exist and are shown, and beat decides which one is highlighted. Every public
 * stream is null until Init has run.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine.UIElements;
using UnityEngine;
using UnityEngine.Serialization;

namespace SymeVex.UIToolkit
{
    public class GlobalTempoViewUIToolkit : MonoBehaviour
    {

        [SerializeField] private VisualTreeAsset globalTempoAssets;
        
        public ViewContent Content = new ViewContent();
        
        public IntegerField BpmInputFieldElement { get; private set; }
        public ReactiveProperty<int> bpmInputField;

        
        public Button TapTempoButtonElement { get; private set; }
        public IObservable<Unit> tapTempoButton;

        
        /// <summary>
        /// Index of the highlighted indicator, starting at 0; it is compared directly with
        /// indicator positions in the list.
        /// </summary>
        public ReactiveProperty<int> beat = new ReactiveProperty<int>();

        /// <summary>
        /// Starts at 4 to match the four indicators Init looks up, so the first emission on
        /// subscribe neither adds nor hides any.
        /// </summary>
        public ReactiveProperty<int> beatsPerBar = new ReactiveProperty<int>(4);
        
        public LayerButton MinusButtonElement{ get; private set; }
        public IObservable<Unit> minus;
        
        public LayerButton PlusButtonElement{ get; private set; }
        public IObservable<Unit> plus;
        
        public LayerButton DivideButtonElement{ get; private set; }
        public IObservable<Unit> divide;
        public LayerButton MultiplyButtonElement{ get; private set; }
        public IObservable<Unit> multiply;
        
        public LayerButton ResetButtonElement{ get; private set; }
        public IObservable<Unit> reset;
        
        #region mainMethod
        public void Init()
        {
            var wContent = UIManager.instance.ShowWindow(globalTempoAssets,"Global Tempo", 
                new Vector2(100,100), 
                new Vector2(340,190), 
                "Global Tempo");
            // defaultでデフォルトにしちゃう
            wContent.window.isDefaultWindow = true;
            this.Content.window = wContent.window;
            this.Content.visualElement = wContent.visualElement;
            
            BpmInputFieldElement = Content.window.Q<IntegerField>("BPMInputField");
            TapTempoButtonElement = Content.window.Q<Button>("TapTempoButton");
            
            MinusButtonElement = Content.window.Q<LayerButton>("Minus");
            PlusButtonElement = Content.window.Q<LayerButton>("Plus");
            DivideButtonElement = Content.window.Q<LayerButton>("Divide");
            MultiplyButtonElement = Content.window.Q<LayerButton>("Multiply");
            ResetButtonElement = Content.window.Q<LayerButton>("BeatReset");
            
            // AddTo(this) disposes these wrappers when this GameObject is destroyed.
            bpmInputField = BpmInputFieldElement.ToReactiveProperty().AddTo(this);
            tapTempoButton = TapTempoButtonElement.ToSubject().AddTo(this);

            List<VisualElement> beatIndicators = new List<VisualElement>
            {
                Content.window.Q<VisualElement>("Beat0"),
                Content.window.Q<VisualElement>("Beat1"),
                Content.window.Q<VisualElement>("Beat2"),
                Content.window.Q<VisualElement>("Beat3")
            };
            
            // New indicators are appended to the same parent as Beat0; if Beat0 is absent the
            // container is null and the row can never grow past the entries found.
            VisualElement beatContainer = beatIndicators[0]?.parent;

            this.beatsPerBar.Subscribe(count =>
            {
                // Clamped to the range 1 to 32, so a value of 0 still shows one indicator and 40
                // shows 32.
                count = Mathf.Clamp(count, 1, 32);

                // Indicators are only ever added, never removed: going from 4 to 6 beats adds
                // Beat4 and Beat5, and a later change to 3 just hides Beat3 to Beat5 in the loop
                // below.
                while (beatIndicators.Count < count && beatContainer != null)
                {
                    VisualElement newIndicator = new VisualElement();
                    newIndicator.name = $"Beat{beatIndicators.Count}";
                    newIndicator.AddToClassList("global-tempo-beat-indicator");
                    beatContainer.Add(newIndicator);
                    beatIndicators.Add(newIndicator);
                }

                for (int i = 0; i < beatIndicators.Count; i++)
                {
                    if (beatIndicators[i] != null)
                    {
                        beatIndicators[i].style.display = i < count ? DisplayStyle.Flex : DisplayStyle.None;
                    }
                }
            }).AddTo(this);
            
            this.beat.Subscribe(value =>
            {
                for (int i = 0; i < beatIndicators.Count; i++)
                {
                    if (beatIndicators[i] != null)
                    {
                        // A beat outside 0 to Count-1 leaves every indicator inactive.
                        beatIndicators[i].EnableInClassList("is-active", value == i);
                    }
                }
            }).AddTo(this);

            minus = MinusButtonElement.OnClick;
            plus = PlusButtonElement.OnClick;
            divide = DivideButtonElement.OnClick;
            multiply = MultiplyButtonElement.OnClick;
            reset = ResetButtonElement.OnClick;
            
        }
        /// <summary>
        /// Relies on Content.window, which is only set by Init.
        /// </summary>
        public void CenterWindow()
        {
            UIManager.instance.CenterWindow(Content.window);
        }
        #endregion
    }
}
