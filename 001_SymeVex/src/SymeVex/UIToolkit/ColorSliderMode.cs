namespace SymeVex.UIToolkit
{
    /// <summary>Slider rows a SynapseColorPicker shows; the mode dropdown lists these names in this order.</summary>
    public enum ColorSliderMode
    {
        None,
        RGB,
        HSV,
        Both
    }
}
