/*
 * Outputs a copy of the input render texture with one chosen channel isolated by a single shader
 * pass. SetupEvent creates the material and tracks the input, and Update then resizes the output
 * buffer to match the input when needed and blits every frame with the selected channel. The
 * channel lives in a reactive property shown as a dropdown, loaded from saved data through
 * ApplyDataToWrappers and written back in GetDerivedModuleData.
 */
using System;
using UniRx;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Fx", "ChannelIsolate", "Isolate R/G/B/A channel of RT", 33, "ChannelIsolate")]
    public class ChannelIsolateModule : Module
    {
        public enum Channel { R = 0, G = 1, B = 2, A = 3 }

        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new();
        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new();

        [Serializable]
        public class ChannelIsolateModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as an int index into Channel; values outside 0..3 are clamped when applied.
            /// </summary>
            public int channel;
        }

        [SerializeField] private ChannelIsolateModuleData isolateData;

        private RenderTexture inTex;
        private RenderTexture outputBuffer;
        private Material material;
        private VisualElement previewContainer;

        public ReactiveProperty<Channel> currentChannel = new(Channel.R);

        private static readonly int ChannelId = Shader.PropertyToID("_Channel");

        private const int IsolatePass = 3;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            isolateData = new ChannelIsolateModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return isolateData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<ChannelIsolateModuleData>(baseData, rawJson, out var d)) return false;
            isolateData = d;
            moduleData = isolateData;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            var shader = Shader.Find("SymeVex/SRTexFx");
            // Returning here leaves material null, so Update never reaches its blit.
            if (shader == null) { Debug.LogError("[ChannelIsolate] Shader 'SymeVex/SRTexFx' not found"); return; }

            material = new Material(shader);

            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                // Update stops once inTex is null, so the output is cleared to black instead of
                // keeping the last frame.
                if (outputBuffer != null)
                    Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            }).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (isolateData == null) return;
            currentChannel.Value = (Channel)Mathf.Clamp(isolateData.channel, 0, 3);
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentChannel, this));
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private void Update()
        {
            if (material == null || inTex == null) return;
            // The output follows the input's size, so the first frame and any resized source
            // allocate a new buffer before the blit.
            EnsureBuffer(inTex.width, inTex.height);
            // The enum index goes to the shader as a float, 0 for R through 3 for A.
            material.SetFloat(ChannelId, (int)currentChannel.Value);
            Graphics.Blit(inTex, outputBuffer, material, IsolatePass);
            if (NodePreviewUI.ShouldTick(this))
                NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        private void EnsureBuffer(int width, int height)
        {
            // An unchanged size reuses the buffer; otherwise the old one is released and destroyed
            // before a new one is made.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height) return;
            if (outputBuffer != null) { outputBuffer.Release(); Destroy(outputBuffer); }
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf);
            outputBuffer.Create();
            // Downstream modules are told about the new buffer here, since the previous texture no
            // longer exists.
            renderOutput.OnNext(outputBuffer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be a ChannelIsolateModuleData or the cast throws, and it also replaces
            // isolateData.
            isolateData = (ChannelIsolateModuleData)md;
            isolateData.channel = (int)currentChannel.Value;
            return isolateData;
        }

        protected override void OnModuleDestroy()
        {
            if (outputBuffer != null) { outputBuffer.Release(); Destroy(outputBuffer); }
            if (material != null) Destroy(material);
        }
    }
}
