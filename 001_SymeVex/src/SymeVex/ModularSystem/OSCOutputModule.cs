/*
 * Base for modules that send OSC messages to an address the user types in. currentOSCAddress is
 * bound both ways to a text field and saved through OSCOutputModuleData. Each subclass keeps the
 * latest value from its own input and implements SendOSCMessage to send it. A trigger input
 * resends that stored value on every trigger, in addition to the sends a subclass makes when its
 * value changes.
 */
using System;
using SymeVex.Command;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.Serialization;

namespace SymeVex.ModularSystem
{
    public abstract class OSCOutputModule : Module
    {
        [Serializable]
        public class OSCOutputModuleData : PolymorphicModuleData
        {
            public string oscAddress;
        }
        
        [SerializeField] private OSCOutputModuleData oscOutputModuleData;
        
        [Header("In/Out")]
        [SerializeField] protected TriggerInput triggerInput;
        
        [Header("uGUI")]
        [SerializeField] private TMP_InputField oscAddressInputField;
        
        [FormerlySerializedAs("oscModuleOscAddressEditCommandHandler")] [FormerlySerializedAs("oscReceiverModuleOSCAddressEditCommandHandler")] [Header("Undo")]
        [SerializeField] private OSCOutputModuleOSCAddressEditCommandHandler oscOutputModuleOscAddressEditCommandHandler;
        
        public ReactiveProperty<string> currentOSCAddress = new ReactiveProperty<string>();

        public TMP_InputField OscAddressInputField => oscAddressInputField;

        /// <summary>
        /// Starts from a fresh data object. Without saved data it gets a new GUID and the
        /// GameObject's name; otherwise address, position and MIDI setup come from the cast saved
        /// data. A failed cast only logs an error.
        /// </summary>
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            oscOutputModuleData = new OSCOutputModuleData();

            base.Init(null, null, id);
            oscOutputModuleData.moduleType = ModuleType.Normal;
            oscOutputModuleData.moduleID = id;
            if (_moduleData == null)
            {
                oscOutputModuleData.guidStr = Guid.NewGuid().ToString("N");
                oscOutputModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast<OSCOutputModuleData>(_moduleData, rawJson, out var derived))
                {
                    oscOutputModuleData = derived;
                    
                    currentOSCAddress.Value = oscOutputModuleData.oscAddress;
                    
                    gameObject.transform.localPosition = oscOutputModuleData.position;
                    SetupMidiFromModuleData(oscOutputModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }
            moduleData = oscOutputModuleData;
        }

        protected override void SetupEvent()
        {
            currentOSCAddress.Subscribe(value =>
            {
                // SetTextWithoutNotify keeps onValueChanged from firing, so setting the property
                // doesn't feed back into itself.
                oscAddressInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);
            
            oscAddressInputField.onSelect.AsObservable().Subscribe(_ =>
            {
                oscOutputModuleOscAddressEditCommandHandler.SelectInput(oscOutputModuleData.guidStr, oscAddressInputField);
            }).AddTo(this);
            
            // Sends after an edit go to the new address, because subclasses read
            // currentOSCAddress.Value at send time.
            oscAddressInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                currentOSCAddress.Value = value;
            }).AddTo(this);


            // The trigger's value is ignored; each event just calls SendOSCMessage, which sends
            // the subclass's stored value, or its default if no input has arrived yet.
            triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                SendOSCMessage();
            }).AddTo(this);
        }

        protected abstract void SendOSCMessage();

        /// <summary>
        /// md must be an OSCOutputModuleData or the cast throws; the current address is written
        /// into it for saving.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            oscOutputModuleData = (OSCOutputModuleData)md;

            oscOutputModuleData.oscAddress = currentOSCAddress.Value;

            md = oscOutputModuleData;
            return md;
        }
    }
}
