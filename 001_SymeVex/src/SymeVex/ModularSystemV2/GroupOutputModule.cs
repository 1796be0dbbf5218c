using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// GroupOutputModule, used inside a Group.
    /// Role: lets a group output a single data flow to the parent.
    /// The In port adopts the type of whatever is connected to it.
    /// </summary>
    [NodeCategory("Group", "Group Out", "Group boundary output (any type)", 2, "GroupOutput")]
    public class GroupOutputModule : Module
    {
        #region Port

        /// <summary>Single input port (type depends on what's connected).</summary>
        [InputPort("In", "In", 0)]
        public PassthroughWrapper inWrapper = new PassthroughWrapper();

        #endregion

        /// <summary>
        /// Null until the wrapper has created its port; every use below checks for that.
        /// </summary>
        public Port InPort => inWrapper?.Port;
        public string Label => label.Value;
        public string Guid => moduleData?.guidStr;

        /// <summary>
        /// Raised with the new In type on connect, on disconnect (typeof(object)), on ReadoptType
        /// and when RefreshFromData changes the type.
        /// </summary>
        public event System.Action<System.Type> OnTypeAdopted;

        /// <summary>Exposes the data of the input link (empty if there is no In port).</summary>
        public System.IObservable<object> InValue => InPort == null ? UniRx.Observable.Empty<object>() : InPort.OnValueChanged;

        /// <summary>
        /// Editable display name; saved through GetDerivedModuleData and shown in the node's text
        /// field.
        /// </summary>
        public ReactiveProperty<string> label = new ReactiveProperty<string>("Out");

        #region Data

        [System.Serializable]
        public class GroupOutputModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Null or empty means object; SetPortType and GetDerivedModuleData never store
            /// object's name.
            /// </summary>
            public string portTypeName;    // AssemblyQualifiedName; empty == object
            public string label = "Out";
        }

        [SerializeField]
        private GroupOutputModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new GroupOutputModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                label = "Out"
            };
            label.Value = data.label;
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out GroupOutputModuleData md))
            {
                data = md;
                // An empty saved label falls back to "Out" so the node never shows a blank name.
                label.Value = string.IsNullOrEmpty(md.label) ? "Out" : md.label;
                // The base class must point at the loaded instance, or the next save would
                // serialize the stale default data.
                moduleData = data;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            label.SetValueAndForceNotify(data.label);
        }

        public override void InitCustomUI()
        {
            // Type is known at load time → configure it directly here from the saved type name.
            if (!string.IsNullOrEmpty(data.portTypeName))
            {
                // An unresolvable name leaves the port type unchanged rather than forcing object.
                var t = PortTypeNameResolver.Resolve(data.portTypeName);
                if (t != null) SetPortType(t);
            }

            // Keep the group boundary single: one connection on the In port.
            if (InPort != null) InPort.MaxConnections = 1;

            // Whenever the input link changes, instantly update the InPort type.
            if (InPort != null)
                InPort.ConnectionCount
                    .Pairwise()
                    .Subscribe(pair =>
                    {
                        // 0→≥1: a new connection arrived — adopt the type of its Source port
                        if (pair.Previous == 0 && pair.Current > 0)
                        {
                            // Connections may still be empty when the count changes, so the source
                            // port is looked up defensively.
                            var srcPort = InPort.Connections.Count > 0 ? InPort.Connections[0].FromPort : null;
                            if (srcPort != null && srcPort.DataType != null)
                            {
                                SetPortType(srcPort.DataType);
                                OnTypeAdopted?.Invoke(srcPort.DataType);
                            }
                        }
                        // ≥1→0: link removed — revert to the object/Any type and notify the outer party
                        else if (pair.Previous > 0 && pair.Current == 0)
                        {
                            // Reverting to object clears portTypeName, so a disconnected output
                            // saves as Any.
                            SetPortType(typeof(object));
                            OnTypeAdopted?.Invoke(typeof(object));
                        }
                    })
                    .AddTo(this);

            var root = new VisualElement();
            root.AddToClassList("non-draggable-node-ui");

            var field = new TextField { value = label.Value };
            field.RegisterValueChangedCallback(evt => label.Value = evt.newValue);
            // SetValueWithoutNotify keeps this echo from re-firing the field callback and looping
            // back into label.
            label.Subscribe(v => field.SetValueWithoutNotify(v)).AddTo(this);

            root.Add(field);
            GeneratedNode.AddContent(root);
        }

        #endregion

        #region Port type

        /// <summary>Sets the In port type and records it for saving (object is stored as empty).</summary>
        public void SetPortType(System.Type t)
        {
            if (InPort != null) InPort.DataType = t;
            // Both null and object are stored as null, keeping the saved form of Any consistent
            // with what Resolve treats as Any.
            data.portTypeName = (t == null || t == typeof(object))
                ? null
                : t.AssemblyQualifiedName;
        }

        /// <summary>
        /// Re-adopt the type from upstream only if there is one, and notify it externally.
        /// </summary>
        public void ReadoptType()
        {
            // Only the first connection is consulted, matching the single-connection limit set in
            // InitCustomUI.
            var src = (InPort != null && InPort.Connections.Count > 0) ? InPort.Connections[0].FromPort : null;
            var t = src?.DataType;
            // With no upstream type the current type is kept and no event fires.
            if (t != null)
            {
                SetPortType(t);
                OnTypeAdopted?.Invoke(t);
            }
        }

        #region IModuleData→UI

        /// <summary>
        /// Update the UI (label/type) from data after loading.
        /// Type relies only on data.portTypeName; it is applied and announced when it differs from the In port's type.
        /// </summary>
        public override void RefreshFromData()
        {
            label.SetValueAndForceNotify(data.label);
            if (!string.IsNullOrEmpty(data.portTypeName))
            {
                var t = PortTypeNameResolver.Resolve(data.portTypeName);
                // Applying only on a real change avoids announcing a type the port already has.
                if (t != null && InPort != null && InPort.DataType != t)
                {
                    SetPortType(t);
                    OnTypeAdopted?.Invoke(t);
                }
            }
        }

        #endregion

        /// <summary>
        /// Save to data
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Reads the live port type rather than data.portTypeName, so the saved type always
            // matches what the port currently has.
            data = (GroupOutputModuleData)md;
            data.label = label.Value;
            var t = InPort?.DataType;
            data.portTypeName = (t == null || t == typeof(object)) ? null : t.AssemblyQualifiedName;
            md = data;
            return md;
        }

        #endregion
    }
}
