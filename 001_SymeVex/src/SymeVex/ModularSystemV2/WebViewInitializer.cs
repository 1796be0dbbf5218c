using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Initializes Vuplex WebView global settings at startup.
    /// </summary>
    public class WebViewInitializer : MonoBehaviour
    {
        /// <summary>
        /// Called automatically before scene load to configure Vuplex WebView settings.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            // Runs once before the first scene loads, so it takes effect before any web view is
            // created.
            Vuplex.WebView.Web.SetCameraAndMicrophoneEnabled(true);
        }
    }
}
