namespace SymeVex.UIToolkit
{
    /// <summary>
    /// legacy エフェクトノードのサイドメニュー表示制御。
    /// PlayerPrefs で ON/OFF を永続化する。非 legacy は常時表示。
    /// </summary>
    public static class LegacyEffectVisibility
    {
        private const string ShowLegacyKey = "ShowLegacyEffects";

        public static bool ShowLegacyEffects
        {
            // Legacy effects are hidden until this is turned on; a missing key reads as off.
            get => UnityEngine.PlayerPrefs.GetInt(ShowLegacyKey, 0) == 1;
            set
            {
                UnityEngine.PlayerPrefs.SetInt(ShowLegacyKey, value ? 1 : 0);
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// NodeInfo を表示対象にするか判定する。
        /// FxShaderEntry が無い、または非 legacy の場合は常に true。
        /// legacy のときだけ ShowLegacyEffects を参照する。
        /// </summary>
        public static bool IsGuiVisible(NodeInfo nodeInfo)
        {
            // The null-conditional also covers a null nodeInfo, so a missing entry counts as not
            // legacy.
            if (nodeInfo?.FxShaderEntry is null)
            {
                return true;
            }
            if (nodeInfo.FxShaderEntry.legacy == false)
            {
                return true;
            }
            return ShowLegacyEffects;
        }
    }
}
