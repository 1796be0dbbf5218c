/*
 * Joins two string inputs into one output: A, then the separator and B when B is non-empty, then
 * the suffix. CombineLatest emits nothing until every source has produced a value, and after that
 * it emits on any change. The separator and suffix live in reactive properties that are edited
 * through the control UI and copied to and from the serialized data on load and save. The node
 * view only previews the value on the output port.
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
    [NodeCategory("Operation", "Combine", "String Combine", 0, "StringCombine")]
    public class StringCombineModule : Module
    {
        /// <summary>
        /// Persisted separator and suffix, with defaults of a single space and an empty string.
        /// </summary>
        [Serializable]
        public class StringCombineModuleData : PolymorphicModuleData
        {
            public string separator = " ";
            public string suffix = "";
        }

        [SerializeField] private StringCombineModuleData moduleDataInstance;
        
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            moduleDataInstance = new StringCombineModuleData();
            moduleDataInstance.moduleType = ModuleType.Normal;
            moduleDataInstance.moduleID = id;
            
            return moduleDataInstance;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // A failed cast returns false and leaves the current properties unchanged.
            if (!PolymorphicModuleData.TryCast<StringCombineModuleData>(baseData, rawJson, out var loadedData))
            {
                return false;
            }

            moduleDataInstance = loadedData;
            // If the combination is already subscribed, changing these values re-emits the
            // combined string.
            separator.Value = loadedData.separator;
            suffix.Value = loadedData.suffix;
            moduleData = moduleDataInstance;
            return true;
        }


        [InputPort("A", "String A")]
        public StringInput inputA = new StringInput();
        
        [InputPort("B", "String B", 1)]
        public StringInput inputB = new StringInput();
        
        [OutputPort("Out", "Combined String")]
        public StringOutput output = new StringOutput();

        /// <summary>
        /// ReactiveProperty emits its current value on subscribe, so these two never hold back
        /// CombineLatest; output waits only on the first value from each input.
        /// </summary>
        public ReactiveProperty<string> separator = new ReactiveProperty<string>(" ");
        public ReactiveProperty<string> suffix = new ReactiveProperty<string>("");
        
        protected override void SetupEvent()
        {
            // For example, a="foo", b="bar", separator " ", suffix "!" gives "foo bar!"; with b
            // empty or null the separator is dropped, giving "foo!".
            Observable.CombineLatest(
                inputA.OnStringChanged,
                inputB.OnStringChanged,
                separator,
                suffix,
                (a, b, sep, suf) =>
                    (string.IsNullOrEmpty(b) ? a : a + sep + b) + suf
            ).Subscribe(result => output.OnNext(result)).AddTo(this);
        }
        public override void InitCustomUI()
        {
            var ui = new VisualElement();
            ui.AddToClassList("non-draggable-node-ui");

            // プレビューラベル（全体）
            var preview = new Label();
            preview.style.fontSize = 10;
            preview.style.unityTextAlign = TextAnchor.MiddleCenter;
            preview.style.maxWidth = 150;
            preview.style.whiteSpace = WhiteSpace.Normal;
            // Anything other than a non-empty string on the port is shown as "-".
            output.Port.Value
                .Subscribe(obj =>
                {
                    string s = obj as string ?? "";
                    preview.text = string.IsNullOrEmpty(s) ? "-" : s;
                })
                .AddTo(this);
            ui.Add(preview);

            GeneratedNode.AddContent(ui);
        }
        
        
        /// <summary>
        /// Fields take their starting values from the properties; edits flow one way, from field to
        /// property.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();
            
            // Separator
            var sepField = new TextField("Separator");
            sepField.value = separator.Value;
            sepField.RegisterValueChangedCallback((ChangeEvent<string> evt) =>
            {
                separator.Value = evt.newValue;
            });
            container.Add(sepField);
            
            // Suffix
            var suffixField = new TextField("Suffix");
            suffixField.value = suffix.Value;
            suffixField.RegisterValueChangedCallback((ChangeEvent<string> evt) =>
            {
                suffix.Value = evt.newValue;
            });
            container.Add(suffixField);

            return container;
        }
        
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Writes the live separator and suffix into the supplied data object and keeps that
            // object as the instance.
            moduleDataInstance = (StringCombineModuleData)md;
            moduleDataInstance.separator = separator.Value;
            moduleDataInstance.suffix = suffix.Value;
        
            return moduleDataInstance;
        }
    }
}
