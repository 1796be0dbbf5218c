/*
 * Returns the text for the current language, falls back to the other language, and returns null
 * when both are empty. For example, with language "ja", an empty ja and an en of "Update", the
 * result is "Update".
 */
using System;
using SymeVex.Localization;

namespace SymeVex.Serialize
{
    [Serializable]
    public class LocalizedText
    {
        public string ja;
        public string en;

        public string Resolve()
        {
            bool isJa = Loc.CurrentLanguage == "ja";
            string primary = isJa ? ja : en;
            if (!string.IsNullOrEmpty(primary)) return primary;
            string secondary = isJa ? en : ja;
            if (!string.IsNullOrEmpty(secondary)) return secondary;
            return null;
        }
    }
}
