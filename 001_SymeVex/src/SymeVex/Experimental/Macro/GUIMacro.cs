/*
 * Base for recording a single UI control's value over time. Subclasses subscribe to the control in
 * Init and call Record, which stores value and time as MacroData only between StartRecord and
 * StopRecord. The time field is set from outside through SetTime. Play, supplied by subclasses,
 * applies the recorded data for that time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.Experimental.Macro
{
    [Serializable]
    public abstract class GUIMacro
    {
        [SerializeField] protected List<MacroData> macroDataList = new List<MacroData>();
        protected List<IDisposable> disposables = new List<IDisposable>();
        
        [Header("RunTime")]
        [SerializeField] protected float time;
        [SerializeField] protected bool isRecording;
        protected abstract void Init();
        public abstract void Play();
        public void Record(float value)
        {
            if (!isRecording)
            {
                return;
            }

            MacroData data = new MacroData(value, time);
            macroDataList.Add(data);
        }

        /// <summary>
        /// Ends the control subscriptions that subclasses add to disposables in Init.
        /// </summary>
        public void Dispose()
        {
            foreach(var d in disposables)
            {
                d.Dispose();
            }
        }
        
        public void SetTime(float t)
        {
            time = t;
        }
        
        public void StartRecord()
        {
            isRecording = true;
        }
        
        public void StopRecord()
        {
            isRecording = false;
        }
    }
}
