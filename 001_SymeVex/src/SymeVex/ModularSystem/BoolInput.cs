/*
 * Converts values from a connected output node into one bool stream. On each connection
 * OnNodeConnect checks the node at point0 for bool, float and int outputs, subscribes to each it
 * finds and pushes the converted values through one subject exposed as OnBoolChanged. The
 * subscriptions go into disposableList, and OnDestroy disposes them and then the subject.
 */
using System;
using UnityEngine;
using UniRx;

namespace SymeVex.ModularSystem
{
    public class BoolInput : InputModuleAbstract, IInputBool
    {
        Subject<bool> inputBoolSubject = new Subject<bool>();
        public IObservable<bool> OnBoolChanged => inputBoolSubject;

        /// <summary>
        /// Accepts boxed bool, int or float, the three kinds OnNodeConnect converts; null and any
        /// other type return false.
        /// </summary>
        public override bool IsEnableCast(object obj)
        {
            if (obj is bool)
            {
                return true;
            }
            if (obj is int)
            {
                return true;
            }
            if (obj is float)
            {
                return true;
            }
            return false;
        }

        protected override void OnNodeConnect(RendaRo.UIC3_Connection uIC_Connection)
        {
            base.OnNodeConnect(uIC_Connection);
            if (uIC_Connection.point0.TryGetComponent<IOutputBool>(out var boolOut))
            {
                disposableList.Add(boolOut.OnBoolChanged.Subscribe(value =>
                {
                    inputBoolSubject.OnNext(value);
                }));
            }
            if (uIC_Connection.point0.TryGetComponent<IOutputFloat>(out var floatOut))
            {
                disposableList.Add(floatOut.OnFloatChanged.Subscribe(value =>
                {
                    // A float of 1 or more gives true and one of 0 or less gives false; a value
                    // strictly between, such as 0.5, emits nothing, so the last bool stands.
                    if (value >= 1.0f)
                    {
                        inputBoolSubject.OnNext(true);
                    }
                    else if (value <= 0.0f)
                    {
                        inputBoolSubject.OnNext(false);
                    }
                }));
            }
            if (uIC_Connection.point0.TryGetComponent<IOutputInt>(out var intOut))
            {
                disposableList.Add(intOut.OnIntChanged.Subscribe(value =>
                {
                    // The int is widened to float for the compare; since no int lies between 0 and
                    // 1, every int value emits.
                    if (value >= 1.0f)
                    {
                        inputBoolSubject.OnNext(true);
                    }
                    else if (value <= 0.0f)
                    {
                        inputBoolSubject.OnNext(false);
                    }
                }));
            }
        }

        protected override void OnDestroy()
        {
            foreach (var disposable in disposableList) disposable.Dispose();
            inputBoolSubject.Dispose();
        }
    }
}
