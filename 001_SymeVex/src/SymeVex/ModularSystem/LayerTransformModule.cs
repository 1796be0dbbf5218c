/*
 * Shared base for modules that bind a layer's transform values, one axis at a time, to text fields
 * and float ports. It holds the layer list and dropdown, the selected layer, the per-axis
 * ReactiveProperties and the layer subscriptions. Subclasses fill currentValueList and
 * disposableList in SetupEvent and rebind the layer in OnDropdownChange. Init restores the saved
 * layer and per-axis values. GetDerivedModuleData writes them back. Hovering refreshes the layer
 * list.
 */
using SymeVex.Command;
using SymeVex.Layer;
using System;
using System.Collections.Generic;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public abstract class LayerTransformModule : Module, IPointerEnterHandler
    {
        [Serializable]
        public class LayerTransformModuleData : PolymorphicModuleData
        {
            public string layerGUID;
            /// <summary>
            /// One entry per axis, in the order of currentValueList.
            /// </summary>
            public List<float> valueList = new List<float>();
        }

        [SerializeField] protected LayerTransformModuleData layerTransformModuleData;

        protected List<ILayerAPI> layerApis = new List<ILayerAPI>();
        protected ILayerAPI targetLayerAPI;

        [Header("Input")]
        [SerializeField] protected List<FloatInput> floatInputList = new List<FloatInput>();

        [Header("Output")]
        [SerializeField] protected List<FloatOutput> floatOutputList = new List<FloatOutput>();

        /// <summary>
        /// Layer subscriptions, one per axis slot. They are not tied to the module with AddTo, so
        /// they are disposed on each dropdown change and in OnDestroy.
        /// </summary>
        protected List<IDisposable> disposableList = new List<IDisposable>();

        [SerializeField] protected List<TMP_InputField> inputFieldList = new List<TMP_InputField>();
        [Header("UI")]
        [SerializeField] protected TMP_Dropdown dropdownTMP;
        /// <summary>
        /// Stays null until a subclass's SetupEvent assigns it; InputFieldList and CurrentValueList
        /// expose these lists to other code.
        /// </summary>
        protected List<ReactiveProperty<float>> currentValueList;
        public List<TMP_InputField> InputFieldList => inputFieldList;
        public List<ReactiveProperty<float>> CurrentValueList => currentValueList;

        [Header("Undo")]
        [SerializeField] protected TransformModuleEditCommandHandler transformModuleEditCommandHandler;

        protected abstract override void SetupEvent();

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            this.layerTransformModuleData = new LayerTransformModuleData();
            base.Init(null, null, id);

            layerTransformModuleData.moduleType = ModuleType.Normal;
            layerTransformModuleData.moduleID = id;
            if (_moduleData == null)
            {
                layerTransformModuleData.guidStr = Guid.NewGuid().ToString("N");
                layerTransformModuleData.moduleName = gameObject.name;
            }
            else if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out LayerTransformModuleData derivedModuleData))
            {
                this.layerTransformModuleData = derivedModuleData;
                int index = 0;
                // Selects the saved layer in the dropdown. GetLastIndex gives layerApis.Count when
                // the guid is no longer listed.
                index = GetLastIndex(this.layerTransformModuleData.layerGUID);
                dropdownTMP.value = index;
                
                index = 0;
                // Assigning text raises onValueChanged, so each saved value is parsed into its
                // axis property and written to the layer. Example: [0, 45, 0] on the rotation
                // module sets a Y rotation of 45.
                foreach (var value in layerTransformModuleData.valueList)
                {
                    Debug.Log("valueは" + value.ToString());
                    inputFieldList[index].text = value.ToString();
                    index++;
                }
                gameObject.transform.localPosition = this.layerTransformModuleData.position;
                SetupMidiFromModuleData(layerTransformModuleData);
            }
            else Debug.LogError("キャスト失敗");

            moduleData = this.layerTransformModuleData;
        }

        public void UpdateLayerAPIs()
        {
            layerApis = LayerAPIProvider.Instance.LayerAPIList;

            UpdateDropdown();
        }

        protected void UpdateDropdown()
        {
            int index = 0;
            if(targetLayerAPI != null)
            {
                // If the target's guid is not found, this gives layerApis.Count, and the call to
                // OnDropdownChange below then fails inside the try.
                index = GetLastIndex(targetLayerAPI.GetGUID());
            }

            dropdownTMP.options.Clear();

            foreach(var layer in layerApis)
            {
                dropdownTMP.options.Add(new TMP_Dropdown.OptionData
                {
                    text = layer.GetLayerName().Value
                });
            }

            dropdownTMP.RefreshShownValue();
            dropdownTMP.value = index;

            // Any exception from the subclass's OnDropdownChange is discarded, for example
            // layerApis[index] on an empty list.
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
        protected int GetLastIndex(string lastGuid)
        {
            int index = 0;
            foreach (var layer in layerApis)
            {
                if (layer.GetGUID() == lastGuid) return index;
                index++;
            }

            return index;
        }

        protected abstract void OnDropdownChange(int value);

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            this.layerTransformModuleData = (LayerTransformModuleData)md;
            // The guid is saved only when a target exists; otherwise the previously saved guid is
            // kept.
            if (targetLayerAPI != null) layerTransformModuleData.layerGUID = targetLayerAPI.GetGUID();
            // Snapshots the axis values in order. For example, rotation X 10, Y 20, Z 0 gives [10,
            // 20, 0], and scale gives two entries.
            layerTransformModuleData.valueList = currentValueList.ConvertAll(x => x.Value);
            md = this.layerTransformModuleData;
            return md;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            UpdateLayerAPIs();
        }

        protected virtual void OnDestroy()
        {
            // Only the layer subscriptions need disposing here; the others were tied to the module
            // with AddTo(this).
            foreach (IDisposable disposable in disposableList)
            {
                if (disposable != null) disposable.Dispose();
            }
        }
    }
}
