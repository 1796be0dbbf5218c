/*
 * Turns values from a connected output node into one Color stream. On each connection
 * OnNodeConnect probes the node at point0 for color, Vector4, int, float and bool outputs. It
 * converts every value it receives and forwards it through one subject exposed as OnColorChanged.
 * The subscriptions are kept in disposableList, and OnDestroy disposes them before the subject.
 */
using System;
using UnityEngine;
using UniRx;

namespace SymeVex.ModularSystem
{
    public class ColorInput : InputModuleAbstract, IInputColor
    {
        Subject<Color> inputColorSubject = new Subject<Color>();
        public IObservable<Color> OnColorChanged => inputColorSubject;

        /// <summary>
        /// Lists the same five source types that OnNodeConnect converts; null and other types give
        /// false.
        /// </summary>
        public override bool IsEnableCast(object obj)
        {
            if (obj is Color)
            {
                return true;
            }
            if (obj is Vector4)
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
            if (obj is bool)
            {
                return true;
            }
            return false;
        }

        protected override void OnNodeConnect(RendaRo.UIC3_Connection uIC_Connection)
        {
            base.OnNodeConnect(uIC_Connection);
            if (uIC_Connection.point0.TryGetComponent<IOutputColor>(out var colorOut))
            {
                disposableList.Add(colorOut.OnColorChanged.Subscribe(value =>
                {
                    inputColorSubject.OnNext(value);
                }));
            }
            if (uIC_Connection.point0.TryGetComponent<IOutputVector4>(out var vector4Out))
            {
                disposableList.Add(vector4Out.OnVector4Changed.Subscribe(value =>
                {
                    // Unity converts the Vector4 implicitly, with x, y, z and w becoming r, g, b
                    // and a.
                    inputColorSubject.OnNext(value);
                }));
            }
            if (uIC_Connection.point0.TryGetComponent<IOutputInt>(out var intOut))
            {
                disposableList.Add(intOut.OnIntChanged.Subscribe(value =>
                {
                    // The number fills all four channels with no clamping: 3 becomes (3, 3, 3, 3),
                    // and 0 becomes fully transparent black.
                    inputColorSubject.OnNext(new Color(value, value, value, value));
                }));
            }
            if (uIC_Connection.point0.TryGetComponent<IOutputFloat>(out var floatOut))
            {
                disposableList.Add(floatOut.OnFloatChanged.Subscribe(value =>
                {
                    // A float such as 0.5 gives mid grey with alpha 0.5.
                    inputColorSubject.OnNext(new Color(value, value, value, value));
                }));
            }
            if (uIC_Connection.point0.TryGetComponent<IOutputBool>(out var boolOut))
            {
                disposableList.Add(boolOut.OnBoolChanged.Subscribe(value =>
                {
                    // true gives opaque white (1, 1, 1, 1) and false gives opaque black (0, 0, 0,
                    // 1).
                    if (value)
                    {
                        inputColorSubject.OnNext(Color.white);
                    }
                    else
                    {
                        inputColorSubject.OnNext(Color.black);
                    }
                }));
            }
        }

        protected override void OnDestroy()
        {
            foreach (var disposable in disposableList) disposable.Dispose();
            inputColorSubject.Dispose();
        }
    }
}
