/*
 * Exposes a ranked list of content items as an external source folder. The rank delegate supplies
 * the order, and the resolve delegate turns each ranked unique name into content data.
 * GetSourceNames and GetContents each rerun the ranking and drop items that do not resolve, so
 * both follow rank order. Ranking failures are logged and yield an empty list, while resolve
 * failures quietly count as unresolved.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using SymeVex.Content;
using SymeVex.UIToolkit;

namespace SymeVex.SemanticSearch
{
    public class RecommendationSourceProvider : IExternalSourceProvider
    {
        private readonly string _folderName;
        private readonly Func<List<ScoredItem>> _rank;
        private readonly Func<string, PolymorphicContentData> _resolve;

        public Subject<Unit> OnSourcesChanged { get; } = new Subject<Unit>();

        public RecommendationSourceProvider(
            string folderName,
            Func<List<ScoredItem>> rank,
            Func<string, PolymorphicContentData> resolve)
        {
            _folderName = folderName;
            _rank = rank;
            _resolve = resolve;
        }

        public string FolderName => _folderName;

        public List<string> GetSourceNames()
        {
            List<string> names = new List<string>();
            foreach (ScoredItem item in SafeRank())
            {
                PolymorphicContentData data = SafeResolve(item.uniqueName);
                if (data != null)
                {
                    // The name is taken from the resolved data, not from the ranked item.
                    names.Add(data.uniqueName);
                }
            }
            return names;
        }

        public List<PolymorphicContentData> GetContents()
        {
            List<PolymorphicContentData> contents = new List<PolymorphicContentData>();
            foreach (ScoredItem item in SafeRank())
            {
                PolymorphicContentData data = SafeResolve(item.uniqueName);
                if (data != null)
                {
                    contents.Add(data);
                }
            }
            return contents;
        }

        // rank/resolve例外は「空リストを返し続けるのに症状のないパネル」を生む最悪形なので叫ぶ。
        private List<ScoredItem> SafeRank()
        {
            try
            {
                // A missing delegate or a null result also yields an empty list.
                return _rank?.Invoke() ?? new List<ScoredItem>();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SemanticIndex] recommendation rank failed (" + _folderName + "): " + ex.Message);
                return new List<ScoredItem>();
            }
        }

        // collector未登録(線形化済み派生名など)は null が正常。ここは黙殺する。
        private PolymorphicContentData SafeResolve(string uniqueName)
        {
            try
            {
                // A missing resolve delegate gives null, which drops every ranked item.
                return _resolve?.Invoke(uniqueName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
