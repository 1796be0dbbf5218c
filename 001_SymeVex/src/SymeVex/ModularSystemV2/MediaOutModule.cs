/*
 * Takes one incoming render texture through the input port and copies it each frame into a
 * persistent buffer that this node allocates and releases itself. Every sixth frame it also
 * shrinks that buffer into a 192×108 preview. SetupEvent must run first, because Update does
 * nothing while the output buffer is null. The media name lives in a reactive property, which the
 * text field edits and which load, refresh and save copy to or from the serialized record.
 * Disconnecting the input turns both textures black, and destroying the module releases them.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Node MediaOut — delivery node for the Media browser. Receives
    /// a render output each frame and blits it to an internal persistent RT
    /// owned by this node, plus a low-res preview.
    ///
    /// Appears in Add Module popup under "Output" category with name "MediaOut".
    /// </summary>
    [NodeCategory("Output", "MediaOut",
        "Publish graph output to MediaBrowser (Node live source)", 10, "MediaOut", false, null)]
    public class MediaOutModule : Module
    {
        // ── Serialized ──
        [Serializable]
        public class MediaOutModuleData : PolymorphicModuleData
        {
            public string mediaName = "Media";
        }
        /// <summary>
        /// Serialized record; it is replaced on init and on load, and reassigned on each save
        /// through GetDerivedModuleData.
        /// </summary>
        [SerializeField] private MediaOutModuleData data;

        // ── Runtime render targets ──
        private const int PreviewWidth  = 192;
        private const int PreviewHeight = 108;
        /// <summary>
        /// With 6, the preview is refreshed when the counter reaches 6, 12, 18 and so on, so about
        /// ten times a second at 60 fps.
        /// </summary>
        private const int PreviewInterval = 6;   // refresh preview every N frames

        private RenderTexture outputBuffer;       // full-resolution
        private RenderTexture previewRT;          // low-res preview
        /// <summary>
        /// Holds only a reference to the upstream texture; this node neither creates nor releases
        /// it.
        /// </summary>
        private RenderTexture inTex;              // last incoming texture
        private int previewFrame;                 // frame counter for preview refresh

        // ── Public API ──
        public RenderTexture OutputTexture => outputBuffer;
        public RenderTexture PreviewTexture => previewRT;
        /// <summary>
        /// Reads the reactive property rather than data, so it includes name edits that have not
        /// yet been saved.
        /// </summary>
        public string MediaName => mediaName.Value;
        public string MediaGuid => moduleData?.guidStr;

        // ── Reactive state ──
        [InputPort("In", "Render Texture")]
        public RenderTextureInput inInput = new RenderTextureInput();
        public ReactiveProperty<string> mediaName = new ReactiveProperty<string>("Media");

        // ─────────────────────────────────────────────
        // Lifecycle
        // ─────────────────────────────────────────────

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new MediaOutModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                mediaName = "Media"
            };
            mediaName.Value = data.mediaName;
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<MediaOutModuleData>(baseData, rawJson, out var casted))
            {
                data = casted;
                // A null or empty stored name falls back to "Media", so a load never leaves the
                // name blank.
                mediaName.Value = string.IsNullOrEmpty(casted.mediaName) ? "Media" : casted.mediaName;
                moduleData = data;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // The buffer is sized once, here, from the global settings; a later change to those
            // settings does not resize it.
            int w = GlobalSettings.Instance.Global_x_width;
            int h = GlobalSettings.Instance.Global_y_height;

            outputBuffer = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();

            previewRT = new RenderTexture(PreviewWidth, PreviewHeight, 0, RenderTextureFormat.ARGB32);
            previewRT.Create();

            // Starting black gives readers a defined image before any input arrives.
            Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            Graphics.Blit(Texture2D.blackTexture, previewRT);

            inInput.Port.MaxConnections = 1;
            inInput.OnRenderTextureChanged
                .Subscribe(rt =>
                {
                    // Only the reference is stored; Update re-reads its current contents on every
                    // frame.
                    inTex = rt;
                })
                .AddTo(this);

            inInput.OnDisconnect
                .Subscribe(_ =>
                {
                    // Clearing inTex stops Update from copying, and the black blits keep the last
                    // frame from staying visible.
                    inTex = null;
                    if (outputBuffer != null) Graphics.Blit(Texture2D.blackTexture, outputBuffer);
                    if (previewRT   != null) Graphics.Blit(Texture2D.blackTexture, previewRT);
                })
                .AddTo(this);

            // Force-notify makes subscribers fire even when the value equals the current one.
            mediaName.SetValueAndForceNotify(data.mediaName);
        }

        // ─────────────────────────────────────────────
        // Per-frame blit
        // ─────────────────────────────────────────────

        private void Update()
        {
            if (outputBuffer == null) return;

            // Copy inbound frame into our internal RT.
            if (inTex != null)
                Graphics.Blit(inTex, outputBuffer);

            // Refresh preview at PreviewInterval cadence to keep GPU cost low.
            if (previewRT != null && (++previewFrame % PreviewInterval) == 0)
                Graphics.Blit(outputBuffer, previewRT);
        }

        // ─────────────────────────────────────────────
        // UI (minimal — media name field)
        // ─────────────────────────────────────────────

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            var label = new Label("Media name");
            label.style.fontSize = 11;
            container.Add(label);

            var field = new TextField { value = mediaName.Value };
            field.RegisterValueChangedCallback(evt =>
            {
                // Edits change only the property; data.mediaName is updated when
                // GetDerivedModuleData runs.
                mediaName.Value = evt.newValue;
            });

            // ReactiveProperty emits on subscribe, so the field is set at once; writing without
            // notify keeps the field's change callback from firing again.
            mediaName.Subscribe(v => field.SetValueWithoutNotify(v)).AddTo(this);

            container.Add(field);
            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            // Restores the serialized name, discarding any unsaved edits to the property.
            mediaName.SetValueAndForceNotify(data.mediaName);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws InvalidCastException if md is not a MediaOutModuleData.
            data = (MediaOutModuleData)md;
            // Copies the live name into the record being saved.
            data.mediaName = mediaName.Value;
            md = data;
            return md;
        }

        protected override void OnModuleDestroy()
        {
            // Release frees the GPU memory and Destroy removes the Unity object; each texture gets
            // both.
            if (outputBuffer != null)
            {
                outputBuffer.Release();
                UnityEngine.Object.Destroy(outputBuffer);
            }
            if (previewRT != null)
            {
                previewRT.Release();
                UnityEngine.Object.Destroy(previewRT);
            }
        }
    }
}
