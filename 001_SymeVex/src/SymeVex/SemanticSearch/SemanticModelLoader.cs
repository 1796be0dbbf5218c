using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// SigLIP2 バックエンドのモデルファイル配置（<see cref="SemanticModelPaths"/>）を補う読込ヘルパー。
    /// 候補パスの Sentis 形式 .sentis を順に試し、最初にロードできたモデルを返す。
    /// </summary>
    public static class SemanticModelLoader
    {
        private const string VisionAssetPath = "Assets/NewSymeVex/SemanticSearch/Models/siglip2_vision.onnx";
        private const string TextAssetPath = "Assets/NewSymeVex/SemanticSearch/Models/siglip2_text.onnx";

        public static string StreamingSemanticFolder => SemanticModelPaths.StreamingSemanticFolder;
        public static string VisionSentisStreaming => SemanticModelPaths.VisionSentisStreamingPath;
        public static string TextSentisStreaming => SemanticModelPaths.TextSentisStreamingPath;
        public static string VisionSentisModelsFolder => SemanticModelPaths.VisionSentisModelsPath;
        public static string TextSentisModelsFolder => SemanticModelPaths.TextSentisModelsPath;

        /// <summary>
        /// 画像エンコーダモデルをロードする。Sentis モデルからロードした場合は
        /// normalizationBaked が true になる。
        /// </summary>
        public static Unity.InferenceEngine.Model LoadVisionModel(out bool normalizationBaked)
        {
            // The streaming-assets path is tried before the models folder, and the first file that
            // loads wins.
            return LoadModel(VisionAssetPath, new[] { VisionSentisStreaming, VisionSentisModelsFolder }, "vision", out normalizationBaked);
        }

        public static Unity.InferenceEngine.Model LoadVisionModel()
        {
            return LoadVisionModel(out _);
        }

        public static Unity.InferenceEngine.Model LoadTextModel()
        {
            return LoadModel(TextAssetPath, new[] { TextSentisStreaming, TextSentisModelsFolder }, "text", out _);
        }

        /// <summary>
        /// Tries each .sentis path in order, logging a failed load and moving on to the next.
        /// Returns null when none loads. fromSentis is true only when a model was returned.
        /// </summary>
        private static Unity.InferenceEngine.Model LoadModel(string assetPath, string[] sentisPaths, string label, out bool fromSentis)
        {
            fromSentis = false;
            foreach (string sentisPath in sentisPaths)
            {
                // Absent candidates are skipped silently. Only a failed load of an existing file
                // is logged.
                if (!File.Exists(sentisPath)) continue;
                try
                {
                    var model = Unity.InferenceEngine.ModelLoader.Load(sentisPath);
                    fromSentis = true;
                    return model;
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[SemanticModelLoader] ({label}) .sentis のロードに失敗 ({sentisPath}): {e.Message}");
                }
            }

#if UNITY_EDITOR
            var modelAsset = UnityEditor.AssetDatabase.LoadAssetAtPath<Unity.InferenceEngine.ModelAsset>(assetPath);
            if (modelAsset != null)
            {
                return Unity.InferenceEngine.ModelLoader.Load(modelAsset);
            }
#endif

            Debug.LogWarning($"[SemanticModelLoader] ({label}) モデルをロードできませんでした。エディタでは .onnx を Models/ に、ビルドでは .sentis を StreamingAssets/SemanticSearch/ に配置してください。");
            return null;
        }
    }
}
