/*
 * Publishes a render texture. OnNext stores and emits a new one, and CallOutput resends the stored
 * one when a connection is made.
 */
using System;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystem
{
    public class RenderTextureOutput : OutputModuleAbstract, IOutputRenderTexture
    {
        [SerializeField] RenderTexture renderTexture;
        public RenderTexture RenderTexture => renderTexture;
        Subject<RenderTexture> outputRenderTextureSubject = new Subject<RenderTexture>();
        public IObservable<RenderTexture> OnRenderTextureChanged => outputRenderTextureSubject;

        protected override void Start()
        {
            base.Start();
            // The serialized texture is replaced by the result of its Default extension before
            // variableObj captures it. Later OnNext calls reassign the field but leave variableObj
            // on that first reference.
            renderTexture = renderTexture.Default();
            variableObj = renderTexture;
        }

        public void OnNext(RenderTexture _renderTexture)
        {
            renderTexture = _renderTexture;
            CallOutput();
        }

        protected override void CallOutput()
        {
            outputRenderTextureSubject.OnNext(renderTexture);
        }

        protected override void OnDestroy()
        {
            outputRenderTextureSubject.Dispose();
        }
    }
}
