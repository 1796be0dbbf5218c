/*
 * Each frame, warps a source texture along a flow field and keeps the result as state in two
 * render textures used in turn. Update draws the source through the warp material into one state
 * texture while the other is bound as the previous frame. It then swaps the two roles and copies
 * the new frame into a separate output texture. The textures are rebuilt whenever the source size
 * or format changes, and the new output is published. Several things set resetRequested, which
 * seeds both states with the source before the next pass: the reset trigger, the button, MIDI, a
 * source swap, a load and a reallocation. Refresh is clamped to 0..1 and kept in step across the
 * port, the property, the slider and the saved data.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 低レートのテクスチャを flow field に沿ってワープさせ、滑らかに追従させる。
    /// 内部 state を 2 枚の RenderTexture で往復させる（ping-pong）。
    /// </summary>
    [NodeCategory("Field", "Temporal Warp", "Interpolates a low-rate texture by warping it along a flow field", 20, "TemporalWarp")]
    public class TemporalWarpModule : Module
    {
        /// <summary>
        /// Shader pass index given to Graphics.Blit.
        /// </summary>
        private const int TemporalWarpPass = 0;
        /// <summary>
        /// The data class and currentRefresh share this default.
        /// </summary>
        private const float DefaultRefresh = 0.15f;

        [Serializable]
        public class TemporalWarpModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as written. Apply clamps it on load, so 1.5 becomes 1.
            /// </summary>
            public float refresh = TemporalWarpModule.DefaultRefresh;
        }

        [SerializeField] private TemporalWarpModuleData data;
        private Material material;
        private RenderTexture stateA;
        private RenderTexture stateB;
        /// <summary>
        /// True means stateA holds the previous frame. The flag flips after every warp pass.
        /// </summary>
        private bool readFromA = true;
        private RenderTexture outputTexture;
        /// <summary>
        /// The last source texture seen, used to tell a swapped source from a repeated emission.
        /// </summary>
        private RenderTexture trackedSource;
        /// <summary>
        /// Starts true so the first frame seeds both states before warping.
        /// </summary>
        private bool resetRequested = true;

        public readonly ReactiveProperty<float> currentRefresh = new ReactiveProperty<float>(DefaultRefresh);

        [InputPort("Source", "Source", 0)]
        public RenderTextureInput source = new RenderTextureInput();
        [InputPort("Flow", "Flow", 1)]
        public FlowFieldInput flowInput = new FlowFieldInput();
        [InputPort("Refresh", "Refresh", 2)]
        public FloatInput refreshInput = new FloatInput(connectable: true);
        [InputPort("Reset", "Reset", 3)]
        public TriggerInput reset = new TriggerInput(connectable: true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        /// <summary>
        /// Property IDs are looked up once, so Update does no string lookups.
        /// </summary>
        private static readonly int StateTexId = Shader.PropertyToID("_StateTex");
        private static readonly int FlowTexId = Shader.PropertyToID("_FlowTex");
        private static readonly int DeltaTimeId = Shader.PropertyToID("_DeltaTime");
        private static readonly int RefreshId = Shader.PropertyToID("_Refresh");

        public RenderTexture OutputTexture => outputTexture;

        #region module data

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new TemporalWarpModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            // Pushes the default refresh into the property and the input port.
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<TemporalWarpModuleData>(baseData, rawJson, out var converted))
            {
                return false;
            }
            data = converted;
            Apply(data);
            moduleData = data;
            // State built from the old graph no longer matches, so the buffers are seeded again.
            resetRequested = true;
            return true;
        }

        private void Apply(TemporalWarpModuleData value)
        {
            currentRefresh.Value = Mathf.Clamp01(value.refresh);
            // The port shows the clamped value, not the raw saved one.
            refreshInput.Value = currentRefresh.Value;
        }

        #endregion

        #region initialization

        protected override void SetupEvent()
        {
            // If the shader is not found, material stays null and Update returns early every
            // frame, so no output is produced.
            var shader = Resources.Load<Shader>("SRTemporalWarp");
            if (shader == null)
            {
                Debug.LogError("[TemporalWarp] Resources/SRTemporalWarp シェーダが見つかりません。");
            }
            else
            {
                material = new Material(shader) { name = "TemporalWarp (Runtime)" };
            }

            refreshInput.OnFloatChanged
                .Subscribe(v =>
                {
                    var clamped = Mathf.Clamp01(v);
                    currentRefresh.Value = clamped;
                    // The value is written back only when clamping changed it. For example, 1.3
                    // makes the port show 1, while an in-range 0.4 is not written again.
                    if (!Mathf.Approximately(clamped, v))
                    {
                        refreshInput.Value = clamped;
                    }
                })
                .AddTo(this);

            // Slider and MIDI changes to currentRefresh show up on the port as well.
            currentRefresh.Subscribe(v => refreshInput.Value = v).AddTo(this);

            reset.OnTriggerChanged
                .Subscribe(_ => resetRequested = true)
                .AddTo(this);

            source.OnDisconnect
                .Subscribe(_ =>
                {
                    // Clearing the tracked source makes a later reconnect count as a first
                    // connection rather than a swap. The reset is requested here instead.
                    trackedSource = null;
                    resetRequested = true;
                    ClearOutput();
                })
                .AddTo(this);

            source.OnRenderTextureChanged
                .Subscribe(rt =>
                {
                    // Repeated emissions of the same texture object are ignored.
                    if (ReferenceEquals(rt, trackedSource))
                    {
                        return;
                    }
                    // Only a change from one non-null texture to another forces a reseed. A first
                    // connection depends on resetRequested already being set, or on EnsureTextures
                    // setting it.
                    var wasTracking = trackedSource != null && rt != null;
                    trackedSource = rt;
                    if (wasTracking)
                    {
                        resetRequested = true;
                    }
                })
                .AddTo(this);
        }
        #endregion

        #region unity methods

        private void Update()
        {
            var src = source.Value;
            if (src == null || material == null)
            {
                return;
            }

            // This can reallocate the textures, and reallocation sets resetRequested.
            EnsureTextures(src);
            if (stateA == null || stateB == null || outputTexture == null)
            {
                return;
            }

            if (resetRequested)
            {
                // 両バッファへ同じ原画を入れる。
                Graphics.Blit(src, stateA);
                // Seeding both buffers gives the first read and every later swap the same starting
                // image.
                Graphics.Blit(src, stateB);
                resetRequested = false;
            }

            // With readFromA true, the pass reads A and writes B. On the next frame it reads B and
            // writes A.
            var read = readFromA ? stateA : stateB;
            var write = readFromA ? stateB : stateA;

            var flow = flowInput.Value;
            material.SetTexture(StateTexId, read);
            // Without a flow texture, the shader is given Unity's built-in black texture.
            material.SetTexture(FlowTexId, flow != null && flow.Texture != null ? flow.Texture : Texture2D.blackTexture);
            material.SetFloat(DeltaTimeId, Time.deltaTime);
            material.SetFloat(RefreshId, currentRefresh.Value);

            // The source is bound as the main texture and the previous state through _StateTex.
            // The result goes into the write buffer.
            Graphics.Blit(src, write, material, TemporalWarpPass);

            readFromA = !readFromA;

            // Copying to a fixed output texture means downstream always sees the same object,
            // whichever state texture was just written.
            Graphics.Blit(write, outputTexture);
        }

        private void EnsureTextures(RenderTexture sourceTexture)
        {
            // stateA, stateB and the output are always created together, so checking stateA alone
            // decides whether all three can be reused.
            if (stateA != null &&
                stateA.width == sourceTexture.width &&
                stateA.height == sourceTexture.height &&
                stateA.graphicsFormat == sourceTexture.graphicsFormat)
            {
                return;
            }

            ReleaseTextures();

            stateA = CreateStateTexture(sourceTexture, "TemporalWarp State A");
            stateB = CreateStateTexture(sourceTexture, "TemporalWarp State B");
            outputTexture = CreateStateTexture(sourceTexture, "TemporalWarp Output");
            readFromA = true;
            resetRequested = true;
            // The old output was destroyed, so the new texture has to be announced to downstream.
            output.OnNext(outputTexture);
        }

        private static RenderTexture CreateStateTexture(RenderTexture sourceTexture, string name)
        {
            var desc = sourceTexture.descriptor;
            // The source descriptor is copied, then depth, MSAA, mips and random write are turned
            // off.
            desc.depthBufferBits = 0;
            desc.msaaSamples = 1;
            desc.useMipMap = false;
            desc.autoGenerateMips = false;
            desc.enableRandomWrite = false;

            var texture = new RenderTexture(desc)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = name,
            };
            texture.Create();
            return texture;
        }

        private void ClearOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            // The previously active target is restored so other rendering is not affected.
            var current = RenderTexture.active;
            RenderTexture.active = outputTexture;
            // Clears both colour and depth to transparent black.
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = current;
        }

        #endregion

        public override void InitCustomUI()
        {
            var container = new VisualElement();

            var refresh = ModuleUIHelper.CreateSlider(currentRefresh, this, 0f, 1f);
            refresh.label = "Refresh";
            container.Add(refresh);
            // MIDI values are clamped the same way as port input.
            RegisterMidiControl("refresh", v => currentRefresh.Value = Mathf.Clamp01(v), refresh);

            var resetButton = ModuleUIHelper.CreateButton("Reset", () => resetRequested = true);
            container.Add(resetButton);
            RegisterMidiControl("reset", v =>
            {
                // The control acts like a button. For example, 0.8 requests a reset and 0.3 is
                // ignored.
                if (v > 0.5f)
                {
                    resetRequested = true;
                }
            }, resetButton);

            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast expects md to be the object created or loaded as TemporalWarpModuleData.
            data = (TemporalWarpModuleData)md;
            data.refresh = currentRefresh.Value;
            return data;
        }

        #region dispose

        private void ReleaseTextures()
        {
            ReleaseTexture(ref stateA);
            ReleaseTexture(ref stateB);
            ReleaseTexture(ref outputTexture);
        }

        private void ReleaseTexture(ref RenderTexture texture)
        {
            if (texture == null)
            {
                return;
            }
            // Release frees the GPU memory, Destroy removes the object, and ref lets the field be
            // set to null.
            texture.Release();
            UnityEngine.Object.Destroy(texture);
            texture = null;
        }

        protected override void OnModuleDestroy()
        {
            // Textures and the material are freed before the ports are disposed.
            ReleaseTextures();
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
            source.Dispose();
            flowInput.Dispose();
            refreshInput.Dispose();
            reset.Dispose();
        }

        #endregion
    }
}
