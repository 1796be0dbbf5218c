/*
 * Abstract base for modules that tie a fixed number of float controls to one layer, picked either
 * from a dropdown or through a connected Layer port. Saved state lives in
 * layerTransformModuleData: TryLoadModuleData copies its values into the live reactive list, and
 * SetupEvent later resolves the saved GUID once the layer API list has been fetched.
 * selectedLayerIndex is the shared selector: the dropdown, the port binding and the control
 * endpoint all write it, and OnDropdownChange reacts by disposing the per-axis subscriptions,
 * switching targetLayerAPI and calling the derived SubscribeToLayerValue. GetDerivedModuleData
 * writes the current target GUID and control values back for saving.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using Newtonsoft.Json;
using SymeVex.Layer;
using SymeVex.UIToolkit;
using System.Linq;

namespace SymeVex.ModularSystemV2
{
    public abstract class LayerTransformModule : Module
    {
        /// <summary>
        /// Serialized save record; an empty layerGUID means no layer is chosen, and valueList holds
        /// one value per axis in axis order.
        /// </summary>
        [Serializable]
        public class LayerTransformModuleData : PolymorphicModuleData
        {
            public string layerGUID;
            public List<float> valueList = new List<float>();
        }

        [SerializeField]
        protected LayerTransformModuleData layerTransformModuleData;

        /// <summary>
        /// Replaced with the provider's list on every UpdateLayerAPIs, so an index in
        /// selectedLayerIndex only means something against the list as of the last refresh.
        /// </summary>
        protected List<ILayerAPI> layerApis = new List<ILayerAPI>();
        /// <summary>
        /// Holds AxisCount slots that start as null; every selection change and OnDestroy dispose
        /// the entries, and the list is then rebuilt.
        /// </summary>
        protected List<IDisposable> disposableList = new List<IDisposable>();
        /// <summary>
        /// -1 means no layer. Writers use SetValueAndForceNotify, so choosing the same index again
        /// still runs OnDropdownChange.
        /// </summary>
        [SynapseApps.NotAppSettable]
        public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);
        /// <summary>
        /// Null while no layer is chosen; compared by reference in OnDropdownChange to decide
        /// whether ports need reconnecting.
        /// </summary>
        protected ILayerAPI targetLayerAPI;
        // The live control set.
        public List<ReactiveProperty<float>> CurrentValueList => currentValueList;

        [InputPort("Layer", "Layer", -1)]
        public LayerInput layerInput = new LayerInput();
        protected List<ReactiveProperty<float>> currentValueList;

        protected UnityEngine.UIElements.DropdownField layerDropdown;
        /// <summary>
        /// Last index applied by OnDropdownChange; reset to -1 when the selection is cleared.
        /// </summary>
        protected int oldIndex = -1;

        protected abstract string TransformType { get; }
        protected abstract string[] AxisLabels { get; }
        protected abstract int AxisCount { get; }
        protected abstract void InitializeCurrentValueList();
        protected abstract List<float> GetDefaultValues();
        protected abstract void SetupInputSubscriptions();
        protected abstract void SetupOutputSubscriptions();
        protected abstract void SubscribeToLayerValue();
        protected abstract void ReconnectAllPorts();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerTransformModuleData = new LayerTransformModuleData();
            layerTransformModuleData.moduleType = ModuleType.Normal;
            layerTransformModuleData.moduleID = id;
            layerTransformModuleData.layerGUID = "";
            // A fresh module starts with no layer and the derived class's default values.
            layerTransformModuleData.valueList = GetDefaultValues();

            // Builds the live control set that the UI fields, sliders and GetDerivedModuleData all
            // read.
            InitializeCurrentValueList();

            return layerTransformModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<LayerTransformModuleData>(baseData, rawJson, out var md))
            {
                layerTransformModuleData = md;

                // Restore control values. The GUID restore stays in SetupEvent: it needs the
                // API list populated.
                InitializeCurrentValueList();
                // Only the overlapping count is copied. With 4 saved values and 3 axes, 3 are
                // copied; with 2 saved values and 3 axes, the third keeps its value from
                // InitializeCurrentValueList.
                if (layerTransformModuleData.valueList != null)
                    for (int i = 0;
                         i < Mathf.Min(layerTransformModuleData.valueList.Count,
                                       currentValueList.Count);
                         i++)
                        currentValueList[i].Value = layerTransformModuleData.valueList[i];

                moduleData = layerTransformModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Port selector: connected LayerRef drives layerApis[i]; disconnect reverts.
            LayerTargetPort.Bind(layerInput,
                () => { UpdateLayerAPIs(); return layerApis; },
                selectedLayerIndex,
                () => layerDropdown)
                .AddTo(this);

            // The port binding comes first, and the API list is filled before any subscription so
            // that index lookups have something to search.
            InitializeDisposableList();
            UpdateLayerAPIs();

            SetupInputSubscriptions();
            SetupOutputSubscriptions();

            // A ReactiveProperty subscription delivers the current value at once, so
            // OnDropdownChange runs here. At -1 it resets the controls to their defaults, which is
            // why RestoreLoadedValues must come after this line.
            selectedLayerIndex.Subscribe((value) => OnDropdownChange(value)).AddTo(this);

            // Restore loaded values
            RestoreLoadedValues();
        }

        protected virtual void RestoreLoadedValues()
        {
            if (!string.IsNullOrEmpty(layerTransformModuleData.layerGUID))
            {
                // A GUID not found in the current list gives -1, which OnDropdownChange treats as
                // no layer.
                var index = GetIndexByGUID(layerTransformModuleData.layerGUID);
                selectedLayerIndex.SetValueAndForceNotify(index);
            }

            if (layerTransformModuleData.valueList != null)
            {
                for (int i = 0; i < Mathf.Min(layerTransformModuleData.valueList.Count, currentValueList.Count); i++)
                {
                    currentValueList[i].SetValueAndForceNotify(layerTransformModuleData.valueList[i]);
                }
            }
        }

        protected void InitializeDisposableList()
        {
            disposableList = new List<IDisposable>();
            for (int i = 0; i < AxisCount; i++)
            {
                disposableList.Add(null);
            }
        }

        public void UpdateLayerAPIs()
        {
            // Takes the provider's list itself rather than a copy, then refreshes the dropdown
            // labels to match it.
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        protected void UpdateDropdownOptions()
        {
            if (layerDropdown == null) return;

            var layerNames = new List<string>();
            foreach (var api in layerApis)
            {
                layerNames.Add(api.GetLayerName().Value);
            }

            // When no layers exist, a single placeholder entry keeps the dropdown from having an
            // empty choice list.
            layerDropdown.choices = layerNames.Count > 0 ? layerNames : new List<string> { "No Layers" };

            if (targetLayerAPI != null)
            {
                // The target is found again by GUID because its position may have changed since
                // the list was last read.
                var currentIndex = GetIndexByGUID(targetLayerAPI.GetGUID());
                if (currentIndex >= 0 && currentIndex < layerNames.Count)
                {
                    layerDropdown.SetValueWithoutNotify(layerNames[currentIndex]);
                }
            }
            else
            {
                // Shows "None" without firing the value-changed callback, even though "None" is
                // not one of the choices.
                layerDropdown.SetValueWithoutNotify("None");
            }
        }

        protected int GetIndexByGUID(string guid)
        {
            for (int i = 0; i < layerApis.Count; i++)
            {
                if (layerApis[i].GetGUID() == guid)
                {
                    return i;
                }
            }
            return -1;
        }

        protected virtual void OnDropdownChange(int value)
        {
            // An out-of-range index, including -1, clears everything: subscriptions are disposed,
            // controls return to their defaults and the saved GUID is emptied.
            if (value < 0 || value >= layerApis.Count)
            {
                foreach (var disposable in disposableList)
                {
                    disposable?.Dispose();
                }
                InitializeDisposableList();
                targetLayerAPI = null;
                oldIndex = -1;

                var defaultValues = GetDefaultValues();
                for (int i = 0; i < Mathf.Min(defaultValues.Count, currentValueList.Count); i++)
                {
                    currentValueList[i].SetValueAndForceNotify(defaultValues[i]);
                }

                if (layerTransformModuleData != null)
                {
                    layerTransformModuleData.layerGUID = "";
                }
                return;
            }

            foreach (var disposable in disposableList)
            {
                disposable?.Dispose();
            }
            InitializeDisposableList();

            // Kept so the new target can be compared by reference before ports are reconnected.
            var previousTarget = targetLayerAPI;
            targetLayerAPI = layerApis[value];
            // Runs after disposableList has been rebuilt, so new subscriptions land in fresh
            // slots.
            SubscribeToLayerValue();

            // Only a different target invalidates the ports; re-selecting the same layer keeps them.
            if (previousTarget != targetLayerAPI) ReconnectAllPorts();
            oldIndex = value;
        }

        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var endpoint in base.GetControlEndpoints())
            {
                yield return endpoint;
            }

            // The endpoint refreshes the API list before every lookup, so its GUID-to-index
            // mapping uses the current list.
            Func<List<ILayerAPI>> endpointLayerApis = () => { UpdateLayerAPIs(); return layerApis; };
            yield return LayerSelectionEndpoint.Create(
                layerInput,
                () => targetLayerAPI,
                LayerTargetPort.SelectByGuid(selectedLayerIndex, endpointLayerApis),
                selectedLayerIndex,
                endpointLayerApis);
        }

        public override void InitCustomUI()
        {
            if (currentValueList == null)
            {
                InitializeCurrentValueList();
            }

            UpdateLayerAPIs();

            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            var layerNames = layerApis.Select(l => l.GetLayerName().Value).ToList();
            // The dropdown is created with index 0 and then immediately set to show "None" until a
            // saved GUID or the user chooses a layer.
            layerDropdown = new UnityEngine.UIElements.DropdownField("Layer", layerNames.Count > 0 ? layerNames : new List<string> { "No Layers" }, 0);
            layerDropdown.SetValueWithoutNotify("None");

            // When the UI is built, the saved GUID is applied to both the dropdown text and
            // selectedLayerIndex.
            if (!string.IsNullOrEmpty(layerTransformModuleData.layerGUID))
            {
                var index = GetIndexByGUID(layerTransformModuleData.layerGUID);
                if (index >= 0 && index < layerNames.Count)
                {
                    layerDropdown.SetValueWithoutNotify(layerNames[index]);
                    selectedLayerIndex.SetValueAndForceNotify(index);
                }
            }

            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // The position in choices is used as the layer index. With no layers, picking "No
                // Layers" gives 0, and OnDropdownChange treats 0 as out of range against the empty
                // list and clears the selection.
                var index = layerDropdown.choices.IndexOf(evt.newValue);
                if (index >= 0)
                {
                    selectedLayerIndex.SetValueAndForceNotify(index);
                }
            });

            // Refreshing on hover makes the choices reflect layers added since the UI was built.
            layerDropdown.RegisterCallback<PointerEnterEvent>((evt) =>
            {
                UpdateLayerAPIs();
            });

            container.Add(layerDropdown);
            // Registers the dropdown as the on-screen anchor for the "layer" control endpoint.
            ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            // Add transform value fields
            for (int i = 0; i < AxisCount; i++)
            {
                // A per-iteration copy, so each closure writes its own axis rather than the final
                // loop value.
                int index = i;
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.marginTop = 2;

                var label = new Label(AxisLabels[index]);
                label.style.width = 20;
                row.Add(label);

                var field = new UnityEngine.UIElements.FloatField();
                field.value = currentValueList[index].Value;
                field.style.flexGrow = 1;

                field.RegisterValueChangedCallback((evt) =>
                {
                    currentValueList[index].Value = evt.newValue;
                });

                // Two-way binding: the field writes the property, and property changes reach the
                // field without notify so they do not loop back.
                currentValueList[index].Subscribe((v) =>
                {
                    field.SetValueWithoutNotify(v);
                }).AddTo(this);

                row.Add(field);
                container.Add(row);
            }

            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerTransformModuleData = (LayerTransformModuleData)md;

            // The GUID is only overwritten while a target exists; when the selection is cleared,
            // OnDropdownChange has already emptied it.
            if (targetLayerAPI != null)
            {
                layerTransformModuleData.layerGUID = targetLayerAPI.GetGUID();
            }
            // Saves a snapshot of the current control values in axis order.
            layerTransformModuleData.valueList = currentValueList.Select(x => x.Value).ToList();
            md = layerTransformModuleData;
            return md;
        }

        public override UnityEngine.UIElements.VisualElement CreateControlUI()
        {
            if (currentValueList == null)
            {
                InitializeCurrentValueList();
            }

            var container = new VisualElement();
            var ranges = GetSliderRanges();

            for (int i = 0; i < AxisCount; i++)
            {
                int index = i;
                var slider = new UnityEngine.UIElements.Slider(AxisLabels[index], ranges[index].min, ranges[index].max);
                slider.value = currentValueList[i].Value;
                slider.showInputField = true;

                slider.RegisterValueChangedCallback(evt =>
                {
                    currentValueList[index].Value = evt.newValue;
                });

                // Keeps the slider in step with changes from any source; SetValueWithoutNotify
                // stops the change from feeding back into the property.
                currentValueList[index].Subscribe((v) =>
                {
                    slider.SetValueWithoutNotify(v);
                }).AddTo(this);

                container.Add(slider);
            }

            return container;
        }

        protected virtual (float min, float max)[] GetSliderRanges()
        {
            // By default every axis gets a slider range of -100 to 100; derived classes can
            // override this per axis.
            var ranges = new (float, float)[AxisCount];
            for (int i = 0; i < AxisCount; i++)
            {
                ranges[i] = (-100f, 100f);
            }
            return ranges;
        }

        protected virtual void OnDestroy()
        {
            // Per-axis layer subscriptions are disposed here because they are held in
            // disposableList rather than tied to the component with AddTo.
            foreach (var disposable in disposableList)
            {
                disposable?.Dispose();
            }
            base.OnDestroy();
        }
    }
}
