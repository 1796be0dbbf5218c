using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Catalogue of the V1 node modules: the prefab of each module and the shader of each FX shader
/// module, each under the id saved in module data (moduleID) and the palette category it shows in.
/// </summary>
public class ModuleDataBase : ScriptableObject
{
    public List<ModulePrefabData> modulePrefabs = new List<ModulePrefabData>();
    public List<ModuleShaderData> moduleShaders = new List<ModuleShaderData>();
}

[System.Serializable]
public class ModulePrefabData
{
    public string id;
    public ModuleDataType moduleDataType;
    public GameObject prefab;
}

[System.Serializable]
public class ModuleShaderData
{
    public string id;
    public ModuleDataType moduleDataType;
    public Shader shader;
}
