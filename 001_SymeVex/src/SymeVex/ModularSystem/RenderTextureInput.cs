/*
 * Forwards render textures from connected IOutputRenderTexture points through
 * OnRenderTextureChanged, and signals OnDisconnect after a connection has been dropped.
 */
using System;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;

namespace SymeVex.ModularSystem
{
    public class RenderTextureInput : InputModuleAbstract, IInputRenderTexture, INoticeInputDisconnect
    {
        Subject<RenderTexture> inputRenderTextureSubject = new Subject<RenderTexture>();
        public IObservable<RenderTexture> OnRenderTextureChanged => inputRenderTextureSubject;

        Subject<Unit> inputDisconnectSubject = new Subject<Unit>();
        public IObservable<Unit> OnDisconnect => inputDisconnectSubject;

        /// <summary>
        /// Only RenderTexture values are accepted. No conversion from other kinds exists here.
        /// </summary>
        public override bool IsEnableCast(object obj)
        {
            if (obj is RenderTexture) return true;
            return false;
        }

        protected override void OnNodeConnect(UIC3_Connection uIC_Connection)
        {
            base.OnNodeConnect(uIC_Connection);

            {
                if (uIC_Connection.point0.TryGetComponent<IOutputRenderTexture>(out IOutputRenderTexture output))
                {
                    // Each matching connection adds one subscription, which the base class
                    // disposes by index on disconnect.
                    disposableList.Add(output.OnRenderTextureChanged.Subscribe(value =>
                    {
                        inputRenderTextureSubject.OnNext(value);
                    }));
                }
            }
        }

        protected override void OnNodeDisconnect(UIC3_Connection uIC_Connection)
        {
            base.OnNodeDisconnect(uIC_Connection);
            // Fires after the base class has done its bookkeeping. It fires on every disconnect,
            // even from a source that had no render-texture output.
            inputDisconnectSubject.OnNext(Unit.Default);
        }

        protected override void OnDestroy()
        {
            foreach (var disposable in disposableList) disposable.Dispose();
            inputRenderTextureSubject.Dispose();
        }
    }
}
