/*
 * Publishes a fixed output buffer that shows its input texture after an ordered list of effect
 * steps has been applied to it. SetupEvent sizes the output buffer and one scratch buffer from the
 * global resolution, tracks the input texture through subscriptions, and emits the output buffer
 * once. After that, Update redraws that same RenderTexture in place every frame. SetEffects
 * replaces the effect list, CollectSteps turns it into the steps for the current frame, and Update
 * passes the image from one buffer to the next. While no source is connected, the output is
 * cleared once rather than every frame.
 */
using SymeVex.UIToolkit;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// A Source module that applies an ordered list of FX-shader effects to its input texture.
    /// </summary>
    [NodeCategory("Fx", "App Fx Chain", "Apply a series of FxShader effects to a source texture", 6, "AppFxChain")]
    public class AppFxChainModule : Module
    {
        [InputPort("In", "Source")]
        public RenderTextureInput renderTextureInput = new();

        [OutputPort("Out", "Render Texture")]
        public RenderTextureOutput renderTextureOutput = new();

        [SerializeField]
        private AppFxChainModuleData data;

        /// <summary>
        /// May hold null providers, or providers whose ChainStep is null. CollectSteps skips both
        /// kinds, so a gap in the list never breaks the chain.
        /// </summary>
        private readonly List<IFxChainStepProvider> effects = new();
        /// <summary>
        /// Reused by every CollectSteps call to avoid building a new list each frame, so the list
        /// it returns is only valid until the next call.
        /// </summary>
        private readonly List<IFxChainStep> scratchSteps = new();

        private RenderTexture sourceTexture;
        private RenderTexture outputBuffer;
        private RenderTexture scratchA;
        /// <summary>
        /// Only created lazily in Update once a chain needs a second intermediate buffer.
        /// </summary>
        private RenderTexture scratchB;

        /// <summary>
        /// Set after the first sourceless clear and reset once a source arrives, so ClearBuffer
        /// runs once for each stretch of time without a source.
        /// </summary>
        private bool clearedWhileSourceless;

        #region Lifecycle

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new AppFxChainModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };

            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            AppFxChainModuleData loaded;
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out loaded))
            {
                return false;
            }

            data = loaded;
            moduleData = data;

            return true;
        }

        protected override void SetupEvent()
        {
            var width = GlobalSettings.Instance.Global_x_width;
            var height = GlobalSettings.Instance.Global_y_height;

            // Both buffers take the global resolution at setup time. scratchB later copies the
            // output buffer's size so all intermediates match.
            outputBuffer = CreateBuffer(width, height);
            scratchA = CreateBuffer(width, height);

            renderTextureInput.OnRenderTextureChanged
                .Subscribe(rt => sourceTexture = rt)
                .AddTo(this);

            renderTextureInput.OnDisconnect
                .Subscribe(_ => sourceTexture = null)
                .AddTo(this);

            // Downstream modules get this buffer object only once. Every later frame overwrites
            // its contents rather than emitting a new texture.
            renderTextureOutput.OnNext(outputBuffer);
        }

        #endregion

        #region Processing

        /// <summary>
        /// Wires the resolved, already-ordered effect steps that this chain should apply.
        /// </summary>
        public void SetEffects(IReadOnlyList<IFxChainStepProvider> orderedEffects)
        {
            effects.Clear();

            if (orderedEffects != null)
            {
                effects.AddRange(orderedEffects);
            }
        }

        private void Update()
        {
            // Update does nothing until SetupEvent has allocated the buffers.
            if (outputBuffer == null || scratchA == null)
            {
                return;
            }

            if (sourceTexture == null)
            {
                if (!clearedWhileSourceless)
                {
                    clearedWhileSourceless = true;
                    ClearBuffer(outputBuffer);
                }

                return;
            }

            // Reset here so that losing the source again later triggers a fresh clear.
            clearedWhileSourceless = false;

            var steps = CollectSteps();

            // An empty or all-null effect list copies the source straight to the output.
            if (steps.Count == 0)
            {
                Graphics.Blit(sourceTexture, outputBuffer);
                return;
            }

            // Step i reads the previous target and writes to scratchA when i is even or to
            // scratchB when i is odd, and the last step writes the output. So scratchB is first
            // needed as the target of step 1 when that step isn't the last, which needs three or
            // more steps. With 3 steps: source→A, A→B, B→output. With 2 steps: source→A, A→output.
            if (steps.Count >= 3 && scratchB == null)
            {
                scratchB = CreateBuffer(outputBuffer.width, outputBuffer.height);
            }

            RenderTexture currentSource = sourceTexture;

            for (int i = 0; i < steps.Count; i++)
            {
                // With 4 steps: source→A, A→B, B→A, A→output. No step reads from the buffer it
                // writes to.
                RenderTexture target = i == steps.Count - 1
                    ? outputBuffer
                    : i % 2 == 0 ? scratchA : scratchB;

                steps[i].Blit(currentSource, target);

                currentSource = target;
            }
        }

        private static RenderTexture CreateBuffer(int width, int height)
        {
            // Uses no depth buffer, ARGB32 color and repeat wrapping. Create allocates the GPU
            // texture right away instead of on first use.
            var buffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                wrapMode = TextureWrapMode.Repeat
            };

            buffer.Create();

            return buffer;
        }

        private static void ClearBuffer(RenderTexture buffer)
        {
            // The previously active render target is restored afterwards so that later rendering
            // isn't sent into this buffer.
            RenderTexture previous = RenderTexture.active;

            RenderTexture.active = buffer;
            GL.Clear(clearDepth: true, clearColor: true, backgroundColor: Color.clear);
            RenderTexture.active = previous;
        }

        private List<IFxChainStep> CollectSteps()
        {
            scratchSteps.Clear();

            foreach (IFxChainStepProvider effect in effects)
            {
                if (effect == null)
                {
                    continue;
                }

                IFxChainStep step = effect.ChainStep;

                if (step != null)
                {
                    scratchSteps.Add(step);
                }
            }

            return scratchSteps;
        }

        #endregion

        #region UI

        public override void InitCustomUI()
        {
            var uiStack = new VisualElement();
            uiStack.style.flexDirection = FlexDirection.Column;
            uiStack.AddToClassList("non-draggable-node-ui");

            var titleLabel = new Label("Fx Chain");
            uiStack.Add(titleLabel);

            GeneratedNode.AddContent(uiStack);
        }

        #endregion

        protected override PolymorphicModuleData GetDerivedModuleData(
            PolymorphicModuleData md)
        {
            // A direct cast, so passing data of another module type throws InvalidCastException.
            data = (AppFxChainModuleData)md;
            return data;
        }

        private void OnDestroy()
        {
            ReleaseBuffer(ref outputBuffer);
            ReleaseBuffer(ref scratchA);
            ReleaseBuffer(ref scratchB);

            effects.Clear();

            base.OnDestroy();
        }

        /// <summary>
        /// Takes the field by reference so it can be nulled, which turns repeat calls and buffers
        /// never created into no-ops.
        /// </summary>
        private static void ReleaseBuffer(ref RenderTexture buffer)
        {
            if (buffer == null)
            {
                return;
            }

            buffer.Release();
            Destroy(buffer);
            buffer = null;
        }

        /// <summary>
        /// Serialized data specific to <see cref="AppFxChainModule"/>.
        /// </summary>
        [Serializable]
        public class AppFxChainModuleData : PolymorphicModuleData
        {
        }
    }
}
