/*
 * A ScriptableObject asset created from the SymeVex/BuildVersionData menu that holds this build's
 * three version fields for other code to read.
 */
using UnityEngine;

namespace SymeVex.Serialize
{
    /// <summary>
    /// このビルドの版（表示用の version、更新判定に使う通し番号 buildNum、ビルド識別子 buildID）。
    /// </summary>
    [CreateAssetMenu(menuName = "SymeVex/BuildVersionData")]
    public class BuildVersionData : ScriptableObject
    {
        public string version;
        public int buildNum;
        public string buildID;
    }
}
