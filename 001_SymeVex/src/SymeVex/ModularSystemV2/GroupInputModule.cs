using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// GroupInputModule, used inside a Group; the mirror of GroupOutputModule.
    /// Role: brings one data flow from the parent into the group (GroupModule pushes the outer
    /// port's values here). The Out port adopts the type of whatever it is connected to.
    /// </summary>
    [NodeCategory("Group", "Group In", "Group boundary input (any type)", 1, "GroupInput")]
    public class GroupInputModule : Module
    {
        #region Port

        /// <summary>Single output port (type depends on what's connected).</summary>
        [OutputPort("Out", "Out", 0)]
        public PassthroughWrapper outWrapper = new PassthroughWrapper();

        #endregion

        /// <summary>Null until the wrapper has created its port.</summary>
        public Port OutPort => outWrapper?.Port;
        public string Label => label.Value;
        public string Guid => moduleData?.guidStr;

        /// <summary>
        /// Raised with the new Out type on connect, on disconnect (typeof(object)) and when
        /// RefreshFromData changes the type.
        /// </summary>
        public event System.Action<System.Type> OnTypeChanged;

        /// <summary>Editable display name; the outer port of the group shows it.</summary>
        public ReactiveProperty<string> label = new ReactiveProperty<string>("In");


        [System.Serializable]
        public class GroupInputModuleData : PolymorphicModuleData
        {
            public string portTypeName;    // AssemblyQualifiedName; empty == object
            public string label = "In";
        }

        [SerializeField]
        private GroupInputModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new GroupInputModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                label = "In"
            };
            label.Value = data.label;
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out GroupInputModuleData md))
            {
                data = md;
                label.Value = string.IsNullOrEmpty(md.label) ? "In" : md.label;
                moduleData = data;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            label.SetValueAndForceNotify(data.label);
        }

        /// <summary>
        /// Sends a value from the outer port into the group: a Unit is fired as a pulse, anything
        /// else (null when the outer link is gone) becomes the Out value.
        /// </summary>
        public void PushValue(object value)
        {
            if (OutPort == null) return;
            if (value is Unit) OutPort.FireEvent(value);
            else OutPort.Value.SetValueAndForceNotify(value);
        }

        public override void InitCustomUI()
        {
            if (!string.IsNullOrEmpty(data.portTypeName))
            {
                var t = PortTypeNameResolver.Resolve(data.portTypeName);
                if (t != null) SetPortType(t);
            }

            // The first link decides the type; the last one removed reverts it to object.
            if (OutPort != null)
                OutPort.ConnectionCount
                    .Pairwise()
                    .Subscribe(pair =>
                    {
                        if (pair.Previous == 0 && pair.Current > 0)
                        {
                            var dstPort = OutPort.Connections.Count > 0 ? OutPort.Connections[0].ToPort : null;
                            if (dstPort != null && dstPort.DataType != null)
                            {
                                SetPortType(dstPort.DataType);
                                OnTypeChanged?.Invoke(dstPort.DataType);
                            }
                        }
                        else if (pair.Previous > 0 && pair.Current == 0)
                        {
                            SetPortType(typeof(object));
                            OnTypeChanged?.Invoke(typeof(object));
                        }
                    })
                    .AddTo(this);

            var root = new VisualElement();
            root.AddToClassList("non-draggable-node-ui");

            var field = new TextField { value = label.Value };
            field.RegisterValueChangedCallback(evt => label.Value = evt.newValue);
            label.Subscribe(v => field.SetValueWithoutNotify(v)).AddTo(this);

            root.Add(field);
            GeneratedNode.AddContent(root);
        }

        /// <summary>Sets the Out port type and records it for saving (object is stored as empty).</summary>
        public void SetPortType(System.Type t)
        {
            if (OutPort != null) OutPort.DataType = t;
            data.portTypeName = (t == null || t == typeof(object)) ? null : t.AssemblyQualifiedName;
        }

        public override void RefreshFromData()
        {
            label.SetValueAndForceNotify(data.label);
            if (!string.IsNullOrEmpty(data.portTypeName))
            {
                var t = PortTypeNameResolver.Resolve(data.portTypeName);
                if (t != null && OutPort != null && OutPort.DataType != t)
                {
                    SetPortType(t);
                    OnTypeChanged?.Invoke(t);
                }
            }
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (GroupInputModuleData)md;
            data.label = label.Value;
            var t = OutPort?.DataType;
            data.portTypeName = (t == null || t == typeof(object)) ? null : t.AssemblyQualifiedName;
            md = data;
            return md;
        }
    }
}
