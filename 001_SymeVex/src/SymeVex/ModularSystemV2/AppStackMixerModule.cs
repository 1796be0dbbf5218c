/*
 * Composites up to eight input render textures into one output texture every frame, using a blend
 * material loaded from Resources. Each input port stores its latest texture in slotTextures.
 * Update collects the slots that have a texture and positive opacity, then blits them in slot
 * order, alternating between two scratch buffers and writing the last pass into outputBuffer.
 * Per-slot opacity and blend codes live in reactive properties; they are copied from the
 * serialized arrays on create and load, and copied back in GetDerivedModuleData. The output port
 * receives outputBuffer once in SetupEvent, and that same texture is redrawn every frame.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Composite", "Stack Mixer", "Composite up to 8 textures with blend modes", 3, "AppStackMixer", false)]
    public class AppStackMixerModule : Module
    {
        public const int SlotCount = 8;

        /// <summary>
        /// These blend codes are passed unchanged to the material's _Blend parameter, so an unset
        /// slot value of 0 means BlendNormal.
        /// </summary>
        public const int BlendNormal = 0;
        public const int BlendAdd = 1;
        public const int BlendMultiply = 2;
        public const int BlendScreen = 3;

        [SerializeField]
        private AppStackMixerModuleData data;

        [InputPort("Texture 1", "Texture 1", 0)]
        public RenderTextureInput input1 = new RenderTextureInput();
        [InputPort("Texture 2", "Texture 2", 1)]
        public RenderTextureInput input2 = new RenderTextureInput();
        [InputPort("Texture 3", "Texture 3", 2)]
        public RenderTextureInput input3 = new RenderTextureInput();
        [InputPort("Texture 4", "Texture 4", 3)]
        public RenderTextureInput input4 = new RenderTextureInput();
        [InputPort("Texture 5", "Texture 5", 4)]
        public RenderTextureInput input5 = new RenderTextureInput();
        [InputPort("Texture 6", "Texture 6", 5)]
        public RenderTextureInput input6 = new RenderTextureInput();
        [InputPort("Texture 7", "Texture 7", 6)]
        public RenderTextureInput input7 = new RenderTextureInput();
        [InputPort("Texture 8", "Texture 8", 7)]
        public RenderTextureInput input8 = new RenderTextureInput();

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        public ReactiveProperty<float> opacity1 = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> opacity2 = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> opacity3 = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> opacity4 = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> opacity5 = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> opacity6 = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> opacity7 = new ReactiveProperty<float>(1f);
        public ReactiveProperty<float> opacity8 = new ReactiveProperty<float>(1f);

        public ReactiveProperty<int> blend1 = new ReactiveProperty<int>(BlendNormal);
        public ReactiveProperty<int> blend2 = new ReactiveProperty<int>(BlendNormal);
        public ReactiveProperty<int> blend3 = new ReactiveProperty<int>(BlendNormal);
        public ReactiveProperty<int> blend4 = new ReactiveProperty<int>(BlendNormal);
        public ReactiveProperty<int> blend5 = new ReactiveProperty<int>(BlendNormal);
        public ReactiveProperty<int> blend6 = new ReactiveProperty<int>(BlendNormal);
        public ReactiveProperty<int> blend7 = new ReactiveProperty<int>(BlendNormal);
        public ReactiveProperty<int> blend8 = new ReactiveProperty<int>(BlendNormal);

        /// <summary>
        /// Holds the latest texture received on each input port, indexed by slot 0..7. A null entry
        /// means Update skips that slot.
        /// </summary>
        private readonly RenderTexture[] slotTextures = new RenderTexture[SlotCount];
        /// <summary>
        /// This list is cleared and refilled each frame, so the set of drawn slots is rebuilt
        /// without allocating a new list.
        /// </summary>
        private readonly List<int> activeSlots = new List<int>(SlotCount);

        private ReactiveProperty<float>[] opacities;
        /// <summary>
        /// Instance field initializers cannot refer to other instance fields, so this array of the
        /// eight opacity properties is built on first access. It holds the same property objects,
        /// so writes through it reach opacity1..opacity8.
        /// </summary>
        private ReactiveProperty<float>[] Opacities => opacities ?? (opacities = new[]
        {
            opacity1, opacity2, opacity3, opacity4, opacity5, opacity6, opacity7, opacity8
        });

        private ReactiveProperty<int>[] blends;
        private ReactiveProperty<int>[] Blends => blends ?? (blends = new[]
        {
            blend1, blend2, blend3, blend4, blend5, blend6, blend7, blend8
        });

        /// <summary>
        /// A new array is built on each access; only SetupEvent reads it.
        /// </summary>
        private RenderTextureInput[] Inputs => new[] { input1, input2, input3, input4, input5, input6, input7, input8 };

        private RenderTexture outputBuffer;
        private RenderTexture scratchA;
        private RenderTexture scratchB;
        private Material blendMaterial;

        [Serializable]
        public class AppStackMixerModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Per-slot serialized values. After NormalizeData each array has exactly SlotCount
            /// entries.
            /// </summary>
            public float[] opacities;
            public int[] blends;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // New modules start fully opaque in every slot with all blend codes 0, and the
            // properties are synced from that data immediately.
            data = new AppStackMixerModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                opacities = DefaultOpacities(),
                blends = new int[SlotCount]
            };
            ApplyDataToProperties();
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out AppStackMixerModuleData loaded))
                return false;

            data = loaded;
            // Arrays of the wrong length must be repaired before ApplyDataToProperties indexes
            // them by slot.
            NormalizeData();
            ApplyDataToProperties();
            moduleData = data;
            return true;
        }

        private static float[] DefaultOpacities()
        {
            var result = new float[SlotCount];
            for (int i = 0; i < SlotCount; i++) result[i] = 1f;
            return result;
        }

        private void NormalizeData()
        {
            // An array of any other length is copied into a fresh SlotCount array that keeps the
            // existing entries. For example, loaded opacities [0.5, 0.2, 0.9] become [0.5, 0.2,
            // 0.9, 1, 1, 1, 1, 1], and a longer array is cut to its first eight values.
            if (data.opacities == null || data.opacities.Length != SlotCount)
            {
                var normalized = DefaultOpacities();
                if (data.opacities != null)
                {
                    for (int i = 0; i < SlotCount && i < data.opacities.Length; i++)
                        normalized[i] = data.opacities[i];
                }
                data.opacities = normalized;
            }

            if (data.blends == null || data.blends.Length != SlotCount)
            {
                // Missing blend entries default to 0, which is BlendNormal.
                var normalized = new int[SlotCount];
                if (data.blends != null)
                {
                    for (int i = 0; i < SlotCount && i < data.blends.Length; i++)
                        normalized[i] = data.blends[i];
                }
                data.blends = normalized;
            }
        }

        private void ApplyDataToProperties()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                // Opacity is clamped into 0..1, so a stored 1.5 becomes 1. Blend codes are copied
                // without a range check.
                Opacities[i].Value = Mathf.Clamp01(data.opacities[i]);
                Blends[i].Value = data.blends[i];
            }
        }

        protected override void SetupEvent()
        {
            // Every buffer uses the global canvas size, whatever the sizes of the input textures.
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;

            // scratchB is not created here; Update creates it once two or more slots are active.
            outputBuffer = CreateBuffer(width, height);
            scratchA = CreateBuffer(width, height);
            Shader shader = Resources.Load<Shader>("AppStackMixer");
            blendMaterial = new Material(shader);

            var inputs = Inputs;
            for (int i = 0; i < SlotCount; i++)
            {
                // The copy gives each closure its own slot index. A for-loop variable is shared
                // across iterations, so capturing i directly would leave every handler reading the
                // final value of 8.
                int index = i;
                inputs[i].OnRenderTextureChanged
                    .Subscribe(rt => slotTextures[index] = rt)
                    .AddTo(this);
            }

            // The output is published only once; later frames redraw into this same texture.
            renderTextureOutput.OnNext(outputBuffer);
        }

        private void Update()
        {
            // Nothing is drawn until SetupEvent has created the buffers and the material.
            if (blendMaterial == null || outputBuffer == null || scratchA == null)
            {
                return;
            }

            activeSlots.Clear();
            for (int i = 0; i < SlotCount; i++)
            {
                if (slotTextures[i] == null)
                {
                    continue;
                }
                // A slot with zero or negative opacity would contribute nothing, so it is skipped
                // entirely.
                if (Mathf.Clamp01(Opacities[i].Value) <= 0f)
                {
                    continue;
                }
                activeSlots.Add(i);
            }

            if (activeSlots.Count == 0)
            {
                // With no active slots, the output is cleared to transparent rather than keeping
                // the last frame.
                ClearBuffer(outputBuffer);
                return;
            }

            if (activeSlots.Count >= 2 && scratchB == null)
            {
                scratchB = CreateBuffer(outputBuffer.width, outputBuffer.height);
            }

            // The chain starts from a cleared scratchA, so the first active slot is blended over
            // transparent black.
            ClearBuffer(scratchA);
            RenderTexture previous = scratchA;

            for (int i = 0; i < activeSlots.Count; i++)
            {
                int slot = activeSlots[i];
                blendMaterial.SetTexture("_TexTop", slotTextures[slot]);
                blendMaterial.SetFloat("_Opacity", Mathf.Clamp01(Opacities[slot].Value));
                blendMaterial.SetInt("_Blend", Blends[slot].Value);

                RenderTexture target;
                // The last pass writes to outputBuffer, while earlier passes alternate between
                // scratchB and scratchA, so no pass reads and writes the same texture. For
                // example, active slots 0, 3 and 5 run scratchA→scratchB, scratchB→scratchA, then
                // scratchA→outputBuffer. A single active slot goes straight from scratchA to
                // outputBuffer.
                if (i == activeSlots.Count - 1)
                {
                    target = outputBuffer;
                }
                else
                {
                    target = (i % 2 == 0) ? scratchB : scratchA;
                }

                Graphics.Blit(previous, target, blendMaterial);
                previous = target;
            }
        }

        private static RenderTexture CreateBuffer(int width, int height)
        {
            // Buffers have no depth buffer and use 8-bit ARGB. Create allocates the GPU texture
            // now instead of on first use.
            var rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            rt.Create();
            return rt;
        }

        private static void ClearBuffer(RenderTexture buffer)
        {
            // The active render target is saved and restored, so the clear does not redirect other
            // rendering. Both depth and color are cleared to transparent black.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = buffer;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = prev;
        }

        // ---------------- Custom UI ----------------

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            for (int i = 0; i < SlotCount; i++)
            {
                // Each opacity gets a float field showing two decimals; blend codes have no field
                // in this UI.
                var field = ModuleUIHelper.CreateFloatField(Opacities[i], this, "F2");
                var row = CreateLabeledRow($"Op {i + 1}", field);
                container.Add(row);
            }

            GeneratedNode.AddContent(container);
        }

        private VisualElement CreateLabeledRow(string labelText, VisualElement field)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginTop = 2,
                    marginBottom = 2
                }
            };
            var label = new Label(labelText);
            label.style.width = 50;
            label.style.fontSize = 11;
            row.Add(label);

            field.style.flexGrow = 1f;
            row.Add(field);
            return row;
        }

        public override UnityEngine.UIElements.VisualElement CreateControlUI()
        {
            var container = new VisualElement();
            for (int i = 0; i < SlotCount; i++)
            {
                // These sliders limit interactive opacity edits to 0..1.
                var slider = ModuleUIHelper.CreateSlider(Opacities[i], this, 0f, 1f);
                slider.label = $"Opacity {i + 1}";
                slider.showInputField = true;
                container.Add(slider);
            }
            return container;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live property values into the data object's arrays before saving. md is
            // returned, and it is the same object now held in data.
            data = (AppStackMixerModuleData)md;
            // Null arrays are replaced with defaults so the loop below can overwrite them.
            if (data.opacities == null) data.opacities = DefaultOpacities();
            if (data.blends == null) data.blends = new int[SlotCount];

            for (int i = 0; i < SlotCount; i++)
            {
                data.opacities[i] = Opacities[i].Value;
                data.blends[i] = Blends[i].Value;
            }

            return md;
        }

        private void OnDestroy()
        {
            if (outputBuffer != null)
            {
                // Release frees the texture's GPU memory, and Destroy removes the RenderTexture
                // object itself.
                outputBuffer.Release();
                UnityEngine.Object.Destroy(outputBuffer);
                outputBuffer = null;
            }
            if (scratchA != null)
            {
                scratchA.Release();
                UnityEngine.Object.Destroy(scratchA);
                scratchA = null;
            }
            if (scratchB != null)
            {
                scratchB.Release();
                UnityEngine.Object.Destroy(scratchB);
                scratchB = null;
            }
            if (blendMaterial != null)
            {
                UnityEngine.Object.Destroy(blendMaterial);
                blendMaterial = null;
            }

            foreach (var p in Opacities)
            {
                p.Dispose();
            }
            foreach (var p in Blends)
            {
                p.Dispose();
            }

            base.OnDestroy();
        }
    }
}
