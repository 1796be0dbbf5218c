/*
 * Binds the cache factory's reactive state to the UI: isProgress shows or hides the progress bar,
 * totalProgress drives the slider, and the cancel button calls CancelCurrentProgress.
 */
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Content
{
    public class ContentCacheFactoryView : MonoBehaviour
    {
        [SerializeField]
        private ContentCacheFactory contentCacheFactory;

        [SerializeField] private GameObject progressBarObj;
        [SerializeField] private Slider slider;
        [SerializeField] private Button cancelButton;

        void Start()
        {
            // AddTo ties each subscription to this object, so it ends when the object is
            // destroyed.
            contentCacheFactory.isProgress.Subscribe(
                value =>
                {
                    if (value) progressBarObj.SetActive(true);
                    else progressBarObj.SetActive(false);
                }).AddTo(this);
            
            contentCacheFactory.totalProgress.Subscribe(
                value =>
                {
                    // normalizedValue maps the 0-to-1 total onto the slider's own range.
                    slider.normalizedValue = value;
                }).AddTo(this);
            
            cancelButton.OnClickAsObservable().Subscribe(
                _ =>
                {
                    contentCacheFactory.CancelCurrentProgress();
                }).AddTo(this);
        }
    }
}
