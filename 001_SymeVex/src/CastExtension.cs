/*
 * Node records store their runtime type's full name in TypeName, which is set in the constructor.
 * A base record can then be checked against a derived type and re-read from JSON as that type.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;

[Serializable]
public class PolymorphicNodeData
{
    public string TypeName;
    public PolymorphicNodeData()
    {
        TypeName = GetType().FullName;
        Debug.Log("aiueo");
    }
    
    /// <summary>
    /// Only baseData's TypeName is compared with T's full name. On a match the object is rebuilt
    /// from jsonData; otherwise derivedData stays null and false is returned.
    /// </summary>
    public static bool TryCast<T>(PolymorphicNodeData baseData, string jsonData,[CanBeNull]out T derivedData) where T : PolymorphicNodeData
    {
        derivedData = null;
        if (baseData.TypeName == typeof(T).FullName)
        {
            derivedData = JsonUtility.FromJson<T>(jsonData);
            return true;
        }

        return false;
    }
}

[Serializable]
public class AddNode : PolymorphicNodeData
{
    public int a;
    public int b;
    
}

[Serializable]
public class BPMNode : PolymorphicNodeData
{
    public float bpm;
}
