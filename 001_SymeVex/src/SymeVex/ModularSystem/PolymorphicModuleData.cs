/*
 * Serializable base record for a module's saved state: identity, position, connections, window
 * data and UI binding lists. It stores its own runtime type name, so saved JSON can be turned back
 * into the matching derived record through TryCast.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    [Serializable]
    public class PolymorphicModuleData
    {
        /// <summary>展開先の型名（例: "GraffitiSample.SampleModuleData"）</summary>
        public string typeName;

        /// <summary>モジュール名</summary>
        public string moduleName;

        //guidのstr
        public string guidStr;

        //seriealizeエラーによりずらしたので注意
        public string moduleID;
        public ModuleType moduleType;

        //モジュールのバージョン
        public int version;

        public Vector3 position;

        [Header("ConnectInfo")]
        public List<ConnectInfo> connectionInfos;

        [Header("ModuleWindow")]
        public ModuleWindowData moduleWindowData;

        [Header("Midi")]
        public List<ToggleUIInformation> toggleUIInfoList = new List<ToggleUIInformation>();
        public List<SliderUIInformation> sliderUIInfoList = new List<SliderUIInformation>();
        public List<ButtonUIInformation> buttonUIInfoList = new List<ButtonUIInformation>();
        public List<DropdownTMPUIInformation> dropdownTMPUIInfoList = new List<DropdownTMPUIInformation>();


        /// <summary>
        /// GetType runs on the instance being built, so a SliderModule.SliderModuleData records
        /// "SymeVex.ModularSystem.SliderModule+SliderModuleData", the nested-type form with a plus
        /// sign.
        /// </summary>
        public PolymorphicModuleData()
        {
            // 宣言型ではなく“実体の型”を記録
            typeName = GetType().FullName;

        }

        /// <summary>型情報を保持するためのシャローコピー（継承先で重要）</summary>
        public PolymorphicModuleData ShallowCopy()
            => (PolymorphicModuleData)MemberwiseClone();

        /// <summary>
        /// baseDataの実体が T と一致している場合のみ T に展開。
        /// typeName が完全一致しなくても、末尾の型名が T の型名と一致すればOK。
        /// </summary>
        public static bool TryCast<T>(PolymorphicModuleData baseData, string jsonData, [CanBeNull] out T derivedData)
        where T : PolymorphicModuleData
        {
            // derivedData stays null whenever false is returned.
            derivedData = null;

            // まずは厳密チェック（最も確実）
            if (baseData.typeName == typeof(T).FullName)
            {
                // The JSON text, not baseData, supplies the field values of the returned record.
                derivedData = JsonUtility.FromJson<T>(jsonData);
                return true;
            }

            // PolymorphicModuleDataと継承先データの処理のズレが発生してやってしまう時がある。
            var savedName = baseData.typeName?.Split('+', '.') ?? Array.Empty<string>();
            var targetName = typeof(T).FullName?.Split('+', '.') ?? Array.Empty<string>();

            string lastSaved = savedName.Length > 0 ? savedName[^1] : "";
            string lastTarget = targetName.Length > 0 ? targetName[^1] : "";

            // An empty or null saved name never passes the fallback.
            if (!string.IsNullOrEmpty(lastSaved) && lastSaved == lastTarget)
            {
                Debug.Log("TypeName互換モード: " + baseData.typeName + " → " + typeof(T).FullName);
                try
                {
                    derivedData = JsonUtility.FromJson<T>(jsonData);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }
    }
}
