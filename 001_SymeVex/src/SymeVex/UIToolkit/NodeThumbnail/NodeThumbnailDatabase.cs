/*
 * NodeThumbnailDatabase is a ScriptableObject holding serialized id/texture pairs, indexed into a
 * dictionary on the first lookup. NodeThumbnailUI loads that asset from Resources and builds a
 * fixed-height thumbnail box for a NodeInfo. It takes the texture from the custom node library,
 * from a PNG beside a preset file, or from the database by exact ID. PNGs are cached per path and
 * reloaded only when the file's write time changes. Without a texture, the box shows the node name
 * on a grey placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SymeVex.ModularSystemV2;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit.NodeThumbnail
{
    /// <summary>
    /// ノードID → サムネイルテクスチャの辞書アセット。
    /// Resources から読み込まれる。
    /// </summary>
    [CreateAssetMenu(menuName = "SymeVex/Node Thumbnail Database", fileName = "NodeThumbnailDatabase")]
    public class NodeThumbnailDatabase : ScriptableObject
    {
        [Serializable]
        public class Entry
        {
            public string id;          // NodeInfo.ID
            public Texture2D texture;
        }

        [SerializeField] private List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Stays null until the first Get; once built, it is not rebuilt.
        /// </summary>
        private Dictionary<string, Texture2D> map;

        public IReadOnlyList<Entry> Entries => entries;
        public int Count => entries.Count;

        /// <summary>IDの完全一致で解決する。</summary>
        public Texture2D Get(string id)
        {
            // An empty or null id returns null without building the map.
            if (string.IsNullOrEmpty(id)) { return null; }
            if (map == null) { BuildMap(); }
            return map.TryGetValue(id, out var t) ? t : null;
        }

        public bool TryGet(string id, out Texture2D tex)
        {
            tex = Get(id);
            // Returns false both for an unknown id and for an empty one.
            return tex != null;
        }

        private void BuildMap()
        {
            map = new Dictionary<string, Texture2D>(entries.Count);
            foreach (var e in entries)
            {
                // Entries with no id or no texture are skipped; for a duplicate id the later entry
                // overwrites the earlier one.
                if (!string.IsNullOrEmpty(e.id) && e.texture != null)
                {
                    map[e.id] = e.texture;
                }
            }
        }
    }

    /// <summary>
    /// サムネイル付きノードのUIビルダ。
    /// </summary>
    public static class NodeThumbnailUI
    {
        private const string DatabaseEditorPath = "Assets/NewSymeVex/UIToolKit/RuntimeNodeBaseUI/NodeThumbnail/Resources/NodeThumbnailDatabase.asset";

        public static NodeThumbnailDatabase LoadDatabase()
        {
            // 供給経路は Resources.Load 一択。
            return Resources.Load<NodeThumbnailDatabase>("NodeThumbnailDatabase");
        }

        // ---------- プリセット実ファイル由来サムネイル ----------
        private sealed class PresetThumbEntry
        {
            public Texture2D texture;
            public DateTime stampUtc;
        }
        /// <summary>
        /// Keyed by the PNG path; static, so every tile for the same preset shares one texture.
        /// </summary>
        private static readonly Dictionary<string, PresetThumbEntry> presetThumbs = new Dictionary<string, PresetThumbEntry>();

        /// <summary>
        /// プリセット（同名 .png サイドカー）から直接読み込むサムネイル。
        /// stampUtc 不一致＝ファイル更新時のみ再読みし、古いテクスチャを破棄する。
        /// </summary>
        private static Texture2D LoadPresetThumbnail(NodeInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.PresetFilePath)) { return null; }
            // For example, "Presets/Blur.json" becomes "Presets/Blur.png".
            string png = Path.ChangeExtension(info.PresetFilePath, ".png");
            byte[] bytes;
            DateTime stamp;
            PresetThumbEntry entry = null;
            try
            {
                if (!File.Exists(png)) { return null; }
                stamp = File.GetLastWriteTimeUtc(png);
                // A cached texture is reused only if the write time still matches and the texture
                // was not destroyed; Unity's == treats a destroyed texture as null.
                if (presetThumbs.TryGetValue(png, out entry) && entry != null
                    && entry.stampUtc == stamp && entry.texture != null)
                {
                    return entry.texture;
                }
                bytes = File.ReadAllBytes(png);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[{nameof(NodeThumbnail)}] Preset thumbnail unreadable: {png}\n{ex}");
                // entry is set only if the cache lookup ran before the failure; in that case the
                // older texture is returned.
                return entry != null ? entry.texture : null; // 読めなくても前回値は返す
            }
            // The 2x2 size is temporary, because LoadImage resizes the texture to the decoded
            // image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(bytes))
            {
                // On a decode failure the new texture is destroyed and null is returned, and any
                // cached entry stays unchanged.
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            // The replaced texture is destroyed before the new one is cached, so repeated file
            // updates do not pile up textures.
            if (entry != null && entry.texture != null) { UnityEngine.Object.Destroy(entry.texture); }
            presetThumbs[png] = new PresetThumbEntry { texture = tex, stampUtc = stamp };
            return tex;
        }

        /// <summary>
        /// サムネイル付き横長タイルを生成（幅はアスペクト維持で自動）。
        /// テクスチャが無い場合は名前ラベルのプレースホルダを出す。
        /// </summary>
        public static VisualElement MakeThumbnail(NodeThumbnailDatabase db, NodeInfo info,
                                                  float height, int cornerRadius = 4)
        {
            // 優先度: カスタムノード → プリセットPNG → 埋め込みDB
            UnityEngine.Texture2D tex;
            // A non-empty CustomNodeId takes priority even when the node is also a preset.
            if (!string.IsNullOrEmpty(info.CustomNodeId))
                tex = CustomNodeLibrary.GetThumbnail(info.CustomNodeId);
            else if (info.IsPreset)
                tex = LoadPresetThumbnail(info);
            else
                tex = db != null ? db.Get(info.ID) : null;

            var box = new VisualElement();
            box.style.height = height;
            box.style.flexShrink = 0;
            box.style.overflow = Overflow.Hidden;
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius =
                box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = cornerRadius;

            if (tex != null)
            {
                // For example, a 256x128 texture with height 96 gives aspect 2 and width 192;
                // Max(1, ...) guards against a zero height.
                float aspect = tex.width / (float)Mathf.Max(1, tex.height);
                box.style.width = height * aspect;
                box.style.backgroundImage = new StyleBackground(Background.FromTexture2D(tex));
                box.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            }
            else
            {
                // With height 96 the placeholder is 134.4 wide.
                box.style.width = height * 1.4f; // テキストのみ時はワイド寄りプレースホルダ
                box.style.backgroundColor = new Color(0.16f, 0.16f, 0.18f);
                var ph = new Label(info.Name);
                ph.style.flexGrow = 1;
                ph.style.fontSize = 10;
                ph.style.color = new Color(0.7f, 0.7f, 0.7f);
                ph.style.unityTextAlign = TextAnchor.MiddleCenter;
                ph.style.whiteSpace = WhiteSpace.Normal; // 長い名前は折り返す
                box.Add(ph);
            }
            return box;
        }
    }
}
