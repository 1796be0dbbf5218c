/*
 * Compares two float values, A and B, with a selectable operator and routes the outcome to one of
 * two branches. Values arriving on the A and B ports are stored in reactive properties, and any
 * change to them, any trigger pulse or any change of operator reruns the comparison in Execute. A
 * true result sends A to the True float output and fires the True trigger; a false result does the
 * same on the False pair. The operator and both values are saved in the module data and restored
 * on load. The dropdown on the node and the one in the control panel stay in step through the
 * shared condition property.
 */
#pragma warning disable CS0649
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using System.Collections.Generic;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation", "IFFilter", "IFFilter",0,"IFFilter")]
    public class IFFilterModule : Module
    {
        /// <summary>
        /// Member order matters: both dropdowns turn a position in their choice list into a
        /// condition by casting, so this order must match the list "&gt;", "&lt;", "==", "!=",
        /// "&gt;=", "&lt;=".
        /// </summary>
        [System.Serializable]
        public enum Conditions
        {
            GreaterThan,    // >
            LessThan,       // <
            Equal,          // ==
            NotEqual,       // !=
            GreaterOrEqual, // >=
            LessOrEqual,    // <=
        }

        #region Port

        [InputPort("A", "Value A",0)]
        public FloatInput floatInputA = new FloatInput(true);

        [InputPort("B", "Value B",1)]
        public FloatInput floatInputB = new FloatInput(true);

        [InputPort("Trigger", "Trigger", 2)]
        public TriggerInput triggerInput = new TriggerInput(true);

        [OutputPort("True Output", "True Output",0)]
        public FloatOutput floatOutputTrue = new FloatOutput();

        [OutputPort("False Output", "False Output", 1)]
        public FloatOutput floatOutputFalse = new FloatOutput();

        [OutputPort("True Trigger", "True Trigger", 2)]
        public TriggerOutput triggerOutputTrue = new TriggerOutput();

        [OutputPort("False Trigger", "False Trigger", 3)]
        public TriggerOutput triggerOutputFalse = new TriggerOutput();

        /// <summary>
        /// These hold the last values seen on A and B. Execute reads them instead of the ports, so
        /// a trigger pulse compares the most recent pair.
        /// </summary>
        public ReactiveProperty<float> currentValueA = new ReactiveProperty<float>(0);
        public ReactiveProperty<float> currentValueB = new ReactiveProperty<float>(0);
        public ReactiveProperty<Conditions> currentCondition = new ReactiveProperty<Conditions>(Conditions.GreaterThan);

        #endregion

        #region Data

        /// <summary>
        /// Both operands are saved along with the operator, so the values on the node survive a
        /// save and reload and are not only the operator.
        /// </summary>
        [System.Serializable]
        public class IFFilterModuleData : PolymorphicModuleData
        {
            public Conditions condition;
            public float a;
            public float b;
        }
        [SerializeField]
        private IFFilterModuleData ifFilterModuleData;
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            ifFilterModuleData = new IFFilterModuleData();
            ifFilterModuleData.moduleType = ModuleType.Normal;
            ifFilterModuleData.moduleID = id;
            ifFilterModuleData.condition = Conditions.GreaterThan;
            currentCondition.Value = ifFilterModuleData.condition;
            return ifFilterModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // When the cast succeeds, the reactive properties are filled from the saved data so
            // the comparison and the status label use the loaded numbers. When it fails, false is
            // returned and nothing is changed.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out IFFilterModuleData md))
            {
                ifFilterModuleData = md;
                //Setting Values
                currentCondition.Value = ifFilterModuleData.condition;
                currentValueA.Value = ifFilterModuleData.a;
                currentValueB.Value = ifFilterModuleData.b;

                // Reflect in field button (prevent resets)
                floatInputA.Value = ifFilterModuleData.a;
                floatInputB.Value = ifFilterModuleData.b;
                moduleData = ifFilterModuleData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every input is wired to rerun Execute. A UniRx ReactiveProperty emits its current value
        /// as soon as it is subscribed, so the condition subscription runs Execute once here. The
        /// final assignment only notifies again if the saved condition differs from the current
        /// one.
        /// </summary>
        protected override void SetupEvent()
        {
            // Initialize field input
            floatInputA.Value = currentValueA.Value;
            floatInputB.Value = currentValueB.Value;

            // Subscribe to float changes
            floatInputA.OnFloatChanged.Subscribe(value =>
            {
                currentValueA.Value = value;
                Execute();
            }).AddTo(this);

            floatInputB.OnFloatChanged.Subscribe(value =>
            {
                currentValueB.Value = value;
                Execute();
            }).AddTo(this);

            // Trigger input
            triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                Execute();
            }).AddTo(this);

            // Condition change
            currentCondition.Subscribe(_ =>
            {
                Execute();
            }).AddTo(this);

            // Initial condition
            currentCondition.Value = ifFilterModuleData.condition;
        }
        #endregion

        /// <summary>
        /// The result picks exactly one branch per run. For example, with a = 5, b = 3 and
        /// GreaterThan, 5 &gt; 3 is true, so 5 goes to True Output and True Trigger fires.
        /// </summary>
        private void Execute()
        {
            var a = currentValueA.Value;
            var b = currentValueB.Value;
            bool result = CheckCondition(a, b);

            if (result)
            {
                // Both branches carry A. B only serves as the value A is compared against.
                floatOutputTrue.OnNext(a);
                triggerOutputTrue.OnNext();
            }
            else
            {
                floatOutputFalse.OnNext(a);
                triggerOutputFalse.OnNext();
            }
        }

        /// <summary>
        /// Equal and NotEqual use Mathf.Approximately, so tiny float rounding differences count as
        /// equal. The other operators compare exactly.
        /// </summary>
        private bool CheckCondition(float a, float b)
        {

            switch (currentCondition.Value)
            {
                case Conditions.GreaterThan: return a > b;
                case Conditions.LessThan: return a < b;
                case Conditions.Equal: return Mathf.Approximately(a, b);
                case Conditions.NotEqual: return !Mathf.Approximately(a, b);
                case Conditions.GreaterOrEqual: return a >= b;
                case Conditions.LessOrEqual: return a <= b;
                // Reached only for an int that was cast to Conditions but matches no defined
                // member; such a value counts as false.
                default: return false;
            }
        }

        public override void InitCustomUI()
        {
            // Main UI container
            var mainContainer = new VisualElement();
            mainContainer.style.flexDirection = FlexDirection.Row;
            mainContainer.style.alignItems = Align.Center;
            mainContainer.style.justifyContent = Justify.Center;
            mainContainer.AddToClassList("non-draggable-node-ui");
            

            // Input A area
            var inputALabel = new Label("A");
            inputALabel.style.fontSize = 32f;
            inputALabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            inputALabel.style.marginRight = 8f;
            mainContainer.Add(inputALabel);

            // Condition dropdown
            var conditionChoices = new List<string> { ">", "<", "==", "!=", ">=", "<=" };
            // The starting selection comes from the enum value used as a list index, which relies
            // on the enum order noted above.
            var conditionDropdown = new DropdownField(conditionChoices, (int)currentCondition.Value);
            conditionDropdown.style.fontSize = 20f;
            conditionDropdown.style.minWidth = 50f;
            conditionDropdown.RegisterValueChangedCallback(evt =>
            {
                // IndexOf maps the chosen symbol back to its position. For example, ">=" gives 4,
                // which casts to GreaterOrEqual.
                int index = conditionChoices.IndexOf(evt.newValue);
                if (index >= 0)
                {
                    currentCondition.Value = (Conditions)index;
                }
            });

            // Monitor condition changes
            currentCondition.Subscribe(value =>
            {
                // SetValueWithoutNotify updates the shown choice without raising the change
                // callback, so a condition change does not feed back into currentCondition.
                conditionDropdown.SetValueWithoutNotify(conditionChoices[(int)value]);
            }).AddTo(this);

            mainContainer.Add(conditionDropdown);

            // Input B area
            var inputBLabel = new Label("B");
            inputBLabel.style.fontSize = 32f;
            inputBLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            inputBLabel.style.marginLeft = 8f;
            mainContainer.Add(inputBLabel);

            GeneratedNode.AddContent(mainContainer);
        }

        /// <summary>
        /// Copies the live operator and operand values into the data object passed in before
        /// saving. The cast assumes md is an IFFilterModuleData.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            ifFilterModuleData = (IFFilterModuleData)md;
            ifFilterModuleData.condition = currentCondition.Value;
            ifFilterModuleData.a = currentValueA.Value;
            ifFilterModuleData.b = currentValueB.Value;
            md = ifFilterModuleData;
            return md;
        }

        /// <summary>
        /// Builds a second, separate dropdown for the control panel. Because it reads and writes
        /// the same currentCondition, it stays in step with the dropdown on the node.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            // Outer wrapper
            var container = new VisualElement();

            // Condition dropdown (major operator)
            var conditionChoices = new List<string> { ">", "<", "==", "!=", ">=", "<=" };
            var conditionDropdown = new DropdownField("Condition", conditionChoices, (int)currentCondition.Value);
            conditionDropdown.RegisterValueChangedCallback(evt =>
            {
                int index = conditionChoices.IndexOf(evt.newValue);
                if (index >= 0)
                {
                    currentCondition.Value = (Conditions)index;
                }
            });

            // Monitor condition changes
            currentCondition.Subscribe(value =>
            {
                conditionDropdown.SetValueWithoutNotify(conditionChoices[(int)value]);
            }).AddTo(this);

            container.Add(conditionDropdown);

            // Status display (short version)
            var statusLabel = new Label();

            // Uses CheckCondition, so the text always agrees with the branch the outputs would
            // take. For example, a = 2, b = 5 and "<" shows "2 < 5 = TRUE".
            void UpdateStatus()
            {
                float a = currentValueA.Value;
                float b = currentValueB.Value;
                string op = conditionChoices[(int)currentCondition.Value];
                string result = CheckCondition(a, b) ? "TRUE" : "FALSE";

                // Format display as "A > B = Result" style
                statusLabel.text = $"{a} {op} {b} = {result}";
            }

            // Update status on input value change
            currentValueA.Subscribe(a => UpdateStatus()).AddTo(this);
            // Each of these subscriptions also fires once when it is made, so the label is already
            // filled before the explicit call below.
            currentValueB.Subscribe(b => UpdateStatus()).AddTo(this);
            currentCondition.Subscribe(_ => UpdateStatus()).AddTo(this);

            // Initial update
            UpdateStatus();

            container.Add(statusLabel);

            return container;
        }
    }
}
