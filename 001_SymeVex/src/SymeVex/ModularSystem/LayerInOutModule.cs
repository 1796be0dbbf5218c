/*
 * Connects one layer to the node graph. A render texture fed into the input is rendered as custom
 * content on the chosen layer, and the layer's output texture is sent out of the output port. The
 * dropdown lists layers from LayerAPIProvider in order, and its index is the layer's position in
 * layerApis. For layer groups the input object is deactivated and only the output is used. On
 * load, the saved layer GUID picks the selection through the dropdown, and again after a short
 * frame delay in TryInitConnection.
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
    public class LayerInOutModule : Module, IPointerEnterHandler
    {
        [SerializeField]
        private LayerInOutModuleData layerInOutModuleData;
        
        private ILayerAPI targetLayerAPI;
        private ILayerAPI oldLayerAPI;

        [Header("In")]
        [SerializeField] 
        private RenderTextureInput renderTextureInput;

        [Header("Output")]
        [SerializeField]
        private RenderTextureOutput renderTextureOutput;

        [Header("UI")]
        [SerializeField] 
        private TMP_Dropdown dropdownTMP;
        
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();
        private int oldIndex;

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            layerInOutModuleData = new LayerInOutModuleData();
            base.Init(null, null, id);
            layerInOutModuleData.moduleType = ModuleType.Normal;
            layerInOutModuleData.moduleID = id;

            if (_moduleData == null)
            {
                layerInOutModuleData.guidStr = Guid.NewGuid().ToString("N");
                layerInOutModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out LayerInOutModuleData casted))
                {
                    layerInOutModuleData = casted;

                    int index = 0;
                    // GetLastIndex returns layerApis.Count when the GUID is not found.
                    // TryInitConnection then skips the connection for that out-of-range index.
                    index = GetLastIndex(layerInOutModuleData.layerGUID);
                    dropdownTMP.value = index;
                    
                    gameObject.transform.localPosition = layerInOutModuleData.position;
                    SetupMidiFromModuleData(layerInOutModuleData);
                    TryInitConnection(index);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            this.moduleData = layerInOutModuleData;
        }

        /// <summary>
        /// Waits three frames at the last post-late-update timing before choosing the layer. It
        /// then does the same group and non-group setup as OnDropdownChange, but does not reconnect
        /// the ports. An empty list or an out-of-range index makes it return without changes.
        /// </summary>
        private async void TryInitConnection(int index)
        {
            await UniTask.DelayFrame(3, PlayerLoopTiming.LastPostLateUpdate);
            if (layerApis.Count < 1 || index < 0 || index >= layerApis.Count)
            {
                return;
            }

            if (layerApis[index].GetIsLayerGroup())
            {
                renderTextureInput.gameObject.SetActive(false);
                targetLayerAPI = layerApis[index];
                renderTextureOutput.OnNext(targetLayerAPI.GetOutputTexture().Value);
                
            }
            else
            {
                renderTextureInput.gameObject.SetActive(true);
                targetLayerAPI = layerApis[index];
                renderTextureOutput.OnNext(targetLayerAPI.GetOutputTexture().Value);
            }
        }
        

        protected override void SetupEvent()
        {
            UpdateLayerAPIs();

            renderTextureInput.OnRenderTextureChanged
                .Subscribe(rendeTex =>
                {
                    // Textures that arrive before a layer is chosen are dropped.
                    if (targetLayerAPI == null)
                        return;
                    
                    var customContentData = new Content.CustomContentData();
                    // The name comes from this module's GUID, so each module renders under a
                    // single content name of its own on the layer.
                    customContentData.uniqueName = layerInOutModuleData.guidStr + "CustomContent";
                    customContentData.contentType = Content.ContentType.Custom;
                    customContentData.renderTexture = rendeTex;
                                                
                    targetLayerAPI.TryRenderContent(customContentData);

                    var info = new MaterialInformation();
                    info.FileType = FileType.Custom;
                })
                .AddTo(this);

            renderTextureInput.OnDisconnect
                .Subscribe(_ =>
                {
                    // Disconnecting the input stops the layer's content. With no target, nothing
                    // happens.
                    targetLayerAPI?.TryStopRenderContent();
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
            if (targetLayerAPI != null)
            {
                selectIndex = GetLastIndex(targetLayerAPI.GetGUID());
                // A GUID that is no longer listed comes back as Count. Example: with 3 layers and
                // the target removed, GetLastIndex gives 3, so the selection resets to 0 and the
                // target is cleared.
                if (selectIndex >= layerApis.Count)
                {
                    selectIndex = 0;
                    targetLayerAPI = null;
                }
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
            // Exceptions from OnDropdownChange, such as indexing an empty layerApis, are discarded
            // here.
            try
            {
                OnDropdownChange(selectIndex);
            }
            catch
            {
                
            }
        }
        
        /// <summary>
        /// Returns the position of the layer with this GUID, or layerApis.Count when none matches.
        /// Callers test for that value.
        /// </summary>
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
            Debug.Log("value" + value);
            // The ports are reconnected only when the index differs from the one stored by the
            // previous call.
            if (oldIndex != value)
            {
                renderTextureInput.ReconnectFromIn();
                renderTextureOutput.ReconnectFromOut();
            }

            oldIndex = value;
            
            // value must be a valid index into layerApis. Both branches set the target and send
            // its current output texture; they differ only in whether the input object is active.
            if (layerApis[value].GetIsLayerGroup())
            {
                renderTextureInput.gameObject.SetActive(false);
                targetLayerAPI = layerApis[value];
                renderTextureOutput.OnNext(targetLayerAPI.GetOutputTexture().Value);
                
            }
            else
            {
                renderTextureInput.gameObject.SetActive(true);
                targetLayerAPI = layerApis[value];
                renderTextureOutput.OnNext(targetLayerAPI.GetOutputTexture().Value);
            }
        }
        
        
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerInOutModuleData = (LayerInOutModuleData)md;
            
            // With no target, the previously saved layerGUID is kept.
            if (targetLayerAPI != null)
            {
                layerInOutModuleData.layerGUID = targetLayerAPI.GetGUID();
            }
            
            md = layerInOutModuleData;

            return md;
        }
        
        [Serializable]
        public class LayerInOutModuleData : PolymorphicModuleData
        {
            public string layerGUID;
        }

        /// <summary>
        /// Hovering reloads the layer list, so added or renamed layers show up in the dropdown.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            UpdateLayerAPIs();
        }
    }
}
