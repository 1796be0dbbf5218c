/*
 * Turns values from whatever is wired into this point into a single int stream, OnIntChanged. On
 * each new connection the base class records the connection first. Then every matching output
 * interface on the source point (point0) gets its own subscription, which converts the value and
 * pushes it through the shared subject. The base class disposes a connection's subscription when
 * it disconnects, and OnDestroy releases whatever remain.
 */
using System;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;

namespace SymeVex.ModularSystem
{
    public class IntInput : InputModuleAbstract, IInputInt
    {
        Subject<int> inputIntSubject = new Subject<int>();
        public IObservable<int> OnIntChanged => inputIntSubject;

        /// <summary>
        /// Accepts int, float and bool, the same three kinds the connect handler converts.
        /// </summary>
        public override bool IsEnableCast(object obj)
        {
            if (obj is int) return true;
            if (obj is float) return true;
            if (obj is bool) return true;

            return false;
        }

        protected override void OnNodeConnect(UIC3_Connection uIC_Connection)
        {
            base.OnNodeConnect(uIC_Connection);

            {
                if (uIC_Connection.point0.TryGetComponent<IOutputInt>(out IOutputInt output))
                {
                    disposableList.Add(output.OnIntChanged.Subscribe(value =>
                    {
                        inputIntSubject.OnNext(value);
                    }));
                }
            }
            {
                if (uIC_Connection.point0.TryGetComponent<IOutputFloat>(out IOutputFloat output))
                {
                    disposableList.Add(output.OnFloatChanged.Subscribe(value =>
                    {
                        // The cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
                        inputIntSubject.OnNext((int)value);
                    }));
                }
            }
            {
                if (uIC_Connection.point0.TryGetComponent<IOutputBool>(out IOutputBool output))
                {
                    disposableList.Add(output.OnBoolChanged.Subscribe(value =>
                    {
                        if (value)
                        {
                            inputIntSubject.OnNext(1);
                        }
                        else
                        {
                            inputIntSubject.OnNext(0);
                        }
                    }));
                }
            }
        }

        protected override void OnDestroy()
        {
            foreach (var disposable in disposableList) disposable.Dispose();
            inputIntSubject.Dispose();
        }
    }
}
