/*
 * Holds the latest Color, white by default, and republishes it: OnNext stores a color and
 * CallOutput emits it on OnColorChanged, which ColorInput subscribes to when connected. Start
 * gives variableObj a boxed copy of the color held at that moment.
 */
using System;
using UnityEngine;
using UniRx;

namespace SymeVex.ModularSystem
{
    public class ColorOutput : OutputModuleAbstract, IOutputColor
    {
        Subject<Color> outputColorSubject = new Subject<Color>();
        public IObservable<Color> OnColorChanged => outputColorSubject;
        Color color = Color.white;

        protected override void Start()
        {
            base.Start();
            variableObj = color;
        }

        public void OnNext(Color _color)
        {
            color = _color;
            CallOutput();
        }

        protected override void CallOutput()
        {
            outputColorSubject.OnNext(color);
        }


        protected override void OnDestroy()
        {
            outputColorSubject.Dispose();
        }
    }
}
