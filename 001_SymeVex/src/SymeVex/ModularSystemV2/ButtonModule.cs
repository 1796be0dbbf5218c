/*
 * Button node whose pressed state is a single shared ReactiveProperty, pressState. The Bool input,
 * the node button, the control-view button and two MIDI bindings all write to it. Every change is
 * sent to the Bool output and shown on both buttons. Its saved data has no fields beyond the base
 * id and type, so the pressed state is not stored.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("UI", "Button", "Button", 0, "Button")]
    public class ButtonModule : Module
    {
        [Serializable]
        public class ButtonModuleData : PolymorphicModuleData { }

        [SerializeField] private ButtonModuleData buttonModuleData;

        #region Port

        [InputPort("In", "In", 0)]
        public BoolInput boolInput = new BoolInput(false);

        [OutputPort("Out", "Bool Output", 0)]
        public BoolOutput boolOutput = new BoolOutput();

        #endregion

        #region Parameter

        /// <summary>
        /// Written by every input source; its subscribers forward each value to the output and to
        /// the visible buttons.
        /// </summary>
        public ReactiveProperty<bool> pressState = new ReactiveProperty<bool>(false);

        #endregion

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            buttonModuleData = new ButtonModuleData();
            buttonModuleData.moduleType = ModuleType.Normal;
            buttonModuleData.moduleID = id;
            return buttonModuleData;
        }

        /// <summary>
        /// A mismatched data type returns false; otherwise nothing beyond the base fields is
        /// restored.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ButtonModuleData>(baseData, rawJson, out ButtonModuleData data))
            {
                buttonModuleData = data;
                moduleData = buttonModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // A connected input presses or releases the button just as a click would.
            boolInput.OnBoolChanged.Subscribe(value => pressState.Value = value).AddTo(this);
            // UniRx sends the current value on subscribe, so the output receives pressState's
            // value as soon as events are set up.
            pressState.Subscribe(value => boolOutput.OnNext(value)).AddTo(this);
        }

        public override void InitCustomUI()
        {
            LayerButton layerButton = new LayerButton();
            layerButton.style.backgroundColor = new StyleColor(new Color(1f, 1f, 1f, 1f));
            layerButton.style.alignSelf = Align.Center;

            // Clicks set pressState and pressState drives the button's look, so presses from the
            // input or MIDI also show on it.
            layerButton.OnPressChanged.Subscribe(value => pressState.Value = value).AddTo(this);
            pressState.Subscribe(value => layerButton.SetPressed(value)).AddTo(this);

            GeneratedNode.AddContent(layerButton);
            // MIDI values above 0.5 count as pressed, so 0.6 presses and 0.5 releases.
            RegisterMidiControl("button", v => pressState.Value = v > 0.5f, layerButton);
        }

        /// <summary>
        /// There are no fields to copy, so the data object is only kept and returned.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            buttonModuleData = (ButtonModuleData)md;

            md = buttonModuleData;
            return md;
        }

        /// <summary>
        /// A larger button for the control view, wired to the same pressState as the node button.
        /// </summary>
        public override UnityEngine.UIElements.VisualElement CreateControlUI()
        {
            var root = new UnityEngine.UIElements.VisualElement
            {
                style = { height = 56f, alignItems = UnityEngine.UIElements.Align.Center, justifyContent = UnityEngine.UIElements.Justify.Center }
            };

            LayerButton controlButton = new LayerButton();
            controlButton.Text = "Button";
            controlButton.style.backgroundColor = UnityEngine.Color.white;
            controlButton.style.color = new UnityEngine.Color(0.12f, 0.12f, 0.12f);
            controlButton.style.unityFontStyleAndWeight = UnityEngine.FontStyle.Bold;
            controlButton.style.borderTopLeftRadius = controlButton.style.borderTopRightRadius =
                controlButton.style.borderBottomLeftRadius = controlButton.style.borderBottomRightRadius = 8f;

            controlButton.OnPressChanged.Subscribe(value => pressState.Value = value).AddTo(this);
            pressState.Subscribe(value => controlButton.SetPressed(value)).AddTo(this);
            // Registered under a different control name from the node button's MIDI binding.
            RegisterMidiControl("control-button", v => pressState.Value = v > 0.5f, controlButton);

            root.Add(controlButton);
            return root;
        }
    }
}
