/*
 * Defines where the semantic search models, tokenizer and reference file live, and checks which of
 * them exist on disk. Runtime paths are built under the application's data folder and its
 * streaming assets folder, while the AssetPath constants are project-relative strings. The
 * presence checks accept an ONNX file or a .sentis file in either location. The text side also
 * needs a tokenizer binary, found by ResolveTokenizerBinPath.
 */
using System.IO;
using UnityEngine;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// SemanticPaletteのONNX/トークナイザ/golden配置パス定義（認知ゲート用）。
    /// </summary>
    public static class SemanticModelPaths
    {
        public const string ModelId = "siglip2-base-p16-224-v1";
        public const int EmbeddingDim = 768;
        /// <summary>
        /// Expected token sequence length. The text encoder warns when a loaded tokenizer reports a
        /// different maximum.
        /// </summary>
        public const int MaxSeqLength = 64;

        public const string VisionOnnxAssetPath = "Assets/NewSymeVex/SemanticSearch/Models/siglip2_vision.onnx";
        public const string TextOnnxAssetPath = "Assets/NewSymeVex/SemanticSearch/Models/siglip2_text.onnx";

        public static string ModelsFolder =>
            Application.dataPath + "/NewSymeVex/SemanticSearch/Models/";

        public static string VisionOnnxPath => ModelsFolder + "siglip2_vision.onnx";
        public static string TextOnnxPath => ModelsFolder + "siglip2_text.onnx";
        public static string TokenizerBinPath => ModelsFolder + "siglip2_tokenizer.bin";
        public static string GoldenJsonPath => ModelsFolder + "golden_siglip2.json";

        public static string StreamingSemanticFolder =>
            Application.streamingAssetsPath + "/SemanticSearch/";

        public static string VisionSentisStreamingPath =>
            StreamingSemanticFolder + "siglip2_vision.sentis";

        public static string TextSentisStreamingPath =>
            StreamingSemanticFolder + "siglip2_text.sentis";

        public static string TokenizerBinStreamingPath =>
            StreamingSemanticFolder + "siglip2_tokenizer.bin";

        public static string VisionSentisModelsPath =>
            ModelsFolder + "siglip2_vision.sentis";

        public static string TextSentisModelsPath =>
            ModelsFolder + "siglip2_text.sentis";

        /// <summary>
        /// Prefers the copy beside the models over the streaming assets copy, and returns null when
        /// neither file exists.
        /// </summary>
        public static string ResolveTokenizerBinPath()
        {
            if (File.Exists(TokenizerBinPath))
            {
                return TokenizerBinPath;
            }

            if (File.Exists(TokenizerBinStreamingPath))
            {
                return TokenizerBinStreamingPath;
            }

            return null;
        }

        public static bool VisionModelPresent =>
            File.Exists(VisionOnnxPath)
            || File.Exists(VisionSentisStreamingPath)
            || File.Exists(VisionSentisModelsPath);

        /// <summary>
        /// A text model alone is not enough: without a tokenizer binary this is false even when a
        /// model file exists.
        /// </summary>
        public static bool TextModelPresent =>
            (File.Exists(TextOnnxPath)
                || File.Exists(TextSentisStreamingPath)
                || File.Exists(TextSentisModelsPath))
            && ResolveTokenizerBinPath() != null;

        public static bool AllModelsPresent => VisionModelPresent && TextModelPresent;
    }
}
