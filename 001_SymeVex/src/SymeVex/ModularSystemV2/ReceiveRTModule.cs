/*
 * Publishes a RenderTexture holding the latest frame of a named texture channel on the
 * FeedbackBus. On each Update the key is resolved from the scope and the channel name, and the
 * output is cleared whenever that key changes. If the bus has a texture, EnsureOutput makes the
 * owned output match its size and format, recreating and republishing it when they differ, and
 * Graphics.Blit copies the frame in. If not, the existing output is kept, or an 8×8 one is made,
 * and it is cleared to black once. ReceiveRTModuleData stores the channel and scope, Apply loads
 * them, and GetDerivedModuleData writes them back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// One-frame-late receiver. Copies the bus texture into its own output RT
    /// from Update, so every receiver has its own copy and downstream chains
    /// read that — not the same shared RT.
    ///
    /// A missing channel shows black instead of going silent, so a starved
    /// channel is visible.
    /// </summary>
    [NodeCategory("Signal", "Receive RT", "Receives video from a Send RT channel, one frame late. A missing channel shows black", 21, "ReceiveRT")]
    public class ReceiveRTModule : Module
    {
        [Serializable]
        public class ReceiveRTModuleData : PolymorphicModuleData
        {
            public ChannelScope scope;
            public string channel = "";
        }

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        [Endpoint("channel", "Channel", Options = nameof(ChannelOptions))]
        public readonly ReactiveProperty<string> currentChannel = new ReactiveProperty<string>("");

        [Endpoint("scope", "Scope")]
        public readonly ReactiveProperty<ChannelScope> currentScope = new ReactiveProperty<ChannelScope>(ChannelScope.Group);

        /// <summary>
        /// The current owned texture. It is null before the first Update and after destroy, and it
        /// is replaced whenever the incoming size or format changes.
        /// </summary>
        public RenderTexture OutputTexture => outputTexture;

        /// <summary>
        /// Side length used when no channel texture has arrived yet, so downstream modules still
        /// receive a texture.
        /// </summary>
        const int FallbackSize = 8;
        const long ChannelListRefreshMs = 1000L;
        readonly FeedbackScope scopeResolver = new FeedbackScope();
        readonly List<string> channelScratch = new List<string>();

        [SerializeField]
        ReceiveRTModuleData data;

        RenderTexture outputTexture;
        /// <summary>
        /// True while the last frame copied a bus texture. This lets the missing-channel path clear
        /// the output once instead of every frame.
        /// </summary>
        bool wasReceiving;
        /// <summary>
        /// Starts null, so the first Update counts as a key change; ClearOutput then does nothing
        /// because no texture exists yet.
        /// </summary>
        string lastKey;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ReceiveRTModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                scope = ChannelScope.Group
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out ReceiveRTModuleData loaded))
                return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        void Apply(ReceiveRTModuleData value)
        {
            currentChannel.Value = (value.channel ?? "").Trim();
            currentScope.Value = System.Enum.IsDefined(typeof(ChannelScope), value.scope)
                ? value.scope : ChannelScope.Group;
        }

        protected override void SetupEvent() { }

        void Update()
        {
            string key = scopeResolver.ResolveKey(this, currentScope.Value, currentChannel.Value);
            if (key != lastKey)
            {
                lastKey = key;
                // Moved to another channel: stop showing the old one.
                ClearOutput();
                wasReceiving = false;
            }

            RenderTexture src = FeedbackBus.GetTexture(key);
            // Example: with no output yet, an 8×8 ARGB32 texture is created; with an existing one,
            // its own size and format are passed, so nothing is reallocated.
            if (src == null)
            {
                // Keep our texture so downstream bindings stay valid, but show
                // black so a starved channel is obvious.
                EnsureOutput(
                    outputTexture != null ? outputTexture.width : FallbackSize,
                    outputTexture != null ? outputTexture.height : FallbackSize,
                    outputTexture != null ? outputTexture.format : RenderTextureFormat.ARGB32);
                // The output is cleared only when receiving stops. A texture that EnsureOutput has
                // just created is already black.
                if (wasReceiving)
                {
                    ClearOutput();
                    wasReceiving = false;
                }
                return;
            }

            // A 1920×1080 source arriving after the 8×8 fallback makes a new texture and sends a
            // fresh OnNext downstream; later frames of the same size reuse that texture.
            EnsureOutput(src.width, src.height, src.format);
            // Copy the bus texture into our own output.
            Graphics.Blit(src, outputTexture);
            wasReceiving = true;
        }

        void EnsureOutput(int width, int height, RenderTextureFormat format)
        {
            // Nothing is reallocated when width, height and format all match.
            if (outputTexture != null
                && outputTexture.width == width
                && outputTexture.height == height
                && outputTexture.format == format)
                return;

            // The old texture is released and destroyed before it is replaced, so consumers must
            // take the new reference from the OnNext below.
            ReleaseOutput();
            // Created with no depth buffer (depth 0), with bilinear filtering and clamped
            // wrapping.
            outputTexture = new RenderTexture(width, height, 0, format)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "ReceiveRT Output"
            };
            outputTexture.Create();
            // Starts black, so nothing uninitialized shows before the first blit.
            ClearOutput();
            // Re-publish the new reference.
            output.OnNext(outputTexture);
        }

        void ClearOutput()
        {
            if (outputTexture == null) return;
            // The active render target is saved and restored around the clear, so it stays as
            // other code set it.
            var prev = RenderTexture.active;
            RenderTexture.active = outputTexture;
            // Clears both depth and color, setting the color to black.
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prev;
        }

        void ReleaseOutput()
        {
            if (outputTexture == null) return;
            // Release frees the GPU resource, and Destroy removes the Unity object.
            outputTexture.Release();
            UnityEngine.Object.Destroy(outputTexture);
            outputTexture = null;
        }

        List<string> ChannelOptions()
        {
            scopeResolver.TryGetProjectGuid(this, out string projectGuid);
            FeedbackBus.CollectTextureChannels(channelScratch, currentScope.Value, projectGuid);
            return channelScratch;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.Add(new Label("Channel"));

            // Typed name is the source of truth; the dropdown fills it in.
            root.Add(ModuleUIHelper.CreateStringField(currentChannel, this));

            var scopeDropdown = ModuleUIHelper.CreateEnumDropdown(currentScope, this);
            root.Add(scopeDropdown);
            ControlEndpointAnchors.Register(this, "scope", scopeDropdown);

            // -1 starts the dropdown with nothing selected; an empty selection is ignored below,
            // so it cannot clear the typed name.
            var dropdown = new DropdownField(new List<string>(ChannelOptions()), -1);
            dropdown.RegisterValueChangedCallback(evt =>
            {
                if (!string.IsNullOrEmpty(evt.newValue))
                    currentChannel.Value = evt.newValue;
            });
            currentChannel
                .Subscribe(name =>
                {
                    // Only names present in the current list are shown in the dropdown; other
                    // typed names leave it unchanged.
                    if (dropdown.choices.Contains(name))
                        dropdown.SetValueWithoutNotify(name);
                })
                .AddTo(this);
            // The texture channel list is rebuilt every second through the element's scheduler.
            dropdown.schedule.Execute(() =>
                dropdown.choices = new List<string>(ChannelOptions())).Every(ChannelListRefreshMs);

            root.Add(dropdown);
            ControlEndpointAnchors.Register(this, "channel", dropdown);
            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (ReceiveRTModuleData)md;
            data.channel = currentChannel.Value;
            data.scope = currentScope.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            // Frees the owned output texture when the module is destroyed.
            ReleaseOutput();
        }
    }
}
