/*
 * Drives one numeric easing animation from a start value to an end value over a set time and
 * streams each in-between value to a float output. A trigger output fires when a non-looping run
 * finishes. Values reach the same reactive properties from three sources: connected float inputs,
 * text fields and restored save data. Each change to start, end, time, ease, loop toggle or loop
 * mode kills the running tween and builds a new one through CreateTween. The ease dropdown is
 * filled from the DOTween Ease enum, and save/load carries the settings through EasingModuleData,
 * matching the ease back by its option text.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using SymeVex.Command;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class EasingModule : Module
    {
        #region Variable

        [Header("Variable")]
        [SerializeField]
        private List<Ease> easeList = new List<Ease>();

        /// <summary>
        /// Changing any of these three rebuilds the tween; in CreateTween startValue is read
        /// through the getter when the tween starts, while endValue and timeValue are fixed when
        /// the tween is built.
        /// </summary>
        [SerializeField] public ReactiveProperty<float> startValue = new ();
        [SerializeField] public ReactiveProperty<float> endValue = new ();
        [SerializeField] public ReactiveProperty<float> timeValue = new ();

        /// <summary>
        /// Persisted state; replaced in Init and refilled from the live values in
        /// GetDerivedModuleData.
        /// </summary>
        [SerializeField]
        private EasingModuleData easingModuleData;

        #endregion

        #region In/Out

        [Header("Input")]
        [SerializeField]
        private BoolInput isLoopInput;

        [SerializeField]
        private FloatInput startInput;

        [SerializeField]
        private FloatInput endInput;

        [SerializeField]
        private FloatInput timeInput;

        /// <summary>
        /// Each trigger rebuilds the tween so the ease runs again from startValue.
        /// </summary>
        [SerializeField]
        private TriggerInput restartInput;

        [SerializeField]
        private TMP_InputField startInputFieldTMP;
        public TMP_InputField StartInputFieldTMP => startInputFieldTMP;

        [SerializeField]
        private TMP_InputField endInputFieldTMP;
        public TMP_InputField EndInputFieldTMP => endInputFieldTMP;

        [SerializeField]
        private TMP_InputField timeInputFieldTMP;
        public TMP_InputField TimeInputFieldTMP => timeInputFieldTMP;

        [Header("Output")]
        [SerializeField]
        private FloatOutput easingFloatOutputModule;

        [SerializeField]
        private TriggerOutput easingOnCompleteOutputModule;

        #endregion

        #region UI

        [Header("UI")]
        [SerializeField]
        private TMP_Dropdown dropdownTMP;

        [SerializeField]
        private TMP_Dropdown loopMode_dropdownTMP;

        [SerializeField]
        private Toggle loopToggle;

        [SerializeField]
        private Ease ease;

        /// <summary>
        /// Only one tween exists at a time because CreateTween kills this one before assigning a
        /// new one.
        /// </summary>
        private Tween tween;

        /// <summary>
        /// Mirrors loopToggle through OnToggleChange; when false the tween runs once.
        /// </summary>
        [SerializeField]
        private bool isLoop;

        /// <summary>
        /// True for loop mode index 0 (LoopType.Restart), false for any other index
        /// (LoopType.Yoyo); only used while isLoop is true.
        /// </summary>
        [SerializeField]
        private bool isALoop;

        #endregion

        #region Undo

        [Header("Undo")]
        [SerializeField]
        private EasingModuleStartEditCommandHandler easingModuleStartEditCommandHandler;

        [SerializeField]
        private EasingModuleEndEditCommandHandler easingModuleEndEditCommandHandler;

        [SerializeField]
        private EasingModuleTimeEditCommandHandler easingModuleTimeEditCommandHandler;

        #endregion

        #region Method

        #region Public Method

        /// <summary>
        /// Builds this module's own data object before base setup runs with no data, so fresh and
        /// loaded modules share one path; whichever object results is published through moduleData
        /// at the end.
        /// </summary>
        public override void Init(PolymorphicModuleData _moduleData,string rawJson, string id)
        {
            this.easingModuleData = new EasingModuleData();
            base.Init(_moduleData: null, null, id);

            this.easingModuleData.moduleType = ModuleType.Normal;

            this.easingModuleData.moduleID = id;

            // A null _moduleData means a freshly created module: it gets a new GUID in the
            // 32-hex-digit N format and takes its name from the GameObject.
            if (_moduleData == null)
            {
                // newする時

                this.easingModuleData.guidStr = Guid.NewGuid().ToString("N");
                this.easingModuleData.moduleName = this.gameObject.name;
            }
            else
            {
                // セーブデータのロード(_moduleDataはEasingModuleData型のはず)

                if (PolymorphicModuleData.TryCast<EasingModuleData>(_moduleData,rawJson, out EasingModuleData d))
                {
                    // The loaded values are then written into the UI widgets rather than straight
                    // into the tween fields.
                    this.easingModuleData = d;

                    //============================================================================

                    int i = 0;
                    // Finds the index of the option whose text equals the saved ease name, which
                    // GetDerivedModuleData stored from this same dropdown.
                    foreach (TMP_Dropdown.OptionData optionData in this.dropdownTMP.options)
                    {
                        if (optionData.text == this.easingModuleData.easeTypeName)
                        {
                            break;
                        }

                        i++;
                    }

                    this.dropdownTMP.value = i;

                    this.loopToggle.isOn = this.easingModuleData.isLoop;

                    // Loop mode 0 is the restart variant; it is applied by calling ChangeLoopMode
                    // directly as well as by setting the dropdown value.
                    if (this.easingModuleData.isLoopA == true)
                    {
                        this.loopMode_dropdownTMP.value = 0;
                        this.ChangeLoopMode(0);
                    }
                    else
                    {
                        this.loopMode_dropdownTMP.value = 1;
                    }

                    // Written through the text setter, which, unlike SetTextWithoutNotify, raises
                    // the fields' onValueChanged.
                    this.startInputFieldTMP.text = this.easingModuleData.startValue.ToString();
                    this.endInputFieldTMP.text = this.easingModuleData.endValue.ToString();
                    this.timeInputFieldTMP.text = this.easingModuleData.time.ToString();

                    //============================================================================

                    this.gameObject.transform.localPosition = this.easingModuleData.position;

                    // save load時のMidi処理
                    SetupMidiFromModuleData(easingModuleData);
                }
                else
                {
                    // On a failed cast the fresh EasingModuleData created at the start of Init is
                    // kept, without a GUID or name.
                    Debug.LogError($"キャスト失敗");
                }
            }

            this.moduleData = this.easingModuleData;
        }

        protected override void SetupEvent()
        {
            // Cleared first so repeated setup does not duplicate entries; every Ease value except
            // the last two in enum order is kept.
            this.easeList.Clear();
            int i = 0;
            foreach(Ease ease in Enum.GetValues(typeof(Ease)))
            {
                if(i < Enum.GetValues(typeof(Ease)).Length - 2)
                {
                    this.easeList.Add(ease);
                }

                i++;
            }

            // UniRx ReactiveProperty emits its current value on subscription and skips an
            // assignment equal to the current value, so each distinct change rebuilds the tween
            // once and echoes the number into the field without raising the field's
            // onValueChanged.
            this.startValue.Subscribe(value =>
            {
                this.CreateTween(ease,isLoop,isALoop);
                startInputFieldTMP.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            this.endValue.Subscribe(value =>
            {
                this.CreateTween(ease,isLoop,isALoop);
                endInputFieldTMP.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            this.timeValue.Subscribe(value =>
            {
                this.CreateTween(ease,isLoop,isALoop);
                timeInputFieldTMP.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            // External input ports feed the same properties and toggle as the UI, so wired and
            // typed values take one path.
            this.isLoopInput.OnBoolChanged.Subscribe(value => this.loopToggle.isOn = value).AddTo(this);
            this.startInput.OnFloatChanged.Subscribe(value => this.startValue.Value = value).AddTo(this);
            this.endInput.OnFloatChanged.Subscribe(value => this.endValue.Value = value).AddTo(this);
            this.timeInput.OnFloatChanged.Subscribe(value => this.timeValue.Value = value).AddTo(this);
            this.restartInput.OnTriggerChanged.Subscribe(_ => this.ReStartEase()).AddTo(this);

            // Selecting the field hands the module GUID and the field to its undo handler.
            this.startInputFieldTMP.onSelect.AsObservable().Subscribe(_ => this.easingModuleStartEditCommandHandler.SelectInput(this.easingModuleData.guidStr, startInputFieldTMP)).AddTo(this);

            // Text that parses updates startValue; any other text is ignored except the empty
            // string. For example, typing "-" leaves the value unchanged, while clearing the field
            // sets startValue to 0 and then blanks the text again, because the startValue
            // subscription has just written "0" into it.
            this.startInputFieldTMP.onValueChanged.AsObservable().Subscribe(value=>
            {
                if (Single.TryParse(value, out float result))
                {
                    this.startValue.Value = result;
                }
                else
                {
                    if (value == "")
                    {
                        this.startValue.Value = 0f;
                        this.startInputFieldTMP.SetTextWithoutNotify("");
                    }
                }
            }).AddTo(this);

            this.endInputFieldTMP.onSelect.AsObservable().Subscribe(_ => this.easingModuleEndEditCommandHandler.SelectInput(this.easingModuleData.guidStr, endInputFieldTMP)).AddTo(this);

            // Same parse rules as the start field, applied to endValue.
            this.endInputFieldTMP.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (Single.TryParse(value, out float result))
                {
                    this.endValue.Value = result;
                }
                else
                {
                    if (value == "")
                    {
                        this.endValue.Value = 0f;
                        endInputFieldTMP.SetTextWithoutNotify("");
                    }
                }
            }).AddTo(this);

            this.timeInputFieldTMP.onSelect.AsObservable().Subscribe(_ => this.easingModuleTimeEditCommandHandler.SelectInput(this.easingModuleData.guidStr, timeInputFieldTMP)).AddTo(this);

            // Same parse rules again for timeValue, which becomes the tween duration in seconds.
            this.timeInputFieldTMP.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (Single.TryParse(value, out float result))
                {
                    this.timeValue.Value = result;
                }
                else
                {
                    if (value == "")
                    {
                        this.timeValue.Value = 0f;
                        this.timeInputFieldTMP.SetTextWithoutNotify("");
                    }
                }
            }).AddTo(this);

            // Ease, loop toggle and loop mode each store their setting and then rebuild the tween.
            this.dropdownTMP.onValueChanged.AsObservable().Subscribe(value=>this.OnDropdownChange(value)).AddTo(this);
            this.loopToggle.onValueChanged.AsObservable().Subscribe(value => this.OnToggleChange(value)).AddTo(this);
            this.loopMode_dropdownTMP.onValueChanged.AsObservable().Subscribe(value => this.ChangeLoopMode(value)).AddTo(this);

            // Default values of start 1, end 2 and time 1; each assignment rebuilds the tween and
            // fills its field.
            this.startValue.Value = 1;
            this.endValue.Value = 2;
            this.timeValue.Value = 1;

            // Runs after easeList is filled, since InitDropdown builds the options from it.
            this.InitDropdown();
        }

        /// <summary>
        /// Fills the supplied data object with the current UI and tween settings and returns that
        /// same object; the ease is stored as its option text, which Init matches back to an index.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            this.easingModuleData = (EasingModuleData)md;

            //============================================================================
            this.easingModuleData.easeTypeName = dropdownTMP.options[this.dropdownTMP.value].text;
            this.easingModuleData.isLoop = this.isLoop;
            this.easingModuleData.isLoopA = this.isALoop;
            this.easingModuleData.startValue = this.startValue.Value;
            this.easingModuleData.endValue = this.endValue.Value;
            this.easingModuleData.time = this.timeValue.Value;
            //============================================================================

            md = this.easingModuleData;

            return md;
        }

        #endregion

        #region Private Method

        /// <summary>
        /// Rebuilds the dropdown options from easeList while keeping the current index, then
        /// applies that index as the active ease.
        /// </summary>
        private void InitDropdown()
        {
            var buffer = this.dropdownTMP.value;

            this.dropdownTMP.options.Clear();
            foreach (Ease ease in this.easeList)
            {
                this.dropdownTMP.options.Add(new TMP_Dropdown.OptionData()
                {
                    text = Enum.GetName(typeof(Ease), ease)
                });
            }

            this.dropdownTMP.RefreshShownValue();

            this.dropdownTMP.value = buffer;

            // Exceptions thrown while applying the kept index are caught and discarded, so setup
            // continues.
            try
            {
                this.OnDropdownChange(buffer);
            }
            catch
            {
            }
        }

        private void OnDropdownChange(int value)
        {
            // The dropdown index maps directly into easeList because InitDropdown built the
            // options from it in the same order.
            this.ease = this.easeList[value];

            this.CreateTween(this.ease, this.isLoop,this.isALoop);
        }

        /// <summary>
        /// Index 0 selects restart-style looping; any other index selects yoyo.
        /// </summary>
        private void ChangeLoopMode(int value)
        {
            if (value == 0)
            {
                this.isALoop = true;
            }
            else
            {
                this.isALoop = false;
            }

            this.CreateTween(this.ease, this.isLoop, this.isALoop);
        }

        private void OnToggleChange(bool b)
        {
            this.isLoop = b;
            this.CreateTween(this.ease, isLoop, isALoop);
        }

        /// <summary>
        /// Kills the previous tween, then tweens a value from startValue to endValue over timeValue
        /// seconds with the chosen ease, passing each step to SendResult. With looping on, the loop
        /// count is -1, which DOTween treats as infinite, so OnEndEase is reached only by the
        /// non-looping tween. Restart jumps back to the start each cycle; Yoyo runs back and forth.
        /// Example: start 1, end 2, time 1 with Yoyo goes from 1 to 2 in one second, then from 2 to
        /// 1, repeating.
        /// </summary>
        private void CreateTween(Ease ease, bool _isLoop, bool _isAloop)
        {
            this.tween.Kill();

            if (_isLoop == true)
            {
                if (_isAloop == true)
                {
                    this.tween = DOTween.To(
                            () => startValue.Value,
                            x => SendResult(x),
                            this.endValue.Value,
                            this.timeValue.Value
                        )
                        .SetLoops(-1, LoopType.Restart)
                        .SetEase(ease)
                        .OnComplete(OnEndEase);
                }
                else
                {
                    this.tween = DOTween.To(
                            () => startValue.Value,
                            x => SendResult(x),
                            this.endValue.Value,
                            this.timeValue.Value
                        )
                        .SetLoops(-1, LoopType.Yoyo)
                        .SetEase(ease)
                        .OnComplete(OnEndEase);
                }
            }
            else
            {
                this.tween = DOTween.To(
                        () => startValue.Value,
                        x => SendResult(x),
                        this.endValue.Value,
                        this.timeValue.Value
                    )
                    .SetEase(ease)
                    .OnComplete(OnEndEase);
            }
        }

        /// <summary>
        /// Rebuilding is what restarts the ease, since a new tween always begins from startValue.
        /// </summary>
        private void ReStartEase()
        {
            this.CreateTween(this.ease,this.isLoop,this.isALoop);
        }

        /// <summary>
        /// Called on every tween update with the eased value.
        /// </summary>
        private void SendResult(float value)
        {
            this.easingFloatOutputModule.OnNext(value);
        }

        /// <summary>
        /// Fires the completion trigger once a tween has finished all its loops.
        /// </summary>
        private void OnEndEase()
        {
            this.easingOnCompleteOutputModule.OnNext();
        }

        #endregion

        #endregion

        /// <summary>
        /// Saved form of the settings; easeTypeName holds the dropdown option text, and isLoopA
        /// true means restart-style looping.
        /// </summary>
        [Serializable]
        public class EasingModuleData : PolymorphicModuleData
        {
            public string easeTypeName;
            public bool isLoop;
            public bool isLoopA;
            public float startValue;
            public float endValue;
            public float time;
        }
    }
}
