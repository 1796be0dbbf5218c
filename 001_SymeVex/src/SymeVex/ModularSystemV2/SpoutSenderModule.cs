/*
 * Sends the texture arriving on the module's input port to other applications under a user-chosen
 * name. It uses a Spout sender on Windows and a Syphon server on macOS. SetupEvent creates the
 * sender, then keeps its name and source texture in step with currentSendName and the input port.
 * On macOS, LateUpdate reassigns the source texture whenever its size changes. The name fields in
 * both UIs write to currentSendName, and saving reads the name back from the live sender.
 */
using System;
using Klak.Spout;
using Klak.Syphon;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Output", "SpoutSender", "SpoutSender", 0, "SpoutSender", false, "SyphonSender")]
    public class SpoutSenderModule : Module
    {
        [Serializable]
        public class SpoutSenderModuleData : PolymorphicModuleData
        {
            public string sendSpoutName = "OutputName";
        }
        
        [SerializeField] private SpoutSenderModuleData spoutSenderModuleData;
        [InputPort("In", "RenderTexture Input")] public RenderTextureInput renderTextureInput = new();
        /// <summary>
        /// Empty values are ignored by the sender subscription, so clearing the text field keeps
        /// the last name in effect while the labels show the empty text.
        /// </summary>
        public ReactiveProperty<string> currentSendName = new("OutputName");
        
        private SpoutSender spoutSender;
        private SyphonServer syphonServer;
        private GameObject senderGameObject;

        // ソースのサイズが変わったら SourceTexture を再セットするため、最後のサイズを保持する
        private Vector2Int syphonSourceSize;

        /// <summary>
        /// Null on any platform other than macOS, and before SetupEvent has run.
        /// </summary>
        internal SyphonServer SyphonServerForCertification => syphonServer;

        private bool IsWindows => Application.platform == RuntimePlatform.WindowsPlayer || 
                                   Application.platform == RuntimePlatform.WindowsEditor;
        private bool IsMac => Application.platform == RuntimePlatform.OSXPlayer || 
                               Application.platform == RuntimePlatform.OSXEditor;

        /// <summary>
        /// Mirrors the default name into currentSendName, so InitializeSender registers under that
        /// name.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            spoutSenderModuleData = new SpoutSenderModuleData();
            spoutSenderModuleData.moduleType = ModuleType.Normal;
            spoutSenderModuleData.moduleID = id;
            spoutSenderModuleData.sendSpoutName = "OutputName";
            currentSendName.Value = spoutSenderModuleData.sendSpoutName;
            return spoutSenderModuleData;
        }

        /// <summary>
        /// A null stored name falls back to the default; on a failed cast, nothing is changed.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<SpoutSenderModuleData>(baseData, rawJson, out var decoded))
            {
                spoutSenderModuleData = decoded;
                currentSendName.Value = spoutSenderModuleData.sendSpoutName ?? "OutputName";
                moduleData = spoutSenderModuleData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The sender must exist before subscribing, because the name subscription emits the
        /// current value at once and applies it immediately.
        /// </summary>
        protected override void SetupEvent()
        {
            InitializeSender();
            
            currentSendName.Subscribe(name => 
            {
                if (string.IsNullOrEmpty(name)) return;
                
                if (IsWindows && spoutSender != null)
                {
                    spoutSender.spoutName = name;
                }
                else if (IsMac && syphonServer != null)
                {
                    syphonServer.ServerName = name;
                }
            }).AddTo(this);

            renderTextureInput.OnRenderTextureChanged.Subscribe(rt =>
            {
                // A null notification leaves the previously assigned source texture in place.
                if (rt == null) return;
                
                if (IsWindows && spoutSender != null)
                {
                    spoutSender.sourceTexture = rt;
                }
                else if (IsMac && syphonServer != null)
                {
                    syphonServer.SourceTexture = rt;
                    // Recording the size here stops LateUpdate from reassigning the same texture
                    // on the next frame.
                    syphonSourceSize = new Vector2Int(rt.width, rt.height);
                }
            }).AddTo(this);
            
            currentSendName.SetValueAndForceNotify(spoutSenderModuleData.sendSpoutName ?? "OutputName");
        }

        /// <summary>
        /// Acts only when a Syphon server exists. A texture resized in place keeps the same
        /// reference, so this compares the width and height with the last recorded size instead.
        /// Example: 1280x720 becoming 1920x1080 differs, so the new size is stored and the texture
        /// is assigned again.
        /// </summary>
        private void LateUpdate()
        {
            if (syphonServer == null) return;
            var src = syphonServer.SourceTexture;
            if (src == null) return;
            var sz = new Vector2Int(src.width, src.height);
            if (sz == syphonSourceSize) return;
            syphonSourceSize = sz;
            syphonServer.SourceTexture = src;
        }

        /// <summary>
        /// Texture capture makes the sender transmit the assigned source texture. The initial name
        /// comes from currentSendName, which data init or load has already set.
        /// </summary>
        private void InitializeSender()
        {
            senderGameObject = new GameObject("SpoutSyphonSender");
            senderGameObject.transform.SetParent(transform);

            if (IsWindows)
            {
                spoutSender = senderGameObject.AddComponent<SpoutSender>();
                var resources = Resources.Load<SpoutResources>("SpoutResources");
                spoutSender.SetResources(resources);
                spoutSender.captureMethod = Klak.Spout.CaptureMethod.Texture;
                spoutSender.spoutName = currentSendName.Value;
                Debug.Log($"SpoutSender 初期化完了: {currentSendName.Value}");
            }
            else if (IsMac)
            {
                syphonServer = senderGameObject.AddComponent<SyphonServer>();
                var resources = Resources.Load<SyphonResources>("SyphonResources");
                syphonServer.Resources = resources;
                syphonServer.CaptureMethod = Klak.Syphon.CaptureMethod.Texture;
                syphonServer.ServerName = currentSendName.Value;
                Debug.Log($"SyphonServer 初期化完了: {currentSendName.Value}");
            }
        }

        /// <summary>
        /// Every edit in the name field goes straight to currentSendName, so the sender is renamed
        /// on each keystroke. The echo back into the field uses SetValueWithoutNotify, so it does
        /// not loop.
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new UnityEngine.UIElements.VisualElement();
            container.style.flexDirection = UnityEngine.UIElements.FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");
            
            var platformLabel = new UnityEngine.UIElements.Label(IsWindows ? "Spout (Windows)" : IsMac ? "Syphon (macOS)" : "Unsupported");
            platformLabel.style.fontSize = 10;
            platformLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            container.Add(platformLabel);
            
            var nameField = new UnityEngine.UIElements.TextField("Name");
            nameField.value = currentSendName.Value;
            nameField.RegisterValueChangedCallback(evt =>
            {
                currentSendName.Value = evt.newValue;
            });
            currentSendName.Subscribe(name => {
                nameField.SetValueWithoutNotify(name);
            }).AddTo(this);
            container.Add(nameField);
            
            var statusLabel = new UnityEngine.UIElements.Label();
            statusLabel.style.marginTop = 4;
            statusLabel.style.fontSize = 10;
            currentSendName.Subscribe(name => {
                statusLabel.text = $"Sending: {name}";
                statusLabel.style.color = new Color(0.4f, 0.8f, 0.4f);
            }).AddTo(this);
            container.Add(statusLabel);
            
            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Reads the name from the live sender, so an empty edit the sender ignored is not saved.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            spoutSenderModuleData = (SpoutSenderModuleData)md;
            
            if (IsWindows && spoutSender != null)
            {
                spoutSenderModuleData.sendSpoutName = spoutSender.spoutName;
            }
            else if (IsMac && syphonServer != null)
            {
                spoutSenderModuleData.sendSpoutName = syphonServer.ServerName;
            }
            
            return md = spoutSenderModuleData;
        }

        /// <summary>
        /// Its name field shares currentSendName with the node UI, so editing either one updates
        /// both.
        /// </summary>
        public override UnityEngine.UIElements.VisualElement CreateControlUI()
        {
            var container = new UnityEngine.UIElements.VisualElement();
            
            var nameLabel = new UnityEngine.UIElements.Label();
            currentSendName.Subscribe(name => {
                nameLabel.text = $"Output: {name}";
            }).AddTo(this);
            container.Add(nameLabel);
            
            var nameField = new UnityEngine.UIElements.TextField("Name");
            nameField.value = currentSendName.Value;
            nameField.RegisterValueChangedCallback(evt =>
            {
                currentSendName.Value = evt.newValue;
            });
            currentSendName.Subscribe(name => {
                nameField.SetValueWithoutNotify(name);
            }).AddTo(this);
            container.Add(nameField);

            return container;
        }

        /// <summary>
        /// Destroying the child object removes the sender component; the input textures are not
        /// touched.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (senderGameObject != null)
            {
                Destroy(senderGameObject);
            }
        }
    }
}
