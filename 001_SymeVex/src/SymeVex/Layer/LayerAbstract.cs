/*
 * Abstract base for a layer MonoBehaviour that renders through its own camera into a RenderTexture
 * created at runtime, shown by a RawImage on a canvas that is moved to the scene root. Init takes
 * the GUID and name from saved data, runs the subclass's SetupEvent, builds the window UI unless
 * headless, then creates the texture and subscribes the reactive properties so later value changes
 * reach the camera, mask, transform and output material. GetLayerData and ApplyLiveData carry
 * state to and from PolymorphicLayerData, and subclasses add their own fields through abstract
 * hooks. MIDI controls are registered under "layer:<guid>:<control>" ids, and manager events keep
 * the local mapping list in step. OnDestroy undoes the registrations, disposes the properties and
 * frees the texture and canvas objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UniRx;
using UniRx.Triggers;
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.UIToolkit;

namespace SymeVex.Layer
{
    //継承するとき、LayerConductor.cs->LayerAbstract.cs->各ファイル
    //AddTo(this)はInitを呼び出した場合のスロットを作成->入れ子になっている場合は最上位のスロットから作成
    //DestroyはLayerConductor側から呼んでいるが、AddTo(this)による購読があればスロットから破棄されることを利用
    public abstract class LayerAbstract : MonoBehaviour, ILayerAPI
    {
        /// <summary>
        /// Saved MIDI mappings for this layer. Entries are told apart by controlName together with
        /// the manager's signal key, and the list is written into the save data as is.
        /// </summary>
        public List<MidiMapping> midiMappings = new();

        /// <summary>
        /// Holds the texture built in SetupCanvas, so subscribers see it once it exists.
        /// OnRenderTextureChanged and GetOutputTexture expose this same property.
        /// </summary>
        [SerializeField] protected ReactiveProperty<UnityEngine.RenderTexture> layerRenderTexture = new();
        [HeaderAttribute("Property")]
        public ReactiveProperty<string> currentLayerName = new();
        public ReactiveProperty<BlendMode> currentBlendMode = new();
        public ReactiveProperty<float> currentOpacity = new();
        /// <summary>
        /// Resolution in pixels. Once SetupCanvasEvent has run, changing either axis rebuilds the
        /// output texture through ResizeCanvas.
        /// </summary>
        [SerializeField] protected ReactiveProperty<int> currentResolutionX = new();
        [SerializeField] protected ReactiveProperty<int> currentResolutionY = new();
        [HeaderAttribute("CanvasProperty")]
        public ReactiveProperty<Vector3> currentCanvasPos = new();
        public ReactiveProperty<Vector3> currentCanvasRot = new();
        public ReactiveProperty<Vector2> currentCanvasScale = new();
        public ReactiveProperty<Vector4> currentRectMaskPadding = new();
        public ReactiveProperty<Vector2Int> currentRectMaskSoftness = new();

        #region Private
        /// <summary>
        /// Set only through SetParent and UnsetParent. GetLayerData writes its GUID as parentGUID.
        /// </summary>
        protected LayerAbstract parentLayerAbstract;

        /// <summary>
        /// Save-data object that GetLayerData fills in place and returns, so repeated saves reuse
        /// one instance.
        /// </summary>
        [SerializeField] protected PolymorphicLayerData polymorphiclayerData;

        [HeaderAttribute("Canvas")]
        [SerializeField] private RawImage outputRawImage;
        [SerializeField] private LayerOutputRawImage layerOutputRawImage;
        [SerializeField] private Canvas layerCanvas;
        [SerializeField] protected UnityEngine.Camera layerCamera;
        /// <summary>
        /// Texture this layer creates and must free. It is released and destroyed in OnDestroy.
        /// </summary>
        protected UnityEngine.RenderTexture ownedLayerRenderTexture;
        [SpaceAttribute]
        [SerializeField] protected RectTransform transformAxis;
        [SerializeField] protected RectMask2D rectMask2D;

        [SerializeField] protected string currentGuid;
        protected LayerType currentLayerType;

        protected int currentVersion;

        /// <summary>
        /// Fallback window position for saving. GetLayerData replaces it with the window's resolved
        /// position whenever a window is present.
        /// </summary>
        protected Vector3 currentWindowPosition;
        #endregion

        #region Protected
        [HeaderAttribute("Hierarchy")]
        public bool canBeParent;

        [HeaderAttribute("Headless (Apps SDK)")]
        [SerializeField] protected bool headless; // true: UIToolkit / Window 等を持たず、Compositor 経由でのみ描画する

        [HeaderAttribute("Window")]
        [SerializeField] UIToolkitInitializer uiToolkitInitializer;
        [SerializeField] protected LayerViewCommonUIToolkit windowView;

        protected abstract void SetupEvent();

        //子レイヤー取得
        public abstract bool TryGetChildren(out List<LayerAbstract> layerAbstracts);
        //子レイヤー追加(LayerGroup->LayerAbstract)
        public abstract bool TryAddChild(LayerAbstract layerAbstract);
        //子レイヤー削除(LayerGroup->LayerAbstract)
        public abstract bool TryRemoveChild(LayerAbstract layerAbstract);
        //子レイヤーの挿入(LayerGroup->LayerAbstract)
        public abstract bool TryInsertChild(int index, LayerAbstract layerAbstract);
        //ContentをLayerに描画(LayerContent->LayerAbstract)
        public abstract bool TryRenderContent(PolymorphicContentData contentData);
        //ContentをLayerに描画(LayerContent->LayerAbstract)
        public abstract bool TryStopRenderContent();
        public abstract GameObject GetGameObject();
        public LayerOutputRawImage LayerOutputRawImage => layerOutputRawImage;
        public Canvas LayerCanvas => layerCanvas;
        #endregion

        #region Public
        //全てのレイヤーで個別の画像処理を行った後にこの画像を使って一枚の画像を作りだす

        public UniRx.ReactiveProperty<UnityEngine.RenderTexture> LayerRenderTextureProperty => layerRenderTexture;
        public IObservable<UnityEngine.RenderTexture> OnRenderTextureChanged => layerRenderTexture;

        public int CurrentResolutionX => currentResolutionX.Value;
        public IObservable<int> OnResolutionXChanged => currentResolutionX;

        public int CurrentResolutionY => currentResolutionY.Value;
        public IObservable<int> OnResolutionYChanged => currentResolutionY;
        /// <summary>現レイヤーのLayerTypeを返します</summary>
        /// <returns>レイヤータイプ</returns>
        public LayerType CurrentLayerType => currentLayerType;
        /// <summary>現レイヤーのGUIDを返します</summary>
        /// <returns>GUIDのString情報</returns>
        public string CurrentGuid => currentGuid;
        /// <summary>現レイヤーのレイヤー名を返します</summary>
        /// <returns>レイヤー名のString情報</returns>
        public string CurrentLayerName => currentLayerName.Value;

        /// <summary>Appsへの commit 経路が無く、Compositor 経由でのみ描画する headless レイヤーか</summary>
        public bool IsHeadless => headless;

        /// <summary>自身が「App（永続窓無し・Compositor 経由）」であることをマークする。</summary>
        public void MarkHeadless(bool value) => headless = value;
        /// <summary>
        /// The setter is public but the getter is private, so outside code can assign the view but
        /// cannot read it back.
        /// </summary>
        public LayerViewCommonUIToolkit WindowView { private get => windowView; set => windowView = value; }

        /// <summary>
        /// Order matters here. SetupEvent runs before the resolution is set. SetupCanvas reads
        /// currentResolutionX and currentResolutionY, so they must be set before SetupLayer. The
        /// canvas subscriptions come after the texture exists, so the first ResizeCanvas they
        /// trigger finds a texture to rebuild. Headless layers skip UI Toolkit setup, window
        /// placement and MIDI registration.
        /// </summary>
        public virtual void Init(PolymorphicLayerData _polymorphiclayerData, int x, int y)
        {
            currentGuid = _polymorphiclayerData.guid;

            currentLayerName.Value = _polymorphiclayerData.layerName;

            SetupEvent();

            if (!headless)
            {
                uiToolkitInitializer.Init();
            }

            layerOutputRawImage.Init();
            // The premultiplied flag is fixed at true, so every layer's output material is told
            // that its source is premultiplied.
            layerOutputRawImage.SetSrcPremultiplied(IsOutputPremultiplied);

            currentResolutionX.Value = x;
            currentResolutionY.Value = y;

            if (!headless)
            {
                // The position goes on the window's parent element and the size on the window
                // itself, which mirrors how GetLayerData reads them back.
                windowView.Content.window.parent.style.left = _polymorphiclayerData.windowPosition.x;
                windowView.Content.window.parent.style.top = _polymorphiclayerData.windowPosition.y;
                windowView.Content.window.style.width = _polymorphiclayerData.windowSize.x;
                windowView.Content.window.style.height = _polymorphiclayerData.windowSize.y;
                windowView.Content.window.SetPositionLocked(_polymorphiclayerData.isPositionLocked);

                // 窓を配置してから遅延して RestoreDetached を呼ぶ
                if (_polymorphiclayerData.detached)
                {
                    // The window and the native rect are copied into locals so the deferred
                    // callback uses the values from this load.
                    var win = windowView.Content.window;
                    var rect = new UnityEngine.RectInt(
                        (int)_polymorphiclayerData.nativePos.x,
                        (int)_polymorphiclayerData.nativePos.y,
                        (int)_polymorphiclayerData.nativeSize.x,
                        (int)_polymorphiclayerData.nativeSize.y);
                    bool onTop = _polymorphiclayerData.alwaysOnTop;
                    // The restore runs about 150 ms later on the UI Toolkit scheduler, after the
                    // window has been placed. If no WindowDetachManager exists at that moment, the
                    // null-conditional skips it.
                    win.schedule.Execute(() =>
                    {
                        UIToolkit.NativeWindow.WindowDetachManager.instance?.RestoreDetached(win, rect, onTop);
                    }).ExecuteLater(150);
                }
            }

            SetupLayer();
            SetupCanvasEvent();
            SetComponentsName();

            if (!headless)
            {
                SetupMidiEvents(_polymorphiclayerData);
                RegisterCommonMidiControls();
            }
        }
        private bool IsOutputPremultiplied => true;
        /// <summary>
        /// Each subscription pushes a property into a Unity component. UniRx ReactiveProperty sends
        /// its current value on subscribe, so all values take effect at once. After that, only a
        /// changed value notifies. AddTo(this) ties every subscription to this component's
        /// lifetime.
        /// </summary>
        private void SetupCanvasEvent()
        {
            // With separate X and Y subscriptions, SetResolution rebuilds the texture twice when
            // both axes change, once with the new X and the old Y.
            currentResolutionX.Subscribe(_ => ResizeCanvas()).AddTo(this);
            currentResolutionY.Subscribe(_ => ResizeCanvas()).AddTo(this);
            // Both the opacity and blend subscriptions go through LayerOutputRawImage, which owns
            // the output material.
            currentOpacity.Subscribe(value => { layerOutputRawImage.SetOpacity(value); }).AddTo(this);
            // The blend mode is passed as its integer value to choose the material.
            currentBlendMode.Subscribe(blendMode => { layerOutputRawImage.SwitchMaterial((int)blendMode); }).AddTo(this);
            currentCanvasPos.Subscribe(pos => { transformAxis.localPosition = pos; }).AddTo(this);
            currentCanvasRot.Subscribe(rot => { transformAxis.localRotation = Quaternion.Euler(rot); }).AddTo(this);
            //Zを1にしないと、destroyの速度が異常に早くなり与えたクラスの処理等が終了していない状態で行われてしまう
            currentCanvasScale.Subscribe(scale => { transformAxis.localScale = new Vector3(scale.x, scale.y, 1); }).AddTo(this);
            currentRectMaskPadding.Subscribe(padding => { rectMask2D.padding = padding; }).AddTo(this);
            currentRectMaskSoftness.Subscribe(softness => { rectMask2D.softness = softness; }).AddTo(this);
        }
        /// <summary>
        /// Both values are set one after the other, and each change alone triggers ResizeCanvas
        /// when it differs from the current value.
        /// </summary>
        public void SetResolution(int x, int y)
        {
            currentResolutionX.Value = x;
            currentResolutionY.Value = y;
        }
        /// <summary>コンポーネントの初期化</summary>
        private void SetupLayer()
        {
            SetupCanvas();
        }
        /// <summary>
        /// Keeps the camera's GameObject name equal to the layer name, both now and on every later
        /// rename.
        /// </summary>
        private void SetComponentsName()
        {
            currentLayerName.Subscribe(nameStr => { layerCamera.name = nameStr; }).AddTo(this);
        }
        /// <summary>レイヤーの一番手前にRawImageをCanvasとして配置</summary>
        protected void SetupCanvas()
        {
            // --- Root を Scene直下に移動し、Camera を直参照 ---
            layerCanvas.transform.SetParent(null);
            layerCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            layerCanvas.worldCamera = layerCamera;

            // 出力 RTは自分で生成し直接ランタイム作成（Texture2D Convert仕様）
            ownedLayerRenderTexture = new UnityEngine.RenderTexture(
                currentResolutionX.Value, currentResolutionY.Value, 0, UnityEngine.RenderTextureFormat.ARGB32);
            // The texture is ARGB32 with no depth buffer. Create allocates it on the GPU straight
            // away, so it is valid before the first frame.
            ownedLayerRenderTexture.Create();
            // Publishing the texture here notifies OnRenderTextureChanged subscribers.
            layerRenderTexture.Value = ownedLayerRenderTexture;

            // カメラ→RT、UI(Screen Space Camera)→そのRT
            layerCamera.targetTexture = ownedLayerRenderTexture;
            layerCamera.rect = new Rect(0,0,currentResolutionX.Value, currentResolutionY.Value);

            // RawImage→RT
            outputRawImage.texture = ownedLayerRenderTexture;
        }
        /// <summary>解像度に応じてCanvasのサイズを変更</summary>
        protected virtual void ResizeCanvas()
        {
            if (ownedLayerRenderTexture == null)
            {
                return;
            }

            // --- Camera を直参照 ---
            layerCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            layerCanvas.worldCamera = layerCamera;

            // 出力 RTを新しい解像度で作り直す
            ownedLayerRenderTexture.Release();
            ownedLayerRenderTexture.width = currentResolutionX.Value;
            ownedLayerRenderTexture.height = currentResolutionY.Value;
            ownedLayerRenderTexture.Create();

            // カメラ→RT、UI(Screen Space Camera)→そのRT
            layerCamera.targetTexture = ownedLayerRenderTexture;
            layerCamera.rect = new Rect(0, 0, currentResolutionX.Value, currentResolutionY.Value);

            // RawImage→RT
            outputRawImage.texture = ownedLayerRenderTexture;
        }
        #endregion

        #region Save/Load
        /// <summary>現レイヤーのレイヤーデータを出力します</summary>
        public PolymorphicLayerData GetLayerData()
        {
            // Uses Unity's object truthiness, so a destroyed parent counts as absent. With no
            // parent, parentGUID keeps whatever value it already had.
            if (parentLayerAbstract)
            {
                polymorphiclayerData.parentGUID = parentLayerAbstract.currentGuid;
            }
            polymorphiclayerData.layerName = currentLayerName.Value;
            polymorphiclayerData.guid = currentGuid;
            polymorphiclayerData.layerType = currentLayerType;

            polymorphiclayerData.windowPosition = currentWindowPosition;
            polymorphiclayerData.blendMode = currentBlendMode.Value;
            polymorphiclayerData.opacity = currentOpacity.Value;
            polymorphiclayerData.canvasPos = currentCanvasPos.Value;
            polymorphiclayerData.canvasRot = currentCanvasRot.Value;
            polymorphiclayerData.canvasScale = currentCanvasScale.Value;
            polymorphiclayerData.rectMaskPadding = currentRectMaskPadding.Value;
            polymorphiclayerData.rectMaskSoftness = currentRectMaskSoftness.Value;

            // UIToolkit ウィンドウの位置/サイズ/固定状態を現物から吸い上げて保存データに同期
            Window win = windowView != null && windowView.Content != null ? windowView.Content.window : null;
            if (win != null)
            {
                if (win.parent != null)
                {
                    polymorphiclayerData.windowPosition = new Vector2(win.parent.resolvedStyle.left, win.parent.resolvedStyle.top);
                }
                polymorphiclayerData.windowSize = new Vector2(win.resolvedStyle.width, win.resolvedStyle.height);
                polymorphiclayerData.isPositionLocked = win.IsPositionLocked;

                // Detach 状態も保存
                var mgr = UIToolkit.NativeWindow.WindowDetachManager.instance;
                if (mgr != null)
                {
                    // nativePos, nativeSize and alwaysOnTop are written only while the window is
                    // detached. Otherwise they keep their earlier values, and only the detached
                    // flag is cleared.
                    mgr.GetDetachState(win, out bool detached, out var rect, out bool onTop);
                    polymorphiclayerData.detached = detached;
                    if (detached)
                    {
                        polymorphiclayerData.nativePos = new Vector3(rect.x, rect.y, 0);
                        polymorphiclayerData.nativeSize = new Vector3(rect.width, rect.height, 0);
                        polymorphiclayerData.alwaysOnTop = onTop;
                    }
                }
            }

            // The list is stored by reference, so later edits to midiMappings also show up in the
            // returned data.
            polymorphiclayerData.midiMappings = midiMappings;

            polymorphiclayerData = GetDerivedLayerData(polymorphiclayerData);

            return polymorphiclayerData;
        }
        // Layerメンバへの、派生先固有フィールドの上書き
        protected abstract PolymorphicLayerData GetDerivedLayerData(PolymorphicLayerData ld);
        /// <summary>主に、読み込んだレイヤーデータから、レイヤーの設定を上書きして反映します</summary>
        public virtual void ApplyLiveData(PolymorphicLayerData data, string rawJson)
        {
            if (data == null) return;

            currentLayerName.Value = data.layerName;
            currentBlendMode.Value = data.blendMode;
            currentOpacity.Value = data.opacity;
            currentCanvasPos.Value = data.canvasPos;
            currentCanvasRot.Value = data.canvasRot;
            currentCanvasScale.Value = data.canvasScale;
            currentRectMaskPadding.Value = data.rectMaskPadding;
            currentRectMaskSoftness.Value = data.rectMaskSoftness;
            // A null list becomes empty. MIDI callbacks registered by RegisterMidiControl read
            // midiMappings each time they run, so they see the new list.
            midiMappings = data.midiMappings ?? new List<MidiMapping>();

            ApplyDerivedLiveData(data, rawJson);
        }
        protected abstract void ApplyDerivedLiveData(PolymorphicLayerData data, string rawJson);

        // === MIDI/OSC 共通 action ===
        /// <summary>
        /// 共通 LayerView コントロールへの MIDI マッピング登録。
        /// </summary>
        protected virtual void RegisterCommonMidiControls()
        {
            // The opacity mapping writes the raw MIDI value, so the control range becomes the
            // opacity value directly.
            RegisterMidiControl("opacity", v => currentOpacity.Value = v, windowView.OpacitySlider);
            // Each MIDI rise moves to the next blend mode and wraps around. For example, with four
            // modes, value 3 becomes (3+1)%4 = 0.
            RegisterMidiControl("blendMode", RisingEdge(() =>
            {
                int n = Enum.GetValues(typeof(BlendMode)).Length;
                currentBlendMode.Value = (BlendMode)(((int)currentBlendMode.Value + 1) % n);
            }), windowView.BlendDropdown);
        }
        /// <summary>
        /// Turns a continuous control into a trigger. Values above 0.5 count as high, and onRise
        /// fires only on a change from low to high. For example, the sequence 0.2, 0.8, 0.9, 0.3,
        /// 0.7 fires twice, on 0.8 and on 0.7. Each returned delegate keeps its own wasHigh state.
        /// </summary>
        protected Action<float> RisingEdge(Action onRise)
        {
            bool wasHigh = false;
            return v =>
            {
                bool high = v > 0.5f;
                if (high && !wasHigh) onRise();
                wasHigh = high;
            };
        }

        /// <summary>
        /// If no MidiMappingManager exists at Init, the stored mappings are not loaded and no
        /// events are hooked.
        /// </summary>
        private void SetupMidiEvents(PolymorphicLayerData data)
        {
            if (MidiMappingManager.instance != null)
            {
                midiMappings = data.midiMappings ?? new List<MidiMapping>();
                MidiMappingManager.instance.OnMappingCreated += OnMidiMappingCreated;
                MidiMappingManager.instance.OnMappingDeleted += OnMidiMappingDeleted;
            }
        }
        /// <summary>
        /// The manager broadcasts to every layer, so the prefix filter keeps only ids for this
        /// GUID. For example, "layer:abc:opacity" matches the GUID "abc". A mapping with the same
        /// control and signal key is not added a second time.
        /// </summary>
        private void OnMidiMappingCreated(string targetId, MidiMapping mapping)
        {
            if (!targetId.StartsWith("layer:" + currentGuid + ":")) return;
            string key = MidiMappingManager.GetSignalKey(mapping);
            if (midiMappings.Find(m => m.controlName == mapping.controlName && MidiMappingManager.GetSignalKey(m) == key) == null)
            {
                midiMappings.Add(mapping);
            }
        }
        /// <summary>
        /// Removes at most one matching entry, the first one found.
        /// </summary>
        private void OnMidiMappingDeleted(string targetId, MidiMapping mapping)
        {
            if (!targetId.StartsWith("layer:" + currentGuid + ":")) return;
            string key = MidiMappingManager.GetSignalKey(mapping);
            var existing = midiMappings.Find(m => m.controlName == mapping.controlName && MidiMappingManager.GetSignalKey(m) == key);
            if (existing != null) midiMappings.Remove(existing);
        }

        /// <summary>MidiMappingManager にコントロールを登録（派生クラスの OnMidiEvents から呼ぶ）</summary>
        protected void RegisterMidiControl(string controlName, System.Action<float> callback,
            UnityEngine.UIElements.VisualElement targetElement)
        {
            string targetId = "layer:" + currentGuid + ":" + controlName;
            Func<List<MidiMapping>> provider = () =>
                midiMappings?.FindAll(m => m.controlName == controlName) ?? new List<MidiMapping>();
            MidiMappingManager.instance?.Register(targetId, callback, targetElement, provider);

            // midiMappings に保存済みのマッピングを即復元（アプリ再起動後）
            if (midiMappings != null)
            {
                foreach (var m in midiMappings)
                {
                    if (m.controlName == controlName)
                        MidiMappingManager.instance?.AddMapping(targetId, m);
                }
            }
        }

        /// <summary>このレイヤーの全 MIDI コントロールを解除</summary>
        protected void UnregisterAllMidiControls()
        {
            // Removes every control registered under this layer's GUID, whatever the control name.
            MidiMappingManager.instance?.UnregisterByGuid(currentGuid);
        }

        /// <summary>
        /// Manager handlers are removed before the properties are disposed, so no MIDI event can
        /// write into a disposed property. The canvas and RawImage objects are destroyed explicitly
        /// because SetupCanvas moved the canvas out of this hierarchy.
        /// </summary>
        public virtual void OnDestroy()
        {
            UnregisterAllMidiControls();
            if (MidiMappingManager.instance != null)
            {
                MidiMappingManager.instance.OnMappingCreated -= OnMidiMappingCreated;
                MidiMappingManager.instance.OnMappingDeleted -= OnMidiMappingDeleted;
            }
            currentLayerName.Dispose();
            currentBlendMode.Dispose();
            currentOpacity.Dispose();
            currentResolutionX.Dispose();
            currentResolutionY.Dispose();
            currentCanvasPos.Dispose();
            currentCanvasRot.Dispose();
            currentCanvasScale.Dispose();
            currentRectMaskPadding.Dispose();
            currentRectMaskSoftness.Dispose();
            if (ownedLayerRenderTexture != null)
            {
                ownedLayerRenderTexture.Release();
                // Release frees the GPU memory, and Destroy removes the texture object itself.
                Destroy(ownedLayerRenderTexture);
            }
            layerRenderTexture.Dispose();
            Destroy(outputRawImage.gameObject);
            Destroy(layerCanvas.gameObject);
        }
        #endregion

        // === Compositor 用の合成材料提供 actions ===
        // 読み取りのみ。

        /// <summary>このレイヤー自身の出力 RT (既存 RenderTexture プロパティの値)</summary>
        public UnityEngine.RenderTexture OwnedLayerRenderTexture => ownedLayerRenderTexture;

        /// <summary>このレイヤーの mix material</summary>
        public UnityEngine.Material CurrentMixMaterial => layerOutputRawImage.CurrentMaterial;

        /// <summary>_SrcPremultiplied フラグ (固定 true、Init 時に設定済)</summary>
        public bool OutputPremultiplied => IsOutputPremultiplied;

        /// <summary>Compositor 経由で描画された時は自分の描画と Canvas を停止。</summary>
        public virtual void SetCompositorMode(bool enabled)
        {
            // When enabled, the camera and canvas stop drawing, so output comes only from the
            // compositor reading OwnedLayerRenderTexture and CurrentMixMaterial. The clip-rect
            // keyword follows the same flag.
            layerCamera.enabled = !enabled;
            layerCanvas.enabled = !enabled;
            // Compositor モードでは RawImage に _ClipRect keyword を切り替える
            layerOutputRawImage.SetClipRectKeyword(enabled);
        }

        // seetings
        public void SetParent(LayerAbstract layerAbstract)
        {
            parentLayerAbstract = layerAbstract;
        }
        public void UnsetParent()
        {
            parentLayerAbstract = null;
        }
        /// <summary>
        /// Returns false when no parent is set, and also when the parent object has been destroyed,
        /// because the == null check uses Unity's object comparison.
        /// </summary>
        public bool TryGetParent(out LayerAbstract layerAbstract)
        {
            if (parentLayerAbstract == null)
            {
                layerAbstract = null;
                return false;
            }
            layerAbstract = parentLayerAbstract;
            return true;
        }
        public UniRx.ReactiveProperty<string> GetLayerName()
        {
            return currentLayerName;
        }
        public string GetGUID()
        {
            return currentGuid;
        }
        /// <summary>
        /// True only for LayerType.GroupLayer, which comes from currentLayerType.
        /// </summary>
        public bool GetIsLayerGroup()
        {
            if (currentLayerType == LayerType.GroupLayer)
            {
                return true;
            }
            return false;
        }

        // === s-layer-properties 用の query actions ===
        public UnityEngine.Camera GetFxCamera() => layerCamera;
        /// <summary>
        /// Returns the same reactive property that is set in SetupCanvas. It does not return the
        /// texture itself.
        /// </summary>
        public UniRx.ReactiveProperty<UnityEngine.RenderTexture> GetOutputTexture() => layerRenderTexture;
        /// <summary>
        /// Each of these setters writes the reactive property, so the matching subscription in
        /// SetupCanvasEvent applies the value, and only when it differs from the current one.
        /// </summary>
        public void SetOpacity(float value) => currentOpacity.Value = value;
        public UniRx.ReactiveProperty<float> GetOpacity() => currentOpacity;
        public void SetBlendMode(BlendMode value) => currentBlendMode.Value = value;
        public UniRx.ReactiveProperty<BlendMode> GetBlendMode() => currentBlendMode;
        public void SetPosition(Vector3 value) => currentCanvasPos.Value = value;
        public UniRx.ReactiveProperty<Vector3> GetPosition() => currentCanvasPos;
        public void SetRotation(Vector3 value) => currentCanvasRot.Value = value;
        public UniRx.ReactiveProperty<Vector3> GetRotation() => currentCanvasRot;
        public void SetScale(Vector2 value) => currentCanvasScale.Value = value;
        public UniRx.ReactiveProperty<Vector2> GetScale() => currentCanvasScale;
        public void SetRectMaskPadding(Vector4 value) => currentRectMaskPadding.Value = value;
        public UniRx.ReactiveProperty<Vector4> GetRectMaskPadding() => currentRectMaskPadding;
        public void SetRectMaskSoftness(Vector2Int value) => currentRectMaskSoftness.Value = value;
        public UniRx.ReactiveProperty<Vector2Int> GetRectMaskSoftness() => currentRectMaskSoftness;
    }
}
