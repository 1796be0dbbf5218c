/*
 * Decides whether a paid plugin is enabled by reading its license file from the plugins folder and
 * checking it for a token. Only the WebModules id is recognised, and its answer is cached after
 * the first check.
 */
using System.IO;
using SymeVex.Content;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 公式有料プラグインのライセンス確認システム
    /// プラグインフォルダ（<see cref="ContentPathManager.pluginsFolder"/>）に各プラグインの license ファイルを置いて有効化する:
    ///   WebModules.license   → WebView プラグイン
    ///
    /// ファイルの内容にトークンが含まれていれば有効とみなし、結果はキャッシュする。
    /// </summary>
    public static class PluginLicense
    {
        /// <summary>
        /// Null until the first check, then it holds the answer for the rest of the process, so a
        /// license file added or removed later is not seen.
        /// </summary>
        private static bool? _webModulesEnabled;

        private const string WebModulesToken = "<WEB_MODULES_LICENSE_TOKEN>";

        /// <summary>指定したプラグインが有効かどうかを確認する</summary>
        public static bool IsEnabled(string pluginId)
        {
            return pluginId switch
            {
                "WebModules" => CheckWebModules(),
                _ => false
            };
        }

        private static bool CheckWebModules()
        {
            if (_webModulesEnabled.HasValue)
                return _webModulesEnabled.Value;

            var path = Path.Combine(ContentPathManager.pluginsFolder, "WebModules.license");
            // Set to false before reading, so a missing file or a read exception leaves a cached
            // false rather than null.
            _webModulesEnabled = false;

            if (File.Exists(path))
            {
                try
                {
                    var content = File.ReadAllText(path);
                    _webModulesEnabled = content.Contains(WebModulesToken);
                }
                catch { }
            }

            if (_webModulesEnabled.Value)
                Debug.Log("[PluginLicense] WebModules enabled");

            return _webModulesEnabled.Value;
        }
    }
}
