/*
 * Offsets the pixels of an input render texture, choosing one of three paths each frame. A
 * connected flow field goes through the field shader's pass 6, a displacement texture goes through
 * the texture-effects shader's pass 0, and otherwise the input is copied unchanged. Input textures
 * are cached from port change events and cleared on disconnect, and Update reads these caches plus
 * the amount port. The result goes into a buffer sized to the input, which is published on the
 * output port and optionally shown as a node preview. Amount is the only saved setting, moved
 * between the data object and its port.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Fx", "Displace", "Displace RT by another RT (RG offset)", priority: 34)]
    public class DisplaceModule : Module
    {
        [System.Serializable]
        public class DisplaceModuleData : PolymorphicModuleData
        {
            public float amount = 0.1f;

            public DisplaceModuleData()
            {
            }
        }

        [SerializeField]
        private DisplaceModuleData displaceData;

        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new();

        [InputPort("Disp", "Displacement RT", 1)]
        public RenderTextureInput dispInput = new();

        [InputPort("Amount", "Amount", 2)]
        public FloatInput amountInput = new FloatInput(true);

        [InputPort("Flow", "Flow", 3)]
        public FlowFieldInput flowInput = new FlowFieldInput();

        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new();

        private static readonly int SecondTexId = Shader.PropertyToID("_SecondTex");
        private static readonly int AmountId = Shader.PropertyToID("_Amount");

        /// <summary>
        /// These are pass indices inside two different shaders: pass 0 in the texture-effects
        /// shader and pass 6 in the field shader.
        /// </summary>
        private const int DisplacePass = 0;
        /// <summary>
        /// These caches are filled by port change events and set to null on disconnect. Update
        /// reads only the caches, never the ports' current values.
        /// </summary>
        private RenderTexture inTex;
        private RenderTexture dispTex;
        private RenderTexture outputBuffer;
        private Material material;

        private Material fieldMaterial;
        private const int FlowDisplacePass = 6;

        private VisualElement previewContainer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            displaceData = new DisplaceModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return displaceData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out DisplaceModuleData data))
            {
                displaceData = data;
                moduleData = displaceData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Without the main shader, setup stops here. No subscriptions are made, inTex stays
            // null, and Update never renders.
            Shader shader = Shader.Find("SymeVex/SRTexFx");
            if (shader == null)
            {
                Debug.LogError("[Displace] Shader 'SymeVex/SRTexFx' not found");
                return;
            }

            material = new Material(shader);

            // The field shader is optional. If it is missing, only the flow path is disabled, and
            // the other two paths still work.
            Shader fieldShader = Resources.Load<Shader>("SRField");
            if (fieldShader == null)
            {
                Debug.LogError("[Displace] Resources/SRField shader was not found.");
            }
            else
            {
                fieldMaterial = new Material(fieldShader);
            }

            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            dispInput.OnRenderTextureChanged.Subscribe(rt => dispTex = rt).AddTo(this);
            
            // Besides stopping Update through the null cache, the disconnect handler blacks out
            // the existing buffer, so downstream modules do not keep the last frame.
            inInput.OnDisconnect.Subscribe(_ => 
            { 
                inTex = null;
                if (outputBuffer) Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            }).AddTo(this);
            dispInput.OnDisconnect.Subscribe(_ => dispTex = null).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            // displaceData can be null here when SetupEvent runs before any data has been
            // initialized or loaded.
            if (displaceData == null) return;
            amountInput.Value = displaceData.amount;
        }

        private void Update()
        {
            // With no input, the buffer keeps whatever was last written to it, or the black fill
            // from a disconnect.
            if (material == null || inTex == null) return;

            EnsureBuffer(inTex.width, inTex.height);

            FlowField flow = flowInput.Value;
            // A usable flow field takes priority: when one is connected, a displacement texture on
            // Disp is ignored.
            if (flow != null && flow.Texture != null && fieldMaterial != null)
            {
                fieldMaterial.SetTexture("_FlowTex", flow.Texture);
                fieldMaterial.SetFloat(AmountId, amountInput.Value);
                Graphics.Blit(inTex, outputBuffer, fieldMaterial, FlowDisplacePass);
            }
            else if (dispTex == null)
            {
                // With neither a flow field nor a displacement texture, the input passes through
                // unchanged.
                Graphics.Blit(inTex, outputBuffer);
            }
            else
            {
                // The displacement texture is bound as the second texture, and amount scales the
                // offset.
                material.SetTexture(SecondTexId, dispTex);
                material.SetFloat(AmountId, amountInput.Value);
                Graphics.Blit(inTex, outputBuffer, material, DisplacePass);
            }

            // The preview is updated only on frames that NodePreviewUI allows, while rendering
            // still runs every frame.
            if (NodePreviewUI.ShouldTick(this)) NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        private void EnsureBuffer(int width, int height)
        {
            // The buffer is reallocated only when the input size changes. For example, 1280×720
            // followed by 1920×1080 replaces it once.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height)
                return;

            if (outputBuffer != null) { outputBuffer.Release(); Object.Destroy(outputBuffer); }

            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();
            // The new buffer is published only on reallocation, so downstream modules keep the
            // same reference for frames of the same size.
            renderOutput.OnNext(outputBuffer);
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be a DisplaceModuleData, otherwise the cast throws. The port's current
            // amount is what gets saved.
            displaceData = (DisplaceModuleData)md;
            displaceData.amount = amountInput.Value;
            return displaceData;
        }

        protected override void OnModuleDestroy()
        {
            if (outputBuffer != null) { outputBuffer.Release(); Object.Destroy(outputBuffer); }
            if (material != null) Object.Destroy(material);
            if (fieldMaterial != null) Object.Destroy(fieldMaterial);

            flowInput.Dispose();
        }
    }
}
