using System;

namespace SymeVex.UIToolkit
{
    /// <summary>How a field endpoint is offered; a string with Options is a dropdown either way.</summary>
    public enum EndpointKind
    {
        Auto,
        Dropdown
    }

    public enum EndpointDirection
    {
        Input,
        Output
    }

    /// <summary>
    /// Marks a ReactiveProperty field of a module as a control endpoint (see ControlEndpointCollector).
    /// Options names a member of the module (field, property or parameterless method, static or not)
    /// that returns List&lt;ControlOption&gt; or List&lt;string&gt;; with List&lt;string&gt; an int
    /// property holds the index of the chosen label and a string property the label itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EndpointAttribute : Attribute
    {
        public string Id { get; }
        public string Label { get; }
        public int Order { get; }
        public string Options { get; set; }

        public EndpointAttribute(string id, string label, int order = 0, EndpointKind kind = EndpointKind.Auto, PortDirection direction = PortDirection.Input)
        {
            Id = id;
            Label = label;
            Order = order;
        }

        public EndpointAttribute(string id, string label, EndpointDirection direction, int order = 0)
            : this(id, label, order)
        {
        }
    }
}
