/*
 * Receives an NDI video stream and publishes it as a RenderTexture on the node's output port.
 * SetupEvent creates an NdiReceiver on a child GameObject. It then reacts to each change of
 * currentNDIName by retargeting the receiver and rebuilding the dropdown. An empty name publishes
 * a black texture; any other name starts SetRenderTexture, which waits for the incoming texture
 * and allocates an output texture of the same size. Every 30th frame the discovered sources are
 * polled into sourceNames. The dropdown, both preview panels, the endpoint options and the saved
 * data all read from or write to currentNDIName, so a name set by TryLoadModuleData goes through
 * the same subscription as one picked in the UI.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Klak.Ndi;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Source", "NDIReceiver", "NDIReceiver", 0, "NDIReceiver")]
    public class NDIReceiverModule : Module
    {
        /// <summary>
        /// Dropdown value that stands for no selection: UpdateDropdownOptions and InitCustomUI
        /// select it whenever currentNDIName is null or empty, and selections pass through
        /// SourceDropdownChoices.FromSelection before they reach currentNDIName.
        /// </summary>
        internal const string NoneLabel = "\u0001__none__\u0001";

        /// <summary>
        /// Replaced by OnInitializeDerivedModuleData, TryLoadModuleData and GetDerivedModuleData,
        /// so it always refers to the last data object created, loaded or saved.
        /// </summary>
        [SerializeField]
        private NDIReceiverModuleData? ndiReceiverModuleData;

        [Serializable]
        public class NDIReceiverModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Source name stored with the module; an empty string means no source is selected.
            /// </summary>
            public string? receiveNDIName;
        }

        private NdiReceiver? ndiReceiver;
        private GameObject? ndiGameObject;
        /// <summary>
        /// Set while UpdateDropdownOptions rewrites the dropdown, so the value-changed callback
        /// ignores those updates instead of writing them back into currentNDIName.
        /// </summary>
        private bool disableCallback;
        private DropdownField? sourceDropdown;
        /// <summary>
        /// Owned by this module: created by SetRenderTexture or PublishBlackOutput, and released
        /// and destroyed both when it is replaced and in OnModuleDestroy.
        /// </summary>
        private RenderTexture? outputRT;
        /// <summary>
        /// Incremented on every name change; each SetRenderTexture run captures the value and stops
        /// once it has moved on, so only the newest selection allocates a texture.
        /// </summary>
        private int selectionGeneration;
        private bool isInitialized;

        /// <summary>
        /// The endpoint's choices come from the SourceOptions property, built from the same name
        /// and list as the dropdown.
        /// </summary>
        [Endpoint("source", "Source", EndpointDirection.Input, 0, Options = "SourceOptions")]
        public ReactiveProperty<string?> currentNDIName = new ReactiveProperty<string?>("");

        /// <summary>
        /// Latest polled source list, without the name SymeVexMain; the Refresh button empties it.
        /// </summary>
        public ReactiveProperty<List<string>?> sourceNames = new ReactiveProperty<List<string>?>(new List<string>());

        [OutputPort("Out", "RenderTexture Output")]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        /// <summary>
        /// モジュール初期化時の処理
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            ndiReceiverModuleData = new NDIReceiverModuleData();
            ndiReceiverModuleData.moduleType = ModuleType.Normal;
            ndiReceiverModuleData.moduleID = id;
            ndiReceiverModuleData.receiveNDIName = "";
            return ndiReceiverModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out NDIReceiverModuleData? data))
            {
                ndiReceiverModuleData = data;
                // A null stored name becomes empty, which the name subscription answers with black
                // output.
                currentNDIName.Value = ndiReceiverModuleData!.receiveNDIName ?? "";
                moduleData = ndiReceiverModuleData;
                return true;
            }

            return false;
        }

        /// <summary>
        /// イベントの設定
        /// </summary>
        protected override void SetupEvent()
        {
            // NdiReceiver の初期化
            InitializeNDIReceiver();

            // NDI名変更時の処理
            currentNDIName.Subscribe(name =>
            {
                name = name ?? "";
                // Claim a new generation before anything awaits: choosing A and then B within five
                // frames gives generations 1 and 2, and A's pending SetRenderTexture sees 1 != 2
                // and returns.
                var myGen = ++selectionGeneration;
                if (ndiReceiver != null && ndiReceiver.ndiName != name)
                {
                    ndiReceiver.ndiName = name;
                }
                UpdateDropdownOptions();

                // An empty name publishes a black frame instead of starting the texture wait.
                if (string.IsNullOrEmpty(name))
                {
                    PublishBlackOutput();
                    return;
                }

                if (ndiReceiver != null)
                {
                    // Fire and forget; the generation checks inside discard runs that a later
                    // selection has overtaken.
                    SetRenderTexture(myGen).Forget();
                }
            }).AddTo(this);

            // ソース名リストの更新
            Observable.EveryUpdate()
                .Where(_ => Time.frameCount % 30 == 0)
                .Subscribe(_ => UpdateSourceList())
                .AddTo(this);
        }

        private void InitializeNDIReceiver()
        {
            // The receiver sits on a child GameObject, so destroying ndiGameObject in
            // OnModuleDestroy also removes the component.
            ndiGameObject = new GameObject("NdiReceiver");
            ndiGameObject.transform.SetParent(transform);
            ndiReceiver = ndiGameObject.AddComponent<NdiReceiver>();

            // NdiResources must be loadable from a Resources folder; when it is missing, the
            // receiver is still created and only an error is logged.
            var resources = Resources.Load<NdiResources>("NdiResources");
            if (resources != null)
            {
                ndiReceiver.SetResources(resources);
            }
            else
            {
                Debug.LogError("NdiResources not found in Resources folder");
            }

            isInitialized = false;
            Debug.Log("NdiReceiver 初期化完了（解像度待ち）");
        }

        private void UpdateSourceList()
        {
            // NDI Finderから利用可能なソースを取得
            var availableSources = NdiFinder.sourceNames
                .Where(name => name != "SymeVexMain")
                .ToList();
            ApplyDiscoveredSourceNames(availableSources);
        }

        internal void ApplyDiscoveredSourceNames(IReadOnlyList<string> newSourceNames)
        {
            // The lists are compared element by element in order, so an unchanged poll costs no UI
            // rebuild, while a reordered list counts as a change.
            if (sourceNames.Value.SequenceEqual(newSourceNames))
            {
                return;
            }

            sourceNames.Value = newSourceNames.ToList();

            // Resolution only turns a null name into an empty one; a selected source that drops
            // out of the list stays selected.
            var resolved = ResolveSourceSelection(currentNDIName.Value, newSourceNames);
            if (currentNDIName.Value != resolved)
            {
                // Writing the name fires the name subscription, which calls UpdateDropdownOptions
                // itself, so returning here avoids a second rebuild.
                currentNDIName.Value = resolved;
                return;
            }

            UpdateDropdownOptions();
        }

        internal static string ResolveSourceSelection(string? currentName, IReadOnlyList<string> discoveredSourceNames)
        {
            // The discovered names are not consulted: the current name is kept as it is, with null
            // mapped to empty.
            return currentName ?? "";
        }

        /// <summary>
        /// Endpoint options use the same name and list as the dropdown, with None as the label for
        /// the empty choice.
        /// </summary>
        List<ControlOption> SourceOptions => SourceDropdownChoices.BuildOptions(
            currentNDIName.Value, sourceNames.Value, noneLabel: "None");

        internal static List<string> BuildDropdownChoices(string? currentName,
                                                          IReadOnlyList<string>? discoveredSourceNames)
        {
            return SourceDropdownChoices.Build(currentName, discoveredSourceNames);
        }

        private void UpdateDropdownOptions()
        {
            // There is nothing to update until InitCustomUI has created the dropdown.
            if (sourceDropdown == null) return;

            disableCallback = true;
            var choices = BuildDropdownChoices(currentNDIName.Value, sourceNames.Value);
            sourceDropdown.choices = choices;
            sourceDropdown.SetValueWithoutNotify(
                string.IsNullOrEmpty(currentNDIName.Value) ? NoneLabel : currentNDIName.Value);
            disableCallback = false;
        }

        private async UniTaskVoid SetRenderTexture(int gen)
        {
            // Gives the receiver five frames to react to the new name, then drops this run if
            // another selection came in meanwhile.
            await UniTask.DelayFrame(5);
            if (gen != selectionGeneration) return;

            // テクスチャが利用可能になるまで待機（最大10秒）
            for (int waitCount = 0; ndiReceiver!.texture == null && waitCount < 300; waitCount++)
            {
                // Polls once per frame for up to 300 frames, which is about ten seconds at 30
                // frames per second.
                await UniTask.DelayFrame(1);
            }

            // Checks again after the wait, because the name may have changed during it.
            if (gen != selectionGeneration) return;

            // On timeout, the previous output texture and port value stay as they were.
            if (ndiReceiver!.texture == null)
            {
                Debug.LogWarning("NDI テクスチャ取得タイムアウト");
                return;
            }

            // The output size follows the incoming stream: for example, a 1920x1080 source yields
            // a 1920x1080 ARGB32 texture with no depth buffer.
            int width = ndiReceiver.texture!.width;
            int height = ndiReceiver.texture.height;

            Debug.Log($"NDI 解像度検出: {width}x{height}");

            // 既存のRTがあれば破棄
            if (outputRT != null)
            {
                // The old texture is released and destroyed before it is replaced, so switching
                // sources does not pile up GPU textures.
                outputRT.Release();
                UnityEngine.Object.Destroy(outputRT);
            }

            // NDI解像度と同じRTを作成
            outputRT = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputRT.Create();

            // Klak.Ndi.NdiReceiverのtargetTextureに設定
            ndiReceiver.targetTexture = outputRT;

            // 出力ポートに設定
            renderTextureOutput.OnNext(outputRT);
            isInitialized = true;

            Debug.Log($"NDI Output RenderTexture 作成完了: {width}x{height}");
        }

        private void PublishBlackOutput()
        {
            // Reuses whatever texture already exists, at its current size; a 16x16 texture is
            // created only when none has been allocated yet.
            if (outputRT == null)
            {
                outputRT = new RenderTexture(16, 16, 0, RenderTextureFormat.ARGB32);
                outputRT.Create();
            }

            // Fills the texture with black and publishes it, so downstream nodes get a frame even
            // when no source is selected.
            Graphics.Blit(Texture2D.blackTexture, outputRT);
            renderTextureOutput.OnNext(outputRT);
        }

        /// <summary>
        /// カスタムUIの初期化（継承用）
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // ソース選択ドロップダウン
            var choices = BuildDropdownChoices(currentNDIName.Value, sourceNames.Value);
            // Starts at index 0 and is then overwritten with the current selection on the next
            // line.
            sourceDropdown = new DropdownField("Source", choices, 0);
            SourceDropdownChoices.ConfigureNoneDisplay(sourceDropdown, displayLabel: "None");
            sourceDropdown.SetValueWithoutNotify(
                string.IsNullOrEmpty(currentNDIName.Value) ? NoneLabel : currentNDIName.Value);
            sourceDropdown.RegisterValueChangedCallback(evt =>
            {
                if (disableCallback) return;
                // The selection is converted by FromSelection and then takes the same path as any
                // other name change.
                currentNDIName.Value = SourceDropdownChoices.FromSelection(evt.newValue);
            });
            container.Add(sourceDropdown);
            // Registers the dropdown as the on-node anchor for the source endpoint declared on
            // currentNDIName.
            ControlEndpointAnchors.Register(this, "source", sourceDropdown);

            // プレビュー
            var previewContainer = new VisualElement();
            // 80x45 gives a 16:9 preview box.
            previewContainer.style.width = 80;
            previewContainer.style.height = 45;
            previewContainer.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f);
            previewContainer.style.marginTop = 4;
            previewContainer.style.alignSelf = Align.Center;
            previewContainer.style.borderTopLeftRadius = 2;
            previewContainer.style.borderTopRightRadius = 2;
            previewContainer.style.borderBottomLeftRadius = 2;
            previewContainer.style.borderBottomRightRadius = 2;

            // Every frame the preview background is rebuilt from the receiver's texture; frames
            // without a texture keep the last image shown.
            Observable.EveryUpdate()
                .Where(_ => ndiReceiver != null && ndiReceiver.texture != null)
                .Subscribe(_ =>
                {
                    previewContainer.style.backgroundImage = new StyleBackground(
                        Background.FromRenderTexture(ndiReceiver!.texture!));
                })
                .AddTo(this);

            container.Add(previewContainer);

            // 手動更新ボタン
            var refreshButton = new Button(() =>
            {
                // Emptying the list makes the next 30-frame poll differ from it whenever any
                // sources exist, which forces a fresh list and a dropdown rebuild.
                sourceNames.Value = new List<string>();
            })
            {
                text = "Refresh"
            };
            refreshButton.style.marginTop = 4;
            container.Add(refreshButton);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// 派生クラス固有のモジュールデータを返します。
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast through object throws InvalidCastException if md is not this module's data
            // type.
            ndiReceiverModuleData = (NDIReceiverModuleData)(object)md;
            // Copies the live selection into the returned data, so the saved name matches the UI.
            ndiReceiverModuleData.receiveNDIName = currentNDIName.Value;
            md = ndiReceiverModuleData;
            return md;
        }

        /// <summary>
        /// コントロールUI（ベースノード）を生成して返します。
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();

            var sourceLabel = new Label();
            // The label follows every name change and shows None for an empty name.
            currentNDIName.Subscribe(name =>
            {
                sourceLabel.text = $"NDI: {(string.IsNullOrEmpty(name) ? "None" : name)}";
            }).AddTo(this);
            container.Add(sourceLabel);

            // プレビュー表示
            var previewContainer = new VisualElement();
            // 160x90 gives a larger 16:9 preview for the control UI.
            previewContainer.style.width = 160;
            previewContainer.style.height = 90;
            previewContainer.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f);
            previewContainer.style.marginTop = 4;

            // This is the same per-frame preview update as in InitCustomUI; both subscriptions are
            // disposed with the module.
            Observable.EveryUpdate()
                .Where(_ => ndiReceiver != null && ndiReceiver.texture != null)
                .Subscribe(_ =>
                {
                    previewContainer.style.backgroundImage = new StyleBackground(
                        Background.FromRenderTexture(ndiReceiver!.texture!));
                })
                .AddTo(this);

            container.Add(previewContainer);

            return container;
        }

        /// <summary>
        /// 派生クラス固有の破棄処理。
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (ndiGameObject != null)
            {
                // Destroying the child GameObject removes the NdiReceiver component with it.
                Destroy(ndiGameObject);
            }
            if (outputRT != null)
            {
                // Release frees the GPU memory, and Destroy then removes the texture object
                // itself.
                outputRT.Release();
                UnityEngine.Object.Destroy(outputRT);
            }
        }
    }
}
