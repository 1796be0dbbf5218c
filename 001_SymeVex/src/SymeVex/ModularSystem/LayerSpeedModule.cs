/*
 * Connects a chosen layer's speed to one float input and one float output. A dropdown lists the
 * layers from LayerAPIProvider. Selecting a layer routes every incoming float to that layer's
 * SetSpeed and streams its GetSpeed value to the output. Selecting a layer group hides both ports
 * instead. The selected layer's guid and current speed are written by GetDerivedModuleData and
 * reapplied in Init.
 */
using SymeVex.Layer;
using System.Collections.Generic;
using System;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class LayerSpeedModule : Module, IPointerEnterHandler
    {
        [Serializable]
        public class LayerSpeedModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Guid of the selected layer, matched against ILayerAPI.GetGUID when the module is
            /// restored.
            /// </summary>
            public string layerGUID;
            /// <summary>
            /// Speed captured when the data was saved; Init passes it to SetSpeed on the restored
            /// layer.
            /// </summary>
            public float speed;
        }

        [SerializeField] private LayerSpeedModuleData layerSpeedModuleData;

        private List<ILayerAPI> layerApis = new List<ILayerAPI>();
        private ILayerAPI targetLayerAPI;
        /// <summary>
        /// Previous target; OnDropdownChange checks it only to decide whether to dispose the old
        /// speed subscription.
        /// </summary>
        private ILayerAPI oldLayerAPI;

        [SerializeField] private FloatInput floatInput;
        [SerializeField] private FloatOutput floatOutput;

        [Header("UI")]
        [SerializeField] private TMP_Dropdown dropdownTMP;

        /// <summary>
        /// The single subscription to the current target's speed stream, replaced on each non-group
        /// selection.
        /// </summary>
        private IDisposable disposable;

        private int oldIndex = 0;

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // Fresh data is created before base.Init, so the null check in SetupEvent sees an
            // object with default fields rather than data left from earlier.
            this.layerSpeedModuleData = new LayerSpeedModuleData();
            base.Init(null, null, id);

            layerSpeedModuleData.moduleType = ModuleType.Normal;
            layerSpeedModuleData.moduleID = id;
            if (_moduleData == null)
            {
                // A new module gets a new guid in "N" format (32 hex digits, no hyphens) and takes
                // its name from the GameObject.
                layerSpeedModuleData.guidStr = Guid.NewGuid().ToString("N");
                layerSpeedModuleData.moduleName = gameObject.name;
            }
            else if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out LayerSpeedModuleData derivedModuleData))
            {
                this.layerSpeedModuleData = derivedModuleData;
                // SetupEvent already ran from base.Init with fresh data, so the saved layer is
                // selected here; the dropdown change picks the target layer.
                dropdownTMP.value = GetLastIndex(this.layerSpeedModuleData.layerGUID);
                // The saved speed is reapplied only after the dropdown has resolved the target,
                // and only if a layer was found. It needs a Layer component on the layer's
                // GameObject.
                if (targetLayerAPI != null) targetLayerAPI.GetGameObject().GetComponent<SymeVex.Layer.Layer>().SetSpeed(this.layerSpeedModuleData.speed);
                gameObject.transform.localPosition = this.layerSpeedModuleData.position;
                SetupMidiFromModuleData(layerSpeedModuleData);
            }
            else Debug.LogError("キャスト失敗");

            // moduleData is assigned in every branch. If the cast fails, it receives the fresh
            // default data.
            moduleData = this.layerSpeedModuleData;
        }

        protected override void SetupEvent()
        {
            if (layerSpeedModuleData != null)
            {
                dropdownTMP.value = GetLastIndex(layerSpeedModuleData.layerGUID);
            }

            UpdateLayerAPIs();

            // There is no throttling here, so every incoming value goes straight to SetSpeed on
            // the current target.
            floatInput.OnFloatChanged.Subscribe(value =>
            {
                if (targetLayerAPI != null) targetLayerAPI.GetGameObject().GetComponent<SymeVex.Layer.Layer>().SetSpeed(value);
            }).AddTo(this);

            dropdownTMP.onValueChanged.AsObservable().Subscribe(value => OnDropdownChange(value)).AddTo(this);
        }

        private void UpdateLayerAPIs()
        {
            layerApis = LayerAPIProvider.Instance.LayerAPIList;

            UpdateDropdown();
        }

        private void UpdateDropdown()
        {
            int index = 0;
            if (targetLayerAPI != null)
            {
                // GetLastIndex returns layerApis.Count when the guid is not found, for example
                // after the layer was removed. With three layers a missing guid gives 3, which is
                // reset to 0.
                index = GetLastIndex(targetLayerAPI.GetGUID());
                if (index >= layerApis.Count) index = 0;
            }

            dropdownTMP.options.Clear();

            foreach (var layer in layerApis)
            {
                dropdownTMP.options.Add(new TMP_Dropdown.OptionData
                {
                    text = layer.GetLayerName().Value
                });
            }

            dropdownTMP.RefreshShownValue();
            dropdownTMP.value = index;

            // Exceptions from OnDropdownChange are discarded. An empty layer list makes
            // layerApis[0] throw there.
            try
            {
                OnDropdownChange(index);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the position of the first layer whose guid matches, or layerApis.Count if none
        /// does.
        /// </summary>
        private int GetLastIndex(string lastGuid)
        {
            int index = 0;
            foreach (var layer in layerApis)
            {
                if (layer.GetGUID() == lastGuid) return index;
                index++;
            }

            return index;
        }

        private void OnDropdownChange(int value)
        {
            oldLayerAPI = targetLayerAPI;
            if(oldLayerAPI != null && disposable != null) disposable.Dispose();

            targetLayerAPI = layerApis[value];


            // For a group, both ports are hidden, no speed subscription is made and oldIndex is
            // not updated.
            if (targetLayerAPI.GetIsLayerGroup())
            {
                floatInput.gameObject.SetActive(false);
                floatOutput.gameObject.SetActive(false);
            }
            else
            {
                floatInput.gameObject.SetActive(true);
                floatOutput.gameObject.SetActive(true);
                targetLayerAPI = layerApis[value];

                SymeVex.Layer.Layer tempLayer = targetLayerAPI.GetGameObject().GetComponent<SymeVex.Layer.Layer>();

                // Sends the current speed at once, so the output carries a value before the
                // layer's speed next changes.
                floatOutput.OnNext(tempLayer.GetSpeed().Value);

                // AddTo(this) also ties the subscription to the module's lifetime, in addition to
                // the explicit Dispose on the next selection.
                disposable = tempLayer.GetSpeed()
                    .AsObservable()
                    .Subscribe(value =>
                    {
                        floatOutput.OnNext(value);
                    }).AddTo(this);
                
                if (oldIndex != value)
                {
                    floatInput.ReconnectFromIn();
                    floatOutput.ReconnectFromOut();
                }

                oldIndex = value;
            }
        }

        /// <summary>
        /// Saves the guid of the selected layer, and stores the layer's speed in the speed field.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The explicit cast throws InvalidCastException if md is not a LayerSpeedModuleData.
            // When no target exists, the saved guid and speed are left as they were.
            this.layerSpeedModuleData = (LayerSpeedModuleData)md;
            if (targetLayerAPI != null)
            {
                layerSpeedModuleData.layerGUID = targetLayerAPI.GetGUID();
                layerSpeedModuleData.speed = targetLayerAPI.GetGameObject().GetComponent<SymeVex.Layer.Layer>().GetSpeed().Value;
            }
            md = this.layerSpeedModuleData;
            return md;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Refreshing on hover lets newly added or renamed layers appear in the dropdown before
            // the user opens it.
            UpdateLayerAPIs();
        }
    }
}
