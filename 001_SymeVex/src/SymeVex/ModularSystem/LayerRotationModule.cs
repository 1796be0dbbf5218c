/*
 * Binds the X, Y and Z components of a chosen layer's rotation to three text fields, three float
 * inputs and three float outputs. Each axis has a ReactiveProperty in currentValueList that acts
 * as a hub. Text edits, throttled float inputs and the layer's own rotation stream all write into
 * it. Its subscriber pushes the value back out to the field, the layer and the output.
 * OnDropdownChange switches which layer feeds those properties, first disposing the previous
 * layer's subscriptions held in disposableList.
 */
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class LayerRotationModule : LayerTransformModule
    {
        private ReactiveProperty<float> currentX = new ReactiveProperty<float>();
        private ReactiveProperty<float> currentY = new ReactiveProperty<float>();
        private ReactiveProperty<float> currentZ = new ReactiveProperty<float>();
        /// <summary>
        /// Last dropdown index handled by OnDropdownChange. It starts at 0, so a first selection of
        /// index 0 does not trigger a reconnect of the ports.
        /// </summary>
        private int oldIndex = 0;

        protected override void SetupEvent()
        {
            disposableList = new System.Collections.Generic.List<System.IDisposable> { null, null, null };
            currentValueList = new System.Collections.Generic.List<ReactiveProperty<float>> { currentX, currentY, currentZ };

            // Runs before the axis subscribers exist. It fills layerApis, rebuilds the dropdown
            // and, through OnDropdownChange, starts feeding the layer's current rotation into the
            // three properties.
            UpdateLayerAPIs();
            // Subscribing to a UniRx ReactiveProperty emits its current value at once, so the
            // field, layer and output are synced here. When the layer echoes the rotation back,
            // the property receives an equal value and does not emit again, which ends the loop.
            // Only X is replaced; Y and Z are read from the layer at that moment.
            currentValueList[0].Subscribe(value =>
            {
                inputFieldList[0].SetTextWithoutNotify(value.ToString());
                if (targetLayerAPI != null) targetLayerAPI.SetRotation(
                    new Vector3 (value, targetLayerAPI.GetRotation().Value.y, targetLayerAPI.GetRotation().Value.z));
                floatOutputList[0].OnNext(value);
            }).AddTo(this);

            currentValueList[1].Subscribe(value =>
            {
                inputFieldList[1].SetTextWithoutNotify(value.ToString());
                if (targetLayerAPI != null) targetLayerAPI.SetRotation(
                    new Vector3(targetLayerAPI.GetRotation().Value.x, value, targetLayerAPI.GetRotation().Value.z));
                floatOutputList[1].OnNext(value);
            }).AddTo(this);

            currentValueList[2].Subscribe(value =>
            {
                inputFieldList[2].SetTextWithoutNotify(value.ToString());
                if (targetLayerAPI != null) targetLayerAPI.SetRotation(
                    new Vector3(targetLayerAPI.GetRotation().Value.x, targetLayerAPI.GetRotation().Value.y, value));
                floatOutputList[2].OnNext(value);
            }).AddTo(this);

            // ThrottleFrame(1) waits until a frame passes with no new value. A burst of incoming
            // values within one frame therefore writes only its last value.
            floatInputList[0].OnFloatChanged.ThrottleFrame(1).Subscribe(value => currentValueList[0].Value = value).AddTo(this);
            floatInputList[1].OnFloatChanged.ThrottleFrame(1).Subscribe(value => currentValueList[1].Value = value).AddTo(this);
            floatInputList[2].OnFloatChanged.ThrottleFrame(1).Subscribe(value => currentValueList[2].Value = value).AddTo(this);

            inputFieldList[0].onSelect.AsObservable().Subscribe(_ => transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[0], 0)).AddTo(this);
            // Example: deleting "5" gives "", which sets the axis to 0. The subscriber then writes
            // "0" into the field, and the next line clears it again, so the field stays blank
            // while the user types. Text that is neither a number nor empty, such as "-", leaves
            // the value unchanged.
            inputFieldList[0].onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float f)) currentValueList[0].Value = f;
                else if (value == "")
                {
                    currentValueList[0].Value = 0f;
                    inputFieldList[0].SetTextWithoutNotify("");
                }
            }).AddTo(this);
            inputFieldList[1].onSelect.AsObservable().Subscribe(_ => transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[1], 1)).AddTo(this);
            inputFieldList[1].onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float f)) currentValueList[1].Value = f;
                else if (value == "")
                {
                    currentValueList[1].Value = 0f;
                    inputFieldList[1].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            inputFieldList[2].onSelect.AsObservable().Subscribe(_ => transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[2], 2)).AddTo(this);
            inputFieldList[2].onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float f)) currentValueList[2].Value = f;
                else if (value == "")
                {
                    currentValueList[2].Value = 0f;
                    inputFieldList[2].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            dropdownTMP.onValueChanged.AsObservable().Subscribe(value => OnDropdownChange(value)).AddTo(this);

            // Assigning text, unlike SetTextWithoutNotify, raises onValueChanged. These lines
            // therefore run the parse handlers above and load the layer's current rotation into
            // the axis properties.
            if (targetLayerAPI != null)
                inputFieldList[0].text = targetLayerAPI.GetRotation().Value.x.ToString();
            if (targetLayerAPI != null)
                inputFieldList[1].text = targetLayerAPI.GetRotation().Value.y.ToString();
            if (targetLayerAPI != null)
                inputFieldList[2].text = targetLayerAPI.GetRotation().Value.z.ToString();
        }

        protected override void OnDropdownChange(int value)
        {
            // Subscriptions to the previous layer are disposed first, so its rotation stops
            // writing into the shared properties.
            foreach (System.IDisposable dispose in disposableList)
            {
                if (dispose != null) dispose.Dispose();
            }

            targetLayerAPI = layerApis[value];

            disposableList = new System.Collections.Generic.List<System.IDisposable> { null, null, null };

            // There are three separate subscriptions to the same rotation, one per component. Each
            // writes only its own component when the rotation changes.
            if (targetLayerAPI != null)
                disposableList[0] = targetLayerAPI.GetRotation().AsObservable().Subscribe(e =>
                {
                    currentValueList[0].Value = e.x;
                });

            if (targetLayerAPI != null)
                disposableList[1] = targetLayerAPI.GetRotation().AsObservable().Subscribe(f =>
                {
                    currentValueList[1].Value = f.y;
                });

            if (targetLayerAPI != null)
                disposableList[2] = targetLayerAPI.GetRotation().AsObservable().Subscribe(i =>
                {
                    currentValueList[2].Value = i.z;
                });

            // Ports are reconnected only when the index actually changes; reselecting the same
            // entry keeps the existing connections.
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
