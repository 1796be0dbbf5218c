using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Round-trips a saved type name (empty string = object/Any) back to its Type.
    /// An assembly-qualified name round-trips via Type.GetType; known legacy names are aliased.
    /// Never throws — unknown/empty names return null (caller treats null as object/Any).
    /// </summary>
    public static class PortTypeNameResolver
    {
        /// <summary>
        /// Ordinal keys: legacy names must match exactly, case included.
        /// </summary>
        static readonly Dictionary<string, Type> LegacyAliases =
            new Dictionary<string, Type>(StringComparer.Ordinal)
            {
                // Former material-list data type, now FxChainChangedData.
                ["SymeVex.UIToolkit.MaterialListChangedData"] = typeof(FxChainChangedData),
            };

        public static Type Resolve(string savedTypeName)
        {
            if (string.IsNullOrEmpty(savedTypeName)) return null;
            // Assembly-qualified (current form).
            var t = Type.GetType(savedTypeName);
            if (t != null) return t;
            // Legacy fallback: match the leading type-name token.
            int comma = savedTypeName.IndexOf(',');
            // Strips the assembly part, e.g. "A.B.C, Asm, Version=..." → "A.B.C", to look up a
            // renamed type.
            var simple = (comma >= 0 ? savedTypeName.Substring(0, comma) : savedTypeName).Trim();
            return LegacyAliases.TryGetValue(simple, out var aliased) ? aliased : null;
        }
    }
}
