/*
 * A graph node that holds one color in a reactive property and keeps the color output, the node's
 * own picker and a control-panel picker in step with it. Incoming colors and picker edits write
 * into currentColor; each change goes to colorOutput, and a trigger sends the current value again.
 * Setting up or loading module data copies its color into currentColor, and GetDerivedModuleData
 * copies currentColor back before the data is returned. All subscriptions are tied to the module's
 * lifetime with AddTo.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Color", "Color", "Color")]
    public class ColorModule : Module
    {
        [InputPort("In", "Color In")] public ColorInput colorInput = new ColorInput();
        [InputPort("Trigger", "Trigger")] public TriggerInput triggerInput = new TriggerInput(true);
        [OutputPort("Out", "Color Out")] public ColorOutput colorOutput = new ColorOutput();

        /// <summary>
        /// UniRx ReactiveProperty notifies only when the new value differs, and gives the current
        /// value to each new subscriber at once.
        /// </summary>
        public ReactiveProperty<Color> currentColor = new ReactiveProperty<Color>(Color.white);

        [System.Serializable]
        public class ColorModuleData : PolymorphicModuleData
        {
            public Color color = Color.white;
        }

        [SerializeField] private ColorModuleData colorModuleData = null;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            colorModuleData = new ColorModuleData();
            colorModuleData.moduleType = ModuleType.Normal;
            colorModuleData.moduleID = id;
            colorModuleData.color = Color.white;
            // Makes the live color match the fresh data, so the output and pickers start white.
            currentColor.Value = colorModuleData.color;
            return colorModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out ColorModuleData dataT))
            {
                colorModuleData = dataT;
                currentColor.Value = colorModuleData.color;
                // Assigns the cast object to moduleData too, so the inherited field and
                // colorModuleData point to the same data.
                moduleData = colorModuleData;
                return true;
            }
            // When the cast fails, currentColor and the stored data are left as they were.
            return false;
        }

        SynapseColorPicker colorPicker;

        protected override void SetupEvent()
        {
            // コンポーネントからの入力でカラーを更新
            colorInput.OnColorChanged
                .Subscribe(value =>
                {
                    currentColor.Value = value;
                })
                .AddTo(this);

            // reactivePropertyの変更を通知
            currentColor.Subscribe(value =>
            {
                // Because subscribing replays the current value, the output emits once as soon as
                // SetupEvent runs.
                colorOutput.OnNext(value);
            }).AddTo(this);

            // トリガーが来たら出力
            triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                // Sends the color even when it has not changed, which the currentColor
                // subscription would never do.
                colorOutput.OnNext(currentColor.Value);
            }).AddTo(this);
        }

        public override void InitCustomUI()
        {
            // SynapseColorPickerを追加
            colorPicker = new SynapseColorPicker();
            colorPicker.style.width = 200;
            colorPicker.style.height = 300;
            // The node picker is kept compact, with no sliders, alpha or mode menu.
            colorPicker.SliderMode = ColorSliderMode.None;
            colorPicker.ShowAlpha = false;
            colorPicker.ShowModeDropdown = false;
            colorPicker.Value = currentColor.Value;
            colorPicker.AddToClassList("non-draggable-node-ui");

            // Two-way binding: the equality check in currentColor stops a picker edit from echoing
            // back and forth.
            currentColor.Subscribe(value =>
            {
                colorPicker.Value = value;
            }).AddTo(this);

            colorPicker.OnColorChanged.Subscribe(value =>
            {
                currentColor.Value = value;
            }).AddTo(this);

            GeneratedNode.AddContent(colorPicker);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is not a ColorModuleData.
            colorModuleData = (ColorModuleData)md;
            colorModuleData.color = currentColor.Value;
            md = colorModuleData;
            return md;
        }

        /// <summary>
        /// Each call builds a new picker whose subscriptions last as long as the module, so every
        /// picker made stays bound to currentColor.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var ui = new VisualElement();
            var controlPicker = new SynapseColorPicker();
            controlPicker.style.width = 220;
            controlPicker.style.height = 350;
            controlPicker.SliderMode = ColorSliderMode.Both;
            controlPicker.ShowAlpha = true;
            controlPicker.ShowModeDropdown = true;
            controlPicker.Value = currentColor.Value;

            // Pickerの値が変わったら内部状態を更新
            controlPicker.OnColorChanged.Subscribe(value =>
                {
                    currentColor.Value = value;
                })
                .AddTo(this);

            // 内部状態が変わったらPickerも更新（リアルタイム反映用）
            currentColor.Subscribe(value =>
            {
                controlPicker.Value = value;
            }).AddTo(this);

            ui.Add(controlPicker);
            return ui;
        }
    }
}
