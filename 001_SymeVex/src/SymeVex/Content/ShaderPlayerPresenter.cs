/*
 * Binds the shader parameter UI to ShaderPlayerController in both directions. Slider moves write
 * into the controller's reactive parameters, and each parameter change is written back to its
 * slider and label, so values set elsewhere also show up. The compile button recompiles the
 * current shader, Play and Stop show and hide the panel, and the input field shows the compile
 * error text.
 */
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using Cysharp.Threading.Tasks;

namespace SymeVex.Content
{
    public class ShaderPlayerPresenter : MonoBehaviour
    {
        [SerializeField]
        ShaderPlayerController shaderPlayerController;
        [SerializeField]
        ShaderPlayerView shaderPlayerView;

        private void Start()
        {
            shaderPlayerView.param0Slider.OnValueChangedAsObservable().Subscribe(value =>
            {
                // Writing the property fires the controller-to-view subscription below, which
                // updates the label.
                shaderPlayerController.param0.Value = value;
            }).AddTo(this);

            shaderPlayerView.param1Slider.OnValueChangedAsObservable().Subscribe(value =>
            {
                shaderPlayerController.param1.Value = value;
            }).AddTo(this);

            shaderPlayerView.param2Slider.OnValueChangedAsObservable().Subscribe(value =>
            {
                shaderPlayerController.param2.Value = value;
            }).AddTo(this);

            shaderPlayerView.param3Slider.OnValueChangedAsObservable().Subscribe(value =>
            {
                shaderPlayerController.param3.Value = value;
            }).AddTo(this);

            // Compile needs a shader to have been played first, because it reads the current
            // content and renderer.
            shaderPlayerView.compileButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                shaderPlayerController.Compile();
            }).AddTo(this);

            //controller
            shaderPlayerController.OnPlayObservable.Subscribe(_ =>
            {
                shaderPlayerView.SetShaderGUI(true);
            }).AddTo(this);

            shaderPlayerController.OnStopObservable.Subscribe(_ =>
            {
                shaderPlayerView.SetShaderGUI(false);
            }).AddTo(this);

            // SetValueWithoutNotify keeps the slider from firing its change event, which avoids a
            // loop back into the property. The label shows two decimals, so 0.5 appears as 0.50.
            shaderPlayerController.param0.Subscribe(value =>
            {
                //外部変更があった場合
                shaderPlayerView.param0Slider.SetValueWithoutNotify(value);
                //小数点以下2桁
                shaderPlayerView.param0Text.text = value.ToString("F2");
            }).AddTo(this);

            shaderPlayerController.param1.Subscribe(value =>
            {
                shaderPlayerView.param1Slider.SetValueWithoutNotify(value);
                shaderPlayerView.param1Text.text = value.ToString("F2");
            }).AddTo(this);

            shaderPlayerController.param2.Subscribe(value =>
            {
                shaderPlayerView.param2Slider.SetValueWithoutNotify(value);
                shaderPlayerView.param2Text.text = value.ToString("F2");
            }).AddTo(this);

            shaderPlayerController.param3.Subscribe(value =>
            {
                shaderPlayerView.param3Slider.SetValueWithoutNotify(value);
                shaderPlayerView.param3Text.text = value.ToString("F2");
            }).AddTo(this);

            shaderPlayerController.errorMessage.Subscribe(value =>
            {
                // A null message is the controller's success signal and is shown as the word
                // compiled.
                if(value == null)
                {
                    shaderPlayerView.errorInputField.text = "compiled";
                }
                else
                {
                    shaderPlayerView.errorInputField.text = value;
                }
            }).AddTo(this);


        }
    }
}
