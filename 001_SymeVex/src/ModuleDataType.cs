/// <summary>
/// Serializable enum of eight module categories, implicitly valued 0 through 7.
/// </summary>
[System.Serializable]
public enum ModuleDataType
{
    variable,
    operation,
    Math,
    ui,
    layer,
    texture,
    fxShader,
    proFx
}
