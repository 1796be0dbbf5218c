using UnityEngine;

namespace SymeVex.NativeDragDrop
{
    /// <summary>
    /// Singleton driver for the native external drag-drop service: creates
    /// it on Awake, pumps the native event queue every frame and disposes it
    /// on quit or destroy.
    /// Callers subscribe to <see cref="ExternalDragDropService.EventReceived"/>.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class ExternalDragDropDriver : MonoBehaviour
    {
        /// <summary>
        /// Only one driver may own the service; later copies remove themselves in Awake.
        /// </summary>
        private static ExternalDragDropDriver _instance;
        private ExternalDragDropService _service;

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Debug.LogWarning("[ExternalDragDrop] Duplicate ExternalDragDropDriver; destroying the extra one.");
                // Destroys only this component, not its GameObject, so other components on it
                // survive.
                Destroy(this);
                return;
            }
            _instance = this;
            // Keeps the driver, and with it the plugin session, alive across scene loads.
            DontDestroyOnLoad(gameObject);

            IExternalDragDropSource source = new NativeDragDropSource();
            _service = new ExternalDragDropService(source);
        }

        private void Update()
        {
            _service?.Pump();
        }

        /// <summary>
        /// Disposing here as well as in OnDestroy is harmless because Dispose returns early after
        /// the first call.
        /// </summary>
        private void OnApplicationQuit()
        {
            DisposeService();
        }

        private void OnDestroy()
        {
            DisposeService();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void DisposeService()
        {
            // Null when this instance was the duplicate destroyed in Awake.
            _service?.Dispose();
        }
    }
}
