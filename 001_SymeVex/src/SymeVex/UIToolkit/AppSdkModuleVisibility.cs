/*
 * Hides the low-layer App SDK nodes listed in LowLayerNodeIds from the node-creation menu unless a
 * switch saved in PlayerPrefs is on.
 */
using System.Collections.Generic;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// App SDK モジュールのサイドメニュー（NodeCreationWindow）表示制御。
    /// PlayerPrefs で ON/OFF を永続化する。
    /// </summary>
    public static class AppSdkModuleVisibility
    {
        private const string ShowLowLayerKey = "ShowAppSdkLowLayerModules";

        public static bool ShowLowLayerModules
        {
            // A missing key reads as 0, so these nodes stay hidden until the switch is first
            // turned on.
            get => UnityEngine.PlayerPrefs.GetInt(ShowLowLayerKey, 0) == 1;
            set
            {
                UnityEngine.PlayerPrefs.SetInt(ShowLowLayerKey, value ? 1 : 0);
                // Save writes the change to disk right away instead of waiting for the application
                // to quit.
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// NodeCreationWindow から NodeInfo を表示対象にするか判定する。
        /// LowLayer に該当するノードは、設定が ON でない限り非表示。
        /// </summary>
        public static bool IsGuiVisible(NodeInfo nodeInfo)
        {
            // Nodes with no info or no ID are always shown; only an ID found in the set can be
            // hidden.
            if (nodeInfo == null || string.IsNullOrEmpty(nodeInfo.ID))
            {
                return true;
            }
            if (ShowLowLayerModules)
            {
                return true;
            }
            return !LowLayerNodeIds.Contains(nodeInfo.ID);
        }

        // LowLayer 扱いのノード ID。
        public static readonly HashSet<string> LowLayerNodeIds = new HashSet<string>
        {
            "AppMediaPlayer",
            "AppTextureSource",
            "AppOffscreenLayer",
            "AppStackMixer",
            "AppFxChain",
        };
    }
}
