/*
 * Shared base for modules that send one OSC message to an editable address. A subclass supplies
 * SendOSCMessage and calls Send with its values, and the Trigger port calls SendOSCMessage on
 * every pulse so the current value can be resent on demand. Loading copies the saved address into
 * the reactive property before running the OnApplyData hook, and saving writes the address back
 * before the OnSaveData hook, letting subclasses keep extra fields in the same data object.
 */
using TMPro;
using UniRx;
using SymeVex.UIToolkit;
using uOSC;
using UnityEngine;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace SymeVex.ModularSystemV2
{
    public abstract class OSCOutputModule : Module
    {
        [InputPort("Trigger", "Trigger")]
        public TriggerInput triggerInput = new TriggerInput(true);

        /// <summary>
        /// Bound to the text field; a null or empty address makes Send return without sending.
        /// </summary>
        public ReactiveProperty<string> currentOSCAddress = new ReactiveProperty<string>();

        [SerializeField]
        private OSCOutputModuleData oscOutputModuleData;

        [Serializable]
        public class OSCOutputModuleData : PolymorphicModuleData
        {
            public string oscAddress;
            public string stringValue = "";
        }

        protected abstract void SendOSCMessage();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            oscOutputModuleData = new OSCOutputModuleData();
            oscOutputModuleData.moduleType = ModuleType.Normal;
            oscOutputModuleData.moduleID = id;
            return oscOutputModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out OSCOutputModuleData data))
            {
                oscOutputModuleData = data;
                currentOSCAddress.Value = oscOutputModuleData.oscAddress;
                moduleData = oscOutputModuleData;
                // Runs after moduleData and the address are set, so subclasses restore their own
                // fields from the loaded data.
                OnApplyData(oscOutputModuleData);
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                SendOSCMessage();
            }).AddTo(this);
        }

        protected virtual void OnApplyData(OSCOutputModuleData data) { }
        protected virtual void OnSaveData(OSCOutputModuleData data) { }

        protected void Send(params object[] values)
        {
            if (string.IsNullOrEmpty(currentOSCAddress.Value))
            {
                return;
            }

            // The values are passed on as the message arguments in the order given.
            OSCManagerWrapper.Instance.oscManager.SendOSCMessage(currentOSCAddress.Value, values);
        }


        public override void InitCustomUI()
        {
            var textField = ModuleUIHelper.CreateStringField(currentOSCAddress, this);
            GeneratedNode.AddContent(textField);

        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            oscOutputModuleData = (OSCOutputModuleData)md;
            // The current text field value is saved, not the one last loaded.
            oscOutputModuleData.oscAddress = currentOSCAddress.Value;
            OnSaveData(oscOutputModuleData);
            md = oscOutputModuleData;
            return md;
        }
    }

}
