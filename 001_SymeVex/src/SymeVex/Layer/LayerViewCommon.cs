/*
 * Wraps one layer panel's name label, blend-mode dropdown, opacity slider and preview image, and
 * exposes blend-mode and opacity changes as observables. Start fills the dropdown with the
 * BlendMode enum names and casts the selected index straight back to BlendMode. That cast is
 * correct only while the enum values run 0, 1, 2 and onward in declaration order.
 */
using System;
using System.Linq;
using SymeVex.Layer;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SymeVex.Layer
{
    /// <summary>
    /// UIとRootを紐つける
    /// </summary>
    public class LayerViewCommon : MonoBehaviour
    {
        [Header("Name")]
        [SerializeField] private TMP_Text layerNameText;

        [Header("Blendmode")]
        [SerializeField] private TMP_Dropdown dropdown;

        [Header("Opacity")]
        [SerializeField]
        private Slider opacitySlider;

        [Header("Preview")]
        [SerializeField] private RawImage preveiwRawImage;

        [SerializeField] private AspectRatioFitter aspectRatioFitter;

        public string LayerNameText
        {
            set { layerNameText.text = value; }
        }

        public TMP_Dropdown Dropdown => dropdown;

        public IObservable<BlendMode> OnBlendModeChanged => blendModeSubject;

        public Slider OpacitySlider => opacitySlider;

        public IObservable<float> OnOpacitySliderChanged => opacitySubject;
        Subject<BlendMode> blendModeSubject = new Subject<BlendMode>();
        Subject<float> opacitySubject = new Subject<float>();

        private void Start()
        {
            opacitySlider.OnValueChangedAsObservable().Subscribe(value =>
            {
                opacitySubject.OnNext(value);
            }).AddTo(this);

            // Options must exist before the listener is wired and before the value is set below.
            SetupDropdown();

            dropdown.onValueChanged.AsObservable().Subscribe(value =>
            {
                blendModeSubject.OnNext((BlendMode)value);
            }).AddTo(this);

            // Set after subscribing, so if this assignment changes the value, the listener
            // forwards BlendMode 0.
            dropdown.value = 0;
        }

        /// <summary>
        /// ドロップダウンの設定を行う
        /// </summary>
        private void SetupDropdown()
        {
            dropdown.ClearOptions();
            dropdown.AddOptions(System.Enum.GetNames(typeof(BlendMode)).ToList());
        }

        /// <summary>
        /// RenderTextureを設定する
        /// </summary>
        public void SetPreviewTexture(RenderTexture renderTexture)
        {
            preveiwRawImage.texture = renderTexture;
            // For example, a 1920x1080 texture gives an aspect ratio of 1.777…
            aspectRatioFitter.aspectRatio = (float)renderTexture.width / renderTexture.height;
        }

        public void SetAspect(int width, int height)
        {
            // This is float division, so a height of 0 produces Infinity or NaN rather than an
            // exception.
            aspectRatioFitter.aspectRatio = (float)width / height;
        }

        /// <summary>
        /// 解放処理
        /// </summary>
        void OnDestroy()
        {
            opacitySubject.Dispose();
            blendModeSubject.Dispose();
        }
    }
}
