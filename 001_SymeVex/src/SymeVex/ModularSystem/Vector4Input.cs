/*
 * Normalizes several output kinds into one Vector4 stream, OnVector4Changed. On connect, each
 * matching interface on the source point gets its own subscription. Vector4 passes through, Color
 * converts component-wise, int and float are copied into all four components, and bool becomes all
 * ones or all zeros. The base class disposes those subscriptions by index on disconnect, and
 * OnDestroy disposes the rest along with the subject.
 */
using System;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;

namespace SymeVex.ModularSystem
{
    public class Vector4Input : InputModuleAbstract, IInputVector4
    {
        Subject<Vector4> inputVector4Subject = new Subject<Vector4>();
        public IObservable<Vector4> OnVector4Changed => inputVector4Subject;

        /// <summary>
        /// Accepts Vector4, Color, int, float and bool, the five sources converted on connect.
        /// </summary>
        public override bool IsEnableCast(object obj)
        {
            if (obj is Vector4) return true;
            if (obj is Color) return true;
            if (obj is int) return true;
            if (obj is float) return true;
            if (obj is bool) return true;

            return false;
        }

        protected override void OnNodeConnect(UIC3_Connection uIC_Connection)
        {
            base.OnNodeConnect(uIC_Connection);

            {
                // A source point that exposes more than one of these interfaces gets one
                // subscription per interface, and every one of them feeds the same subject.
                if (uIC_Connection.point0.TryGetComponent<IOutputVector4>(out IOutputVector4 output))
                {
                    disposableList.Add(output.OnVector4Changed.Subscribe(value =>
                    {
                        inputVector4Subject.OnNext(value);
                    }));
                }
            }
            {
                if (uIC_Connection.point0.TryGetComponent<IOutputColor>(out IOutputColor output))
                {
                    disposableList.Add(output.OnColorChanged.Subscribe(value =>
                    {
                        // Unity's implicit Color to Vector4 conversion maps r, g, b and a to x, y,
                        // z and w.
                        inputVector4Subject.OnNext(value);
                    }));
                }
            }
            {
                if (uIC_Connection.point0.TryGetComponent<IOutputInt>(out IOutputInt output))
                {
                    disposableList.Add(output.OnIntChanged.Subscribe(value =>
                    {
                        // Broadcasts the scalar, so 2 becomes (2, 2, 2, 2).
                        inputVector4Subject.OnNext(new Vector4(value, value, value, value));
                    }));
                }
            }
            {
                if (uIC_Connection.point0.TryGetComponent<IOutputFloat>(out IOutputFloat output))
                {
                    disposableList.Add(output.OnFloatChanged.Subscribe(value =>
                    {
                        // Floats are broadcast the same way, so 0.5 becomes (0.5, 0.5, 0.5, 0.5).
                        inputVector4Subject.OnNext(new Vector4(value, value, value, value));
                    }));
                }
            }
            {
                if (uIC_Connection.point0.TryGetComponent<IOutputBool>(out IOutputBool output))
                {
                    disposableList.Add(output.OnBoolChanged.Subscribe(value =>
                    {
                        // true gives (1, 1, 1, 1) and false gives (0, 0, 0, 0).
                        if (value)
                        {
                            inputVector4Subject.OnNext(Vector4.one);
                        }
                        else
                        {
                            inputVector4Subject.OnNext(Vector4.zero);
                        }
                    }));
                }
            }
        }

        protected override void OnDestroy()
        {
            foreach (var disposable in disposableList) disposable.Dispose();
            inputVector4Subject.Dispose();
        }
    }
}
