/*
 * Holds a single string value and sends it to Out each time it changes, and again on every
 * Trigger. currentValue is the hub: the In port, the text field and loaded data all write it, and
 * its subscription forwards each new value to the output. The text field and currentValue mirror
 * each other in both directions. GetDerivedModuleData copies the value back into the serialized
 * data for saving.
 */
using System;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Variable", "String", "string", 1, "string")]
    public class StringModule : Module
    {
        [Serializable]
        public class StringModuleData : PolymorphicModuleData
        {
            public string value = "";
        }

        [UnityEngine.SerializeField] private StringModuleData stringModuleData;
        
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            stringModuleData = new StringModuleData();
            stringModuleData.moduleType = ModuleType.Normal;
            stringModuleData.moduleID = id;
            stringModuleData.value = "";
        
            return stringModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<StringModuleData>(baseData, rawJson, out var loadedData))
            {
                return false;
            }

            stringModuleData = loadedData;
            // If SetupEvent has already subscribed, a changed value is emitted to Out right away.
            currentValue.Value = stringModuleData.value;
            moduleData = stringModuleData;
            return true;
        }

    
        [InputPort("In", "In")]
        public StringInput inputA = new StringInput(false);
        
        
        [InputPort("Trigger", "Trigger")]
        public TriggerInput triggerA = new TriggerInput(true);

        [OutputPort("Out", "Out")]
        public StringOutput output = new StringOutput();

        /// <summary>
        /// Starts empty; ReactiveProperty only notifies when the value actually changes.
        /// </summary>
        public ReactiveProperty<string> currentValue = new ReactiveProperty<string>("");
    
        protected override void SetupEvent()
        {
            // Subscribe emits the current value immediately, so Out receives it at setup time.
            currentValue.Subscribe(value => output.OnNext(value)).AddTo(this);
        
            // A入力（String）→ 内部（currentValue）
            inputA.OnStringChanged.Subscribe(value => currentValue.Value = value).AddTo(this);
            // Re-sends the value even when it has not changed, which currentValue alone would not
            // do.
            triggerA.OnTriggerChanged.Subscribe(_ => {
                output.OnNext(currentValue.Value);
            }).AddTo(this);
        }

        public override void InitCustomUI()
        {
            // String → インタラクティブTextField
            TextField _stringTextField = new TextField();
            _stringTextField.value = currentValue.Value;
            _stringTextField.style.minWidth = 100;
            _stringTextField.AddToClassList("non-draggable-node-ui");

            // Raised around programmatic updates so that a change event raised during them does
            // not write back into currentValue.
            bool isUpdatingFromCode = false;

            // TextField → ReactiveProperty
            _stringTextField.RegisterValueChangedCallback(evt =>
            {
                if (isUpdatingFromCode) return;
                currentValue.Value = evt.newValue;
            });

            // ReactiveProperty → TextField
            currentValue
                .Subscribe(value =>
                {
                    // Skips the update when the change came from this field, since its value
                    // already matches.
                    if (_stringTextField.value != value)
                    {
                        isUpdatingFromCode = true;
                        _stringTextField.SetValueWithoutNotify(value);
                        isUpdatingFromCode = false;
                    }
                })
                .AddTo(this);
            
            GeneratedNode.AddContent(_stringTextField);
        }
    
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The passed-in object is cast, filled with the current value and kept as the module's
            // data.
            stringModuleData = (StringModuleData)md;
        
            stringModuleData.value = currentValue.Value;
        
            md = this.stringModuleData;
            return md;
        }
    }
}
