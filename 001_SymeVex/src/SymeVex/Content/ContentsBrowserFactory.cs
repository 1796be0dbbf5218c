/*
 * Creates a media browser view from a prefab under a given parent, passes in the serialized
 * manager, file system, layer structure, thumbnail factories and external source providers, and
 * then registers the view with ContentsBrowserManager.
 */
using SymeVex.Layer;
using SymeVex.VirtualFileSystem;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.Content
{
    public class ContentsBrowserFactory : MonoBehaviour
    {
        [SerializeField] private GameObject contentBrowserPrefab;
        [SerializeField] private Transform uiCanvasTrans;
        [SerializeField] private LayerStructureManager layerStructureManager;
        [SerializeField] private ContentsBrowserManager contentsBrowserManager;
        [SerializeField] private VirtualFileSystemManager vfsManager;
        [Space]
        [SerializeField] private HapThumbnailFactory hapThumbnailFactory;
        [SerializeField] private VideoThumbnailFactory videoThumbnailFactory;
        [SerializeField] private ShaderThumbnailFactory shaderThumbnailFactory;
        [Header("External Source Providers")]
        [SerializeField] private SpoutSyphonSourceProvider spoutSyphonProvider;
        [SerializeField] private NDISourceProvider ndiProvider;
        [SerializeField] private NodeGraphSourceProvider nodeGraphProvider;

        [SerializeField] private GameObject mediaBrowserPrefab;
        [SerializeField] private Transform mediaBrowserParent;

        public MediaBrowserView Create()
        {
            // Read before Add, so this count is the new view's position in the list; with two
            // existing views the new one gets 2.
            int menba = contentsBrowserManager.MediaBrowserViewList.Count;

            MediaBrowserView mediaBrowserView = Instantiate(mediaBrowserPrefab, mediaBrowserParent).GetComponent<MediaBrowserView>();
            mediaBrowserView.Init(contentsBrowserManager, vfsManager, layerStructureManager, hapThumbnailFactory, videoThumbnailFactory, shaderThumbnailFactory, menba, spoutSyphonProvider, ndiProvider, nodeGraphProvider);
            // Registration comes after Init, so the manager only ever holds views that are already
            // set up.
            contentsBrowserManager.Add(mediaBrowserView);

            return mediaBrowserView;
        }

        // ボタンから呼び出すためのメソッド
        public void CreateContentBrowserFromButton()
        {
            // Drops the return value so the method fits a button's OnClick target.
            Create();
        }
    }
}
