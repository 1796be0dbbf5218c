/*
 * Steps an integer count between a minimum and a maximum on each count trigger, either wrapping or
 * clamping at the ends. Input ports overwrite the bounds and loop flag, the reset trigger returns
 * the count to the minimum, and each change of the count goes to the int output and an editable
 * text field that can also set it. Init restores these four values from saved data, and
 * GetDerivedModuleData copies them back.
 */
using UnityEngine;
using UniRx;
using TMPro;
namespace SymeVex.ModularSystem
{
    public class CounterModule : Module
    {
        [SerializeField] private CounterModuleData counterModuleData;

        /// <summary>
        /// ReactiveProperty notifies only on a changed value, so setting the same count again sends
        /// nothing.
        /// </summary>
        public ReactiveProperty<int> currentCount = new ReactiveProperty<int>(0);    
        public ReactiveProperty<int> minValue = new ReactiveProperty<int>(0);
        public ReactiveProperty<int> maxValue = new ReactiveProperty<int>(100);
        public ReactiveProperty<bool> loop = new ReactiveProperty<bool>(true);

        [Header("In")]
        [SerializeField] private TriggerInput countTrigger;
        [SerializeField] private TriggerInput resetTrigger;
        [SerializeField] private IntInput minValueInput;
        [SerializeField] private IntInput maxValueInput;
        [SerializeField] private BoolInput loopInput;

        [Header("Out")]
        [SerializeField] private IntOutput countOutput;


        [Header("uGUI")]
        [SerializeField] private TMP_InputField currentCountText;
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            counterModuleData = new CounterModuleData();
            base.Init(null, null, id);//ここでmoduleDataがnullになっている。
            

            counterModuleData.moduleType = ModuleType.Normal;
            counterModuleData.moduleID = id;
            if (_moduleData == null)//読み込まない場合
            {
                counterModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                counterModuleData.moduleName = gameObject.name;
            }
            else//モジュールを読み込んだ場合
            { 

                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out CounterModuleData loadedData))
                {
                    counterModuleData = loadedData;
                    currentCount.Value = counterModuleData.currentCount;
                    minValue.Value = counterModuleData.minValue;
                    maxValue.Value = counterModuleData.maxValue;
                    loop.Value = counterModuleData.loop;
                    gameObject.transform.localPosition = counterModuleData.position;
                    SetupMidiFromModuleData(counterModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");

                }
            }
            moduleData = counterModuleData;
        }
        protected override void SetupEvent()
        {
            // Subscribing emits the current value at once, so the initial count is sent and
            // displayed immediately. Writing the text can raise the field's onValueChanged, which
            // parses back the same number; the unchanged property stays silent, ending the round
            // trip.
            currentCount.Subscribe(value => {
                countOutput.OnNext(value);
                currentCountText.text = value.ToString();
                
            }).AddTo(this);
            minValueInput.OnIntChanged.Subscribe(value =>
            {
                minValue.Value = value;
            }).AddTo(this);
            maxValueInput.OnIntChanged.Subscribe(value =>
            {
                maxValue.Value = value;
            }).AddTo(this);
            loopInput.OnBoolChanged.Subscribe(value =>
            {
                loop.Value = value;
            }).AddTo(this);

            // Direction follows the bounds: with max above min the count rises, with max below min
            // it falls, and with equal bounds it stays put before ClampOrLoop.
            countTrigger.OnTriggerChanged.Subscribe(_ => {
                int next = currentCount.Value;
                if (maxValue.Value > minValue.Value) {
                    next += 1;
                } else if (maxValue.Value < minValue.Value) {
                    next -= 1;
                }
                currentCount.Value = ClampOrLoop(next);
            }).AddTo(this);
            resetTrigger.OnTriggerChanged.Subscribe(_ =>
            {
                // Reset goes straight to minValue without ClampOrLoop.
                currentCount.Value = minValue.Value;
            }).AddTo(this);
            // Text that is not an integer is ignored. An accepted number is stored and then passed
            // through ClampOrLoop, so with min 0, max 100 and loop on, typing 150 ends at 0.
            currentCountText.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (int.TryParse(value, out int result))
                {
                    currentCount.Value = result;
                    currentCount.Value = ClampOrLoop(currentCount.Value);
                }
            }).AddTo(this);
        }

        /// <summary>
        /// Checks maxValue first, then minValue, without reordering the bounds. A value past a
        /// bound wraps to the opposite bound when loop is on, or else stays at the bound it
        /// crossed. With min 0 and max 100, 101 becomes 0 when looping and 100 when not. With min
        /// 10 and max 0 and looping, 4 is above max and becomes 10.
        /// </summary>
        private int ClampOrLoop(int value)
        {
            if (value > maxValue.Value)
            {
                return loop.Value ? minValue.Value : maxValue.Value;
            }
            if (value < minValue.Value)
            {
                return loop.Value ? maxValue.Value : minValue.Value;
            }
            return value;
        }


        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The direct cast throws InvalidCastException if md is not a CounterModuleData.
            counterModuleData = (CounterModuleData)md;
            counterModuleData.currentCount = currentCount.Value;
            counterModuleData.minValue = minValue.Value;
            counterModuleData.maxValue = maxValue.Value;
            counterModuleData.loop = loop.Value;
            md = counterModuleData;
            return md;
        }
        [System.Serializable]
        public class CounterModuleData : PolymorphicModuleData
        {
            public int currentCount;    
            public int minValue;
            public int maxValue;
            public bool loop;
        }
    }
}
