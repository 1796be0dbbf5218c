/*
 * Serializable store of folders and of content entries keyed by string; contents lives in a
 * dictionary and is mirrored into two parallel string lists for JsonUtility.
 */
using UnityEngine;
using System.Collections.Generic;
using SymeVex.Content;

namespace SymeVex.VirtualFileSystem
{
    [System.Serializable]
    public class VirtualFileSystemData
    {
        // JsonUtility は Dictionary をシリアライズできないため、キー→JSON 形式に変換して保存する
        [SerializeField] private List<string> contentKeys = new();
        [SerializeField] private List<string> contentJsons = new();

        [System.NonSerialized] public Dictionary<string, PolymorphicContentData> contents = new();
        public List<VirtualFolder> folders = new();

        /// <summary>
        /// Rebuilds both lists from contents, so index i in each list belongs to the same entry.
        /// </summary>
        public void OnBeforeSerialize()
        {
            contentKeys.Clear();
            contentJsons.Clear();

            foreach (var kvp in contents)
            {
                contentKeys.Add(kvp.Key);
                contentJsons.Add(JsonUtility.ToJson(kvp.Value));
            }
        }

        /// <summary>
        /// Entries whose JSON yields null from FromCacheJson are dropped, and a repeated key keeps
        /// the later entry.
        /// </summary>
        public void OnAfterDeserialize()
        {
            contents.Clear();

            for (int i = 0; i < contentKeys.Count; i++)
            {
                string guid = contentKeys[i];
                var data = PolymorphicContentData.FromCacheJson(contentJsons[i]);
                if (data != null)
                    contents[guid] = data;
            }
        }
    }
}
