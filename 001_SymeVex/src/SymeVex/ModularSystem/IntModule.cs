/*
 * Holds one integer for the node graph and keeps three views of it in step: the reactive
 * currentValue, the text field and the int output. Values come from the int input port or from
 * typing. Each change to currentValue is sent to the output and written back into the field. A
 * trigger input re-sends the current value. GetDerivedModuleData copies currentValue into the
 * saved data.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Serialization;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using SymeVex.Command;

namespace SymeVex.ModularSystem
{
    public class IntModule : Module
    {
        [SerializeField] 
        private IntModuleData intModuleData;

        [Header("In/Out")]
        [SerializeField] 
        private IntInput intInput;
                
        [SerializeField] 
        private IntOutput intOutput;
                
        [SerializeField] 
        private TriggerInput triggerInput;
        
        [Header("uGUI")]
        [SerializeField] 
        private TMP_InputField inputField;
        public TMP_InputField InputField => inputField;

        [Header("Undo")]
        [SerializeField]
        private IntModuleEditCommandHandler intModuleEditCommandHandler;
 
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // Base Init receives nulls, so the saved data is assembled here and is only stored in
            // moduleData at the end of Init.
            intModuleData = new IntModuleData();
            base.Init(null, null, id);
            intModuleData.moduleType = ModuleType.Normal;
            intModuleData.moduleID = id;

            if (_moduleData == null)
            {
                intModuleData.guidStr = Guid.NewGuid().ToString("N");
                intModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out IntModuleData casted))
                {
                    intModuleData = casted;

                    // Assigning text raises onValueChanged, so if SetupEvent's subscription is
                    // already in place, the restored number also reaches currentValue through the
                    // parse path.
                    inputField.text = intModuleData.value.ToString();

                    gameObject.transform.localPosition = intModuleData.position;
                    SetupMidiFromModuleData(intModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            this.moduleData = intModuleData;
        }
        
        protected override void SetupEvent()
        {
            // ReactiveProperty sends its current value on subscribe and after that only values
            // that differ. SetTextWithoutNotify keeps this write from feeding back into
            // onValueChanged.
            currentValue
                .Subscribe(value =>
                {
                    intOutput.OnNext(value);
                    inputField.SetTextWithoutNotify(value.ToString());
                })
                .AddTo(this);

            intInput.OnIntChanged
                .Subscribe(value =>
                {
                    currentValue.Value = value;
                })
                .AddTo(this);

            inputField.onSelect.AsObservable()
                .Subscribe(_ =>
                {
                    intModuleEditCommandHandler.SelectInput(intModuleData.guidStr, inputField);
                })
                .AddTo(this);
            
            inputField.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    // Text that is neither an int nor empty, such as "-" while typing a negative
                    // number, leaves currentValue unchanged. For "" after 5, currentValue becomes
                    // 0, the subscriber writes "0", and the next line blanks the field again.
                    if (int.TryParse(value, out int intValue))
                    {
                        currentValue.Value = intValue;
                    }
                    else if (value == "")
                    {
                        currentValue.Value = 0;
                        inputField.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);
            
            // Re-sends the value even when it is unchanged, a repeat that the ReactiveProperty
            // itself would suppress.
            triggerInput.OnTriggerChanged
                .Subscribe(_ =>
                {
                    intOutput.OnNext(currentValue.Value);
                })
                .AddTo(this);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be an IntModuleData or the cast throws. The field is rebound to md as well.
            intModuleData = (IntModuleData)md;
            
            intModuleData.value = currentValue.Value;
            
            md = intModuleData;

            return md;
        }

        public ReactiveProperty<int> currentValue = new ReactiveProperty<int>();
        
        [Serializable]
        public class IntModuleData : PolymorphicModuleData
        {
            public int value;
        }
    }
}
