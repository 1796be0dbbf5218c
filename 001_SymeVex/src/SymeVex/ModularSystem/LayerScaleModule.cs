/*
 * Binds the X and Y components of a chosen layer's two-dimensional scale to two text fields, two
 * float inputs and two float outputs. It uses the same hub pattern as the rotation module. Each
 * axis ReactiveProperty in currentValueList receives field edits, throttled inputs and the layer's
 * scale stream. Its subscriber writes back to the field, to the layer through SetScale, and to the
 * output. OnDropdownChange disposes the old layer's subscriptions and subscribes to the newly
 * chosen one.
 */
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class LayerScaleModule : LayerTransformModule
    {
        private ReactiveProperty<float> currentX = new ReactiveProperty<float>();
        private ReactiveProperty<float> currentY = new ReactiveProperty<float>();

        private int oldIndex = 0;

        protected override void SetupEvent()
        {
            disposableList = new System.Collections.Generic.List<System.IDisposable> { null, null, null };
            currentValueList = new System.Collections.Generic.List<ReactiveProperty<float>> { currentX, currentY };

            UpdateLayerAPIs();
            // Builds a Vector2 from the new X and the layer's current Y, so editing one axis
            // leaves the other untouched.
            currentValueList[0].Subscribe(value =>
            {
                inputFieldList[0].SetTextWithoutNotify(value.ToString());
                if(targetLayerAPI != null) targetLayerAPI.SetScale(
                    new Vector2(value, targetLayerAPI.GetScale().Value.y));
                floatOutputList[0].OnNext(value);
            }).AddTo(this);

            currentValueList[1].Subscribe(value =>
            {
                inputFieldList[1].SetTextWithoutNotify(value.ToString());
                if (targetLayerAPI != null) targetLayerAPI.SetScale(
                    new Vector2(targetLayerAPI.GetScale().Value.x, value));
                floatOutputList[1].OnNext(value);
            }).AddTo(this);

            // Only the last value in a burst within one frame is applied to the axis.
            floatInputList[0].OnFloatChanged.ThrottleFrame(1).Subscribe(value => currentValueList[0].Value = value).AddTo(this);
            floatInputList[1].OnFloatChanged.ThrottleFrame(1).Subscribe(value => currentValueList[1].Value = value).AddTo(this);

            inputFieldList[0].onSelect.AsObservable().Subscribe(_ => transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[0], 0)).AddTo(this);
            // An empty field resets the axis to 0 and is kept blank. Text that does not parse,
            // such as ".", is ignored and the value stays as it was.
            inputFieldList[0].onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float f)) currentValueList[0].Value = f;
                else if(value == "")
                {
                    currentValueList[0].Value = 0f;
                    inputFieldList[0].SetTextWithoutNotify("");
                }
            }).AddTo(this);
            inputFieldList[1].onSelect.AsObservable().Subscribe(_ => transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[1], 1)).AddTo(this);
            inputFieldList[1].onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float f)) currentValueList[1].Value = f;
                else if(value == "")
                {
                    currentValueList[1].Value = 0f;
                    inputFieldList[1].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            dropdownTMP.onValueChanged.AsObservable().Subscribe(value => OnDropdownChange(value)).AddTo(this);

            // Setting text raises onValueChanged, which loads the layer's scale into the axis
            // properties through the parse handlers.
            if (targetLayerAPI != null)
                inputFieldList[0].text = targetLayerAPI.GetScale().Value.x.ToString();
            if (targetLayerAPI != null)
                inputFieldList[1].text = targetLayerAPI.GetScale().Value.y.ToString();
        }

        protected override void OnDropdownChange(int value)
        {
            foreach (System.IDisposable dispose in disposableList)
            {
                if (dispose != null) dispose.Dispose();
            }

            // When this method is called from UpdateDropdown, any exception here, such as an index
            // outside layerApis, is caught and discarded there.
            targetLayerAPI = layerApis[value];

            disposableList = new System.Collections.Generic.List<System.IDisposable> { null, null };

            if (targetLayerAPI != null)
                disposableList[0] = targetLayerAPI.GetScale().AsObservable().Subscribe(e =>
                {
                    currentValueList[0].Value = e.x;
                });

            // Besides updating the property, the Y subscription sends Y to the output and the
            // field directly. Both are refreshed even when the property already holds that value
            // and so does not emit.
            if (targetLayerAPI != null)
                disposableList[1] = targetLayerAPI.GetScale().AsObservable().Subscribe(f =>
                {
                    floatOutputList[1].OnNext(f.y);
                    inputFieldList[1].SetTextWithoutNotify(f.y.ToString());
                    currentValueList[1].Value = f.y;
                });

            
            // Ports are reconnected only on an actual change of index.
            if (oldIndex != value)
            {
                foreach (var floatInput in floatInputList)
                {
                    floatInput.ReconnectFromIn();
                }

                foreach (var floatOutput in floatOutputList)
                {
                    floatOutput.ReconnectFromOut();
                }
            }

            oldIndex = value;
        }
    }
}
