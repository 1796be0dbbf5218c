/*
 * Holds one boolean in toggleValue and forwards every change to the Bool output port. The value
 * can be set by the input port, by the toggle in the node, by the control-panel toggle, or by
 * MIDI. Because the output subscription is a ReactiveProperty subscription, it also emits the
 * current value as soon as SetupEvent runs. GetDerivedModuleData copies the value back into the
 * data object when the module is saved.
 */
using System;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using UniRx;
using System.Reflection;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("UI", "Toggle", "Toggle", 0, "Toggle")]
    public class ToggleModule : Module
    {

        [Serializable]
        public class ToggleModuleData : PolymorphicModuleData
        {
            public bool toggleBool = false;
        }

        [SerializeField]
        private ToggleModuleData toggleModuleData;

        /// <summary>
        /// Mirrors the false default into toggleValue so the UI and the saved data start out in
        /// agreement.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            toggleModuleData = new ToggleModuleData();
            toggleModuleData.moduleType = ModuleType.Normal;
            toggleModuleData.moduleID = id;
            toggleModuleData.toggleBool = false;
            toggleValue.Value = toggleModuleData.toggleBool;

            return toggleModuleData;
        }

        /// <summary>
        /// If the cast fails, it returns false and the current value is left alone.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ToggleModuleData>(baseData, rawJson, out var data))
            {
                toggleModuleData = data;
                toggleValue.Value = toggleModuleData.toggleBool;
                moduleData = toggleModuleData;
                return true;
            }
            return false;
        }

        // 入力（Boolチェンジ時）
        [InputPort("In", "In", 0)]
        public BoolInput boolInput = new BoolInput();

        // 出力（Boolチェンジ時）
        [OutputPort("Out", "Bool Output")]
        public BoolOutput boolOutput = new BoolOutput();

        /// <summary>
        /// Repeated equal values are dropped, so the output fires only on real changes, for example
        /// true followed by true emits once.
        /// </summary>
        public ReactiveProperty<bool> toggleValue = new ReactiveProperty<bool>(false);


        protected override void SetupEvent()
        {
            // Port input overwrites the value directly, even if it was just flipped by UI or MIDI.
            boolInput.OnBoolChanged.Subscribe(value =>
            {
                toggleValue.Value = value;
            }).AddTo(this);

            toggleValue.Subscribe(value =>
            {
                boolOutput.OnNext(value);
            }).AddTo(this);
        }

        public override void InitCustomUI()
        {
            var toggle = new SynapseToggle();
            toggle.BorderColor = Color.white;
            toggle.OnColor = Color.white;
            toggle.style.alignSelf = Align.Center;
            toggle.Value = toggleValue.Value;
            toggle.AddToClassList("non-draggable-node-ui");
            toggleValue.Subscribe(value => toggle.Value = value).AddTo(this);
            toggle.OnValueChanged.Subscribe(value => toggleValue.Value = value).AddTo(this);

            GeneratedNode.AddContent(toggle);

            // A MIDI value above 0.5 flips the state, so a press at 1.0 toggles it while a release
            // at 0 is ignored.
            RegisterMidiControl("toggle", v =>
            {
                if (v > 0.5f) toggleValue.Value = !toggleValue.Value;
            }, toggle);
        }

        /// <summary>
        /// The cast throws if md is not a ToggleModuleData; the live value is written onto the
        /// object that is passed in.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            toggleModuleData = (ToggleModuleData)md;
            toggleModuleData.toggleBool = toggleValue.Value;
            md = toggleModuleData;
            return md;
        }

        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();

            var controlToggle = new SynapseToggle();
            controlToggle.Value = toggleValue.Value;
            controlToggle.OnValueChanged.Subscribe(value => toggleValue.Value = value).AddTo(this);
            toggleValue.Subscribe(value => controlToggle.Value = value).AddTo(this);

            // Registered under its own key so that it flips the same value independently of the
            // node's toggle mapping.
            RegisterMidiControl("control-toggle", v =>
            {
                if (v > 0.5f) toggleValue.Value = !toggleValue.Value;
            }, controlToggle);

            container.Add(controlToggle);

            return container;
        }

    }
}
