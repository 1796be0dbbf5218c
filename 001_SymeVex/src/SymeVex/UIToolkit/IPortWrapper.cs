using System;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public enum PortDirection
    {
        Input,
        Output
    }

    /// <summary>
    /// Typed face of a Port on a node. Assigning Port lets the wrapper set the port's direction,
    /// data type and options and subscribe to its values.
    /// </summary>
    public interface IPortWrapper
    {
        Port Port { get; set; }
        bool HasInlineField { get; }
        VisualElement CreateInlineField();
    }

    /// <summary>Lets an input accept values of other types and convert them on arrival.</summary>
    public interface ITypeConverter
    {
        bool CanConvertFrom(Type sourceType);
        object Convert(object value);
    }

    /// <summary>
    /// An input told the value already present on a new edge before any change arrives, so that
    /// value is not taken as a fresh event.
    /// </summary>
    public interface IConnectionBaselineSink
    {
        void SeedConnectionBaseline(object value);
    }
}
