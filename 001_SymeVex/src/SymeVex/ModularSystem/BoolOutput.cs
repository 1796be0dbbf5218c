/*
 * Holds the latest bool and republishes it: OnNext stores the value and CallOutput emits it on
 * OnBoolChanged to every subscriber, such as a connected BoolInput. Start gives variableObj a
 * boxed copy of the value at that moment, which is false unless OnNext ran first.
 */
using System;
using UnityEngine;
using UniRx;

namespace SymeVex.ModularSystem
{

    public class BoolOutput : OutputModuleAbstract, IOutputBool
    {
        Subject<bool> outputBoolSubject = new Subject<bool>();
        public IObservable<bool> OnBoolChanged => outputBoolSubject;
        bool boolValue;

        protected override void Start()
        {
            base.Start();
            variableObj = boolValue;
        }

        public void OnNext(bool value)
        {
            boolValue = value;
            CallOutput();
        }

        protected override void CallOutput()
        {
            outputBoolSubject.OnNext(boolValue);
        }

        protected override void OnDestroy()
        {
            outputBoolSubject.Dispose();
        }
    }
}
