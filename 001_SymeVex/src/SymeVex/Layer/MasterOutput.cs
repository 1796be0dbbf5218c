/*
 * Composites the top-level layers into one master canvas. A camera renders that canvas into a
 * render texture, which is also handed to an optional Syphon server. The master resolution lives
 * in two reactive properties, and changing either one pushes the size to the factory and every
 * layer, rebuilds the render texture and updates both aspect-ratio views. Start wires these
 * subscriptions, plus a tree-update subscription that re-collects each top-level layer's output
 * RawImage onto the canvas in tree order.
 */
using System;
using Klak.Syphon;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Layer
{
    /// <summary>
    /// RawImageを各レイヤーから受け取り一つの画面に統合して描画する
    /// </summary>
    public class MasterOutput : MonoBehaviour
    {
        [SerializeField] private LayerStructureManager layerStructureManager;
        [SerializeField] private LayerFactory layerFactory;

        [Header("Canvas")]
        [SerializeField] private Canvas masterCanvas;
        [SerializeField] private Camera masterCamera;
        [SerializeField] private RenderTexture masterRenderTexture;
        [SerializeField] private SyphonServer masterSyphon;

        [Header("View")]
        [SerializeField] private AspectRatioFitter aspectRatioFitter;
        [SerializeField] private PreviewViewUIToolkit previewViewUIToolkit;

        public int MasterResolutionX => masterResolutionX.Value;
        public int MasterResolutionY => masterResolutionY.Value;

        /// <summary>Master 描画に使う Camera。</summary>
        public Camera MasterCamera => masterCamera;

        /// <summary>Master 描画に使う RenderTexture。</summary>
        public RenderTexture MasterRenderTexture => masterRenderTexture;

        /// <summary>
        /// Compositor モード中は Master Camera と Canvas を無効化する。
        /// </summary>
        public void SetCompositorMode(bool enabled)
        {
            // Disabling both stops the master render, but the render texture stays allocated.
            masterCamera.enabled = !enabled;
            masterCanvas.enabled = !enabled;
        }

        // 引数に入力の最小値を設定すること
        public void SetMasterResolution(int x, int y)
        {
            if (x <= 0)
            {
                x = 1;
            }

            if (y <= 0)
            {
                y = 1;
            }

            // A UniRx ReactiveProperty does not notify when it is set to its current value, so
            // calling this with the same size does nothing further.
            masterResolutionX.Value = x;
            masterResolutionY.Value = y;
        }

        public IObservable<int> OnMasterResolutionX => masterResolutionX;
        public IObservable<int> OnMasterResolutionY => masterResolutionY;

        private void Start()
        {
            SetupMasterCanvas();
            // UpdateHierarchyInMasterCanvas iterates this list on every tree update, and only
            // these top-level entries go onto the canvas.
            this.layers = layerStructureManager.LayerTree;

            layerStructureManager.OnUpdateTree.Subscribe(_ =>
            {
                UpdateHierarchyInMasterCanvas();
            }).AddTo(this);

            // A ReactiveProperty emits its current value on subscribe, so each of these two
            // subscriptions runs UpdateResolution once immediately.
            masterResolutionX.Subscribe(x =>
            {
                UpdateResolution();

                SetAspect(masterResolutionX.Value, masterResolutionY.Value);
            }).AddTo(this);

            masterResolutionY.Subscribe(y =>
            {
                UpdateResolution();

                SetAspect(masterResolutionX.Value, masterResolutionY.Value);
            }).AddTo(this);

            // Applies the clamp to the serialized starting values. For example, a 0 set in the
            // inspector becomes 1 and fires the subscriptions again.
            SetMasterResolution(masterResolutionX.Value, masterResolutionY.Value);
            SetAspect(masterResolutionX.Value, masterResolutionY.Value);
        }

        private void UpdateResolution()
        {
            // The factory is updated first, so layers created later are initialised at the new
            // size.
            layerFactory.ResolutionX = masterResolutionX.Value;
            layerFactory.ResolutionY = masterResolutionY.Value;

            foreach (var layer in layerStructureManager.GetLayerList())
            {
                layer.SetResolution(masterResolutionX.Value, masterResolutionY.Value);
            }

            ResizeMasterCanvas();
        }

        /// <summary>
        /// Canvasの初期設定を行う
        /// 座標など
        /// マスターの初期化時に呼ばれるべき
        /// </summary>
        private void SetupMasterCanvas()
        {
            masterCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            masterCanvas.worldCamera = masterCamera;
            // The texture is released before its size changes, because Unity does not allow
            // resizing a render texture that has already been created.
            masterRenderTexture.Release();
            masterRenderTexture.width = masterResolutionX.Value;
            masterRenderTexture.height = masterResolutionY.Value;
            masterRenderTexture.Create();
            masterCamera.targetTexture = masterRenderTexture;
            masterCamera.rect = new Rect(0, 0, masterResolutionY.Value, masterResolutionY.Value);

            RebindMasterSyphon();
        }

        /// <summary>
        /// 子要素のRawImageをMasterに設定する。
        /// 新しく追加されたレイヤーも検知し、末尾にAddする
        ///
        /// マスターの子要素には、自身の子レイヤーは含まれない
        /// ツリー更新時に呼ばれる
        /// </summary>
        private void UpdateHierarchyInMasterCanvas()
        {
            // The list is rebuilt from scratch each time. SetAsLastSibling in tree order puts
            // later layers after earlier ones, so they draw on top.
            childOutputRawImages.Clear();

            foreach (var layer in layers)
            {
                var outputRawImage = layer.LayerOutputRawImage;
                childOutputRawImages.Add(outputRawImage);
                // GetRawImage enables the image before it is moved onto the canvas.
                var child = outputRawImage.GetRawImage();
                child.transform.SetParent(masterCanvas.transform, false);
                child.transform.SetAsLastSibling();
                child.rectTransform.offsetMin = Vector2.zero;
                child.rectTransform.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Canvasの情報を更新する
        /// </summary>
        private void ResizeMasterCanvas()
        {
            masterCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            masterCanvas.worldCamera = masterCamera;
            masterRenderTexture.Release();
            masterRenderTexture.width = masterResolutionX.Value;
            masterRenderTexture.height = masterResolutionY.Value;
            masterRenderTexture.Create();
            masterCamera.targetTexture = masterRenderTexture;
            masterCamera.rect = new Rect(0, 0, masterResolutionY.Value, masterResolutionY.Value);

            RebindMasterSyphon();
        }

        /// <summary>
        /// Master Syphon Server の SourceTexture を現在の MasterRenderTexture に再バインドする。
        /// </summary>
        private void RebindMasterSyphon()
        {
            if (masterSyphon == null)
            {
                return;
            }
            // Reassigned after every Create so that the server reads the texture currently in use.
            masterSyphon.SourceTexture = masterRenderTexture;
        }

        /// <summary>
        /// AspectRatioFitterにアスペクト比を設定
        /// </summary>
        private void SetAspect(int width, int height)
        {
            // With the 1-minimum clamp on resolution, the height here is at least 1 after
            // SetMasterResolution.
            aspectRatioFitter.aspectRatio = (float)width / height;
            previewViewUIToolkit.aspectRatio.Value = (float)width / height;
        }

        private System.Collections.Generic.List<LayerAbstract> layers = new System.Collections.Generic.List<LayerAbstract>();
        [SerializeField] private ReactiveProperty<int> masterResolutionX = new ReactiveProperty<int>();
        [SerializeField] private ReactiveProperty<int> masterResolutionY = new ReactiveProperty<int>();

        /// <summary>
        /// Output images placed on the canvas by the last tree update, in tree order.
        /// </summary>
        private System.Collections.Generic.List<LayerOutputRawImage> childOutputRawImages =
            new System.Collections.Generic.List<LayerOutputRawImage>();
    }
}
