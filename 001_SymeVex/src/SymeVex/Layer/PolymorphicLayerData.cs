/*
 * Serializable record of the fields every layer kind saves. JsonUtility uses it to read a saved
 * layer's JSON before its concrete type is known. The constructor stamps the runtime type's full
 * name into typeName, so an instance of a derived type records the derived name. TryCast compares
 * that stored name with T to decide whether to parse the same JSON as T.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

namespace SymeVex.Layer
{
    /// <summary>
    /// Layer系クラスでシリアライズで使うただのDataクラス
    /// このクラスをCastして使ってはいけない
    /// 過去バージョンのファイルを読み込んで特定のパラメータを取得するためのクラスです
    /// </summary>
    [System.Serializable]
    public class PolymorphicLayerData
    {
        public PolymorphicLayerData()
        {
            typeName = GetType().FullName;
        }

        public string typeName;
        public string parentGUID;

        public string layerName;
        public string guid;

        public LayerType layerType;
        public int version;

        public BlendMode blendMode;
        public float opacity;

        [Header("Window")]
        public Vector3 windowPosition;

        public Vector2 windowSize;

        public bool detached;
        public Vector3 nativePos;
        public Vector3 nativeSize;
        public bool alwaysOnTop;
        public bool isPositionLocked;

        [Header("CanvasProperty")]
        public Vector3 canvasPos;

        public Vector3 canvasRot;
        public Vector2 canvasScale;
        public Vector4 rectMaskPadding;
        public Vector2Int rectMaskSoftness;

        [Header("Midi")]
        public List<SymeVex.UIToolkit.MidiMapping> midiMappings = new List<SymeVex.UIToolkit.MidiMapping>();

        /// <summary>
        /// フィールドを浅くコピーしたインスタンスを返す
        /// </summary>
        public PolymorphicLayerData ShallowCopy()
        {
            // MemberwiseClone copies references, so the copy and the original share the same
            // midiMappings list.
            return (PolymorphicLayerData)MemberwiseClone();
        }

        /// <summary>
        /// ファイルに入っていた型名が一致する場合Jsonをパースしてtrueを返す
        /// 事前に調べたList内のレイヤーのJsonをパースするために使う
        /// </summary>
        public static bool TryCast<T>(PolymorphicLayerData baseData, string jsonData, [CanBeNull] out T derivedData)
            where T : PolymorphicLayerData
        {
            // On a false result, derivedData stays null.
            derivedData = default;

            // 特定の型名に一致する場合のみパースする
            if (baseData.typeName == typeof(T).FullName)
            {
                derivedData = JsonUtility.FromJson<T>(jsonData);
                return true;
            }

            return false;
        }
    }
}
