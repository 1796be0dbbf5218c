// Assets/ModularSystemV2/Modules/Triggerable/TapTempoModule.cs

using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Tempo", "Tap Tempo", "TapTempo", 0, "TapTempo")]
    public class TapTempoModule : Module
    {
        /// <summary>
        /// Only the BPM is persisted; tap history is not saved.
        /// </summary>
        [Serializable]
        public class TapTempoModuleData : PolymorphicModuleData
        {
            public int bpm = 120;
        }

        [SerializeField] private TapTempoModuleData tapTempoModuleData;
        /// <summary>
        /// Seconds accumulated by Update while tapping is active; reset to 0 by ClearTempo.
        /// </summary>
        private float timeCount;
        /// <summary>
        /// Between taps this holds the timeCount of the last tap; inside Tap it briefly holds the
        /// interval.
        /// </summary>
        private float timeDuration;
        private bool isActiveTapTempo;

        [InputPort("Tap", "Tap Input")]
        public TriggerInput tapInput = new TriggerInput(true);
        
        [InputPort("Reset", "Reset", 1)]
        public TriggerInput resetInput = new TriggerInput(true);

        [OutputPort("BPM", "BPM Output")]
        public FloatOutput bpmOutput = new FloatOutput();

        public ReactiveProperty<int> currentBpm = new ReactiveProperty<int>(120);

        /// <summary>
        /// Size of the ring buffer of per-interval BPM readings.
        /// </summary>
        private int bpmAccuracy = 15;
        /// <summary>
        /// A zero entry means an empty slot; filled slots add to the running average.
        /// </summary>
        private float[] bpmArray;
        private float totalBpm;
        /// <summary>
        /// Next slot to write; wraps back to 0 after 15 readings.
        /// </summary>
        private int bpmCount = 0;
        private bool firstTap = true;
        /// <summary>
        /// Last BPM sent by the subscription, used to skip sending the same value twice.
        /// </summary>
        private int oldBpm = 120;
        
        private const int MIN_BPM = 1;
        private const int MAX_BPM = 500;
        
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            tapTempoModuleData = new TapTempoModuleData();
            tapTempoModuleData.moduleType = ModuleType.Normal;
            tapTempoModuleData.moduleID = id;
            tapTempoModuleData.bpm = 120;
            
            // The buffer is allocated both here and on load, so Tap has an array before the first
            // reset.
            currentBpm.Value = tapTempoModuleData.bpm;
            bpmArray = new float[bpmAccuracy];
            
            return tapTempoModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<TapTempoModuleData>(baseData, rawJson, out var loadedData))
            {
                return false;
            }

            tapTempoModuleData = loadedData;
            currentBpm.Value = tapTempoModuleData.bpm;
            bpmArray = new float[bpmAccuracy];
            moduleData = tapTempoModuleData;
            return true;
        }

        protected override void SetupEvent()
        {
            // Sends the current BPM once at setup, regardless of oldBpm.
            bpmOutput.OnNext(currentBpm.Value);

            tapInput.OnTriggerChanged.Subscribe(_ => Tap()).AddTo(this);
            resetInput.OnTriggerChanged.Subscribe(_ => ClearTempo()).AddTo(this);
            
            currentBpm.Subscribe(bpm =>
            {
                if (bpm != oldBpm)
                {
                    bpmOutput.OnNext(bpm);
                    oldBpm = bpm;
                }
            }).AddTo(this);
        }

        private void Update()
        {
            // When more than 1.8 s pass since the last tap, the sequence resets and the next tap
            // starts fresh; the displayed BPM is kept. For example, with the last tap at 3.0, the
            // reset happens once timeCount exceeds 4.8.
            if (timeCount - timeDuration > 1.8f)
            {
                ClearTempo();
            }

            if (isActiveTapTempo)
            {
                // Time.deltaTime follows Time.timeScale, so tap intervals are measured in scaled
                // time.
                timeCount += Time.deltaTime;
            }
        }

        private void Tap()
        {
            // The first tap only records the start time; no BPM is computed yet.
            if (firstTap)
            {
                isActiveTapTempo = true;
                timeDuration = timeCount;
                bpmArray = new float[bpmAccuracy];
                firstTap = false;
                return;
            }

            // Interval since the previous tap; for example, 0.5 s gives 1 / 0.5 * 60 = 120 BPM.
            timeDuration = timeCount - timeDuration;
            bpmArray[bpmCount] = 1f / timeDuration * 60f;

            // Empty slots are zero and add nothing to the sum.
            totalBpm = 0;
            for (int i = 0; i < bpmArray.Length; i++)
            {
                totalBpm += bpmArray[i];
            }

            // Once the last slot is filled, the buffer is full and the average is taken over all
            // 15 slots.
            if (bpmArray[bpmArray.Length - 1] != 0)
            {
                currentBpm.Value = Mathf.Clamp(
                    Mathf.RoundToInt(totalBpm / bpmArray.Length), 
                    MIN_BPM, 
                    MAX_BPM
                );
            }
            else
            {
                // Before the buffer fills, divides by the number of readings so far; for example,
                // 120 and 100 with bpmCount 1 give 220 / 2 = 110.
                currentBpm.Value = Mathf.Clamp(
                    Mathf.RoundToInt(totalBpm / (bpmCount + 1)), 
                    MIN_BPM, 
                    MAX_BPM
                );
            }

            // The current time becomes the previous tap time for the next interval.
            timeDuration = timeCount;
            bpmCount++;

            // Wrapping makes the 16th interval overwrite slot 0, replacing the oldest reading.
            if (bpmCount >= bpmArray.Length)
            {
                bpmCount = 0;
            }
        }

        private void ClearTempo()
        {
            // Clears the tap state only; currentBpm keeps its last value.
            bpmArray = new float[bpmAccuracy];
            isActiveTapTempo = false;
            firstTap = true;
            bpmCount = 0;
            totalBpm = 0;
            timeDuration = 0;
            timeCount = 0;
        }

        /// <summary>
        /// The buttons call the same Tap and ClearTempo methods that the input ports call.
        /// </summary>
        public override void InitCustomUI()
        {
            var ui = new VisualElement();
            ui.style.flexDirection = FlexDirection.Column;
            ui.AddToClassList("non-draggable-node-ui");

            // BPM表示
            var bpmLabel = new Label();
            bpmLabel.style.fontSize = 16;
            bpmLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            bpmLabel.style.marginBottom = 4;
            currentBpm
                .Subscribe(bpm => bpmLabel.text = $"BPM: {bpm}")
                .AddTo(this);
            ui.Add(bpmLabel);

            // Tapボタン
            var tapButton = new Button(() => Tap());
            tapButton.text = "TAP";
            tapButton.style.height = 40;
            tapButton.style.fontSize = 14;
            ui.Add(tapButton);

            // Resetボタン
            var resetButton = new Button(() => ClearTempo());
            resetButton.text = "Reset";
            resetButton.style.marginTop = 4;
            ui.Add(resetButton);

            GeneratedNode.AddContent(ui);
        }
        
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            tapTempoModuleData = (TapTempoModuleData)md;
        
            // Only the current BPM is written into the saved data.
            tapTempoModuleData.bpm = currentBpm.Value;
        
            md = this.tapTempoModuleData;
            return md;
        }
        
        /// <summary>
        /// A larger copy of the node controls, with its own label subscription to currentBpm.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();
            
            // BPM表示
            var bpmLabel = new Label();
            bpmLabel.style.fontSize = 20;
            bpmLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            bpmLabel.style.marginBottom = 8;
            currentBpm
                .Subscribe(bpm => bpmLabel.text = $"BPM: {bpm}")
                .AddTo(this);
            container.Add(bpmLabel);

            // Tapボタン
            var tapButton = new Button(() => Tap());
            tapButton.text = "TAP";
            tapButton.style.height = 60;
            tapButton.style.fontSize = 18;
            container.Add(tapButton);

            // Resetボタン
            var resetButton = new Button(() => ClearTempo());
            resetButton.text = "Reset";
            resetButton.style.marginTop = 8;
            container.Add(resetButton);

            return container;
        }
    }
}
