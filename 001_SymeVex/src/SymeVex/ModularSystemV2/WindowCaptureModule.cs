/*
 * A source node that captures a desktop window through a GraphicsCapture CaptureClient and
 * publishes the frames as a RenderTexture on its Out port. The chosen window is held in
 * selectedIndex, an index into the enumerated target list, where -1 means none. Each change runs
 * OnChangeValue, which points the client at the new target and sets isChange. Update then starts
 * HandleTextureChangeAsync, which resizes the output texture once a captured texture exists, and
 * every frame blits the captured frame into it with a vertical flip. The node dropdown, the
 * control panel UI and the "window" control endpoint all write selectedIndex, and the selection is
 * saved as both an index and a window name.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Ruccho.GraphicsCapture;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Source", "Window Capture", "WindowCapture", 0, "WindowCapture")]
    public class WindowCaptureModule : Module
    {
        /// <summary>
        /// Downstream nodes receive captureRenderTexture itself. It is sent again after each resize
        /// and on switching to None, and null is sent on destroy.
        /// </summary>
        [OutputPort("Out", "Capture Texture")] public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        /// <summary>
        /// An index into both _sourceNames and _targets, with -1 meaning no window. The subscribers
        /// added in SetupEvent and InitCustomUI react to each change.
        /// </summary>
        public ReactiveProperty<int> selectedIndex = new ReactiveProperty<int>(0);
        /// <summary>
        /// The description of the captured target, or empty for None. It is saved alongside the
        /// index and exposed by the control endpoint.
        /// </summary>
        public ReactiveProperty<string> selectedWindowName = new ReactiveProperty<string>("");

        private CaptureClient client = new CaptureClient();

        [SerializeField] private WindowCaptureModuleData windowCaptureModuleData;

        /// <summary>
        /// _targets and _sourceNames are always rebuilt together, so position i in one matches
        /// position i in the other.
        /// </summary>
        private IEnumerable<ICaptureTarget> _targets;
        private List<string> _sourceNames = new List<string>();

        // 内部テクスチャ
        private RenderTexture captureRenderTexture;

        /// <summary>
        /// Set by OnChangeValue once a new target is accepted, and consumed by the next Update,
        /// which starts the resize.
        /// </summary>
        private bool isChange = false;

        // ウィンドウ切替世代カウンタ: 古い HandleTextureChangeAsync が新しいテクスチャを
        // 上書きしないようにする
        private int captureGeneration = 0;

        // true の間は selectedIndex 変更時のコールバックを抑止する
        private bool _disableCallback = false;

        /// <summary>
        /// Null until InitCustomUI builds it, so the refresh handler and the index subscriber check
        /// for that.
        /// </summary>
        private DropdownField windowDropdown;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A new node defaults to index 0 and an empty name, so it tries to capture the first
            // listed window.
            windowCaptureModuleData = new WindowCaptureModuleData();
            windowCaptureModuleData.moduleType = ModuleType.Normal;
            windowCaptureModuleData.moduleID = id;
            windowCaptureModuleData.captureWindowIndex = 0;
            windowCaptureModuleData.captureWindowName = "";
            return windowCaptureModuleData;
        }

        // 保存データから選択中のウィンドウを復元する
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On success, the restored index and name are copied into the reactive properties, and
            // moduleData is repointed to the restored object.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out WindowCaptureModuleData data))
            {
                windowCaptureModuleData = data;
                selectedIndex.Value = windowCaptureModuleData.captureWindowIndex;
                selectedWindowName.Value = windowCaptureModuleData.captureWindowName;
                moduleData = windowCaptureModuleData;
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            // Starts at the global output resolution. HandleTextureChangeAsync later resizes it to
            // match the captured window.
            captureRenderTexture = new RenderTexture(
                GlobalSettings.Instance.Global_x_width,
                GlobalSettings.Instance.Global_y_height,
                0,
                RenderTextureFormat.ARGB32);

            InitializePlatformSpecific();

            // A UniRx ReactiveProperty emits its current value on subscribe, so OnChangeValue runs
            // once right here for whatever index is current, unless _disableCallback is set.
            selectedIndex.Subscribe(index =>
            {
                if (!_disableCallback)
                {
                    OnChangeValue(index);
                }
            }).AddTo(this);

            // Restores against the freshly enumerated list. A negative saved index forces None and
            // black output, and an index inside the list is force-notified so it applies even if
            // unchanged. An index past the end, e.g. 5 with three windows, falls back to window 0
            // through OnChangeValue directly while selectedIndex keeps its value. With no windows,
            // nothing more happens.
            if (windowCaptureModuleData.captureWindowIndex < 0)
            {
                selectedIndex.SetValueAndForceNotify(-1);
            }
            else if (windowCaptureModuleData.captureWindowIndex < _sourceNames.Count)
            {
                selectedIndex.SetValueAndForceNotify(windowCaptureModuleData.captureWindowIndex);
            }
            else if (_sourceNames.Count > 0)
            {
                OnChangeValue(0);
            }
        }

        private void InitializePlatformSpecific()
        {
            // The target descriptions become the display names, and RefreshWindowList repeats this
            // same enumeration.
            _targets = Utils.GetTargets(true, false);
            _sourceNames = _targets.Select(target => target.Description).ToList();
        }

        private void Update()
        {
            // The resize task is started from Update after the selection change, and the flag is
            // cleared so the task starts only once per change.
            if (isChange)
            {
                HandleTextureChangeAsync().Forget();
                isChange = false;
            }

            // Runs every frame whether or not isChange was set, copying the latest captured frame.
            UpdateCaptureTexture();
        }

        private async UniTaskVoid HandleTextureChangeAsync()
        {
            // Read after OnChangeValue has already advanced the counter, so this value identifies
            // the selection that started the task.
            int gen = captureGeneration;

            // ウィンドウキャプチャ → 非同期であるためテクスチャが得られるまで待つ
            while (client.GetTexture() == null)
            {
                // Polls one frame at a time with no timeout, so the task waits for as long as the
                // client has no texture.
                await UniTask.DelayFrame(1);
            }

            // 待機中にウィンドウが切り替えられた (世代が進んだ) 場合は何もしない
            if (gen != captureGeneration)
            {
                // For example, window A is selected at generation 1, then B at generation 2 before
                // A's texture arrives. A's task sees 1 != 2 and leaves the texture for B's task.
                return;
            }

            // 取得した実際のサイズでテクスチャを再作成
            captureRenderTexture.Release();
            // Release comes first because a created RenderTexture cannot be resized. The object
            // stays the same, so references held downstream still point at it after Create.
            captureRenderTexture.width = client.GetTexture().width;
            captureRenderTexture.height = client.GetTexture().height;
            captureRenderTexture.Create();

            // Sent again so that consumers see the new dimensions.
            renderTextureOutput.OnNext(captureRenderTexture);
        }

        /// <summary>
        /// Blit applies uv * scale + offset, so (1,-1) and (0,1) map y to 1 - y and flip the
        /// captured image vertically.
        /// </summary>
        private Vector2 scale = new Vector2(1f, -1f);
        private Vector2 offset = new Vector2(0f, 1f);

        private void UpdateCaptureTexture()
        {
            // While None is selected, the client keeps its previous target, but its frames are not
            // copied, so the black fill written by OnChangeValue stays.
            if (selectedIndex.Value < 0)
            {
                // None中は黒テクスチャを出力済みのため何もしない
                return;
            }

            var texture = client.GetTexture();
            if (texture != null)
            {
                // GPUコピーではなくBlitを使う
                // → captureRenderTextureのフォーマットに自動変換してくれる
                Graphics.Blit(texture, captureRenderTexture, scale, offset);
            }
        }

        /// <summary>
        /// Only the lists are rebuilt. selectedIndex is not recomputed and keeps the same position
        /// in the new list.
        /// </summary>
        private void RefreshWindowList()
        {
            _targets = Utils.GetTargets(true, false);
            _sourceNames = _targets.Select(t => t.Description).ToList();
        }

        /// <summary>
        /// Each call, including None and rejected indices, advances captureGeneration, so any
        /// resize task still waiting drops its result.
        /// </summary>
        private void OnChangeValue(int value)
        {
            // 実行中の HandleTextureChangeAsync の世代を古くする
            captureGeneration++;

            // -1 は None: キャプチャを止めて、出力テクスチャを黒で塗りつぶす
            if (value < 0)
            {
                selectedWindowName.Value = "";
                isChange = false;
                // The texture normally exists once SetupEvent has run. The 16x16 fallback covers a
                // None selection made before that.
                if (captureRenderTexture == null)
                {
                    // テクスチャが無い場合は小さなテクスチャを用意する
                    captureRenderTexture = new RenderTexture(16, 16, 0);
                    captureRenderTexture.Create();
                }
                Graphics.Blit(Texture2D.blackTexture, captureRenderTexture);
                renderTextureOutput.OnNext(captureRenderTexture);
                return;
            }

            // An empty list or an out-of-range index returns without touching the client,
            // selectedWindowName or isChange.
            if (_sourceNames.Count == 0)
            {
                return; // 一覧が空なら何もしない
            }

            if (value >= _sourceNames.Count)
            {
                return; // 不正なindexは無視
            }

            // Walks _targets to the same position that the name has in _sourceNames.
            ICaptureTarget target = _targets.ElementAt(value);
            try
            {
                // If SetTarget throws CreateCaptureException, the name and isChange keep their old
                // values and only the error is logged.
                client.SetTarget(target);
                selectedWindowName.Value = target.Description;
                isChange = true;
            }
            catch (CreateCaptureException e)
            {
                Debug.LogError("Failed to start capturing: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the in-node UI: a Refresh button and a Window dropdown that stays in sync with
        /// selectedIndex in both directions.
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            var refreshButton = new Button(() => OnRefreshClicked())
            {
                text = "Refresh"
            };
            refreshButton.style.marginBottom = 4;
            container.Add(refreshButton);

            // セレクトボックス（DropdownField）
            windowDropdown = new DropdownField(
                "Window",
                SourceDropdownChoices.Build(selectedWindowName.Value, _sourceNames),
                0
            );
            // The choices and the None display come from SourceDropdownChoices, which the control
            // endpoint's options list also uses.
            SourceDropdownChoices.ConfigureNoneDisplay(windowDropdown);
            // Choosing the None sentinel sets -1. A name missing from _sourceNames is ignored and
            // leaves the selection unchanged.
            windowDropdown.RegisterValueChangedCallback(evt =>
            {
                // Noneはキャプチャ自体をやめる(-1)
                if (evt.newValue == "\u0001__none__\u0001")
                {
                    selectedIndex.Value = -1;
                    return;
                }
                int index = _sourceNames.IndexOf(evt.newValue);
                if (index >= 0)
                {
                    selectedIndex.Value = index;
                }
            });

            // SetValueWithoutNotify avoids firing the callback above, which would otherwise write
            // selectedIndex back during setup.
            windowDropdown.SetValueWithoutNotify(
                selectedIndex.Value >= 0 && selectedIndex.Value < _sourceNames.Count
                    ? _sourceNames[selectedIndex.Value]
                    : "\u0001__none__\u0001");

            // selectedIndex の変更をドロップダウンに反映
            selectedIndex.Subscribe(index =>
            {
                // Also uses SetValueWithoutNotify, so a change that came from the dropdown does
                // not feed back into another change.
                if (windowDropdown != null)
                {
                    windowDropdown.SetValueWithoutNotify(
                        index >= 0 && index < _sourceNames.Count
                            ? _sourceNames[index]
                            : "\u0001__none__\u0001");
                }
            }).AddTo(this);

            // The anchor key "window" registered below matches the OptionsEndpoint key in
            // GetControlEndpoints, so edges to that endpoint attach at this dropdown.
            container.Add(windowDropdown);

            // ノードUI上のドロップダウンへのエッジ受け入れ口を登録
            SymeVex.UIToolkit.ControlEndpointAnchors.Register(this, "window", windowDropdown);

            this.GeneratedNode.AddContent(container);
        }

        private void OnRefreshClicked()
        {
            // Re-enumerates the windows. When the node UI exists, it also replaces the choices and
            // redisplays the current selection without firing the change callback.
            RefreshWindowList();
            if (windowDropdown != null)
            {
                windowDropdown.choices = SourceDropdownChoices.Build(selectedWindowName.Value, _sourceNames);
                windowDropdown.SetValueWithoutNotify(
                    selectedIndex.Value >= 0 && selectedIndex.Value < _sourceNames.Count
                        ? _sourceNames[selectedIndex.Value]
                        : "\u0001__none__\u0001");
            }
        }

        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            // The base endpoints come first, then the window selector.
            foreach (var e in base.GetControlEndpoints()) yield return e;
            yield return new OptionsEndpoint("window", "Window",
                () => selectedWindowName.Value ?? "",
                name =>
                {
                    // A null or empty name selects None, and an unknown name logs a warning and
                    // keeps the current selection. A known name sets its index; for example, the
                    // third listed window becomes 2.
                    if (string.IsNullOrEmpty(name)) { selectedIndex.Value = -1; return; }
                    int i = _sourceNames.IndexOf(name);
                    if (i < 0) { Debug.LogWarning("[WindowCapture:" + windowCaptureModuleData?.moduleID + "] 一覧に無いウィンドウ名は選べない: '" + name + "'"); return; }
                    selectedIndex.Value = i; // OnChangeValueが走りキャプチャ対象が変わる
                },
                selectedWindowName.Select(name => name ?? ""),
                () => SourceDropdownChoices.BuildOptions(selectedWindowName.Value, _sourceNames));
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live selection into the data object being saved. None is saved as index
            // -1 with an empty name.
            windowCaptureModuleData = (WindowCaptureModuleData)md;
            windowCaptureModuleData.captureWindowIndex = selectedIndex.Value;
            windowCaptureModuleData.captureWindowName = selectedWindowName.Value;
            return md;
        }

        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();

            var label = new Label("Capturing: " + selectedWindowName.Value);
            // AddTo(this) keeps the label following selectedWindowName until this module is
            // destroyed.
            selectedWindowName.Subscribe(name => label.text = "Capturing: " + name).AddTo(this);
            container.Add(label);

            var refreshButton = new Button(() => OnRefreshClicked())
            {
                text = "Refresh Windows"
            };
            container.Add(refreshButton);

            return container;
        }

        protected override void OnModuleDestroy()
        {
            client?.Dispose();

            if (captureRenderTexture != null)
            {
                // 下流が保持している参照をReleaseより先に消し、
                // 解放済みテクスチャへアクセスしないようにする
                renderTextureOutput?.OnNext(null);
                captureRenderTexture.Release();
                // Release frees the GPU memory, and Destroy removes the RenderTexture object
                // itself. The field is then cleared.
                Destroy(captureRenderTexture);
                captureRenderTexture = null;
            }
        }

        [System.Serializable]
        public class WindowCaptureModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// -1 stores the None selection, and the window name is stored alongside the index.
            /// </summary>
            public int captureWindowIndex;

            public string captureWindowName = "";
        }
    }
}
