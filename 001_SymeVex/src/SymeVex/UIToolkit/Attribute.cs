/*
 * Attributes that tag a field or property as an input or output port, or record IDs the port used
 * to have. Each port constructor merges its alias parameters into one Label, PortID and Order
 * value. FormerPortIDAttribute may be stacked to list several earlier IDs.
 */
using System;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Marks a port-wrapper field as an input port; label, ID and order are optional and stay null or
    /// 0 when omitted. displayName, uniqueId and priority/index are other names of label, portID and
    /// order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class InputPortAttribute : Attribute
    {
        public string Label { get; }
        public string PortID { get; }
        public int Order { get; }

        public InputPortAttribute(
            string label = null,
            string portID = null,
            int order = 0,
            string displayName = null,
            string uniqueId = null,
            int priority = 0,
            int index = 0
            )
        {
            // The alias is used only when label is null; an empty label string still takes
            // precedence over displayName.
            Label = label ?? displayName;
            PortID = portID ?? uniqueId;
            // Zero means unset, so the first nonzero of order, priority and index wins. For
            // example, (0, 0, 3) gives 3 and (0, 2, 3) gives 2. An explicit order of 0 cannot
            // override a nonzero priority.
            Order = order != 0 ? order : priority != 0 ? priority : index;
        }
    }

    /// <summary>
    /// Resolves Label, PortID and Order from the same aliases, with the same precedence, as
    /// InputPortAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class OutputPortAttribute : Attribute
    {
        public string Label { get; }
        public string PortID { get; }
        public int Order { get; }

        public OutputPortAttribute(
            string label = null,
            string portID = null,
            int order = 0,
            string displayName = null,
            string uniqueId = null,
            int priority = 0,
            int index = 0
            )
        {
            Label = label ?? displayName;
            PortID = portID ?? uniqueId;
            Order = order != 0 ? order : priority != 0 ? priority : index;
        }
    }


    /// <summary>
    /// AllowMultiple lets one member carry every ID it was known by before.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class FormerPortIDAttribute : Attribute
    {
        public string OldId { get; }

        public FormerPortIDAttribute(string oldId)
        {
            OldId = oldId;
        }
    }
}
