/*
 * Compares input A with input B under a chosen condition. It sends A to the true or false float
 * output and fires the matching trigger. It runs again whenever A or B changes, a trigger arrives,
 * or the condition changes. The condition is saved, restored on load and kept in two-way sync with
 * a dropdown.
 */
using System;
using TMPro;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class IFFilterModule : Module
    {
        // ModuleData
        [SerializeField] private IFFilterModuleData ifFilterModuleData;

        //--Input
        [Header("In")]
        [SerializeField] private FloatInput floatInputA;
        [SerializeField] private FloatInput floatInputB;
        [SerializeField] private TriggerInput triggerInput;

        //--Output
        [Header("Out")]
        [SerializeField] private FloatOutput floatOutputTrue;
        [SerializeField] private FloatOutput floatOutputFalse;
        [SerializeField] private TriggerOutput triggerOutputTrue;
        [SerializeField] private TriggerOutput triggerOutputFalse;
        
        //--uGUI
        [Header("uGUI")]
        [SerializeField] private TMP_Dropdown conditionsDropdown;
        
        /// <summary>
        /// The last values received. Both start at 0, so a comparison can run before any input
        /// arrives.
        /// </summary>
        private ReactiveProperty<float> currentValueA = new ReactiveProperty<float>(0);
        private ReactiveProperty<float> currentValueB = new ReactiveProperty<float>(0);

        /// <summary>
        /// A ReactiveProperty sends its current value to each new subscriber. So subscribing in
        /// SetupEvent runs Execute at once, and with 0 vs 0 under GreaterThan the false outputs
        /// fire.
        /// </summary>
        [SerializeField] private ReactiveProperty<Conditions> currentCondition =
            new ReactiveProperty<Conditions>(Conditions.GreaterThan);

        /// <summary>
        /// Each enum value equals its dropdown option index and is cast directly.
        /// </summary>
        [Serializable]
        public enum Conditions
        {
            GreaterThan = 0,
            LessThan = 1,
            Equal = 2,
            NotEqual = 3,
            GreaterOrEqual = 4,
            LessOrEqual = 5
        }


        #region loadModuleData

        //ModuleDataを保存
        [Serializable]
        public class IFFilterModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// The comparison chosen by the user, saved with the module.
            /// </summary>
            public Conditions condition;
        }


        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            //最初に作成
            ifFilterModuleData = new IFFilterModuleData();

            //base.Initで初期化されたModDataへも入力
            base.Init(null, null, id);
            ifFilterModuleData.moduleType = ModuleType.Normal;
            ifFilterModuleData.moduleID = id;


            if (_moduleData == null)
            {
                ifFilterModuleData.guidStr = Guid.NewGuid().ToString("N");
                ifFilterModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out IFFilterModuleData data))
                {
                    ifFilterModuleData = data;
                    // The loaded condition is pushed into the reactive property, which updates the
                    // dropdown and comparison subscribers.
                    currentCondition.Value = ifFilterModuleData.condition;
                    this.gameObject.transform.localPosition = ifFilterModuleData.position;
                    this.SetupMidiFromModuleData(ifFilterModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            moduleData = ifFilterModuleData;
        }

        #endregion

        protected override void SetupEvent()
        {
            //入力
            floatInputA.OnFloatChanged
                .Subscribe((value) =>
                {
                    currentValueA.Value = value;
                    // Each new A value is compared right away against the last B.
                    Execute();
                })
                .AddTo(this);

            floatInputB.OnFloatChanged
                .Subscribe((value) =>
                {
                    currentValueB.Value = value;
                    Execute();
                })
                .AddTo(this);
            
            // The trigger payload is ignored; the trigger only re-runs the comparison with the
            // stored values.
            triggerInput.OnTriggerChanged
                .Subscribe((value) =>
                {
                    Execute();
                })
                .AddTo(this);

            currentCondition
                .Subscribe((value) =>
                {
                    Execute();
                })
                .AddTo(this);

            SetupDropdown();
        }

        /// <summary>
        /// Fills the dropdown so that the option index matches the Conditions value, then links the
        /// two both ways.
        /// </summary>
        private void SetupDropdown()
        {
            conditionsDropdown.ClearOptions();

            var conditionTexts = new System.Collections.Generic.List<string>
            {
                ">",
                "<", 
                "==", 
                "!=", 
                ">=", 
                "<="
            };

            conditionsDropdown.AddOptions(conditionTexts);
            // This is set before the onValueChanged subscription below, so the initial selection
            // is not written back to currentCondition.
            conditionsDropdown.value = (int)currentCondition.Value;
            conditionsDropdown.RefreshShownValue();

            conditionsDropdown.onValueChanged.AsObservable().Subscribe((index) =>
            {
                currentCondition.Value = ((Conditions)index);
            }).AddTo(this);

            // Keeps the dropdown in step when the condition changes from code. ReactiveProperty
            // skips equal values, so the round trip through the dropdown ends.
            currentCondition.Subscribe((condition) =>
            {
                conditionsDropdown.value = (int)condition;
            }).AddTo(this);
        }

        /// <summary>
        /// B is used only for the comparison; both outputs always carry A. With A=0.5, B=0.2 and
        /// GreaterThan, the true outputs get 0.5.
        /// </summary>
        private void Execute()
        {
            float valueA = currentValueA.Value;
            float valueB = currentValueB.Value;
            if (CheckCondition(valueA, valueB))
            {
                floatOutputTrue.OnNext(valueA);
                triggerOutputTrue.OnNext();
            }
            else
            {
                floatOutputFalse.OnNext(valueA);
                triggerOutputFalse.OnNext();
            }
        }

        private bool CheckCondition(float a, float b)
        {
            switch (currentCondition.Value)
            {
                case Conditions.GreaterThan:
                    return a > b;
                case Conditions.LessThan:
                    return a < b;
                case Conditions.Equal:
                    // Equal and NotEqual use a tolerance, while the ordered checks compare
                    // exactly. A value within the tolerance but just below B therefore counts as
                    // Equal yet fails GreaterOrEqual.
                    return Mathf.Approximately(a, b);
                case Conditions.NotEqual:
                    return !Mathf.Approximately(a, b);
                case Conditions.GreaterOrEqual:
                    return a >= b;
                case Conditions.LessOrEqual:
                    return a <= b;
                default:
                    // Any value outside the six defined conditions, such as 6, counts as false.
                    return false;
            }
        }

        /// <summary>
        /// Copies the current condition into the save data.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            ifFilterModuleData = (IFFilterModuleData)md;
            ifFilterModuleData.condition = currentCondition.Value;
            md = ifFilterModuleData;
            return md;
        }

    }
}
