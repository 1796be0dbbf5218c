using System;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Marks a property as an input port; label, ID and order are optional and stay null or 0 when
    /// omitted.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InputPortAttribute : Attribute
    {
        public string Label { get; }
        public string PortID { get; }
        public int Order { get; }

        public InputPortAttribute(
            string label = null,
            string portID = null,
            int order = 0
            )
        {
            Label = label;
            PortID = portID;
            Order = order;
        }
    }

    /// <summary>
    /// Output counterpart of InputPortAttribute with the same optional values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OutputPortAttribute : Attribute
    {
        public string Label { get; }
        public string PortID { get; }
        public int Order { get; }

        public OutputPortAttribute(
            string label = null,
            string portID = null,
            int order = 0
            )
        {
            Label = label;
            PortID = portID;
            Order = order;
        }
    }


    /// <summary>
    /// May be repeated on one property, one instance per earlier port ID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class FormerPortIDAttribute : Attribute
    {
        public string OldId { get; }

        public FormerPortIDAttribute(string oldId)
        {
            OldId = oldId;
        }
    }
}
