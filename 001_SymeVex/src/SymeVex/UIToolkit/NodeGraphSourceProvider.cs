/*
 * Exposes each active MediaOutModule in the scene as NodeContent. Every 30th frame Update builds a
 * "guid:name" key list and raises OnSourcesChanged when it differs from the last one in content or
 * order. A new module and a renamed one therefore both trigger a refresh. GetContents searches the
 * scene again to build the entries.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UniRx;
using SymeVex.ModularSystemV2;
using SymeVex.Content;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// ノードグラフ（MediaOutModule）のソースプロバイダー
    /// シーン内のMediaOutModuleをコンテンツとして提供する
    /// </summary>
    public class NodeGraphSourceProvider : MonoBehaviour, IExternalSourceProvider
    {
        public string FolderName => "Node";

        public Subject<Unit> OnSourcesChanged { get; } = new Subject<Unit>();

        private List<string> previousSourceNames = new List<string>();

        void Update()
        {
            if (Time.frameCount % 30 != 0) return;

            var currentSources = GetSourceNames();
            if (!currentSources.SequenceEqual(previousSourceNames))
            {
                previousSourceNames = new List<string>(currentSources);
                OnSourcesChanged.OnNext(Unit.Default);
            }
        }

        /// <summary>
        /// シーン内のMediaOutModuleからコンテンツ名リストを生成
        /// </summary>
        public List<string> GetSourceNames()
        {
            var modules = Object.FindObjectsOfType<MediaOutModule>();
            // Including the name makes renames count as changes even though the guid stays the
            // same.
            return modules.Select(m => $"{m.MediaGuid}:{m.MediaName}").ToList();
        }

        /// <summary>
        /// MediaOutModuleからNodeContentを生成
        /// </summary>
        public List<PolymorphicContentData> GetContents()
        {
            var modules = Object.FindObjectsOfType<MediaOutModule>();
            return modules.Select(m => (PolymorphicContentData)new NodeContent
            {
                // The key uses only the guid, so a renamed module keeps the same uniqueName.
                uniqueName = "Node:" + m.MediaGuid,
                nodeId = m.MediaGuid,
                displayName = m.MediaName,
                renderTexture = m.OutputTexture,
                previewTexture = m.PreviewTexture
            }).ToList();
        }
    }
}
