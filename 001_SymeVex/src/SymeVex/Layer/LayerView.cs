/*
 * Relays the preview, stretch and fade-loop toggles as bool observables, so other code can
 * subscribe without holding the Toggle components. AddTo ties the Start subscriptions to this
 * object's lifetime, and OnDestroy disposes the subjects.
 */
using System;
using SymeVex.ModularSystem;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Layer
{
    /// <summary>
    /// UIとRootを紐つける
    /// </summary>
    public class LayerView : MonoBehaviour
    {
        [SerializeField] private Toggle previewToggle;
        /// <summary>
        /// These fields are public so that other code can also set the toggles directly. Value
        /// changes made that way pass through the same subjects.
        /// </summary>
        [SerializeField] public Toggle strechToggle;
        [SerializeField] public Toggle fadeLoopToggle;
        [SerializeField] public OreOreButton contentResetButton;

        public Toggle PreviewToggle => previewToggle;

        public IObservable<bool> OnPreviewToggleChanged => boolSubject;
        public IObservable<bool> OnStrechToggleChanged => strechSubject;
        public IObservable<bool> OnFadeLoopToggleChanged => fadeLoopSubject;

        private Subject<bool> boolSubject = new Subject<bool>();
        private Subject<bool> strechSubject = new Subject<bool>();
        private Subject<bool> fadeLoopSubject = new Subject<bool>();

        private void Start()
        {
            // Nothing is forwarded before Start has run, so observers subscribed earlier see only
            // changes that happen after it.
            previewToggle.OnValueChangedAsObservable().Subscribe(b =>
            {
                boolSubject.OnNext(b);
            }).AddTo(this);

            strechToggle.OnValueChangedAsObservable().Subscribe(b => { strechSubject.OnNext(b); }).AddTo(this);

            fadeLoopToggle.OnValueChangedAsObservable().Subscribe(b => { fadeLoopSubject.OnNext(b); }).AddTo(this);
        }

        private void OnDestroy()
        {
            boolSubject.Dispose();
            strechSubject.Dispose();
            fadeLoopSubject.Dispose();
        }
    }
}
