using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using SymeVex.Content;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [Serializable]
    public class PolymorphicModuleData
    {
        public string typeName;
        public string moduleName;
        public string guidStr;
        public string moduleID;
        public ModuleType moduleType;

        /// <summary>
        /// モジュールの実装バージョン
        /// </summary>
        public int version;
        public Vector3 position;
        public string userLabel = "";
        public string handle = "";

        [Header("Midi")]
        public List<MidiMapping> midiMappings = new List<MidiMapping>();

        public PolymorphicModuleData()
        {
            typeName = this.GetType().FullName;
        }

        public PolymorphicModuleData ShallowCopy()
        {
            return (PolymorphicModuleData)MemberwiseClone();
        }

        /// <summary>
        /// <see cref="PolymorphicModuleData"/>を継承した派生クラスへの型変換
        /// </summary>
        public static bool TryCast<T>(PolymorphicModuleData baseData, string jsonData, [CanBeNull] out T derivedData) where T : PolymorphicModuleData
        {
            derivedData = default(T);
            if (baseData.typeName == typeof(T).FullName)
            {
                derivedData = JsonUtility.FromJson<T>(jsonData);
                return true;
            }
            
            // フォールバック: 型の単純名が一致していればOK
            // （名前空間や入れ子の変更で完全名が変わっても読み込めるようにする）
            var baseClassName = baseData.typeName?.Split(new[] { '+', '.' }) ?? Array.Empty<string>();
            var targetClassName = typeof(T).FullName?.Split(new[] { '+', '.' }) ?? Array.Empty<string>();
            
            var baseSimpleName = baseClassName.Length > 0 ? baseClassName[baseClassName.Length - 1] : "";
            var targetSimpleName = targetClassName.Length > 0 ? targetClassName[targetClassName.Length - 1] : "";
            
            if (!string.IsNullOrEmpty(baseSimpleName) && baseSimpleName == targetSimpleName)
            {
                #if !SRV2_PLAYER
                Debug.Log("TypeName互換モード: " + baseData.typeName + " → " + typeof(T).FullName);
                #endif
                try
                {
                    derivedData = JsonUtility.FromJson<T>(jsonData);
                    return true;
                }
                catch
                {
                    // フォールバック失敗
                    return false;
                }
            }
            
            return false;
        }
    }
}
