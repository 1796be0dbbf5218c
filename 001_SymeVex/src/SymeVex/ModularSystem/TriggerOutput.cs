/*
 * Emits a bare Unit pulse on each OnNext and keeps no state. Since CallOutput sends the same
 * pulse, the base class also fires one for every new connection, a frame after it is made.
 */
using System;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystem
{
    public class TriggerOutput : OutputModuleAbstract, IOutputTrigger
    {
        Subject<Unit> outputTriggerSubject = new Subject<Unit>();
        public IObservable<Unit> OnTriggerChanged => outputTriggerSubject;

        Unit unit = Unit.Default;

        protected override void Start()
        {
            base.Start();
            variableObj = unit;
        }

        public void OnNext()
        {
            CallOutput();
        }

        protected override void CallOutput()
        {
            outputTriggerSubject.OnNext(unit);
        }

        protected override void OnDestroy()
        {
            outputTriggerSubject.Dispose();
        }
    }
}
