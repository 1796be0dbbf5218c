/*
 * Exposes one layer's opacity as a node. The float input sets the opacity of the layer chosen in
 * the dropdown, and the float output follows that layer's opacity value. Changing the selection
 * disposes the subscription to the old layer's opacity and subscribes to the new one. The layer
 * list comes from LayerAPIProvider on setup and on each pointer hover. The saved data records the
 * layer GUID and that layer's opacity.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UniRx;
using SymeVex.Layer;

namespace SymeVex.ModularSystem
{
    public class LayerOpacityModule : Module, IPointerEnterHandler
    {
        [SerializeField]
        private LayerOpacityModuleData layerOpacityModuleData;
        
        [SerializeField] 
        private TMP_Dropdown dropdownTMP;
        
        [SerializeField] 
        private ILayerAPI targetLayerAPI;
        private ILayerAPI oldLayerAPI;

        [SerializeField] 
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();

        [SerializeField]
        private FloatInput floatInput;
        
        [SerializeField]
        private FloatOutput floatOutput;

        private IDisposable disposable;
        private int oldIndex;
        
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            layerOpacityModuleData = new LayerOpacityModuleData();
            base.Init(null, null, id);
            layerOpacityModuleData.moduleType = ModuleType.Normal;
            layerOpacityModuleData.moduleID = id;

            if (_moduleData == null)
            {
                layerOpacityModuleData.guidStr = Guid.NewGuid().ToString("N");
                layerOpacityModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out LayerOpacityModuleData casted))
                {
                    layerOpacityModuleData = casted;

                    int index = 0;
                    // GetLastIndex gives layerApis.Count when the GUID is missing. Setting the
                    // dropdown value notifies listeners when the value changes, which can set
                    // targetLayerAPI before the opacity is applied below. If the target is still
                    // null, the saved opacity is not applied.
                    index = GetLastIndex(layerOpacityModuleData.layerGUID);
                    dropdownTMP.value = index;

                    if (targetLayerAPI != null)
                    {
                        targetLayerAPI.SetOpacity(layerOpacityModuleData.opacity);
                    }
                    
                    gameObject.transform.localPosition = layerOpacityModuleData.position;
                    SetupMidiFromModuleData(layerOpacityModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            this.moduleData = layerOpacityModuleData;
        }

        protected override void SetupEvent()
        {
            UpdateLayerAPIs();
            
            
            floatInput.OnFloatChanged
                .Subscribe(value =>
                {
                    // Input values that arrive before a layer is chosen are ignored.
                    if (targetLayerAPI != null)
                    {
                        targetLayerAPI.SetOpacity(value);
                    }
                })
                .AddTo(this);
            
            dropdownTMP.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    OnDropdownChange(value);
                })
                .AddTo(this);
        }

        private void UpdateLayerAPIs()
        {
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdown();
        }

        private void UpdateDropdown()
        {
            int selectIndex = 0;
            // Keeps the selection on the same layer by GUID. A GUID that is no longer listed gives
            // Count, which makes layerApis[value] in OnDropdownChange throw, and the catch below
            // discards that exception.
            if (targetLayerAPI != null)
            {
                selectIndex = GetLastIndex(targetLayerAPI.GetGUID());
            }

            dropdownTMP.options.Clear();
            foreach (var api in layerApis)
            {
                TMP_Dropdown.OptionData option = new TMP_Dropdown.OptionData();
                option.text = api.GetLayerName().Value;

                dropdownTMP.options.Add(option);
            }

            dropdownTMP.RefreshShownValue();
            dropdownTMP.value = selectIndex;
            try
            {
                OnDropdownChange(selectIndex);
            }
            catch
            {
                
            }
        }
        
        private int GetLastIndex(string lastGuid)
        {
            var index = 0;
            foreach (var api in layerApis)
            {
                if (api.GetGUID() == lastGuid)
                {
                    return index;
                }
                index++;
            }

            return index;
        }
        
        private void OnDropdownChange(int value)
        {
            // Only a subscription made for a previous target is disposed. On the first call there
            // is no previous target and disposable is still null.
            oldLayerAPI = targetLayerAPI;
            if (oldLayerAPI != null)
            {
                disposable.Dispose();
            }
            targetLayerAPI = layerApis[value];

            // The output mirrors every opacity value the layer sends, including changes made
            // through the float input. AddTo also ties the subscription to this GameObject's
            // lifetime.
            disposable = targetLayerAPI.GetOpacity().AsObservable().Subscribe(a =>
            {
                floatOutput.OnNext(a);
            })
            .AddTo(this);
            
            // The ports are reconnected only when the index actually changes.
            if (oldIndex != value) {
                floatInput.ReconnectFromIn();
                floatOutput.ReconnectFromOut();
            }
            
            oldIndex = value;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerOpacityModuleData = (LayerOpacityModuleData)md;
            
            // Opacity is read back from the layer, not from the last input value. With no target,
            // the earlier saved values stay.
            if (targetLayerAPI != null)
            {
                layerOpacityModuleData.layerGUID = targetLayerAPI.GetGUID();
                layerOpacityModuleData.opacity = targetLayerAPI.GetOpacity().Value;
            }
            
            md = layerOpacityModuleData;

            return md;
        }


        [Serializable]
        public class LayerOpacityModuleData : PolymorphicModuleData
        {
            public string layerGUID;
            public float opacity;
        }
        
        /// <summary>
        /// Hovering reloads the layer list, so the dropdown reflects layers added or renamed since
        /// setup.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            UpdateLayerAPIs();
        }
    }
}
