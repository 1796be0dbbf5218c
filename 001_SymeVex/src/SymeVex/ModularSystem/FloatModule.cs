/*
 * Holds one editable float, shows it in a text field and sends it to a float output whenever it
 * changes. The value can come from a connected float input, from typing in the field, or from
 * FloatModuleData on load. A trigger input re-sends the current value unchanged, and
 * GetDerivedModuleData writes the value back for saving.
 */
using System;

using Cysharp.Threading.Tasks;
using SymeVex.Command;
using UniRx;
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;

namespace SymeVex.ModularSystem
{
    public class FloatModule : Module
    {
        #region Variable

        /// <summary>
        /// Single source of the module's value; each distinct assignment reaches both the output
        /// and the text field.
        /// </summary>
        public ReactiveProperty<float> currentValue = new ();

        [SerializeField]
        private FloatModuleData floatModuleData;

        #endregion

        #region In/Out

        [Header("In/Out")]
        [SerializeField]
        private FloatInput floatInput;

        [SerializeField]
        private FloatOutput floatOutput;

        [SerializeField]
        private TriggerInput triggerInput;

        #endregion

        #region uGUI

        [Header("uGUI")]
        [SerializeField]
        private TMP_InputField inputField;
        public TMP_InputField InputField => inputField;

        #endregion

        #region Undo

        [Header("Undo")]
        [SerializeField]
        private FloatModuleEditCommandHandler floatModuleEditCommandHandler;

        #endregion

        #region Method

        #region Public Method

        /// <summary>
        /// New modules get a fresh GUID and the GameObject's name. Loaded ones take their data,
        /// value and position from the save, and on a failed cast the fresh data without a GUID is
        /// kept.
        /// </summary>
        public override void Init(PolymorphicModuleData _moduleData,string rawJson, string id)
        {
            this.floatModuleData = new FloatModuleData();
            base.Init(_moduleData: null, null, id);

            this.floatModuleData.moduleType = ModuleType.Normal;

            this.floatModuleData.moduleID = id;

            if (_moduleData == null)
            {
                // newする時

                this.floatModuleData.guidStr = Guid.NewGuid().ToString("N");
                this.floatModuleData.moduleName = this.gameObject.name;
            }
            else
            {
                // セーブデータのロード(_moduleDataはFloatModuleData型のはず)

                if (PolymorphicModuleData.TryCast<FloatModuleData>(_moduleData,rawJson, out FloatModuleData d))
                {
                    this.floatModuleData = d;

                    this.currentValue.Value = this.floatModuleData.value;
                    this.gameObject.transform.localPosition = this.floatModuleData.position;

                    // save load時のMidi処理
                    SetupMidiFromModuleData(floatModuleData);
                }
                else
                {
                    Debug.LogError($"キャスト失敗");
                }
            }

            this.moduleData = this.floatModuleData;
        }

        protected override void SetupEvent()
        {
            // currentValueが更新されたらinputFieldを更新する
            this.currentValue.Subscribe(value =>
            {
                // The output is sent first, then the field text is set without notify so the
                // field's own listener does not parse it back.
                this.floatOutput.OnNext(value);
                inputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            this.floatInput.OnFloatChanged.Subscribe(value => this.currentValue.Value = value).AddTo(this);

            // Selecting the field reports the module GUID and the field to the undo handler.
            this.inputField.onSelect.AsObservable().Subscribe(_ => this.floatModuleEditCommandHandler.SelectInput(this.floatModuleData.guidStr, inputField)).AddTo(this);

            // Parsed text sets the value, and unparseable text such as "-" is ignored. An empty
            // field sets 0 and then clears the "0" that the subscription above has just written.
            this.inputField.onValueChanged.AsObservable().Subscribe(value=>
            {
                if (Single.TryParse(value, out float result))
                {
                    this.currentValue.Value = result;
                }
                else
                {
                    if (value == "")
                    {
                        this.currentValue.Value = 0f;
                        this.inputField.SetTextWithoutNotify("");
                    }
                }
            }).AddTo(this);

            // ReactiveProperty does not re-emit an unchanged value, so this trigger pushes the
            // current value out again.
            this.triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                this.floatOutput.OnNext(this.currentValue.Value);
            }).AddTo(this);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live value into the supplied data object and returns that object.
            this.floatModuleData = (FloatModuleData)md;

            //============================================================================
            this.floatModuleData.value = this.currentValue.Value;
            //============================================================================

            md = this.floatModuleData;

            return md;
        }

        #endregion
        #endregion

        /// <summary>
        /// Save data that adds only the float value to the common module data.
        /// </summary>
        [Serializable]
        public class FloatModuleData : PolymorphicModuleData
        {
            public float value;
        }
    }
}
