/*
 * Holds the mapper's list of screens, plus top-level quads and an output size that mirror the
 * primary mapped screen. EnsureScreens brings loaded data to a known shape: the Master screen
 * first, a Mapping screen after it, and unique ids. SyncLegacyFields then points the top-level
 * fields at the primary screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SymeVex.Layer;

namespace SymeVex.Mapper
{
    [Serializable]
    public class SynapseMapperData
    {
        public List<ScreenData> screens = new List<ScreenData>();
        public List<MapQuadData> quads = new List<MapQuadData>();
        public int outputWidth;
        public int outputHeight;

        /// <summary>
        /// Prefers the screen with the fixed mapping id, then the first screen in Mapped mode;
        /// returns null if neither exists.
        /// </summary>
        public ScreenData PrimaryMappedScreen
        {
            get
            {
                if (screens == null) return null;
                ScreenData mapping = screens.Find(s => s != null && s.guid == ScreenData.MappingScreenId);
                if (mapping != null)
                    return mapping;
                return screens.Find(s => s != null && s.IsMapped);
            }
        }

        public ScreenData FindScreen(string guid)
        {
            return screens?.Find(s => s != null && s.guid == guid);
        }

        public void EnsureScreens()
        {
            if (screens == null)
                screens = new List<ScreenData>();
            screens.RemoveAll(s => s == null);

            // An empty screen list means the data holds only top-level quads, which are then
            // handed to the new Mapping screen.
            bool primaryFromLegacy = screens.Count == 0;
            if (FindScreen(ScreenData.MasterScreenId) == null)
                screens.Insert(0, ScreenData.CreateMaster());

            ScreenData mapping = FindScreen(ScreenData.MappingScreenId);
            if (mapping == null)
            {
                mapping = ScreenData.CreateMapping();
                // Master is present by now, so this places Mapping second.
                screens.Insert(Math.Min(1, screens.Count), mapping);
            }
            if (primaryFromLegacy)
            {
                mapping.quads = quads ?? new List<MapQuadData>();
                mapping.outputWidth = outputWidth;
                mapping.outputHeight = outputHeight;
            }

            HashSet<string> seen = new HashSet<string>();
            foreach (ScreenData screen in screens)
            {
                // Validation runs first so that blank ids are filled before the duplicate check; a
                // later screen that repeats an earlier id gets a fresh one.
                screen.EnsureValid();
                if (!seen.Add(screen.guid))
                {
                    screen.guid = Guid.NewGuid().ToString("N");
                    seen.Add(screen.guid);
                }
            }

            SyncLegacyFields();
        }

        public void SyncLegacyFields()
        {
            ScreenData primary = PrimaryMappedScreen;
            if (primary == null)
                return;
            if (primary.quads == null)
                primary.quads = new List<MapQuadData>();
            // The list is shared rather than copied, so edits made through either field reach the
            // screen.
            quads = primary.quads;
            outputWidth = primary.outputWidth;
            outputHeight = primary.outputHeight;
        }
    }
}
