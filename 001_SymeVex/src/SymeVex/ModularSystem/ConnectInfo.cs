/*
 * Serializable record linking one output index to a target GUID and its input index.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    [System.Serializable]
    public class ConnectInfo
    {
        //自身（I/O）に関して
        public int OutNum = 0;
        public string TargetGuid = null;
        public int TargetInNum = 0;
    }
}
