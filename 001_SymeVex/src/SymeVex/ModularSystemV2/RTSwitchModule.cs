/*
 * Picks one of four input render textures by a float index and copies it each frame into a buffer
 * owned by this module, whose size and format follow the selected source. Four pairs of
 * subscriptions track each port's current texture and clear it when that port disconnects. The
 * index is the only persisted value, and it moves between the data record and its wrapper through
 * ApplyDataToWrappers and GetDerivedModuleData. If the selected port is empty, the output is
 * blanked to black instead of falling through to another port.
 */
using System;
using UniRx;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Composite", "RTSwitch", "Cut between 4 RT sources by index", 32, "RTSwitch", false)]
    public class RTSwitchModule : Module
    {
        [Serializable]
        public class RTSwitchModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as a float; Update floors it and clamps the result to 0..3.
            /// </summary>
            public float index;
        }

        [SerializeField] private RTSwitchModuleData switchData;
        [InputPort("Index", "Index", 0)]
        public FloatInput indexInput = new FloatInput(isDelegateInput: true);
        [InputPort("A", "A", 1)]
        public RenderTextureInput inA = new RenderTextureInput();
        [InputPort("B", "B", 2)]
        public RenderTextureInput inB = new RenderTextureInput();
        [InputPort("C", "C", 3)]
        public RenderTextureInput inC = new RenderTextureInput();
        [InputPort("D", "D", 4)]
        public RenderTextureInput inD = new RenderTextureInput();
        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        /// <summary>
        /// Upstream references only, each set and cleared by its own port's subscriptions; this
        /// module never releases them.
        /// </summary>
        private RenderTexture texA;
        private RenderTexture texB;
        private RenderTexture texC;
        private RenderTexture texD;
        private RenderTexture outputBuffer;
        private UnityEngine.UIElements.VisualElement previewContainer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            switchData = new RTSwitchModuleData();
            switchData.moduleType = ModuleType.Normal;
            switchData.moduleID = id;
            return switchData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out RTSwitchModuleData decoded))
            {
                switchData = decoded;
                moduleData = switchData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Each AddTo(this) ends its subscription together with this component.
            inA.OnRenderTextureChanged.Subscribe(rt => texA = rt).AddTo(this);
            inB.OnRenderTextureChanged.Subscribe(rt => texB = rt).AddTo(this);
            inC.OnRenderTextureChanged.Subscribe(rt => texC = rt).AddTo(this);
            inD.OnRenderTextureChanged.Subscribe(rt => texD = rt).AddTo(this);
            inA.OnDisconnect.Subscribe(_ => texA = null).AddTo(this);
            inB.OnDisconnect.Subscribe(_ => texB = null).AddTo(this);
            inC.OnDisconnect.Subscribe(_ => texC = null).AddTo(this);
            inD.OnDisconnect.Subscribe(_ => texD = null).AddTo(this);
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (switchData == null) return;
            indexInput.Value = switchData.index;
        }

        private void Update()
        {
            // For example, 1.9 floors to 1 and selects B, -0.5 floors to -1 and clamps to A, and 7
            // clamps to D.
            int idx = Mathf.Clamp(Mathf.FloorToInt(indexInput.Value), 0, 3);
            // After the clamp, the default arm is reached only for index 0.
            RenderTexture src = idx switch
            {
                1 => texB,
                2 => texC,
                3 => texD,
                _ => texA,
            };
            // The slot is null while its port is unconnected. Before any buffer exists nothing is
            // published, and afterwards the previous output is cleared to black.
            if (src == null)
            {
                if (outputBuffer != null)
                {
                    Graphics.Blit(Texture2D.blackTexture, outputBuffer);
                }
                return;
            }

            // Sources with matching size and format share one buffer. Switching between sources
            // that differ reallocates on every change of selection and publishes a new texture
            // downstream each time.
            EnsureBuffer(src.width, src.height, src.format);
            // A plain copy with no material, so the pixels pass through unchanged apart from any
            // format conversion.
            Graphics.Blit(src, outputBuffer);

            if (Render3D.NodePreviewUI.ShouldTick(this))
                Render3D.NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        /// <summary>
        /// Format is part of the check so the output follows the source's format, whereas the
        /// repeat and opacity modules always use ARGBHalf.
        /// </summary>
        private void EnsureBuffer(int width, int height, RenderTextureFormat format)
        {
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height && outputBuffer.format == format) return;

            if (outputBuffer != null)
            {
                outputBuffer.Release();
                Destroy(outputBuffer);
            }
            outputBuffer = new RenderTexture(width, height, 0, format);
            outputBuffer.Create();
            // Downstream receives each newly allocated buffer here; a buffer that is reused is not
            // republished.
            renderOutput.OnNext(outputBuffer);
        }

        public override void InitCustomUI()
        {
            previewContainer = Render3D.NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws if md is not an RTSwitchModuleData; the index is saved unfloored and
            // unclamped.
            switchData = (RTSwitchModuleData)md;
            switchData.index = indexInput.Value;
            return switchData;
        }

        protected override void OnModuleDestroy()
        {
            // Only the output buffer is owned here; the four inputs belong upstream.
            if (outputBuffer != null) { outputBuffer.Release(); Destroy(outputBuffer); }
        }
    }
}
