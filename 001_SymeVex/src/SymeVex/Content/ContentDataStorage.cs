/*
 * Holds the loaded content and groups it for display. UpdateStorage, run on Start, makes
 * ContentCacheLoader reload, takes its six per-type lists by reference and places every item into
 * a ContentGroup by groupName, creating groups in order of first appearance. RemoveByUniqueName
 * removes an item from every list and group and drops groups left empty. Because the lists are
 * shared with the loader, removals here change the loader's lists too, and the next UpdateStorage
 * rebuilds everything from disk.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.Content
{
    public class ContentDataStorage : MonoBehaviour
    {
        [SerializeField] private ContentCacheLoader contentCacheLoader;

        [Space]
        [SerializeField] private List<TempContent> rawTempContents = new List<TempContent>();
        [SerializeField] private List<HapContent> rawHapContents = new List<HapContent>();
        [SerializeField] private List<VideoContent> rawVideoContents = new List<VideoContent>();
        [SerializeField] private List<VLCContent> rawVLCContents = new List<VLCContent>();
        [SerializeField] private List<ImageContent> rawImageContents = new List<ImageContent>();
        [SerializeField] private List<ShaderContent> rawShaderContents = new List<ShaderContent>();

        [Space]
        [SerializeField] private List<ContentGroup> contentGroups = new List<ContentGroup>();

        public List<HapContent> RawHapContents => rawHapContents;
        public List<VideoContent> RawVideoContents => rawVideoContents;
        public List<VLCContent> RawVLCContents => rawVLCContents;
        public List<ImageContent> RawImageContents => rawImageContents;
        public List<ShaderContent> RawShaderContents => rawShaderContents;
        public List<ContentGroup> ContentGroups => contentGroups;
        public List<TempContent> RawTempContents => rawTempContents;

        [System.Serializable]
        public class ContentGroup
        {
            public string groupName;
            public List<PolymorphicContentData> contents = new List<PolymorphicContentData>();
        }

        private void Start()
        {
            UpdateStorage();
        }

        public void UpdateStorage()
        {
            contentCacheLoader.LoadAllCache();

            // These assignments share the loader's list objects rather than copying them.
            rawTempContents = contentCacheLoader.TempContents;
            rawHapContents = contentCacheLoader.HapContents;
            rawVideoContents = contentCacheLoader.VideoContents;
            rawVLCContents = contentCacheLoader.VLCContents;
            rawImageContents = contentCacheLoader.ImageContents;
            rawShaderContents = contentCacheLoader.ShaderContents;

            // Groups are rebuilt from scratch on each call, so nothing from a previous load
            // survives.
            contentGroups.Clear();

            // The loop order, Temp, Hap, Video, VLC, Image, Shader, fixes both the order of groups
            // and the order of items inside each group.
            foreach (TempContent raw in rawTempContents)
            {
                ConvertToContentGroup(raw);
            }
            foreach (HapContent raw in rawHapContents)
            {
                ConvertToContentGroup(raw);
            }
            foreach (VideoContent raw in rawVideoContents)
            {
                ConvertToContentGroup(raw);
            }
            foreach (VLCContent raw in rawVLCContents)
            {
                ConvertToContentGroup(raw);
            }
            foreach (ImageContent raw in rawImageContents)
            {
                ConvertToContentGroup(raw);
            }
            foreach (ShaderContent raw in rawShaderContents)
            {
                ConvertToContentGroup(raw);
            }
        }

        public void RemoveByUniqueName(string uniqueName)
        {
            // Removes every match in every list, so duplicated unique names all go at once.
            if (string.IsNullOrEmpty(uniqueName)) return;

            rawTempContents.RemoveAll(c => c.uniqueName == uniqueName);
            rawHapContents.RemoveAll(c => c.uniqueName == uniqueName);
            rawVideoContents.RemoveAll(c => c.uniqueName == uniqueName);
            rawVLCContents.RemoveAll(c => c.uniqueName == uniqueName);
            rawImageContents.RemoveAll(c => c.uniqueName == uniqueName);
            rawShaderContents.RemoveAll(c => c.uniqueName == uniqueName);

            foreach (var group in contentGroups)
            {
                group.contents.RemoveAll(c => c.uniqueName == uniqueName);
            }
            // Pruning keeps the invariant that every remaining group holds at least one item.
            contentGroups.RemoveAll(g => g.contents.Count == 0);
        }

        private void ConvertToContentGroup(PolymorphicContentData contentData)
        {
            string groupName = contentData.groupName;

            // Logs every VLC item's path on each rebuild.
            if (contentData is VLCContent vlc)
            {
                Debug.Log($"[ConvertToContentGroup] VLC filePath: {vlc.filePath}");
            }

            // Linear search with exact, case-sensitive matching; items whose groupName is null
            // share one null-named group.
            foreach (var contentGroup in contentGroups)
            {
                if (contentGroup.groupName == groupName)
                {
                    contentGroup.contents.Add(contentData);
                    return;
                }
            }

            ContentGroup newContentGroup = new ContentGroup();
            newContentGroup.groupName = groupName;
            newContentGroup.contents.Add(contentData);
            contentGroups.Add(newContentGroup);
        }
    }
}
