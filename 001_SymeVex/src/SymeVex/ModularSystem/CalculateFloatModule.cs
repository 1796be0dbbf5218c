/*
 * Shared base for two-input float operators. It holds values A and B in ReactiveProperties that
 * are fed from the input ports, the typed text fields and loaded data, and it calls the derived
 * OutResult whenever either value changes. Field text is refreshed with SetTextWithoutNotify, so
 * updates coming from ports do not re-enter the text handlers. Focusing a field passes the
 * module's GUID and the field to an edit command handler, and GetDerivedModuleData saves A and B
 * for the next Init.
 */
using System;
using SymeVex.Command;
using TMPro;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public abstract class CalculateFloatModule : Module
    {
        [Serializable]
        public class CalculateFloatModuleData : PolymorphicModuleData
        {
            public float valueA;
            public float valueB;
        }
        
        /// <summary>
        /// The saved fields of the module; Init replaces this object with the loaded one, and
        /// GetDerivedModuleData refreshes A and B in it.
        /// </summary>
        [SerializeField] protected CalculateFloatModuleData calculateFloatModuleData;
        [Header("In/Out")]
        [SerializeField] protected FloatInput floatInputA;
        [SerializeField] protected FloatInput floatInputB;
        [SerializeField] protected FloatOutput floatOutput;
        [Header("uGUI")]
        [SerializeField] protected TMP_InputField inputFieldA;
        [SerializeField] protected TMP_InputField inputFieldB;
        [Header("Undo")]
        [SerializeField] CalculateModuleAEditCommandHandler calculateModuleAEditCommandHandler;
        [SerializeField] CalculateModuleBEditCommandHandler calculateModuleBEditCommandHandler;
        
        /// <summary>
        /// A UniRx ReactiveProperty notifies only when its value changes, so setting A to its
        /// current value does not call OutResult again.
        /// </summary>
        public ReactiveProperty<float> currentValueA = new ReactiveProperty<float>();
        public ReactiveProperty<float> currentValueB = new ReactiveProperty<float>();
        /// <summary>
        /// Implemented per operator; it reads currentValueA and currentValueB, and it may emit
        /// nothing.
        /// </summary>
        protected abstract void OutResult();
        public TMP_InputField InputFieldA => inputFieldA;
        public TMP_InputField InputFieldB => inputFieldB;
        
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // CalculateFloatModuleオブジェクト初期化
            calculateFloatModuleData = new CalculateFloatModuleData();
            base.Init(null, null, id);
            
            //--------------------------
            // 共通のModuleData初期化
            calculateFloatModuleData.moduleType = ModuleType.Normal;
            calculateFloatModuleData.moduleID = id;

            
            if(_moduleData is null)
            {
                calculateFloatModuleData.guidStr = Guid.NewGuid().ToString("N");
                calculateFloatModuleData.moduleName = name;
            }
            else
            {
                // データ読み込み
                if(PolymorphicModuleData.TryCast(_moduleData, rawJson, out CalculateFloatModuleData result))
                {
                    calculateFloatModuleData = result;
                    // Loaded values go into the reactive properties, so they produce the first
                    // result once SetupEvent subscribes.
                    currentValueA.Value = calculateFloatModuleData.valueA;
                    currentValueB.Value = calculateFloatModuleData.valueB;
                    
                    // Positionの適用
                    gameObject.transform.localPosition = calculateFloatModuleData.position;
                    SetupMidiFromModuleData(calculateFloatModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            // 初期化の終わりに、Module側でもModuldDataを共有する
            moduleData = calculateFloatModuleData;
        }

        protected override void SetupEvent()
        {
            // Subscribing to a ReactiveProperty delivers its current value immediately, so a
            // result is emitted and the field is filled as soon as this runs; for Add with A=3 and
            // B=4 that result is 7.
            currentValueA.Subscribe(value =>
            {
                // The result is sent before the text is updated, and it uses both current values
                // whichever side changed.
                OutResult();
                
                // 結果を出力したあとInputFieldに値を反映する
                inputFieldA.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);
            currentValueB.Subscribe(value =>
            {
                OutResult();
                
                // 結果を出力したあとInputFieldに値を反映する
                inputFieldB.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            // 入力ポートAとBの値を反映する
            floatInputA.OnFloatChanged.Subscribe(a =>
            {
                // Port values bypass the text parser and appear in the field through the
                // subscription above.
                currentValueA.Value = a;
            }).AddTo(this);
            
            floatInputB.OnFloatChanged.Subscribe(b =>
            {
                currentValueB.Value = b;
            }).AddTo(this);
            
            inputFieldA.onSelect.AsObservable().Subscribe(_ =>
            {
                // Runs on focus, before any edit, with this module's GUID and the field.
                calculateModuleAEditCommandHandler.SelectInput(calculateFloatModuleData.guidStr, inputFieldA);
            }).AddTo(this);
            
            inputFieldA.onValueChanged.AsObservable().Subscribe(a =>
            {
                // Parse failures other than empty text leave A unchanged, so a partial entry such
                // as "-" keeps the last value while the user types.
                if (float.TryParse(a, out float result))
                {
                    currentValueA.Value = result;
                }
                else
                {
                    // Clearing the field sets A to 0 but keeps the field blank instead of showing
                    // 0.
                    if (a == "")
                    {
                        currentValueA.Value = 0;
                        inputFieldA.SetTextWithoutNotify("");
                    }
                }
            }).AddTo(this);
            
            inputFieldB.onSelect.AsObservable().Subscribe(_ =>
            {
                calculateModuleBEditCommandHandler.SelectInput(calculateFloatModuleData.guidStr, inputFieldB);
            }).AddTo(this);
            
            inputFieldB.onValueChanged.AsObservable().Subscribe(b =>
            {
                // Follows the same parsing rules as field A.
                if (float.TryParse(b, out float result))
                {
                    currentValueB.Value = result;
                }
                else
                {
                    if (b == "")
                    {
                        currentValueB.Value = 0;
                        inputFieldB.SetTextWithoutNotify("");
                    }
                }
            }).AddTo(this);
        }
        
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be a CalculateFloatModuleData; the live A and B are written into it, and it
            // also becomes the stored reference.
            calculateFloatModuleData = (CalculateFloatModuleData)md;
            calculateFloatModuleData.valueA = currentValueA.Value;
            calculateFloatModuleData.valueB = currentValueB.Value;
            md = calculateFloatModuleData;
            return md;
        }
    }
}
