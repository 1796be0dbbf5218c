/*
 * Routes a chain of layer effects onto one chosen camera: the master output camera or the effects
 * camera of one layer. The camera list and dropdown put the master camera first, then each layer's
 * effects camera in provider order, so dropdown index i above 0 maps to layerApis[i - 1]. Choosing
 * an index sets targetCamera and targetLayerAPI. Connecting the effect input adds a
 * LayerEffectsManager to that camera, and the bool input switches the effects on or off. Hovering
 * rebuilds the list, and GetDerivedModuleData saves the layer GUID, the master flag and the on
 * state.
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
    public class LayerFxModule : Module, IPointerEnterHandler
    {
        [SerializeField]
        private LayerFxModuleData layerFxModuleData;
        
        [SerializeField] 
        private TMP_Dropdown dropdownTMP;

        [SerializeField] 
        private LayerFxInput layerFxInput;
        
        [SerializeField]
        private BoolInput boolInput;

        [Header("RunTime")]
        [SerializeField] 
        private List<Camera> layerFxCameras = new List<Camera>();
        
        [SerializeField]
        private Camera targetCamera;
        public Camera TargetCamera => targetCamera;

        private ILayerAPI targetLayerAPI;
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();
        private bool currentIsOn;

        private int oldIndex;

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            layerFxModuleData = new LayerFxModuleData();
            base.Init(null, null, id);
            layerFxModuleData.moduleType = ModuleType.Normal;
            layerFxModuleData.moduleID = id;

            if (_moduleData == null)
            {
                layerFxModuleData.guidStr = Guid.NewGuid().ToString("N");
                layerFxModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out LayerFxModuleData casted))
                {
                    layerFxModuleData = casted;


                    int index = 0;
                    // A saved master selection maps to index 0. Otherwise the layer's position is
                    // shifted past the master entry. Example: with layers [A, B] and B saved,
                    // GetLastIndex gives 1 and the dropdown gets 2, which is B's effects camera. A
                    // GUID that is not found gives 0, so it lands on index 1.
                    if (layerFxModuleData.isMasterFx)
                    {
                        index = 0;
                    }
                    else
                    {
                        index = GetLastIndex(layerFxModuleData.layerGUID);
                        index++;
                    }

                    dropdownTMP.value = index;

                    // Passes !isOn to a call named for disabling, in the same sense as the bool
                    // input, which passes !value.
                    layerFxInput.ForceDisableEffectManagers(!layerFxModuleData.isOn);

                    gameObject.transform.localPosition = layerFxModuleData.position;
                    SetupMidiFromModuleData(layerFxModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            this.moduleData = layerFxModuleData;
        }


        protected override void SetupEvent()
        {
            layerFxInput.OnNodeConnectObservable
                .Subscribe(outputMaterialList =>
                {
                    // Each connect adds a new LayerEffectsManager to whichever camera is selected
                    // at that moment.
                    LayerEffectsManager layerEffectsManager = targetCamera.gameObject.AddComponent<LayerEffectsManager>();
                    layerFxInput.SetLayerEffectManager(layerEffectsManager, outputMaterialList);
                })
                .AddTo(this);
            
            boolInput.OnBoolChanged
                .Subscribe(value =>
                {
                    currentIsOn = value;
                    layerFxInput.ForceDisableEffectManagers(!value);
                })
                .AddTo(this);
                       
            
            UpdateFxCmaeras();
            
            dropdownTMP.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    OnDropdownChange(value);
                })
                .AddTo(this);
        }

        /// <summary>
        /// Rebuilds the camera list in dropdown order, with the master output camera at index 0 and
        /// one effects camera per layer after it, then refreshes the dropdown.
        /// </summary>
        private void UpdateFxCmaeras()
        {
            layerFxCameras.Clear();
            var instance = LayerAPIProvider.Instance;
            layerApis = instance.LayerAPIList;
            layerFxCameras.Add(instance.MasterOutputCamera);
            foreach (var layerApi in layerApis)
            {
                layerFxCameras.Add(layerApi.GetFxCamera());
            }
            
            UpdateDropdown();
        }
        
        private void UpdateDropdown()
        {
            int selectIndex = 0;
            // The selection follows the target layer's GUID rather than its old index, so it stays
            // on the same layer if the list order changes.
            if (targetLayerAPI != null)
            {
                selectIndex = GetLastIndex(targetLayerAPI.GetGUID());
                selectIndex++; // MasterOutputのためにIndexをずらす
            }

            dropdownTMP.options.Clear();
            foreach (var cam in layerFxCameras)
            {
                TMP_Dropdown.OptionData option = new TMP_Dropdown.OptionData();
                option.text =  cam.name;

                dropdownTMP.options.Add(option);
            }
            
            dropdownTMP.RefreshShownValue();
            dropdownTMP.value = selectIndex;
            // Any exception thrown by OnDropdownChange during the rebuild is discarded here.
            try
            {
                OnDropdownChange(selectIndex);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Returns the layer's position in layerApis, or 0 when no layer has that GUID, which is
        /// the same result as for the first layer.
        /// </summary>
        private int GetLastIndex(string lastGuid)
        {  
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
            }
            return 0;
        }

        
        private void OnDropdownChange(int value)
        {
            // 0 selects the master camera with no target layer. Other values step back one to
            // index layerApis, because layerApis has no master entry.
            if (value != 0)
            {
                int index = value - 1;
                targetLayerAPI = layerApis[index];
            }
            else
            {
                targetLayerAPI = null;
            }
            targetCamera = layerFxCameras[value];
            
            // The input is reconnected only when the index actually changes, so a rebuild that
            // keeps the same selection leaves the links as they are.
            if(oldIndex != value)
                layerFxInput.ReconnectFromIn();
            oldIndex = value;
        }
        
        
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerFxModuleData = (LayerFxModuleData)md;
            
            // When the master is selected, only isMasterFx is set, and layerGUID keeps whatever
            // value it had before.
            if (targetLayerAPI != null)
            {
                layerFxModuleData.layerGUID = targetLayerAPI.GetGUID();
                layerFxModuleData.isMasterFx = false;
            }
            else
            {
                layerFxModuleData.isMasterFx = true;
            }

            layerFxModuleData.isOn = currentIsOn;

            md = layerFxModuleData;

            return md;
        }

        [Serializable]
        public class LayerFxModuleData : PolymorphicModuleData
        {
            public string layerGUID;
            public bool isMasterFx;
            public bool isOn;
        }

        /// <summary>
        /// Hovering refreshes the camera list, so layers added since the last refresh appear in the
        /// dropdown.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            UpdateFxCmaeras();
        }

        
    }
}
