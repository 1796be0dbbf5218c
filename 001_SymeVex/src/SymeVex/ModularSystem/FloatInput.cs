/*
 * Converts values from a connected output node into one float stream. OnNodeConnect checks the
 * node at point0 for float, int and bool outputs, subscribes to each one it finds and forwards the
 * converted values through one subject exposed as OnFloatChanged. OnDestroy disposes the stored
 * subscriptions and then the subject.
 */
using System;
using UnityEngine;
using UniRx;

namespace SymeVex.ModularSystem
{
    public class FloatInput : InputModuleAbstract, IInputFloat
    {
        Subject<float> inputFloatSubject = new Subject<float>();
        public IObservable<float> OnFloatChanged => inputFloatSubject;

        /// <summary>
        /// Matches the three source types OnNodeConnect converts; null and any other type return
        /// false.
        /// </summary>
        public override bool IsEnableCast(object obj)
        {
            if (obj is float)
            {
                return true;
            }
            if (obj is int)
            {
                return true;
            }
            if (obj is bool)
            {
                return true;
            }
            return false;
        }

        protected override void OnNodeConnect(RendaRo.UIC3_Connection uIC_Connection)
        {
            base.OnNodeConnect(uIC_Connection);
            if (uIC_Connection.point0.TryGetComponent<IOutputFloat>(out var floatOut))
            {
                disposableList.Add(floatOut.OnFloatChanged.Subscribe(value =>
                {
                    inputFloatSubject.OnNext(value);
                }));
            }
            if (uIC_Connection.point0.TryGetComponent<IOutputInt>(out var intOut))
            {
                disposableList.Add(intOut.OnIntChanged.Subscribe(value =>
                {
                    // The int widens to float implicitly, so very large values round: 16777217
                    // arrives as 16777216.
                    inputFloatSubject.OnNext(value);
                }));
            }
            if (uIC_Connection.point0.TryGetComponent<IOutputBool>(out var boolOut))
            {
                disposableList.Add(boolOut.OnBoolChanged.Subscribe(value =>
                {
                    // true becomes 1 and false becomes 0, values that BoolInput's thresholds turn
                    // back into true and false.
                    if (value)
                    {
                        inputFloatSubject.OnNext(1.0f);
                    }
                    else
                    {
                        inputFloatSubject.OnNext(0.0f);
                    }
                }));
            }
        }

        protected override void OnDestroy()
        {
            foreach (var disposable in disposableList) disposable.Dispose();
            inputFloatSubject.Dispose();
        }
    }
}
