/*
 * Presents the NDI senders that NdiFinder sees, minus the app's own output, as content entries.
 * Every 30th frame Update compares the current name list in order with the previous one and raises
 * OnSourcesChanged on any difference. GetContents turns the current names into NDIContent items.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UniRx;
using Klak.Ndi;
using SymeVex.Content;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// NDIソースのプロバイダー（Klak.Ndi.NdiFinder使用）
    /// </summary>
    public class NDISourceProvider : MonoBehaviour, IExternalSourceProvider
    {
        // 除外するソース名
        private const string ExcludeName = "SymeVexMain";

        public string FolderName => "NDI";

        public Subject<Unit> OnSourcesChanged { get; } = new Subject<Unit>();

        private List<string> previousSourceNames = new List<string>();

        void Update()
        {
            // Polling is throttled; at 60 fps the list is checked twice a second.
            if (Time.frameCount % 30 != 0) return;

            var currentSources = GetSourceNames();
            if (!currentSources.SequenceEqual(previousSourceNames))
            {
                Debug.Log($"[NDIProvider] Sources changed! Count: {currentSources.Count}");
                previousSourceNames = new List<string>(currentSources);
                OnSourcesChanged.OnNext(Unit.Default);
            }
        }

        /// <summary>
        /// NDI送信元名リストを取得（自分自身を除外）
        /// </summary>
        public List<string> GetSourceNames()
        {
            // Where drops every sender whose name matches ExcludeName exactly.
            return NdiFinder.sourceNames
                .Where(name => name != ExcludeName)
                .ToList();
        }

        /// <summary>
        /// NDI送信元リストを取得（NDIContentを生成）
        /// </summary>
        public List<PolymorphicContentData> GetContents()
        {
            // Each name becomes one entry with a prefixed key, while ndiName keeps the raw name.
            return GetSourceNames()
                .Select(name => (PolymorphicContentData)new NDIContent
                {
                    // uniqueNameには "NDI:" プレフィックスを付ける
                    uniqueName = $"NDI:{name}",
                    contentType = ContentType.NDI,
                    ndiName = name
                })
                .ToList();
        }
    }
}
