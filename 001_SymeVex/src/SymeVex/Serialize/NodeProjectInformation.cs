/*
 * Serializable save format for a node project: its name, RectTransform position and scale,
 * version, and each module's data as a separate JSON string.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.Serialize
{
    [System.Serializable]
    public class NodeProjectInformation
    {
        public string ProjectName;
        public Vector3 ProjectPos;
        public Vector3 ProjectScale;
        public NodeProjectVersion NodeProjectVersion;
        public List<string> ModuleDataJsonList=new List<string>();

    }
}
