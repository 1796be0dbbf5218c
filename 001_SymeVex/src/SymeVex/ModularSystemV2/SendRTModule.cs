using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    // Sends video out on a named wireless channel. The receiver gets the previous frame, so a chain may
    // loop through this channel back into its own source.
    [NodeCategory("Signal", "Send RT", "Sends video to a named wireless channel. Receive RT gets the previous frame, so feedback loops are allowed", 20, nodeName: "SendRT")]
    public class SendRTModule : Module
    {
        [System.Serializable]
        public class SendRTModuleData : PolymorphicModuleData
        {
            public Precision precision;
            public ChannelScope scope;
            public string channel = "";
        }

        // The buffer depth. Half and Float keep values above 1, which lets a feedback loop add light
        // rather than only ever dim back towards black.
        public enum Precision
        {
            Bits8,
            Half,
            Float,
        }

        /// <summary>
        /// Size in pixels used when no source is connected.
        /// </summary>
        const int FallbackSize = 8;

        [SerializeField]
        SendRTModuleData data;

        [InputPort("In", "In", 0)]
        public RenderTextureInput input = new();

        // The source is copied every frame rather than held as a reference, because its producer is free
        // to resize or recreate it.
        readonly RenderTexture[] buffers = new RenderTexture[2];
        /// <summary>
        /// Alternates between the two buffers. Publishing one while writing the other lets a reader
        /// still see last frame's texture.
        /// </summary>
        int writeIndex;
        /// <summary>
        /// This starts true, so an unconnected sender clears to black from its first frame.
        /// </summary>
        bool sourceMissing = true;

        // The fields below bind to these, and GetDerivedModuleData copies them into the save data, so
        // they must be per-node members.
        public readonly ReactiveProperty<string> currentChannel = new("");
        public readonly ReactiveProperty<Precision> currentPrecision = new(Precision.Bits8);
        public readonly ReactiveProperty<ChannelScope> currentScope = new(ChannelScope.Group);

        string activeKey = "";
        readonly FeedbackScope scopeResolver = new();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new SendRTModuleData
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
            SendRTModuleData loaded;
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out loaded))
            {
                return false;
            }

            this.data = loaded;
            Apply(this.data);
            moduleData = this.data;
            return true;
        }

        void Apply(SendRTModuleData value)
        {
            currentChannel.Value = (value.channel ?? "").Trim();

            // An unknown saved precision falls back to 8-bit.
            currentPrecision.Value = System.Enum.IsDefined(typeof(Precision), value.precision)
                ? value.precision
                : Precision.Bits8;

            currentScope.Value = System.Enum.IsDefined(typeof(ChannelScope), value.scope)
                ? value.scope
                : default(ChannelScope);
        }

        RenderTextureFormat BufferFormat
        {
            get
            {
                switch (currentPrecision.Value)
                {
                    case Precision.Float: return RenderTextureFormat.ARGBFloat;
                    case Precision.Half: return RenderTextureFormat.ARGBHalf;
                    default: return RenderTextureFormat.ARGB32;
                }
            }
        }

        protected override void SetupEvent()
        {
            // Only records that the source went away; the next LateUpdate clears the buffer.
            input.OnDisconnect
                .Subscribe(_ => sourceMissing = true)
                .AddTo(this);
        }

        // Late, so by now every producer in the scene has run and the texture read is this frame's.
        void LateUpdate()
        {
            string key = scopeResolver.ResolveKey(this, currentScope.Value, currentChannel.Value);

            if (key != activeKey)
            {
                if (!string.IsNullOrEmpty(activeKey))
                {
                    FeedbackBus.ReleaseTexture(activeKey, this);
                }

                activeKey = key;

                if (!string.IsNullOrEmpty(activeKey))
                {
                    FeedbackBus.ClaimTexture(activeKey, this);
                }
            }

            if (string.IsNullOrEmpty(activeKey))
            {
                return;
            }

            RenderTexture source = input.Value;

            // The size is taken from the source each frame rather than fixed, so the send tracks a
            // changing resolution instead of stretching it; nothing connected falls back to a small
            // fixed size.
            int width = source != null ? source.width : FallbackSize;
            int height = source != null ? source.height : FallbackSize;

            EnsureBuffers(width, height);

            // The buffer flips before writing, so the texture published last frame is left
            // untouched this frame.
            writeIndex ^= 1;
            RenderTexture target = buffers[writeIndex];

            if (source != null)
            {
                Graphics.Blit(source, target);
                sourceMissing = false;
            }
            else if (sourceMissing)
            {
                // Black rather than leaving whatever the buffer held: a feedback loop with no source
                // would otherwise recycle its own last frame forever.
                ClearToBlack(target);
            }

            FeedbackBus.PublishTexture(activeKey, this, target);
        }

        void EnsureBuffers(int width, int height)
        {
            RenderTextureFormat format = BufferFormat;

            // The buffers are rebuilt only when the size or format changes. A rebuild discards the
            // feedback history and starts from black.
            if (buffers[0] != null && buffers[0].width == width && buffers[0].height == height && buffers[0].format == format)
            {
                return;
            }

            // Both buffers are rebuilt together, so they always share one size and format.
            ReleaseBuffers();

            for (int i = 0; i < buffers.Length; i++)
            {
                RenderTexture rt = new(width, height, 0, format);
                rt.filterMode = FilterMode.Bilinear;
                rt.wrapMode = TextureWrapMode.Clamp;
                rt.name = string.Format("SendRT {0}", i);
                buffers[i] = rt;
                buffers[i].Create();
                // New textures are cleared, since their initial contents are undefined.
                ClearToBlack(buffers[i]);
            }
        }

        static void ClearToBlack(RenderTexture texture)
        {
            // The previous active target is restored afterwards, so other rendering in the frame
            // is unaffected.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = texture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        void ReleaseBuffers()
        {
            for (int i = 0; i < buffers.Length; i++)
            {
                if (buffers[i] == null)
                {
                    continue;
                }

                // Release frees the GPU memory, and Destroy frees the texture object itself.
                buffers[i].Release();
                Destroy(buffers[i]);
                buffers[i] = null;
            }
        }

        public override void InitCustomUI()
        {
            VisualElement content = new();
            content.Add(new Label("Channel"));
            content.Add(ModuleUIHelper.CreateStringField(currentChannel, this));
            content.Add(ModuleUIHelper.CreateEnumDropdown(currentScope, this));
            content.Add(ModuleUIHelper.CreateEnumDropdown(currentPrecision, this));
            GeneratedNode.AddContent(content);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (SendRTModuleData)md;
            data.channel = currentChannel.Value;
            data.precision = currentPrecision.Value;
            data.scope = currentScope.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            if (!string.IsNullOrEmpty(activeKey))
            {
                FeedbackBus.ReleaseTexture(activeKey, this);
            }

            // The channel is released before the buffers are destroyed.
            ReleaseBuffers();
            input.Dispose();
        }
    }
}
