/*
 * Turns button taps into a tempo. Each tap after the first converts the time since the previous
 * tap into BPM and averages it over up to fifteen recent intervals. FixedUpdate runs the clock
 * while tapping and clears everything once 1.8 s pass without a tap. Update clamps the tempo to
 * 1–500 and sends it to the float output whenever it changes; the value is also saved and restored
 * through the module data.
 */
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using TMPro;

namespace SymeVex.ModularSystem
{
    public class TapTempoModule : Module
    {
        [System.Serializable]
        public class TapTempoModuleData : PolymorphicModuleData
        {
            public int bpm;
        }
        [SerializeField] private TapTempoModuleData tapTempoModuleData;
        /// <summary>
        /// Size of the ring buffer of recent tap intervals that are averaged into the tempo.
        /// </summary>
        private int bpm_accuracy = 15;
        private float timeCount = 0f;
        private float timeDuration = 0f;
        private bool firsttap = true;
        private bool isActiveTapTempo = false;
        private float[] bpmarray;
        private float totalbpm = 0f;
        private int bpmcount = 0;
        public int tapbpm = 120;
        private int minBPM = 1;
        private int maxBPM = 500;
        private int oldBpm = 120;
        [SerializeField] private FloatOutput floatOutput;
        [SerializeField] private TMP_Text text;

        [SerializeField] private OreOreButton oreButton;

        public override void Init(PolymorphicModuleData _moduleData,string rawJson,string id = null)
        {
            // The current tempo is sent before any saved data is loaded. A restored value reaches
            // the output later, through Update's change check.
            floatOutput.OnNext(tapbpm);
            tapTempoModuleData = new TapTempoModuleData();
            base.Init(null, null, id);
            tapTempoModuleData.moduleType = ModuleType.Normal;
            tapTempoModuleData.moduleID = id;
            if(_moduleData is null)
            {
                // 初期データを設定する
                tapTempoModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                tapTempoModuleData.moduleName = this.gameObject.name;
            }
            else
            {
                // JSONデータを適用する
                if(PolymorphicModuleData.TryCast<TapTempoModuleData>(_moduleData, rawJson, out var dat))
                {
                    tapTempoModuleData = dat;
                    tapbpm = tapTempoModuleData.bpm;
                    this.gameObject.transform.localPosition = tapTempoModuleData.position;
                    SetupMidiFromModuleData(tapTempoModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }
            //基本データ部分を作る(moduleDataはnullを避ける)
            this.moduleData = tapTempoModuleData;
        }
        protected override void SetupEvent()
        {
            oreButton.onButtonAction.AsObservable().Subscribe(_ => Tap()).AddTo(this);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            tapTempoModuleData = (TapTempoModuleData)md;
            tapTempoModuleData.bpm = tapbpm;
            md = tapTempoModuleData;
            return md;
        }
        void Update()
        {
            // The clamp runs before the comparison, so an out-of-range value goes out as its
            // limit; 650, for example, is sent as 500.
            tapbpm = Mathf.Clamp(tapbpm, minBPM, maxBPM);
            if (tapbpm != oldBpm)
            {
                floatOutput.OnNext(tapbpm);
            }
            oldBpm = tapbpm;
            text.text = "BPM:" + tapbpm.ToString();
        }
        /// <summary>
        /// In FixedUpdate, Time.deltaTime gives the fixed timestep, so timeCount counts seconds
        /// since the first tap. timeDuration holds the time of the last tap, so the difference is
        /// the gap since then.
        /// </summary>
        public void FixedUpdate()
        {
            if (timeCount - timeDuration > 1.8)
            {
                clearTempo();
            }
            if (isActiveTapTempo)
            {
                timeCount += 1f * Time.deltaTime;
            }
        }
        private void Tap()
        {
            // The first tap only starts the clock and marks its time; it produces no tempo.
            if (firsttap)
            {
                isActiveTapTempo = true;
                timeDuration = timeCount;
                bpmarray = new float[bpm_accuracy];
                firsttap = false;
            }
            else
            {
                // Turns the time since the last tap into BPM; 0.5 s gives 1 / 0.5 * 60 = 120.
                timeDuration = timeCount - timeDuration;
                bpmarray[bpmcount] = 1f / timeDuration * 60f;
                for (int i = 0; i < bpmarray.Length; i++)
                {
                    totalbpm += bpmarray[i];
                }
                // While the buffer is still filling, its last slot is 0, so the sum is divided by
                // the number of intervals stored so far; once full, it is divided by all fifteen.
                // Taps 0.5 s and then 0.4 s apart give (120 + 150) / 2 = 135.
                if (bpmarray[bpmarray.Length - 1] != 0f)
                {
                    tapbpm = Mathf.RoundToInt(totalbpm / bpmarray.Length);
                }
                else
                {
                    tapbpm = Mathf.RoundToInt(totalbpm / (bpmcount + 1));
                }
                // Marks this tap's time so the next interval and the timeout are measured from
                // here.
                timeDuration = timeCount;
                // bpmcount runs from 0 to 14 and then back to 0, so the oldest interval is
                // overwritten next.
                if (bpmcount < bpmarray.Length)
                {
                    bpmcount++;
                }
                if (bpmcount == bpmarray.Length)
                {
                    bpmcount = 0;
                }
                totalbpm = 0f;
            }
        }
        public void clearTempo()
        {
            bpmarray = new float[bpm_accuracy];
            isActiveTapTempo = false;
            firsttap = true;
            bpmcount = 0;
            totalbpm = 0;
            timeDuration = 0f;
            timeCount = 0f;
        }
        public int getTempo()
        {
            return tapbpm;
        }
    }
}
