/*
 * Publishes a Vector4, starting at (1, 1, 1, 1). OnNext stores and emits a value, and CallOutput
 * resends the stored one after a new connection. variableObj holds a boxed copy taken at Start, so
 * OnNext doesn't update it.
 */
using System;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystem
{
    public class Vector4Output : OutputModuleAbstract, IOutputVector4
    {
        Subject<Vector4> outputVector4Subject = new Subject<Vector4>();
        public IObservable<Vector4> OnVector4Changed => outputVector4Subject;

        Vector4 vec4 = Vector4.one;

        protected override void Start()
        {
            base.Start();
            variableObj = vec4;
        }

        public void OnNext(Vector4 value)
        {
            vec4 = value;
            CallOutput();
        }

        protected override void CallOutput()
        {
            outputVector4Subject.OnNext(vec4);
        }

        protected override void OnDestroy()
        {
            outputVector4Subject.Dispose();
        }
    }
}
