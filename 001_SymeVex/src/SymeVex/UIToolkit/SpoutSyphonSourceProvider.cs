/*
 * Lists video senders from Spout on Windows or Syphon on macOS, minus the app's own output, as
 * ExternalVideoContent entries. The platform check decides both the folder name and the key
 * prefix, and on any other platform the list is always empty. Every 30th frame Update compares the
 * names in order with the previous list and raises OnSourcesChanged when they differ.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UniRx;
using Klak.Spout;
using Klak.Syphon;
using SymeVex.Content;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Spout/Syphon送信元のプロバイダー
    /// プラットフォームに応じて自動切替
    /// </summary>
    public class SpoutSyphonSourceProvider : MonoBehaviour, IExternalSourceProvider
    {
        // 除外する送信元名
        private const string ExcludeName = "SymeVexMain";

        /// <summary>
        /// Editor and player both count, so the same branch applies when running in the editor.
        /// </summary>
        private bool IsWindows => Application.platform == RuntimePlatform.WindowsEditor
                                 || Application.platform == RuntimePlatform.WindowsPlayer;
        private bool IsMac => Application.platform == RuntimePlatform.OSXEditor
                             || Application.platform == RuntimePlatform.OSXPlayer;

        public string FolderName
        {
            get
            {
                if (IsWindows) return "Spout";
                if (IsMac) return "Syphon";
                return "External";
            }
        }

        /// <summary>
        /// ContentKeyのプレフィックス ("Spout:" or "Syphon:")
        /// </summary>
        private string SourcePrefix
        {
            // Returns the same strings as FolderName, so a key reads like "Spout:name" or
            // "Syphon:name".
            get
            {
                if (IsWindows) return "Spout";
                if (IsMac) return "Syphon";
                return "External";
            }
        }

        public Subject<Unit> OnSourcesChanged { get; } = new Subject<Unit>();

        private List<string> previousSourceNames = new List<string>();

        void Update()
        {
            if (Time.frameCount % 30 != 0) return;

            var currentSources = GetSourceNames();
            if (!currentSources.SequenceEqual(previousSourceNames))
            {
                Debug.Log($"[SpoutSyphonProvider] Sources changed! Count: {currentSources.Count}");
                previousSourceNames = new List<string>(currentSources);
                OnSourcesChanged.OnNext(Unit.Default);
            }
        }

        /// <summary>
        /// 現在のプラットフォームに応じた送信元名リストを取得
        /// </summary>
        public List<string> GetSourceNames()
        {
            List<string> names;

            if (IsWindows)
            {
                names = SpoutManager.GetSourceNames().ToList();
            }
            else if (IsMac)
            {
                names = SyphonServerDirectory.ServerNames.ToList();
            }
            else
            {
                // Other platforms return here, so the first Update sees an empty list equal to the
                // empty starting list and never raises the event.
                return new List<string>();
            }

            // 自分自身を除外
            names.Remove(ExcludeName);
            // List.Remove above drops only the first entry named ExcludeName; any further
            // duplicate is returned.
            return names;
        }

        /// <summary>
        /// 送信元リストを取得（ExternalVideoContentを生成）
        /// </summary>
        public List<PolymorphicContentData> GetContents()
        {
            // Both Spout and Syphon entries carry ContentType.Spout; only the prefix and
            // FolderName tell them apart.
            return GetSourceNames()
                .Select(name => (PolymorphicContentData)new ExternalVideoContent
                {
                    // プレフィックス付きのuniqueNameで衝突を防ぐ
                    uniqueName = $"{SourcePrefix}:{name}",
                    contentType = ContentType.Spout,
                    sourceName = name
                })
                .ToList();
        }
    }
}
