using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Shared dropdown-choice building for node controls that select a
    /// discovered source.
    ///
    /// The <see cref="None"/> sentinel stands for "disconnected" — empty in
    /// the saved data, shown as "None" in the UI. The current name is kept
    /// at the end of the list even if the source hasn't been discovered yet,
    /// so the dropdown isn't momentarily blank.
    ///
    /// <see cref="BuildOptions"/> produces typed <see cref="ControlOption"/>s
    /// with Ids and display labels. <see cref="FromSelection"/>/<see cref="DisplayValue"/>
    /// map the None-sentinel convention to/from the persisted name.
    /// </summary>
    internal static class SourceDropdownChoices
    {
        /// <summary>
        /// Sentinel value meaning "no source selected". Never shown as-is
        /// (<see cref="NoneDisplay"/> is the label).
        /// </summary>
        public const string None = "\u0001__none__\u0001";

        /// <summary>Label shown for the <see cref="None"/> sentinel entry.</summary>
        const string NoneDisplay = "None";

        /// <summary>
        /// Builds the dropdown's full choice list: the <see cref="None"/>
        /// sentinel first (as the "disconnected" entry), the discovered
        /// sources, then — if <paramref name="currentName"/> isn't already in
        /// the list and isn't empty — that current name appended at the end.
        /// </summary>
        public static List<string> Build(string currentName,
            IReadOnlyList<string> discovered)
        {
            // The sentinel always comes first, so index 0 is the "disconnected" entry even when
            // discovered is null or empty.
            var choices = new List<string> { None };
            if (discovered != null)
            {
                choices.AddRange(discovered);
            }

            // An empty name adds nothing because the sentinel already covers it; a duplicate name
            // is not added twice.
            if (!string.IsNullOrEmpty(currentName) && !choices.Contains(currentName))
            {
                choices.Add(currentName);
            }
            return choices;
        }

        /// <summary>
        /// Builds a typed <see cref="ControlOption"/> list: a leading
        /// <paramref name="noneLabel"/> entry (value "" — the "disconnected"
        /// selection) followed by one entry per source in the order of
        /// <see cref="Build"/>. The display label defaults to the source
        /// value itself; <paramref name="displayName"/> overrides it.
        /// </summary>
        public static List<ControlOption> BuildOptions(string currentName,
            IReadOnlyList<string> discovered, string noneLabel = NoneDisplay,
            Func<string, string> displayName = null)
        {
            // The "disconnected" entry carries "" as its Id instead of the sentinel, so a
            // selection maps straight to the persisted empty name.
            var options = new List<ControlOption> { new ControlOption("", noneLabel) };
            foreach (var source in Build(currentName, discovered))
            {
                // The sentinel from Build is skipped because the leading "" entry already takes
                // its place.
                if (source == None)
                {
                    continue;
                }
                // Only the label passes through displayName; the Id is always the raw source name
                // that gets saved.
                options.Add(new ControlOption(source, displayName != null
                    ? displayName(source) : source));
            }
            return options;
        }

        /// <summary>
        /// Display value for a node's "current source" name: the name itself,
        /// or the <see cref="None"/> sentinel entry when empty.
        /// </summary>
        public static string DisplayValue(string currentName)
        {
            // Both null and "" show as the sentinel entry, so a never-set source and a cleared one
            // look the same.
            return string.IsNullOrEmpty(currentName) ? None : currentName;
        }

        /// <summary>
        /// Maps a dropdown selection back to the persisted name: the
        /// <see cref="None"/> sentinel becomes empty (the canonical "no
        /// source" state), anything else passes through.
        /// </summary>
        public static string FromSelection(string selectedValue)
        {
            // Only an exact sentinel match maps to ""; an empty selection passes through unchanged
            // as "".
            return selectedValue == None ? "" : selectedValue;
        }

        /// <summary>
        /// Configures a discovered-source dropdown to display the value
        /// list's <see cref="None"/> sentinel entry as
        /// <paramref name="displayLabel"/>, and other entries through
        /// <paramref name="displayName"/> when given.
        /// </summary>
        public static void ConfigureNoneDisplay(DropdownField dropdown,
            string displayLabel = NoneDisplay, Func<string, string> displayName = null)
        {
            // One formatter serves both the open list and the closed field, so the sentinel never
            // shows raw in either place.
            Func<string, string> format = v => v == None ? displayLabel
                : (displayName != null ? displayName(v) : v);
            dropdown.formatListItemCallback = format;
            dropdown.formatSelectedValueCallback = format;
        }
    }
}
