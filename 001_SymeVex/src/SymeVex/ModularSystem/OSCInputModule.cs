/*
 * Base for modules that turn incoming OSC messages into outputs, holding the address they listen
 * on. The address lives in currentOSCAddress and is kept in step with a text field in both
 * directions. It is saved and restored through OSCInputModuleData. Subclasses call base.SetupEvent
 * and compare each received message's address against it.
 */
using System;
using SymeVex.Command;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.Serialization;

namespace SymeVex.ModularSystem
{
    public abstract class OSCInputModule : Module
    {
        [Serializable]
        public class OSCInputModuleData : PolymorphicModuleData
        {
            public string oscAddress;
        }
        
        [FormerlySerializedAs("oscReceiverModuleData")] [SerializeField] private OSCInputModuleData oscInputModuleData;
        
        [Header("uGUI")]
        [SerializeField] private TMP_InputField oscAddressInputField;
        
        [FormerlySerializedAs("oscModuleOscAddressEditCommandHandler")] [FormerlySerializedAs("oscReceiverModuleOSCAddressEditCommandHandler")]
        [Header("Undo")]
        [SerializeField] private OSCInputModuleOSCAddressEditCommandHandler oscInputModuleOscAddressEditCommandHandler;
        
        public ReactiveProperty<string> currentOSCAddress = new ReactiveProperty<string>();

        public TMP_InputField OscAddressInputField => oscAddressInputField;

        /// <summary>
        /// Starts from a fresh data object. Without saved data it gets a new GUID and the
        /// GameObject's name; otherwise address, position and MIDI setup come from the cast saved
        /// data. A failed cast only logs an error.
        /// </summary>
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            oscInputModuleData = new OSCInputModuleData();

            base.Init(null, null, id);
            oscInputModuleData.moduleType = ModuleType.Normal;
            oscInputModuleData.moduleID = id;
            if (_moduleData == null)
            {
                oscInputModuleData.guidStr = Guid.NewGuid().ToString("N");
                oscInputModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast<OSCInputModuleData>(_moduleData, rawJson, out var derived))
                {
                    oscInputModuleData = derived;
                    
                    currentOSCAddress.Value = oscInputModuleData.oscAddress;
                    
                    gameObject.transform.localPosition = oscInputModuleData.position;
                    SetupMidiFromModuleData(oscInputModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }
            moduleData = oscInputModuleData;
        }

        protected override void SetupEvent()
        {
            // SetTextWithoutNotify keeps the field's onValueChanged from firing, so a property
            // change doesn't loop back into the property.
            currentOSCAddress.Subscribe(value =>
            {
                oscAddressInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);
            
            oscAddressInputField.onSelect.AsObservable().Subscribe(_ =>
            {
                // Selecting the field hands this module's GUID and the field itself to the undo
                // command handler.
                oscInputModuleOscAddressEditCommandHandler.SelectInput(oscInputModuleData.guidStr, oscAddressInputField);
            }).AddTo(this);
            
            // Every keystroke updates the address at once, so subclass matching changes as the
            // user types.
            oscAddressInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                currentOSCAddress.Value = value;
            }).AddTo(this);
        }

        
        
        /// <summary>
        /// md must be an OSCInputModuleData or the cast throws; the current address is written into
        /// it for saving.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            oscInputModuleData = (OSCInputModuleData)md;
            
            oscInputModuleData.oscAddress = currentOSCAddress.Value;

            md = oscInputModuleData;
            return md;
        }
    }
}
