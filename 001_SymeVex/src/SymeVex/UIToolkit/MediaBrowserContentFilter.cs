/*
 * Builds and maintains the list of media items a browser shows, from one of three sources: the
 * virtual file system (one named folder or every folder), an external source provider, or a random
 * sample of all contents. The mode setters reset the search and semantic scores and rebuild the
 * list. Typed queries are debounced, filtered by substring across all folders, and then, if the
 * semantic index is available, extended by an async semantic query whose hits are scored and
 * appended. A shared sequence counter lets later searches and mode switches discard stale async
 * results, and OnFilterChanged fires after every rebuild or append.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.VirtualFileSystem;
using SymeVex.Content;
using Cysharp.Threading.Tasks;
using SymeVex.SemanticSearch;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Handles filtering and sorting of media contents based on VFS folders, search queries, and external sources.
    /// </summary>
    public class MediaBrowserContentFilter
    {
        /// <summary>
        /// The same list instance is cleared and refilled on every rebuild and is never replaced,
        /// so holders of this reference see each update; semantic-only hits are appended after any
        /// sorting.
        /// </summary>
        public List<PolymorphicContentData> FilteredContents { get; } = new();
        private readonly VirtualFileSystemManager vfsManager;
        private readonly VisualElement root;
        
        /// <summary>
        /// Null or empty means every VFS folder is listed.
        /// </summary>
        private string currentFolder; 
        private string currentSearch;
        private bool isRandomMode;
        private SortMode currentSort = SortMode.Default;
        private IExternalSourceProvider currentExternalProvider;
        private IVisualElementScheduledItem searchDebounce;
        private TextField searchField;
        /// <summary>
        /// Caps the random sample: a VFS with 500 items yields 64, one with 10 yields all 10.
        /// </summary>
        private const int ItemsPerPage = 64;
    
        // Semantic search state
        private readonly Dictionary<string, float> semanticScores = new Dictionary<string, float>();
        /// <summary>
        /// Keyed by uniqueName; it stays empty until a semantic query for the current text
        /// completes.
        /// </summary>
        public IReadOnlyDictionary<string, float> SemanticScores => semanticScores;
        /// <summary>
        /// Each semantic search captures the incremented value, and its results are applied only if
        /// the counter still equals that value when the await returns.
        /// </summary>
        private int searchSequence;
    
        public bool IsRandomMode => isRandomMode;
        public string CurrentFolder => currentFolder;
        public bool IsExternalSourceMode => currentExternalProvider != null;
    
        public event Action OnFilterChanged;

        public MediaBrowserContentFilter(VirtualFileSystemManager vfsManager, VisualElement root)
        {
            this.vfsManager = vfsManager;
            this.root = root;
        }

        public void Initialize(TextField searchField)
        {
            this.searchField = searchField;
            // Fires on every keystroke; OnSearchChanged debounces it.
            this.searchField.RegisterValueChangedCallback(evt => OnSearchChanged(evt.newValue));
        }

        private void ClearSearch()
        {
            // Cancels a pending debounced query so it cannot override the mode that the caller is
            // switching to.
            searchDebounce?.Pause();
            currentSearch = null;
            // Without notify, so clearing the field does not schedule a new search that would wipe
            // the folder just selected.
            searchField?.SetValueWithoutNotify(string.Empty);
        }

        public void SetSortMode(SortMode mode)
        {
            currentSort = mode;
            // Refresh rebuilds the list from scratch, which drops semantic-only items appended
            // earlier, so the semantic query is run again to re-append them.
            Refresh();
            if (!isRandomMode && !string.IsNullOrEmpty(currentSearch) && SemanticIndexManager.Instance?.IsAvailable == true)
            {
                int seq = ++searchSequence;
                RunSemanticSearchAsync(currentSearch, seq).Forget();
            }
        }

        public void SelectFolder(string folderName)
        {
            isRandomMode = false;
            currentExternalProvider = null;
            currentFolder = folderName;
            ClearSearch();
            semanticScores.Clear();
            searchSequence++; // invalidate any in-flight semantic search
            ApplyFilter();
        }

        public void SelectExternalSource(IExternalSourceProvider provider)
        {
            isRandomMode = false;
            currentExternalProvider = provider;
            // Recorded so CurrentFolder reports the source's name; TryGetSingleFolder ignores it
            // because a provider is set.
            currentFolder = provider.FolderName;
            ClearSearch();
            semanticScores.Clear();
            searchSequence++; // invalidate any in-flight semantic search
            ApplyFilter();
        }
        
        public void SetRandomMode()
        {
            isRandomMode = true;
            currentExternalProvider = null;
            currentFolder = null;
            ClearSearch();
            semanticScores.Clear();
            searchSequence++; // invalidate any in-flight semantic search
            // Random mode skips ApplySort, so the shuffled order is kept.
            ApplyRandomFilter();
        }

        private void OnSearchChanged(string query)
        {
            searchDebounce?.Pause();
            // Each keystroke replaces the scheduled item, so only the last value typed within 300
            // ms is applied.
            searchDebounce = root.schedule.Execute(() =>
            {
                currentSearch = query;
                semanticScores.Clear(); // invalidate before ApplyFilter so callbacks see fresh scores
                // Clearing the query does not restore the earlier folder; because a non-empty
                // query had nulled it, an emptied field lists every folder.
                if (!string.IsNullOrEmpty(query))
                {
                    isRandomMode = false;
                    currentFolder = null; // Override folder filter when searching
                    currentExternalProvider = null; // Clear external provider
                }
                ApplyFilter();
                
                if (!string.IsNullOrEmpty(query))
                {
                    if (SemanticIndexManager.Instance?.IsAvailable == true)
                    {
                        int seq = ++searchSequence;
                        RunSemanticSearchAsync(query, seq).Forget();
                    }
                }
            });
            searchDebounce.ExecuteLater(300);
        }

        private async UniTaskVoid RunSemanticSearchAsync(string query, int seq)
        {
            SemanticIndexManager manager = SemanticIndexManager.Instance;
            if (manager == null) return;

            List<ScoredItem> hits;
            try
            {
                hits = await manager.QueryTextAsync(query, 200, 0.05f);
            }
            catch (Exception e)
            {
                // A failed query leaves the substring results in place and fires no change event.
                Debug.LogWarning($"[MediaBrowserContentFilter] Semantic search failed: {e.Message}");
                return;
            }

            // Bail if a newer search started while we were awaiting.
            if (seq != searchSequence || currentSearch != query)
                return;

            // Build a quick existence set so we don't duplicate items already shown.
            var existing = new HashSet<string>(FilteredContents.Count);
            // Seeded from the substring matches so appended semantic hits never repeat them.
            foreach (PolymorphicContentData c in FilteredContents)
                existing.Add(c.uniqueName);

            // Update scores and append semantic-only hits.
            foreach (ScoredItem hit in hits)
            {
                // Scores are stored for every hit, including items already listed, and a repeated
                // uniqueName keeps the last score.
                semanticScores[hit.uniqueName] = hit.score;
            }

            foreach (ScoredItem hit in hits)
            {
                if (existing.Contains(hit.uniqueName)) continue;
                // Hits the manager cannot resolve are not listed, though their score entry
                // remains.
                PolymorphicContentData resolved = manager.ResolveContent(hit.uniqueName);
                if (resolved != null)
                {
                    // Appended after the sorted substring matches, in the order the hits were
                    // returned.
                    FilteredContents.Add(resolved);
                    existing.Add(hit.uniqueName);
                }
            }

            OnFilterChanged?.Invoke();
        }

        private void ApplyFilter()
        {
            FilteredContents.Clear();

            // Provider contents are matched on name only, not tags, and are neither deduplicated
            // nor sorted.
            if (currentExternalProvider != null)
            {
                List<PolymorphicContentData> contents = currentExternalProvider.GetContents();
                if (!string.IsNullOrEmpty(currentSearch))
                {
                    string searchLower = currentSearch.ToLower();
                    contents = contents.Where(c => GetContentName(c).ToLower().Contains(searchLower)).ToList();
                }
                FilteredContents.AddRange(contents);
                OnFilterChanged?.Invoke();
                return;
            }

            List<VirtualFolder> folders = vfsManager.VFS.folders;
            // When every folder is scanned, an item in several folders is listed once, taken from
            // the first folder that holds it.
            HashSet<string> added = new HashSet<string>();

            foreach (VirtualFolder folder in folders)
            {
                // With currentFolder "Clips", only the folder with that name is scanned; with
                // null, all are.
                if (!string.IsNullOrEmpty(currentFolder) && folder.name != currentFolder)
                    continue;

                foreach (PolymorphicContentData content in vfsManager.GetFolderContents(folder))
                {
                    if (added.Add(content.uniqueName))
                    {
                        bool matches = true;
                        if (!string.IsNullOrEmpty(currentSearch))
                        {
                            string searchLower = currentSearch.ToLower();
                            bool nameMatches = GetContentName(content).ToLower().Contains(searchLower);
                            // Null tag lists count as no match instead of throwing.
                            bool tagMatches = content.tags != null && content.tags.Any(t => t.ToLower().Contains(searchLower));
                            bool autoTagMatches = content.autoTags != null && content.autoTags.Any(t => t.ToLower().Contains(searchLower));
                            if (!nameMatches && !tagMatches && !autoTagMatches) matches = false;
                        }

                        if (matches)
                        {
                            FilteredContents.Add(content);
                        }
                    }
                }
            }

            // Sorting runs before the event so listeners see the final order.
            ApplySort();
            OnFilterChanged?.Invoke();
        }
        
        private void ApplyRandomFilter()
        {
            FilteredContents.Clear();
            List<PolymorphicContentData> all = vfsManager.VFS.contents.Values.ToList();
            // Fisher–Yates shuffle: for three items, i=2 swaps with an index in 0..2, then i=1
            // with one in 0..1, giving each ordering equal chance.
            for (int i = all.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (all[i], all[j]) = (all[j], all[i]);
            }
            FilteredContents.AddRange(all.Take(ItemsPerPage));
            OnFilterChanged?.Invoke();
        }

        public void Refresh()
        {
            if (isRandomMode) ApplyRandomFilter();
            else ApplyFilter();
        }

        /// <summary>
        /// Folder-specific sorting applies only when one named folder is browsed without a search,
        /// outside random and external modes, and the folder exists.
        /// </summary>
        private bool TryGetSingleFolder(out VirtualFolder folder)
        {
            folder = null;
            if (isRandomMode || currentExternalProvider != null)
                return false;
            if (string.IsNullOrEmpty(currentFolder))
                return false;
            if (!string.IsNullOrEmpty(currentSearch))
                return false;

            folder = vfsManager.FindFolderByName(currentFolder);
            return folder != null;
        }

        private void ApplySort()
        {
            if (TryGetSingleFolder(out VirtualFolder folder))
            {
                // Name uses natural ordering; Manual keeps the order GetFolderContents returned;
                // any other folder mode falls through to the global sort.
                switch (folder.sortMode)
                {
                    case FolderSortMode.Name:
                        FilteredContents.Sort((a, b) => NaturalFileNameComparer.Instance.Compare(GetContentName(a), GetContentName(b)));
                        return;
                    case FolderSortMode.Manual:
                        return;
                }
            }

            switch (currentSort)
            {
                case SortMode.Name:
                    // Plain ordinal, case-insensitive comparison, so "clip10" sorts before "clip2"
                    // here, unlike the folder Name mode.
                    FilteredContents.Sort((a, b) => string.Compare(GetContentName(a), GetContentName(b), StringComparison.OrdinalIgnoreCase));
                    break;
                case SortMode.Type:
                    FilteredContents.Sort((a, b) =>
                    {
                        int cmp = a.contentType.CompareTo(b.contentType);
                        if (cmp == 0) return string.Compare(GetContentName(a), GetContentName(b), StringComparison.OrdinalIgnoreCase);
                        return cmp;
                    });
                    break;
                case SortMode.Date:
                    FilteredContents.Sort((a, b) =>
                    {
                        // The arguments are swapped so the comparison is descending: an item
                        // written yesterday sorts before one written last week, and equal times
                        // fall back to ascending name.
                        DateTime aDate = GetLastWriteTime(b);
                        DateTime bDate = GetLastWriteTime(a);
                        int cmp = aDate.CompareTo(bDate); // Newest first
                        if (cmp == 0) return string.Compare(GetContentName(a), GetContentName(b), StringComparison.OrdinalIgnoreCase);
                        return cmp;
                    });
                    break;
            }
        }
        
        private DateTime GetLastWriteTime(PolymorphicContentData content)
        {
            string path = ResolveSourcePath(content);
            // Content without a resolvable path gets the minimum date and sorts last under
            // newest-first.
            if (string.IsNullOrEmpty(path)) return DateTime.MinValue;
            return File.GetLastWriteTime(path);
        }

        public string ResolveSourcePath(PolymorphicContentData content)
        {
            // ExternalVideoContent, NDIContent and other types have no file path here, so they
            // resolve to null.
            string filePath = content switch
            {
                HapContent c => c.filePath,
                VideoContent v => v.filePath,
                VLCContent vlc => vlc.filePath,
                ImageContent img => img.filePath,
                ShaderContent sh => sh.filePath,
                TempContent t => t.filePath,
                _ => null
            };

            if (string.IsNullOrEmpty(filePath)) return null;
            // The stored path is tried as-is first, then prefixed by plain string concatenation
            // with the type's content folder, e.g. videosFolder + "clip.mp4"; if neither exists
            // the unmodified path is returned.
            if (File.Exists(filePath)) return filePath;

            string basePath = content switch
            {
                HapContent => ContentPathManager.hapFolder,
                VideoContent => ContentPathManager.videosFolder,
                VLCContent => ContentPathManager.videosFolder,
                ImageContent => ContentPathManager.imageFolder,
                ShaderContent => ContentPathManager.shaderFolder,
                _ => null
            };

            // TempContent has a path but no base folder, so its stored path is returned even when
            // it does not exist.
            if (basePath == null) return filePath;

            string combinedPath = basePath + filePath;
            if (File.Exists(combinedPath)) return combinedPath;

            return filePath;
        }

        /// <summary>
        /// This name drives both search matching and sorting; file-backed types use the file name
        /// without extension, and unmatched types fall back to uniqueName.
        /// </summary>
        private string GetContentName(PolymorphicContentData content)
        {
            return content switch
            {
                ExternalVideoContent ext => ext.sourceName,
                NDIContent ndi => ndi.ndiName,
                HapContent h => Path.GetFileNameWithoutExtension(h.filePath),
                VideoContent v => Path.GetFileNameWithoutExtension(v.filePath),
                VLCContent vlc => Path.GetFileNameWithoutExtension(vlc.filePath),
                ImageContent img => Path.GetFileNameWithoutExtension(img.filePath),
                ShaderContent sh => Path.GetFileNameWithoutExtension(sh.filePath),
                TempContent t => Path.GetFileNameWithoutExtension(t.filePath),
                _ => content.uniqueName
            };
        }
    }
}
