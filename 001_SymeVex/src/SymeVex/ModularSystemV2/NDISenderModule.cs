/*
 * Sends the RenderTexture that arrives on the input port as an NDI stream under a name the user
 * can edit. SetupEvent creates an NdiSender on a child GameObject, keeps its ndiName in step with
 * currentSendNDIName, and points its sourceTexture at each new non-null texture from the input.
 * The name fields in both UIs write to currentSendNDIName and are refreshed from it, and
 * GetDerivedModuleData copies the name back into the data. SetupEvent dereferences
 * ndiSenderModuleData, so initialized or loaded data must exist before it runs.
 */
#nullable enable
using System;
using Klak.Ndi;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Output", "NDISender", "NDISender", 0, "NDISender")]
    public class NDISenderModule : Module
    {
        [SerializeField]
        private NDISenderModuleData? ndiSenderModuleData;

        [Serializable]
        public class NDISenderModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Default NDI name used when nothing else has been loaded or typed.
            /// </summary>
            public string sendNDIName = "OutputName";
        }

        private NdiSender? ndiSender;
        private GameObject? ndiGameObject;

        [InputPort("In", "RenderTexture Input")]
        public RenderTextureInput renderTextureInput = new RenderTextureInput();

        /// <summary>
        /// Shared name for the sender, both text fields, the status label and the saved data.
        /// </summary>
        public ReactiveProperty<string> currentSendNDIName = new ReactiveProperty<string>("OutputName");

        /// <summary>
        /// モジュール初期化時の処理
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            ndiSenderModuleData = new NDISenderModuleData();
            ndiSenderModuleData.moduleType = ModuleType.Normal;
            ndiSenderModuleData.moduleID = id;
            ndiSenderModuleData.sendNDIName = "OutputName";
            currentSendNDIName.Value = ndiSenderModuleData.sendNDIName;
            return ndiSenderModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out NDISenderModuleData? data))
            {
                ndiSenderModuleData = data;
                // A null stored name falls back to the default rather than to an empty name, which
                // the sender subscription would ignore.
                currentSendNDIName.Value = ndiSenderModuleData!.sendNDIName ?? "OutputName";
                moduleData = ndiSenderModuleData;
                return true;
            }

            return false;
        }

        /// <summary>
        /// イベントの設定
        /// </summary>
        protected override void SetupEvent()
        {
            // NDIソースを初期化
            InitializeNDISender();

            // NDI名変更時の処理
            currentSendNDIName.Subscribe(name =>
            {
                // Empty names are not passed on, so clearing the text field keeps the stream under
                // its previous name.
                if (ndiSender != null && !string.IsNullOrEmpty(name))
                {
                    ndiSender.ndiName = name;
                }
            }).AddTo(this);

            // RenderTextureが変更されたら自動でNDIに接続
            renderTextureInput.OnRenderTextureChanged.Subscribe(rt =>
            {
                // Capture settings are reapplied with each texture; a null texture is ignored, and
                // the sender keeps its previous source.
                if (ndiSender != null && rt != null)
                {
                    ndiSender.keepAlpha = true;
                    ndiSender.captureMethod = CaptureMethod.Texture;
                    ndiSender.sourceTexture = rt;
                }
            }).AddTo(this);

            // Forces one notification even when the value is unchanged, which pushes the saved
            // name to the sender after the subscriptions are in place.
            currentSendNDIName.SetValueAndForceNotify(ndiSenderModuleData!.sendNDIName ?? "OutputName");
        }

        private void InitializeNDISender()
        {
            ndiGameObject = new GameObject("NdiSender");
            ndiGameObject.transform.SetParent(transform);
            ndiSender = ndiGameObject.AddComponent<NdiSender>();

            // NdiResources をセットする必要がある
            var resources = Resources.Load<NdiResources>("NdiResources");
            // Without NdiResources the sender is still created, and only an error is logged.
            if (resources != null)
            {
                ndiSender.SetResources(resources);
            }
            else
            {
                Debug.LogError("NdiResources not found in Resources folder. Copy from Packages/jp.keijiro.klak.ndi/Runtime/Resource/");
            }

            // The initial name comes from the property, which TryLoadModuleData may already have
            // set.
            ndiSender.ndiName = currentSendNDIName.Value;
            ndiSender.keepAlpha = true;
            ndiSender.captureMethod = CaptureMethod.Texture;

            Debug.Log($"NdiSender ����������: {currentSendNDIName.Value}");
        }

        /// <summary>
        /// カスタムUIの初期化（継承用）
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // NDI名入力
            var nameField = new TextField("NDI Name");
            nameField.value = currentSendNDIName.Value;
            // Each edit updates the property, and through it the sender's name.
            nameField.RegisterValueChangedCallback(evt =>
            {
                currentSendNDIName.Value = evt.newValue;
            });
            currentSendNDIName.Subscribe(name =>
            {
                // SetValueWithoutNotify keeps a property change from re-entering the callback
                // above.
                nameField.SetValueWithoutNotify(name);
            }).AddTo(this);
            container.Add(nameField);

            // 状態表示
            var statusLabel = new Label();
            statusLabel.style.marginTop = 4;
            statusLabel.style.fontSize = 10;
            currentSendNDIName.Subscribe(name =>
            {
                // The label depends only on the configured name; its color is fixed.
                statusLabel.text = $"Sending: {name}";
                statusLabel.style.color = new Color(0.4f, 0.8f, 0.4f);
            }).AddTo(this);
            container.Add(statusLabel);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// 派生クラス固有のモジュールデータを返します。
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast through object throws InvalidCastException if md is not this module's data
            // type.
            ndiSenderModuleData = (NDISenderModuleData)(object)md;
            ndiSenderModuleData.sendNDIName = currentSendNDIName.Value;
            md = ndiSenderModuleData;
            return md;
        }

        /// <summary>
        /// コントロールUI（ベースノード）を生成して返します。
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();

            var nameLabel = new Label();
            currentSendNDIName.Subscribe(name =>
            {
                nameLabel.text = $"NDI Output: {name}";
            }).AddTo(this);
            container.Add(nameLabel);

            // A second name field, kept in step with the one in InitCustomUI through the shared
            // property.
            var nameField = new TextField("Name");
            nameField.value = currentSendNDIName.Value;
            nameField.RegisterValueChangedCallback(evt =>
            {
                currentSendNDIName.Value = evt.newValue;
            });
            currentSendNDIName.Subscribe(name =>
            {
                nameField.SetValueWithoutNotify(name);
            }).AddTo(this);
            container.Add(nameField);

            return container;
        }

        /// <summary>
        /// 派生クラス固有の破棄処理。
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (ndiGameObject != null)
            {
                // Destroying the child GameObject removes the NdiSender component with it.
                Destroy(ndiGameObject);
            }
        }
    }
}
