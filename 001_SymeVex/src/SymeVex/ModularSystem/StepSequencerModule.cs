/*
 * Drives a four-track, step-based sequencer of toggle grids from a tempo clock. Update advances
 * one step whenever the current time passes the next scheduled beat. beat() then sends each
 * track's new value to its bool output, but only when it differs from the previous step's value.
 * The tempo comes from a float input, the buttons or saved data, and every tempo change re-anchors
 * the schedule at the current time. Init restores the grid, tempo and start state from saved data,
 * and GetDerivedModuleData writes them back in the same toggle order.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class StepSequencerModule : Module
    {
        /// <summary>
        /// Serialized form of the grid: one list per track holding each step's toggle state in
        /// toggle order, plus the tempo and the running state.
        /// </summary>
        [Serializable]
        public class StepSequencerModuleData : PolymorphicModuleData
        {
            public float bpm;
            public bool isStart;
            public List<bool> firstTogglesIsOn = new List<bool>();
            public List<bool> secondTogglesIsOn = new List<bool>();
            public List<bool> thirdTogglesIsOn = new List<bool>();     
            public List<bool> fourthTogglesIsOn = new List<bool>();     
        }
        #region キー
            [SerializeField]
            StepSequencerModuleData stepSequencerModuleData = new StepSequencerModuleData();
            public float BPM = 160;
            [SerializeField] private StepSequencerModuleWindow sequencerModuleWindow;
            /// <summary>
            /// The four track lists and timeLineToggles are all indexed by the same step counter,
            /// which wraps at firstToggles.Count, so each needs at least that many entries.
            /// </summary>
            [SerializeField] private List<Toggle> firstToggles = new List<Toggle>();
            [SerializeField] private List<Toggle> secondToggles = new List<Toggle>();
            [SerializeField] private List<Toggle> thirdToggles = new List<Toggle>();
            [SerializeField] private List<Toggle> fourthToggles = new List<Toggle>();
            [SerializeField] private List<Toggle> timeLineToggles = new List<Toggle>();
            public bool isStart = false;
            /// <summary>
            /// Set to false while stopped. The first running Update sees false, resynchronizes and
            /// sets it, so each start begins on a fresh beat.
            /// </summary>
            private bool isChecked = false;
            /// <summary>
            /// _lastSyncTime is when the current schedule started, and _beatsSinceSync is how many
            /// beat periods after it the next beat is due.
            /// </summary>
            private float _lastSyncTime = 0;
            private uint _beatsSinceSync = 0;
        #endregion
        [SerializeField] private Toggle startToggle;
        [SerializeField] private Toggle firstViewToggle;
        [SerializeField] private Toggle secondViewToggle;
        [SerializeField] private Toggle thirdViewToggle;
        [SerializeField] private Toggle fourthViewToggle;
        [SerializeField] private FloatInput floatInput;
        [SerializeField] private TriggerInput toggleOnOffInput;
        [SerializeField] private TriggerInput resetInput;
        [SerializeField] private BoolOutput firstOutputModule;
        [SerializeField] private BoolOutput secondOutputModule;
        [SerializeField] private BoolOutput thirdOutputModule;
        [SerializeField] private BoolOutput fourthOutputModule;
        [SerializeField] private TMP_Text text;
        /// <summary>
        /// beatCount is the step the next beat plays; beforeCount is the step before it, wrapping
        /// to the last step.
        /// </summary>
        int beforeCount;
        int beatCount;
        float rate;
        float t;
        /// <summary>
        /// Plays one step right away and starts the schedule at the current time, which leaves
        /// beatCount on the following step.
        /// </summary>
        private void Start()
        {
            syncBPM();
        }
        public override void Init(PolymorphicModuleData _moduleData,string rawJson,string id = null)
        {
            stepSequencerModuleData = new StepSequencerModuleData();
            base.Init(null, null, id);
            stepSequencerModuleData.moduleType = ModuleType.Normal;
            stepSequencerModuleData.moduleID = id;
            // Without saved data, a new id is made from a GUID in its 32-digit, hyphen-free form.
            if(_moduleData is null)
            {
                // 初期データを設定する
                stepSequencerModuleData.guidStr = Guid.NewGuid().ToString("N");
                stepSequencerModuleData.moduleName = this.gameObject.name;
            }
            else
            {
                // JSONデータを適用する
                if(PolymorphicModuleData.TryCast<StepSequencerModuleData>(_moduleData, rawJson, out var dat))
                {
                    stepSequencerModuleData = dat;
                    BPM = stepSequencerModuleData.bpm;
                    // Saved states are applied by position starting from the first toggle; toggles
                    // past the end of a saved list keep their current state.
                    int firstCount = 0;
                    foreach (bool b in stepSequencerModuleData.firstTogglesIsOn)
                    {
                        firstToggles[firstCount].isOn = b;
                        firstCount++;
                    }
                    int secondCount = 0;
                    foreach (bool b in stepSequencerModuleData.secondTogglesIsOn)
                    {
                        secondToggles[secondCount].isOn = b;
                        secondCount++;
                    }
                    int thirdCount = 0;
                    foreach (bool b in stepSequencerModuleData.thirdTogglesIsOn)
                    {
                        thirdToggles[thirdCount].isOn = b;
                        thirdCount++;
                    }
                    int fourthCount = 0;
                    foreach (bool b in stepSequencerModuleData.fourthTogglesIsOn)
                    {
                        fourthToggles[fourthCount].isOn = b;
                        fourthCount++;
                    }
                    startToggle.isOn = stepSequencerModuleData.isStart;
                    this.gameObject.transform.localPosition = stepSequencerModuleData.position;
                    SetupMidiFromModuleData(stepSequencerModuleData);
                    sequencerModuleWindow.SetModuleDataWindow(stepSequencerModuleData.moduleWindowData);
                }
                else
                {
                    // On a failed cast the error is logged and the freshly created data is kept.
                    Debug.LogError("キャスト失敗");
                }
            }
            //基本データ部分を作る(moduleDataはnullを避ける)
            this.moduleData = stepSequencerModuleData;
        }

        protected override void SetupEvent()
        {
            // A new tempo from the input restarts the schedule now with _beatsSinceSync at 1, so
            // the next beat falls one new period later; at 120 BPM that is 0.5 s.
            floatInput.OnFloatChanged.Subscribe(value => {BPM = value;_lastSyncTime = Time.time;_beatsSinceSync = 1; }).AddTo(this);
            startToggle.onValueChanged.AsObservable().Subscribe(value => ToggleTempoStart(value)).AddTo(this);
            // Flips the running state. Setting startToggle also raises its onValueChanged, which
            // passes the same value to ToggleTempoStart.
            toggleOnOffInput.OnTriggerChanged.Subscribe(_ => 
            { 
                if(isStart)
                {
                    isStart = false;
                    startToggle.isOn = false;
                }
                else 
                { 
                    isStart = true;
                    startToggle.isOn = true;
                }
            }).AddTo(this);

            resetInput.OnTriggerChanged.Subscribe(_ => 
            {
                // Rewinds to step 0 and puts the outputs and view toggles in a fixed state: track
                // one on, the others off, and only the first timeline toggle lit. The next beat
                // then plays step 0 and compares it with the last step, not with this forced
                // state.
                ResetBeatCount();
                foreach (Toggle t in timeLineToggles)
                {
                    t.isOn = false;
                }
                //出力 1トラック目
                firstOutputModule.OnNext(true);
                secondOutputModule.OnNext(false);
                thirdOutputModule.OnNext(false);
                fourthOutputModule.OnNext(false);
                //Toggle 1番映す
                firstViewToggle.isOn = true;
                secondViewToggle.isOn = false;
                thirdViewToggle.isOn = false;
                fourthViewToggle.isOn = false;
                foreach (Toggle t in timeLineToggles)
                {
                    t.isOn = false;
                }
                timeLineToggles[0].isOn = true;
            }).AddTo(this);
        }
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be a StepSequencerModuleData, or the cast throws. The lists are cleared and
            // refilled from the toggles, so each saved list has one entry per toggle, in the order
            // Init reads them back.
            stepSequencerModuleData = (StepSequencerModuleData)md;
            stepSequencerModuleData.bpm = BPM;
            stepSequencerModuleData.firstTogglesIsOn.Clear();
            stepSequencerModuleData.secondTogglesIsOn.Clear();
            stepSequencerModuleData.thirdTogglesIsOn.Clear();
            stepSequencerModuleData.fourthTogglesIsOn.Clear();
            foreach (Toggle t in firstToggles)
            {
                stepSequencerModuleData.firstTogglesIsOn.Add(t.isOn);
            }
            foreach (Toggle t in secondToggles)
            {
                stepSequencerModuleData.secondTogglesIsOn.Add(t.isOn);
            }
            foreach (Toggle t in thirdToggles)
            {
                stepSequencerModuleData.thirdTogglesIsOn.Add(t.isOn);
            }
            foreach (Toggle t in fourthToggles)
            {
                stepSequencerModuleData.fourthTogglesIsOn.Add(t.isOn);
            }
            stepSequencerModuleData.isStart = startToggle.isOn;
            stepSequencerModuleData.moduleWindowData = sequencerModuleWindow.GetModuleWindowData();
            md = stepSequencerModuleData;
            return md;
        }
        void Update()
        {
            text.text = "BPM:" + BPM.ToString();

            //Toggleがオフの時Beatの更新を止める
            if (!isStart)
            {
                isChecked = false;
                return;
            }

            if(!isChecked)
            {
                syncBPM();
                isChecked = true;
            }

            // Each beat is due at the sync time plus the period times the beats since sync, so a
            // late frame delays only that beat and not the ones after it. At 160 BPM the period is
            // 0.375 s, and after a sync at t, beats fire at t, t+0.375, t+0.75 and so on. At most
            // one beat fires per frame.
            if (Time.time > _lastSyncTime + (beatsPerMinuteToDelay(BPM) * _beatsSinceSync))
                beat();
        }
        public void ToggleTempoStart(bool b)
        {
            isStart = b;
        }
        /// <summary>
        /// Doubling or halving, for example 160 to 320 giving a 0.1875 s period, restarts the
        /// schedule now, as the float input does.
        /// </summary>
        public void UpBpmFromButton()
        {
            BPM *= 2;

            _lastSyncTime = Time.time;
            _beatsSinceSync = 1;
        }
        public void DownBPMFromButton()
        {
            BPM /= 2;

            _lastSyncTime = Time.time;
            _beatsSinceSync = 1;
        }

        /// <summary>
        /// Returns seconds per beat, which is 60 divided by BPM; 160 gives 0.375. A BPM of 0 makes
        /// the float division yield infinity, so no beat becomes due.
        /// </summary>
        private static float beatsPerMinuteToDelay(float beatsPerMinute)
        {
            return 1f / (beatsPerMinute / 60);
        }
        public void ResetBeatCount()
        {
            beatCount = 0;
        }
        /// <summary>
        /// Raises _beatsSinceSync so the next due time moves one period, and lights this step's
        /// timeline toggle. For each track, it sends the step's state only when it differs from the
        /// previous step's. For a three-step track pattern of on, on, off, it sends true at step 0
        /// (the wrapped previous step is off), nothing at step 1, and false at step 2.
        /// </summary>
        void beat()
        {
            _beatsSinceSync++;
            beforeCount = beatCount - 1;
            if(beforeCount < 0)
            {
                beforeCount = firstToggles.Count - 1;
            }
            // Timeline toggles are turned on only here, and only the reset trigger turns them off
            // again.
            timeLineToggles[beatCount].isOn = true;
            if(firstToggles[beatCount].isOn != firstToggles[beforeCount].isOn)
            {
                firstOutputModule.OnNext(firstToggles[beatCount].isOn);
                firstViewToggle.isOn = firstToggles[beatCount].isOn;
            }
            if (secondToggles[beatCount].isOn != secondToggles[beforeCount].isOn)
            {
                secondOutputModule.OnNext(secondToggles[beatCount].isOn);
                secondViewToggle.isOn = secondToggles[beatCount].isOn;
            }
            if (thirdToggles[beatCount].isOn != thirdToggles[beforeCount].isOn)
            {
                thirdOutputModule.OnNext(thirdToggles[beatCount].isOn);
                thirdViewToggle.isOn = thirdToggles[beatCount].isOn;
            }
            if (fourthToggles[beatCount].isOn != fourthToggles[beforeCount].isOn)
            {
                fourthOutputModule.OnNext(fourthToggles[beatCount].isOn);
                fourthViewToggle.isOn = fourthToggles[beatCount].isOn;
            }
            beatCount++;
            if (beatCount > firstToggles.Count - 1)
            {
                beatCount = 0;
            }
        }
        /// <summary>
        /// Restarts the schedule now and plays a step at once. Zeroing _beatsSinceSync lets beat()
        /// raise it to 1, so the next beat falls one period later.
        /// </summary>
        public void syncBPM()
        {
            _lastSyncTime = Time.time;
            _beatsSinceSync = 0;
            beat();
        }
    }
}
