/*
 * Forwards DMX frames from its input port to the simulator's shared instance while the node is
 * enabled. The enabled flag lives on the serialized data object, which the port handler reads
 * directly; isEnabled mirrors it and is what gets written back when saved. The editor toggle sets
 * both, and loading sets isEnabled from the data.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using NodeCategoryAttribute = SymeVex.UIToolkit.NodeCategoryAttribute;
using InputPortAttribute = SymeVex.UIToolkit.InputPortAttribute;
using DMXInput = SymeVex.UIToolkit.DMXInput;
using DMXFrame = SymeVex.UIToolkit.DMXFrame;
using DMXSimulatorManager = SymeVex.DMX.DMXSimulatorManager;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "Output", "Simulation Output", 0, "dmx_simulation_output")]
    public class DMXSimulationOutputModule : Module
    {
        [Serializable]
        public class DMXSimulationOutputModuleData : PolymorphicModuleData
        {
            public bool enabled = true;
        }

        [SerializeField]
        DMXSimulationOutputModuleData moduleDataInternal;

        [InputPort("DMX", "DMX In", 0)]
        public DMXInput dmxInput = new DMXInput(false);

        /// <summary>
        /// Mirror of the enabled flag; GetDerivedModuleData copies it into the data, so it must
        /// follow every change made by the toggle.
        /// </summary>
        private ReactiveProperty<bool> isEnabled = new ReactiveProperty<bool>(true);

        /// <summary>
        /// New nodes keep the default enabled = true, which matches isEnabled's initial value, so
        /// neither is set here.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            moduleDataInternal = new DMXSimulationOutputModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            return moduleDataInternal;
        }

        /// <summary>
        /// On a failed cast nothing changes and false is returned.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out DMXSimulationOutputModuleData data))
            {
                moduleDataInternal = data;
                isEnabled.Value = moduleDataInternal.enabled;
                moduleData = moduleDataInternal;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            dmxInput.OnDMXChanged.Subscribe(data =>
            {
                // Frames are dropped while disabled or when null; with no simulator instance the
                // ?. skips the call, so the frame is dropped as well.
                if (!moduleDataInternal.enabled) return;
                if (data == null) return;
                var broadcast = DMXSimulatorManager.Instance;
                broadcast?.BroadcastDMX(data.data);
            }).AddTo(this);
        }

        public override void InitCustomUI()
        {
            VisualElement fieldsContainer = new VisualElement();
            Toggle enabledToggle = new Toggle("Enabled");
            // Reads moduleDataInternal, so the data must be created or loaded before this UI is
            // built.
            enabledToggle.value = moduleDataInternal.enabled;
            enabledToggle.RegisterValueChangedCallback(evt =>
            {
                moduleDataInternal.enabled = evt.newValue;
                isEnabled.Value = evt.newValue;
            });
            fieldsContainer.Add(enabledToggle);

            Label label = new Label("Sends DMX to 3D Simulator");
            label.style.fontSize = 10;
            label.style.color = new Color(0.6f, 0.6f, 0.6f);
            label.style.marginTop = 5;
            fieldsContainer.Add(label);

            GeneratedNode.AddContent(fieldsContainer);
        }

        /// <summary>
        /// Ignores the contents of md and returns the module's own data object carrying the current
        /// enabled state.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            moduleDataInternal.enabled = isEnabled.Value;
            md = moduleDataInternal;
            return md;
        }

        /// <summary>
        /// The control panel shows a fixed title only; nothing in it acts on the module.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            VisualElement root = new VisualElement();
            Label label = new Label("DMX Simulation");
            root.Add(label);
            return root;
        }
    }
}
