/*
 * Describes one output screen, which either shows a single source directly or composites a list of
 * mapped quads, with its own output size. EnsureValid repairs loaded data and then validates every
 * remaining quad. Two fixed ids mark the built-in Master and Mapping screens, which the factories
 * create.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SymeVex.Layer;

namespace SymeVex.Mapper
{
    public enum ScreenContentMode
    {
        Direct,
        Mapped
    }

    [Serializable]
    public class ScreenData
    {
        public const string MasterScreenId = "__screen_master__";
        public const string MappingScreenId = "__screen_mapping__";

        public string guid;
        public string screenName;
        public ScreenContentMode contentMode = ScreenContentMode.Direct;
        /// <summary>
        /// Same default source id string that MapQuadData uses for sourceGuid.
        /// </summary>
        public string directSourceId = "__master__";
        public List<MapQuadData> quads = new List<MapQuadData>();
        public int outputWidth;
        public int outputHeight;

        public bool IsMapped => contentMode == ScreenContentMode.Mapped;
        public bool IsDefault => guid == MasterScreenId || guid == MappingScreenId;

        public void EnsureValid()
        {
            if (string.IsNullOrEmpty(guid))
                guid = Guid.NewGuid().ToString("N");
            // The default name follows the fixed id, so restored built-in screens get their usual
            // names.
            if (string.IsNullOrEmpty(screenName))
                screenName = guid == MasterScreenId ? "Master"
                    : guid == MappingScreenId ? "Mapping" : "Screen";
            if (!Enum.IsDefined(typeof(ScreenContentMode), contentMode))
                contentMode = ScreenContentMode.Direct;
            if (string.IsNullOrEmpty(directSourceId))
                directSourceId = "__master__";
            if (quads == null)
                quads = new List<MapQuadData>();
            // Null entries are removed before the loop so each remaining quad can be validated in
            // place.
            quads.RemoveAll(q => q == null);
            foreach (MapQuadData quad in quads)
                quad.EnsureValid();
        }

        public static ScreenData CreateMaster()
        {
            return new ScreenData
            {
                guid = MasterScreenId,
                screenName = "Master",
                contentMode = ScreenContentMode.Direct,
                directSourceId = "__master__"
            };
        }

        /// <summary>
        /// directSourceId keeps its field default.
        /// </summary>
        public static ScreenData CreateMapping()
        {
            return new ScreenData
            {
                guid = MappingScreenId,
                screenName = "Mapping",
                contentMode = ScreenContentMode.Mapped
            };
        }
    }
}
