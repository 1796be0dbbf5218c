/*
 * Receives an NDI stream chosen from a dropdown and passes its texture to a render texture output.
 * While the list is closed, Update rebuilds the dropdown every frame from the discovered NDI
 * sources. A user's choice sets the receiver's source name, and SetRenderTexture then waits for a
 * texture and pushes it out. Init either starts fresh data or restores the saved source name,
 * position and MIDI setup, and GetDerivedModuleData writes the current source name back for
 * saving.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;

//SymeVexに存在するものを、Dropdownから選択することで受け取る。
namespace SymeVex.ModularSystem
{
    public class NDIReceiverModule : Module
    {
        [SerializeField] private Klak.Ndi.NdiReceiver ndiReceiver; 
        /// <summary>
        /// The source names the dropdown options were last built from; dropdown indices map into
        /// this list.
        /// </summary>
        private List<string> _sourceNames;
        /// <summary>
        /// True while Update rebuilds the options, so the value change this causes is not taken as
        /// a user choice.
        /// </summary>
        private bool _disableCallback;
        [SerializeField] NDIReceiverModuleData ndiReceiverModuleData;

        [System.Serializable]
        public class NDIReceiverModuleData : PolymorphicModuleData
        {
            public string receiveNDIName;
        }

        [Header("In/Out")]
        //out
        [SerializeField] private RenderTextureOutput renderTextureOutput;

        /// <summary>
        /// The dropdown counts as open while it has more than three children, and Update then
        /// leaves its options alone.
        /// </summary>
        private bool IsOpened => dropdownTMP.transform.childCount > 3;

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            ndiReceiverModuleData = new NDIReceiverModuleData();
            // The base setup gets no data. The derived data object is filled here and assigned to
            // moduleData at the end, even when the cast fails.
            base.Init(null, null, id);
            ndiReceiverModuleData.moduleType = ModuleType.Normal;
            ndiReceiverModuleData.moduleID = id;
            
            
            if (_moduleData == null)
            {
                ndiReceiverModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                ndiReceiverModuleData.moduleName = this.gameObject.name;
            }
            else
            {
                //ロードの時
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out NDIReceiverModuleData data))
                {
                    ndiReceiverModuleData =  data;
                    int index = 0;
                    _sourceNames = Klak.Ndi.NdiFinder.sourceNames.ToList();
                    bool check = false;
                    // index ends up as the position of the saved name in the list; entries named
                    // SymeVexMain are counted but never matched. Example: sources A, SymeVexMain,
                    // B with B saved give index 2, and _sourceNames[2] is B.
                    foreach (var _sourceName in _sourceNames)
                    {
                        if (_sourceName != "SymeVexMain")
                        {
                            if (_sourceName == ndiReceiverModuleData.receiveNDIName)
                            {
                                check = true;
                                break;
                            }
                            else 
                            {
                                index++;
                            }
                        }
                        else
                        {
                            index++;
                        }
                    }
                    
                    // If the saved source is not among the discovered ones, no source is selected.
                    if(check)
                        OnChangeValue(index);

                    this.gameObject.transform.localPosition = ndiReceiverModuleData.position;
                    
                    SetupMidiFromModuleData(ndiReceiverModuleData);
                    
                }
                else
                {
                    Debug.LogError("リストが不正");
                }
            }
            moduleData = ndiReceiverModuleData;

        }

        protected override void SetupEvent()
        {
            dropdownTMP.onValueChanged.AsObservable().Subscribe(x =>
            {
                OnChangeValue(x);
            }).AddTo(this);
        }

        private async UniTaskVoid SetRenderTexture()
        {
            // Waits one frame at a time until the output has its RenderTexture, then waits five
            // more frames.
            while (renderTextureOutput.RenderTexture == null)
            {
                await UniTask.DelayFrame(1);
            }
            
            await UniTask.DelayFrame(5);

            int whileCount = 0;
            
            // Exits as soon as the receiver has a texture, checked after at least one frame, or
            // after 101 frames. Whatever texture the receiver holds at that point is forwarded.
            while (ndiReceiver.texture == null || whileCount < 100)
            {
                await UniTask.DelayFrame(1);
                whileCount++;
                
                if (whileCount > 100 || ndiReceiver.texture != null)
                {
                    break;
                }
            }
            
            renderTextureOutput.OnNext(ndiReceiver.texture);
            
            await UniTask.DelayFrame(1);
        }

        [Header("uGUI")]
        [SerializeField] private TMPro.TMP_Dropdown dropdownTMP;

        void Update() {
            
            if (IsOpened) {
                return;
            }

            _sourceNames = Klak.Ndi.NdiFinder.sourceNames.ToList();
            string name;
            {
                name = ndiReceiver.ndiName;
            }

            // Select the item correspond to the current setting.
            var index = _sourceNames.IndexOf(name);

            // Add the item if it's absent.
            if (index < 0) {
                // If the current source name is no longer discovered, it is appended, so the
                // dropdown still shows the active selection.
                index = _sourceNames.Count;
                _sourceNames.Add(name);
            }

            // Update the dropdown menu.
            _disableCallback = true;
            dropdownTMP.ClearOptions();
            dropdownTMP.AddOptions(_sourceNames);
            dropdownTMP.value = index;
            dropdownTMP.RefreshShownValue();
            _disableCallback = false;
        }

        // Callback of dropdown menu.
        public void OnChangeValue(int value) {
            if (_disableCallback) {
                return;
            }

            {
                ndiReceiver.ndiName = _sourceNames[value];
            }
            
            // Not awaited; the wait for the new texture runs over the following frames.
            SetRenderTexture();
        }
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be an NDIReceiverModuleData or the cast throws. The same object is updated
            // and returned.
            ndiReceiverModuleData = (NDIReceiverModuleData)md;

            ndiReceiverModuleData.receiveNDIName = ndiReceiver.ndiName;
            
            md = ndiReceiverModuleData;
            return md;
        }
    }
}
