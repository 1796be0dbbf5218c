/*
 * Publishes an int. OnNext stores the value and emits it at once, and CallOutput re-emits the
 * stored value when the base class sees a new connection.
 */
using System;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystem
{
    public class IntOutput : OutputModuleAbstract, IOutputInt
    {
        Subject<int> outputIntSubject = new Subject<int>();
        public IObservable<int> OnIntChanged => outputIntSubject;

        int intValue;

        protected override void Start()
        {
            base.Start();
            // Boxing copies the value, so variableObj keeps the value it had at Start (0) and
            // later OnNext calls don't change it.
            variableObj = intValue;
        }

        public void OnNext(int value)
        {
            intValue = value;
            CallOutput();
        }

        protected override void CallOutput()
        {
            outputIntSubject.OnNext(intValue);
        }

        protected override void OnDestroy()
        {
            outputIntSubject.Dispose();
        }
    }
}
