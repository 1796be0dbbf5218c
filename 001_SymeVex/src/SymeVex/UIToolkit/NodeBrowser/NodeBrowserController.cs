/*
 * Creates one persistent host object after the first scene loads, then asynchronously waits for
 * UIManager to finish initializing and for EdgeManager to expose its pan/zoom manipulator, content
 * area and pannable area. Once all are ready, it mounts a NodeBrowserSidePanel pinned to the right
 * edge of the node editor content area and shifts the pannable area and minimap left to make room.
 * If no thumbnail database loads, the panel is still built, just without thumbnails.
 */
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit.NodeThumbnail;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit.NodeBrowser
{
    /// <summary>
    /// 右サイドバーのマウント。
    /// </summary>
    public class NodeBrowserController : MonoBehaviour
    {
        /// <summary>
        /// Used both to name the mounted panel and to find an existing one, so Init never adds a
        /// second copy.
        /// </summary>
        private const string PanelName = nameof(NodeBrowserSidePanel);

        /// <summary>
        /// Once set, later Bootstrap calls return without creating another host object.
        /// </summary>
        private static bool created;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (created) { return; }
            created = true;

            var go = new GameObject("[NodeBrowserController]");
            // Keeps the controller alive across scene loads.
            DontDestroyOnLoad(go);
            go.AddComponent<NodeBrowserController>();
        }

        private void Start()
        {
            // Forget lets Start return at once; mounting happens when the awaits below complete.
            Init().Forget();
        }

        private async UniTaskVoid Init()
        {
            // UIManager の初期化完了と EdgeManager の準備を待つ。
            await UniTask.WaitUntil(() => UIManager.instance != null);
            await UIManager.instance.WaitForInitialize;
            await UniTask.WaitUntil(() =>
                EdgeManager.instance != null &&
                EdgeManager.instance.panZoomManipulator != null &&
                EdgeManager.instance.NodeEditorContentArea != null &&
                EdgeManager.instance.PannableArea != null);

            var parent = EdgeManager.instance.NodeEditorContentArea;
            // Returns if a panel with this name is already mounted.
            if (parent.Q(PanelName) != null) { return; }

            // Resources から読み込む。無ければサムネ無しで表示するだけ
            var db = NodeThumbnailUI.LoadDatabase();
            if (db == null)
            {
                Debug.LogWarning($"[{nameof(NodeBrowser)}] {nameof(NodeThumbnail.NodeThumbnailDatabase)} が見つからない（サムネ無しで表示）");
            }
            var panel = new NodeBrowserSidePanel(db)
            {
                name = PanelName,
            };
            panel.style.position = Position.Absolute;
            panel.style.top = 40;
            panel.style.right = 0;
            panel.style.bottom = 0;
            panel.style.width = 300;

            parent.Add(panel);
            // 300 matches the panel width, so the editor area ends where the panel begins.
            EdgeManager.instance.PannableArea.style.right = 300;
            if (EdgeManager.instance.Minimap != null)
            {
                // 310 is the panel width 300 plus a 10 gap, the same values the panel uses as
                // Width + MinimapMargin when toggling collapse.
                EdgeManager.instance.Minimap.style.right = 310;
            }

            Debug.Log($"[{nameof(NodeBrowser)}] side panel mounted (db entries: {(db != null ? db.Count : 0)})");
        }
    }
}
