/*
 * Records the sliders, buttons and toggles of every inspector in
 * MidiInputManager.Instance.uIInspectorList as GUIMacro objects and replays them in a loop.
 * StartRecord builds one macro per control and starts each recording. Once the first control
 * change releases the time lock, Update advances time by the frame delta and pushes it to each
 * macro through SetTime. StopRecord fixes totalTime to the recorded length. While isPlay is set,
 * Update advances time scaled by speed, wraps it at totalTime and calls Play on each macro.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using UnityEngine.UIElements;

namespace SymeVex.Experimental.Macro
{
    public class MacroRecorder : MonoBehaviour
    {
        [SerializeField]
        public float maxTime = 60f;

        [Space]
        [SerializeField] public ReactiveProperty<float> totalTime = new();
        [SerializeField] public ReactiveProperty<float> time = new();
        [SerializeField] public float speed = 1f;
        [SerializeField] public ReactiveProperty<bool> isRecording = new ();
        [SerializeField] public ReactiveProperty<bool> isPlay = new ();
        
        private List<GUIMacro> macroList = new();
        List<IDisposable> disposables = new List<IDisposable>();
        [SerializeField] private bool isLockTime;

        public void StartRecord()
        {
            // Stop and Clear run first so Update neither advances nor replays while the old macros
            // are disposed and the new ones are built.
            Stop();
            Clear();
            // During recording, the length is the upper bound maxTime; StopRecord narrows it
            // later.
            totalTime.Value = maxTime;
            time.Value = 0;
            Debug.Log("StartRecord");
            macroList.Clear();
            foreach (var uiInspector in MidiInputManager.Instance.uIInspectorList)
            {
                foreach (var slider in uiInspector.sliderUIInfoList)
                {
                    foreach (var slide in slider.sliderList)
                    {
                        var macro = new SliderMacro(slide);
                        macroList.Add(macro);
                        macro.StartRecord();
                        // Any change on the control releases the time lock, so the recording clock
                        // starts at the user's first interaction instead of at StartRecord. The
                        // value itself is recorded by the macro's own subscription.
                        slide.OnValueChangedAsObservable().Subscribe(_ =>
                        {
                            UnlockTime();
                        }).AddTo(disposables);
                    }
                }
                
                foreach (var button in uiInspector.buttonUIInfoList)
                {
                    foreach (var b in button.buttonList)
                    {
                        var macro = new ButtonMacro(b);
                        macroList.Add(macro);
                        macro.StartRecord();
                        b.OnClickAsObservable().Subscribe(_ =>
                        {
                            UnlockTime();
                        }).AddTo(disposables);

                    }
                }
                
                foreach (var toggle in uiInspector.toggleUIInfoList)
                {
                    foreach (var t in toggle.toggleList)
                    {
                        var macro = new ToggleMacro(t);
                        macroList.Add(macro);
                        macro.StartRecord();
                        t.OnValueChangedAsObservable().Subscribe(_ =>
                        {
                            UnlockTime();
                        }).AddTo(disposables);

                    }
                }
            }
            
            isRecording.Value = true;
            isLockTime = true;
        }

        void UnlockTime()
        {
            isLockTime = false;
        }

        public void StopRecord()
        {
            // The recorded length becomes the loop length. If time never moved, for example
            // because no control was touched, it is 0 and the length falls back to maxTime.
            totalTime.Value = time.Value;
            if (totalTime.Value <= 0)
            {
                totalTime.Value = maxTime;
            }
            time.Value = 0f; 
            
            foreach (var macro in macroList)
            {
                macro.StopRecord();
            }
            
            isRecording.Value = false;
            isPlay.Value = false;
            isLockTime = true;
        }

        void Record()
        {
            foreach (var macro in macroList)
            {
                macro.SetTime(time.Value);
            }
        }

        void CallMacro()
        {
            foreach (var macro in macroList)
            {
                // The playback position wraps at totalTime. For example, time 12.5 with totalTime
                // 10 makes each macro apply its state at 2.5.
                macro.SetTime(time.Value % totalTime.Value);
                macro.Play();
            }
        }

        public void PlayManual(float t)
        {
            // Manual scrubbing applies only when idle; during play or recording, Update drives the
            // clock.
            if (!isPlay.Value && !isRecording.Value)
            {
                time.Value = t;
                time.Value %= totalTime.Value;
                CallMacro();
            }
        }

        public void Play()
        {
            isRecording.Value = false;
            isPlay.Value = true;
        }

        public void Stop()
        {
            isRecording.Value = false;
            // Also clears the lock, which only affects the recording branch of Update.
            isLockTime = false;
            isPlay.Value = false;
        }

        void Clear()
        {
            foreach (var m in macroList)
            {
                m.Dispose();
            }
            
            foreach (var d in disposables)
            {
                d.Dispose();
            }
            
            macroList.Clear();
        }

        void Update()
        {
            if (isRecording.Value)
            {
                // While locked, time stays where it is and no sample time is pushed to the macros.
                if (isLockTime)
                {
                    return;
                }
                time.Value += Time.deltaTime;
                Record();
                // Recording ends once time passes maxTime, for example after 60 seconds with the
                // field's initial value.
                if (time.Value > maxTime)
                {
                    StopRecord();
                    isRecording.Value = false;   
                }
            }

            if (isPlay.Value)
            {
                // speed scales playback, so 2 replays twice as fast. The modulo keeps time within
                // one loop.
                time.Value += Time.deltaTime * speed;
                time.Value %= totalTime.Value;
                CallMacro();
            }
        }
    }
}
