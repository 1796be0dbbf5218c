/*
 * Holds the latest float and republishes it: OnNext stores the value and CallOutput emits it on
 * OnFloatChanged, which FloatInput and BoolInput subscribe to when connected. Start gives
 * variableObj a boxed copy of the value at that moment, 0 by default.
 */
using System;
using UnityEngine;
using UniRx;

namespace SymeVex.ModularSystem
{

    public class FloatOutput : OutputModuleAbstract, IOutputFloat
    {
        Subject<float> outputFloatSubject = new Subject<float>();
        public IObservable<float> OnFloatChanged => outputFloatSubject;
        float floatValue;

        protected override void Start()
        {
            base.Start();
            variableObj = floatValue;
        }

        public void OnNext(float value)
        {
            floatValue = value;
            CallOutput();
        }

        protected override void CallOutput()
        {
            outputFloatSubject.OnNext(floatValue);
        }

        protected override void OnDestroy()
        {
            outputFloatSubject.Dispose();
        }
    }
}
