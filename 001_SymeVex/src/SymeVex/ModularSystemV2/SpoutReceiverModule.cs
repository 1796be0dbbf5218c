/*
 * Receives a texture shared by another application and publishes it on the module's RenderTexture
 * output port. It uses a Spout receiver on Windows and a Syphon client on macOS, and creates
 * neither on any other platform. SetupEvent builds the receiver, routes every change of
 * currentSourceName into OnChangeSource, and polls the list of available sources. Each source
 * change bumps selectionGeneration and starts an async wait for the texture; at each step the wait
 * compares the generation it captured with the current one, so only the newest selection
 * publishes. Both UIs follow currentSourceName and show a preview once isInitialized is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Klak.Spout;
using Klak.Syphon;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Source", "SpoutReceiver", "SpoutReceiver", 0, "SpoutReceiver", false, "SyphonReceiver")]
    public class SpoutReceiverModule : Module
    {
        [Serializable]
        public class SpoutReceiverModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Persisted source name, where empty means no source; it is read back from the live
            /// receiver when saving and replayed into currentSourceName on load and in SetupEvent.
            /// </summary>
            public string receiveSpoutName;
        }

        [SerializeField] private SpoutReceiverModuleData spoutReceiverModuleData;
        /// <summary>
        /// On Windows this carries the Spout receiver's own receivedTexture object, on macOS the
        /// module-owned outputRT, and with no source a small black texture.
        /// </summary>
        [OutputPort("Out", "RenderTexture Output")] public RenderTextureOutput renderTextureOutput = new();
        [Endpoint("source", "Source", direction: PortDirection.Output, Options = "SourceOptions")]
        public ReactiveProperty<string> currentSourceName = new("");
        /// <summary>
        /// Holds the last list seen by UpdateSourceList; it is replaced rather than edited, so the
        /// SequenceEqual check there can detect any change.
        /// </summary>
        public ReactiveProperty<List<string>> sourceNames = new(new List<string>());

        private SpoutReceiver spoutReceiver;
        private SyphonClient syphonClient;
        private GameObject receiverGameObject;
        /// <summary>
        /// Owned by this module and freed in OnModuleDestroy; it is created lazily by whichever of
        /// PublishBlackOutput or SetupSyphonRenderTexture runs first.
        /// </summary>
        private RenderTexture outputRT;

        /// <summary>
        /// Example: pick source A (generation 1), then source B within five frames (generation 2);
        /// A's pending task sees 1 != 2 after its delay and returns without publishing.
        /// </summary>
        private int selectionGeneration;
        /// <summary>
        /// Set only while UpdateDropdownOptions rewrites the dropdown, so the dropdown callback and
        /// OnChangeSource ignore anything raised during that rewrite.
        /// </summary>
        private bool disableCallback;
        /// <summary>
        /// Gates the per-frame preview updates; it is set once a texture has been published and
        /// cleared only in InitializeReceiver.
        /// </summary>
        private bool isInitialized;
        private DropdownField sourceDropdown;

        private bool IsWindows => Application.platform == RuntimePlatform.WindowsPlayer || 
                                   Application.platform == RuntimePlatform.WindowsEditor;
        private bool IsMac => Application.platform == RuntimePlatform.OSXPlayer || 
                               Application.platform == RuntimePlatform.OSXEditor;

        /// <summary>
        /// A new module starts with an empty source name, so nothing connects until a source is
        /// chosen.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            spoutReceiverModuleData = new SpoutReceiverModuleData();
            spoutReceiverModuleData.moduleType = ModuleType.Normal;
            spoutReceiverModuleData.moduleID = id;
            spoutReceiverModuleData.receiveSpoutName = "";
            return spoutReceiverModuleData;
        }

        /// <summary>
        /// On a successful cast, the decoded data becomes both the typed and the base module data,
        /// and its name is pushed into currentSourceName with null turned into empty; on failure
        /// nothing is changed.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<SpoutReceiverModuleData>(baseData, rawJson, out var decoded))
            {
                spoutReceiverModuleData = decoded;
                currentSourceName.Value = spoutReceiverModuleData.receiveSpoutName ?? "";
                moduleData = spoutReceiverModuleData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The receiver must exist before the subscription, because subscribing to a
        /// ReactiveProperty emits its current value at once; with an empty name, that first call
        /// publishes the black texture immediately.
        /// </summary>
        protected override void SetupEvent()
        {
            InitializeReceiver();
            
            currentSourceName.Subscribe(name => OnChangeSource(name)).AddTo(this);
            
            // Polling runs only when frameCount is a multiple of 30 (frames 30, 60, 90 …), which
            // at 60 fps is twice a second.
            Observable.EveryUpdate()
                .Where(_ => Time.frameCount % 30 == 0)
                .Subscribe(_ => UpdateSourceList())
                .AddTo(this);

            // The subscription above has already delivered this same value, so this second call
            // bumps the generation again: the first pending setup abandons itself after its delay,
            // and only this one publishes.
            if (!string.IsNullOrEmpty(spoutReceiverModuleData.receiveSpoutName))
            {
                currentSourceName.SetValueAndForceNotify(spoutReceiverModuleData.receiveSpoutName);
            }
        }

        /// <summary>
        /// The receiver lives on a child object under this module, so it can be destroyed on its
        /// own in OnModuleDestroy. On unsupported platforms only the empty object is created, and
        /// every platform branch elsewhere is skipped.
        /// </summary>
        private void InitializeReceiver()
        {
            receiverGameObject = new GameObject("SpoutSyphonReceiver");
            receiverGameObject.transform.SetParent(transform);

            if (IsWindows)
            {
                spoutReceiver = receiverGameObject.AddComponent<SpoutReceiver>();
                var resources = Resources.Load<SpoutResources>("SpoutResources");
                spoutReceiver.SetResources(resources);
                Debug.Log("SpoutReceiver 初期化完了");
            }
            else if (IsMac)
            {
                syphonClient = receiverGameObject.AddComponent<SyphonClient>();
                Debug.Log("SyphonClient 初期化完了");
            }

            isInitialized = false;
        }

        /// <summary>
        /// Queries the platform's directory of sources and drops the module's own output name. Only
        /// when the content or order differs from the stored list does it replace sourceNames and
        /// rebuild the dropdown. Unsupported platforms return without touching anything.
        /// </summary>
        private void UpdateSourceList()
        {
            List<string> names;
            if (IsWindows)
            {
                names = SpoutManager.GetSourceNames().ToList();
            }
            else if (IsMac)
            {
                names = SyphonServerDirectory.ServerNames.ToList();
            }
            else
            {
                return;
            }
            // 自分が発信したサーバ名は入力候補から除外（循環防止）
            names.Remove("SymeVexMain");

            if (!sourceNames.Value.SequenceEqual(names))
            {
                sourceNames.Value = names;
                UpdateDropdownOptions();
            }
        }

        /// <summary>
        /// Looked up by name through the Options setting of the source endpoint attribute above.
        /// </summary>
        private List<ControlOption> SourceOptions =>
            SourceDropdownChoices.BuildOptions(currentSourceName.Value, sourceNames.Value);

        /// <summary>
        /// Does nothing until InitCustomUI has created the dropdown.
        /// </summary>
        private void UpdateDropdownOptions()
        {
            if (sourceDropdown == null) return;

            disableCallback = true;
            sourceDropdown.choices = SourceDropdownChoices.Build(currentSourceName.Value, sourceNames.Value);
            sourceDropdown.SetValueWithoutNotify(SourceDropdownChoices.DisplayValue(currentSourceName.Value));
            disableCallback = false;
        }

        /// <summary>
        /// While disableCallback is set, the change is dropped entirely and the receiver keeps its
        /// previous name. For an empty or null name, the receiver is cleared and black is
        /// published; otherwise the name is applied and the texture setup starts without being
        /// awaited.
        /// </summary>
        private void OnChangeSource(string sourceName)
        {
            if (disableCallback) return;

            // Incremented before the empty check, so clearing the source also makes any pending
            // setup abandon itself.
            var gen = ++selectionGeneration;

            if (sourceName == null || sourceName == "")
            {
                if (IsWindows && spoutReceiver != null)
                {
                    spoutReceiver.sourceName = "";
                }
                else if (IsMac && syphonClient != null)
                {
                    syphonClient.ServerName = "";
                }
                PublishBlackOutput();
                return;
            }

            if (IsWindows && spoutReceiver != null)
            {
                spoutReceiver.sourceName = sourceName;
            }
            else if (IsMac && syphonClient != null)
            {
                syphonClient.ServerName = sourceName;
            }

            SetRenderTexture(gen).Forget();
        }

        /// <summary>
        /// Allocates the 16x16 texture only once, then on every call blits black into it and
        /// republishes the same object.
        /// </summary>
        private void PublishBlackOutput()
        {
            if (outputRT == null)
            {
                outputRT = new RenderTexture(16, 16, 0);
                outputRT.Create();
            }
            Graphics.Blit(Texture2D.blackTexture, outputRT);
            renderTextureOutput.OnNext(outputRT);
        }

        /// <summary>
        /// Waits five Update frames, rechecks the generation, then hands off to the setup for the
        /// current platform.
        /// </summary>
        private async UniTaskVoid SetRenderTexture(int gen)
        {
            // サーバー側でテクスチャが生成されるまで待機
            await UniTask.DelayFrame(5, PlayerLoopTiming.Update);

            if (gen != selectionGeneration) return;

            if (IsWindows)
            {
                await SetupSpoutRenderTexture(gen);
            }
            else if (IsMac)
            {
                await SetupSyphonRenderTexture(gen);
            }
        }

        /// <summary>
        /// Polls once per frame for up to 300 frames. On timeout it logs a warning and returns
        /// without publishing, so the output keeps whatever it last carried. On success it
        /// publishes the receiver's own texture object.
        /// </summary>
        private async UniTask SetupSpoutRenderTexture(int gen)
        {
            const int maxWait = 300;
            int waitCount = 0;
            while (spoutReceiver.receivedTexture == null && waitCount < maxWait)
            {
                await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                waitCount++;
            }

            if (spoutReceiver.receivedTexture == null)
            {
                Debug.LogWarning("Spout テクスチャ取得タイムアウト");
                return;
            }

            if (gen != selectionGeneration) return;

            var rt = spoutReceiver.receivedTexture;
            Debug.Log($"Spout 解像度検出: {rt.width}x{rt.height}");
            renderTextureOutput.OnNext(rt);
            isInitialized = true;
        }

        /// <summary>
        /// Publishes one stable object, outputRT, as the client's target. It is first allocated at
        /// 1x1 if missing, then resized to the incoming texture once that appears. Example: a
        /// 1920x1080 source resizes outputRT from 1x1 to 1920x1080.
        /// </summary>
        private async UniTask SetupSyphonRenderTexture(int gen)
        {
            // SyphonClient用のRenderTextureを準備（1x1で初期化）
            if (outputRT == null)
            {
                outputRT = new RenderTexture(1, 1, 0);
                outputRT.Create();
                syphonClient.TargetTexture = outputRT;
            }

            // Syphonテクスチャが生成されるまで待機
            const int maxWait = 500;
            int waitCount = 0;
            // Waits up to 500 frames; after a timeout, nothing is published.
            while (syphonClient.Texture == null && waitCount < maxWait)
            {
                await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                waitCount++;
            }

            if (syphonClient.Texture == null)
            {
                Debug.LogWarning("Syphon テクスチャ取得タイムアウト");
                return;
            }

            if (gen != selectionGeneration) return;

            // Syphonテクスチャの解像度を取得してRenderTextureを再作成
            var syphonTexture = syphonClient.Texture;
            Debug.Log($"Syphon 解像度検出: {syphonTexture.width}x{syphonTexture.height}");

            // A created RenderTexture cannot change its dimensions, so it is released, resized,
            // recreated and assigned to the client again.
            outputRT.Release();
            outputRT.width = syphonTexture.width;
            outputRT.height = syphonTexture.height;
            outputRT.Create();
            syphonClient.TargetTexture = outputRT;

            // 解像度が確定したRenderTextureを配信（1回だけ）
            renderTextureOutput.OnNext(outputRT);
            isInitialized = true;
        }

        /// <summary>
        /// The dropdown writes the mapped selection back to currentSourceName, and the
        /// subscriptions keep the dropdown and the status label in step with it. The initial index
        /// 0 is replaced at once by the displayed value of the current name.
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");
            
            // プラットフォーム表示
            var platformLabel = new Label(IsWindows ? "Spout (Windows)" : IsMac ? "Syphon (macOS)" : "Unsupported");
            platformLabel.style.fontSize = 10;
            platformLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            container.Add(platformLabel);

            // ソース選択ドロップダウン
            var choices = SourceDropdownChoices.Build(currentSourceName.Value, sourceNames.Value);
            sourceDropdown = new DropdownField("Source", choices, 0);
            SourceDropdownChoices.ConfigureNoneDisplay(sourceDropdown);
            sourceDropdown.SetValueWithoutNotify(SourceDropdownChoices.DisplayValue(currentSourceName.Value));
            sourceDropdown.RegisterValueChangedCallback(evt =>
            {
                if (disableCallback) return;
                currentSourceName.Value = SourceDropdownChoices.FromSelection(evt.newValue);
            });
            // This subscription fires immediately, which rebuilds the choices once with the
            // current names.
            currentSourceName.Subscribe(_ => UpdateDropdownOptions()).AddTo(this);
            container.Add(sourceDropdown);
            ControlEndpointAnchors.Register(this, "source", sourceDropdown);

            // プレビュー
            var previewContainer = new VisualElement();
            previewContainer.style.width = 80;
            previewContainer.style.height = 45;
            previewContainer.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f);
            previewContainer.style.marginTop = 4;
            previewContainer.style.alignSelf = Align.Center;
            previewContainer.style.borderTopLeftRadius = 2;
            previewContainer.style.borderTopRightRadius = 2;
            previewContainer.style.borderBottomLeftRadius = 2;
            previewContainer.style.borderBottomRightRadius = 2;
            
            // Reassigns the preview every frame after initialization, so a replaced Spout texture
            // or a resized Syphon target shows up without any extra event.
            Observable.EveryUpdate()
                .Where(_ => isInitialized)
                .Subscribe(_ => {
                    RenderTexture rt = null;
                    if (IsWindows && spoutReceiver?.receivedTexture != null)
                    {
                        rt = spoutReceiver.receivedTexture;
                    }
                    else if (IsMac && outputRT != null)
                    {
                        rt = outputRT;
                    }
                    if (rt != null)
                    {
                        previewContainer.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
                    }
                })
                .AddTo(this);
            
            container.Add(previewContainer);
            
            // ステータスラベル
            var statusLabel = new Label();
            statusLabel.style.marginTop = 4;
            statusLabel.style.fontSize = 10;
            currentSourceName.Subscribe(name => {
                if (string.IsNullOrEmpty(name))
                {
                    statusLabel.text = "Status: Not Connected";
                    statusLabel.style.color = new Color(0.8f, 0.4f, 0.4f);
                }
                else
                {
                    statusLabel.text = $"Status: {name}";
                    statusLabel.style.color = new Color(0.4f, 0.8f, 0.4f);
                }
            }).AddTo(this);
            container.Add(statusLabel);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// The name saved is the one the live receiver is set to, not currentSourceName; on
        /// unsupported platforms the stored name is kept as it was.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            spoutReceiverModuleData = (SpoutReceiverModuleData)md;
            
            if (IsWindows && spoutReceiver != null)
            {
                spoutReceiverModuleData.receiveSpoutName = spoutReceiver.sourceName;
            }
            else if (IsMac && syphonClient != null)
            {
                spoutReceiverModuleData.receiveSpoutName = syphonClient.ServerName;
            }
            
            return md = spoutReceiverModuleData;
        }

        /// <summary>
        /// A read-only view, with a name label and a larger 160x90 preview but no dropdown.
        /// </summary>
        public override UnityEngine.UIElements.VisualElement CreateControlUI()
        {
            var container = new VisualElement();
            
            // ソース名表示のみ
            var sourceLabel = new Label();
            currentSourceName.Subscribe(name => {
                sourceLabel.text = $"Source: {(string.IsNullOrEmpty(name) ? "None" : name)}";
            }).AddTo(this);
            container.Add(sourceLabel);
            
            // プレビューのみ
            var previewContainer = new VisualElement();
            previewContainer.style.width = 160;
            previewContainer.style.height = 90;
            previewContainer.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f);
            previewContainer.style.marginTop = 4;
            
            Observable.EveryUpdate()
                .Where(_ => isInitialized)
                .Subscribe(_ => {
                    RenderTexture rt = null;
                    if (IsWindows && spoutReceiver?.receivedTexture != null)
                    {
                        rt = spoutReceiver.receivedTexture;
                    }
                    else if (IsMac && outputRT != null)
                    {
                        rt = outputRT;
                    }
                    if (rt != null)
                    {
                        previewContainer.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
                    }
                })
                .AddTo(this);
            
            container.Add(previewContainer);

            return container;
        }

        /// <summary>
        /// Destroying the child object also removes the receiver component; outputRT is released
        /// before it is destroyed.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (receiverGameObject != null)
            {
                Destroy(receiverGameObject);
            }
            if (outputRT != null)
            {
                outputRT.Release();
                Destroy(outputRT);
            }
        }
    }
}
