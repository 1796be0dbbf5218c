/*
 * Keeps the list of shader entries that become FX nodes. In the editor, OnValidate fills in
 * missing display names and ids from each shader name, then warns about repeated ids. RegisterAll
 * passes every entry that has a shader to NodeLibrary. GetEntry and GetEntryByShaderName return
 * the first matching entry in list order, or null.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// FxShader / ShaderGenerator を一括管理する ScriptableObject
    /// </summary>
    [CreateAssetMenu(fileName = "FxShaderDatabase", menuName = "SymeVex/Fx Shader Database")]
    public class FxShaderDatabase : ScriptableObject
    {
        /// <summary>
        /// List order matters. Both lookups return the first match.
        /// </summary>
        [Header("FxShader 一覧")]
        public List<FxShaderEntry> entries = new List<FxShaderEntry>();

        [Header("設定")]
        [Tooltip("起動時に自動登録するか")]
        public bool autoRegisterOnStart = true;

        /// <summary>
        /// Shader 割り当て時に displayName と fxId を自動補完
        /// </summary>
        private void OnValidate()
        {
            // Auto-fill runs first, so ids generated from shader names are also checked for
            // duplicates.
            foreach (var entry in entries)
            {
                entry.AutoFill();
            }

            // 重複 fxId は登録テーブルを黙って上書きし、ロードの解決結果が登録順依存になる。
            var seen = new HashSet<string>();
            foreach (var entry in entries)
            {
                // Entries with no id are skipped. An entry with neither a shader nor an id is
                // never reported.
                if (string.IsNullOrEmpty(entry.fxId))
                {
                    continue;
                }
                // HashSet.Add returns false for an id already seen. With three entries sharing one
                // id, two warnings are logged.
                if (!seen.Add(entry.fxId))
                {
                    Debug.LogWarning(
                        $"[FxShaderDatabase] Duplicate fxId '{entry.fxId}'. " +
                        "Load resolution is nondeterministic; remove one of the entries.");
                }
            }
        }

        /// <summary>
        /// 全エントリを NodeLibrary に登録
        /// </summary>
        public void RegisterAll()
        {
            foreach (var entry in entries)
            {
                // Entries without a shader are not registered, but GetEntry can still find them by
                // id.
                if (entry.shader == null)
                {
                    continue;
                }

                NodeLibrary.RegisterFxShader(entry);
            }

            Debug.Log($"[FxShaderDatabase] Registered {entries.Count} shaders");
        }

        /// <summary>
        /// fxId でエントリを検索
        /// </summary>
        public FxShaderEntry GetEntry(string fxId)
        {
            // List.Find returns null when no fxId matches.
            return entries.Find(e => e.fxId == fxId);
        }

        /// <summary>
        /// Shader 名でエントリを検索（後方互換用）
        /// </summary>
        public FxShaderEntry GetEntryByShaderName(string shaderName)
        {
            // The null check keeps entries that have no shader from being read by name.
            return entries.Find(e => e.shader != null && e.shader.name == shaderName);
        }

        /// <summary>
        /// FxShader 種別
        /// </summary>
        public enum FxEntryKind
        {
            /// <summary>Texture in → Shader → Texture out</summary>
            Filter,
            /// <summary>Shader(+Texture) in → Shader → Texture out</summary>
            Generator,
        }

        /// <summary>
        /// 個別エントリ
        /// </summary>
        [System.Serializable]
        public class FxShaderEntry
        {
            [Tooltip("固定ID（例: fx.blur）")]
            public string fxId;
            [Tooltip("Filter=FxShader / Generator=ShaderGenerator")]
            public FxEntryKind kind;
            [Tooltip("表示名（例: Blur）")]
            public string displayName;
            [Tooltip("対象Shader")]
            public Shader shader;
            [Tooltip("カテゴリ（既存エントリは全て FxShader）")]
            public string category = "FxShader";
            [Tooltip("GlobalBackBuffer が必要か")]
            public bool needsBackBuffer;
            [Tooltip("レガシー。ロード互換のため登録は維持し、ノード追加UIの候補から隠す（GlobalSetting の Show legacy effects で表示可）")]
            public bool legacy;

            /// <summary>
            /// Shader 名から displayName と fxId を補完
            /// </summary>
            public void AutoFill()
            {
                // Without a shader nothing can be derived, and values typed in by hand stay as
                // they are.
                if (shader == null)
                {
                    return;
                }

                // Only empty fields are filled, so names that already exist are never overwritten.
                if (string.IsNullOrEmpty(displayName))
                {
                    // Replace removes each fragment wherever it appears, not only at the start.
                    // For example, "Hidden/Fx/Blur" becomes "Fx/Blur" and then "Blur".
                    displayName = shader.name
                        .Replace("Hidden/", "")
                        .Replace("Fx/", "")
                        .Replace("Fa/", "")
                        .Replace("PostProcess/", "");
                }

                if (string.IsNullOrEmpty(fxId))
                {
                    // Only "hidden/" is removed here. For example, "Hidden/Fx/Motion Blur"
                    // lowercases, drops "hidden/", becomes "fx.motion_blur", and gets the prefix,
                    // giving "fx.fx.motion_blur".
                    fxId = "fx." + shader.name
                        .ToLower()
                        .Replace("hidden/", "")
                        .Replace("/", ".")
                        .Replace(" ", "_");
                }
            }
        }
    }
}
