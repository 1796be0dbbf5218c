using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// One search result for the node browser. <see cref="Module"/> may be null if the
    /// module was destroyed since the index was built.
    /// </summary>
    public class NodeSearchHit
    {
        public Module Module;

        public NodeProject Project;

        /// <summary>Owning project path: "" for root modules, "Group / Sub" nesting otherwise.</summary>
        public string Breadcrumb;

        /// <summary>Which term matched — title, user label, endpoint name/value, or the NodeInfo name.</summary>
        public string MatchedTerm;
    }

    /// <summary>
    /// Matches modules by title, user label, every endpoint's display name and current
    /// value, plus the NodeLibrary info, flat across every project.
    /// <see cref="Find"/> searches the index built by <see cref="BuildIndex"/>.
    /// </summary>
    public static class NodeSearch
    {
        /// <summary>
        /// One indexed module with its search terms, captured when the index is built.
        /// </summary>
        private class Entry
        {
            public Module Module;
            public NodeProject Project;
            public string Breadcrumb;

            // Normalized with NodeInfo.NormalizeSearchText at index time; the unmodified
            // value is kept for display.
            public List<(string normalized, string raw)> Terms = new List<(string, string)>();

            // Looked up by the module's type.
            public NodeInfo Info;
        }

        /// <summary>
        /// Replaced wholesale rather than cleared, so a Find already holding the old list keeps
        /// iterating it unchanged.
        /// </summary>
        private static List<Entry> index = new List<Entry>();

        /// <summary>
        /// Indexes every module in every registered project except app scope.
        /// </summary>
        public static void BuildIndex(NodeProjectManager projectManager)
        {
            index = new List<Entry>();
            // A missing manager or project list leaves an empty index, so Find returns nothing.
            if (projectManager?.Projects == null)
                return;

            foreach (NodeProject project in projectManager.Projects)
            {
                if (project == null || project.IsAppScope)
                    continue;

                // Computed once per project because every module in it shares the same breadcrumb.
                string breadcrumb = BuildBreadcrumb(project);

                foreach (Module module in project.modules)
                {
                    if (module == null)
                        continue;

                    Entry entry = new Entry
                    {
                        Module = module,
                        Project = project,
                        Breadcrumb = breadcrumb,
                        Info = NodeLibrary.GetNodeInfoByType(module.GetType())
                    };
                    AddTerm(entry, module.NodeTitle);
                    AddTerm(entry, module.UserLabel);

                    CollectEndpointTerms(entry, module);

                    // Modules with no terms and no library info can never match, so they are left
                    // out.
                    if (entry.Terms.Count > 0 || entry.Info != null)
                        index.Add(entry);
                }
            }
        }

        public static void ClearIndex()
        {
            index = new List<Entry>();
        }

        /// <summary>
        /// Substring match over title, user label, endpoint names and current values,
        /// falling back to <c>NodeInfo.MatchesSearch</c>. One hit per module,
        /// <c>MatchedTerm</c> naming the first term that matched (the NodeInfo name for
        /// an info match). Results follow index order.
        /// </summary>
        public static List<NodeSearchHit> Find(string query)
        {
            // The query goes through the same normalization as the stored terms, or Contains would
            // miss matches differing only in normalization.
            string normalizedQuery = NodeInfo.NormalizeSearchText(query);
            if (normalizedQuery.Length == 0)
                return new List<NodeSearchHit>();

            List<NodeSearchHit> hits = new List<NodeSearchHit>();
            foreach (Entry entry in index)
            {
                // Unity-destroyed modules compare equal to null, so entries whose module died
                // after indexing are skipped.
                if (entry.Module == null)
                    continue;

                string matched = null;
                // Terms are stored pre-normalized, same as the query.
                foreach ((string normalized, string raw) in entry.Terms)
                {
                    // Terms are checked in insertion order: title, user label, then endpoints; the
                    // first hit wins.
                    if (normalized.Contains(normalizedQuery))
                    {
                        matched = raw;
                        break;
                    }
                }

                // The info match gets the raw query, because MatchesSearch does its own handling.
                if (matched == null && entry.Info != null && entry.Info.MatchesSearch(query))
                    matched = entry.Info.Name;

                if (matched != null)
                    hits.Add(new NodeSearchHit
                    {
                        Module = entry.Module,
                        Project = entry.Project,
                        Breadcrumb = entry.Breadcrumb,
                        MatchedTerm = matched
                    });
            }
            return hits;
        }

        /// <summary>
        /// Adds each endpoint's display name, plus the selected option label or text value.
        /// A module returning no endpoints contributes nothing here.
        /// </summary>
        private static void CollectEndpointTerms(Entry entry, Module module)
        {
            List<ControlEndpoint> endpoints;
            // A failing module logs and contributes no endpoint terms, but its title and label
            // terms stay, so one bad module can't abort the whole index build.
            try
            {
                endpoints = module.GetControlEndpoints()?.ToList();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[NodeSearch] GetControlEndpoints failed for '{module.GetType().Name}': {e}");
                return;
            }

            if (endpoints == null)
                return;

            foreach (ControlEndpoint endpoint in endpoints)
            {
                if (endpoint == null)
                    continue;

                AddTerm(entry, endpoint.DisplayName);
                // The display name is already added; a throwing value getter loses only the value
                // term for that endpoint.
                try
                {
                    if (endpoint is OptionsEndpoint options)
                        AddTerm(entry, SelectedOptionLabel(options));
                    else if (endpoint is TextEndpoint text)
                        AddTerm(entry, text.Value);
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[NodeSearch] endpoint '{endpoint.Id}' of '{module.GetType().Name}' " + $"failed to provide a value: {e}");
                }
            }
        }

        /// <summary>
        /// Label of the currently selected option, or null when nothing matches.
        /// </summary>
        private static string SelectedOptionLabel(OptionsEndpoint options)
        {
            // An empty selection can't match any option, so the lookup is skipped.
            string current = options.Value;
            if (string.IsNullOrEmpty(current))
                return null;

            IReadOnlyList<ControlOption> options2 = options.GetOptions();
            if (options2 == null)
                return null;

            foreach (ControlOption option in options2)
                if (option.Value == current)
                    return option.Label;
            return null;
        }

        private static void AddTerm(Entry entry, string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return;
            // Normalized once here and stored pre-normalized for Find.
            string normalized = NodeInfo.NormalizeSearchText(raw);
            if (normalized.Length == 0)
                return;
            // Duplicates (title vs user label, etc.) are skipped.
            if (entry.Terms.Exists(t => t.normalized == normalized))
                return;
            entry.Terms.Add((normalized, raw));
        }

        private static string BuildBreadcrumb(NodeProject project)
        {
            List<string> parts = new List<string>();
            // The root project has no parent, so it is never named; a project directly under root
            // yields just its own name.
            for (NodeProject p = project; p?.parentProject != null; p = p.parentProject)
                parts.Add(p.projectName);

            if (parts.Count == 0)
                return "";

            // Names are collected child-to-root and reversed to read root first, e.g. parts [Sub,
            // Group] become "Group / Sub".
            parts.Reverse();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0)
                    sb.Append(" / ");
                sb.Append(parts[i]);
            }
            return sb.ToString();
        }
    }
}
