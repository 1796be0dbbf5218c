/*
 * Builds a single GPU-instanced material from the "SymeVex/SRSprite" shader and publishes it once
 * on the Material output. From then on, input changes update that same material's properties.
 * SetupEvent has to run first: it creates the material and subscribes the tint, opaque and UV
 * inputs, then pushes the saved data through them. Each frame, Update binds the input
 * RenderTexture as _MainTex and, when a frame buffer gives a texture array, sets the history
 * properties. Saved data goes into the input wrappers in ApplyDataToWrappers and is read back from
 * them in GetDerivedModuleData.
 */
using System;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// RenderTexture を 2D スプライトとして描く Material を作る。Output の Material を 3D ノードへ渡す。
    /// テクスチャは入力から貼り直し、UV 変換だけを 1 枚の Material で実時間に持つ。History は FrameBuffer の
    /// 履歴スライス。Video on Image (3D) 相当の粒子テクスチャ用。
    /// </summary>
    [NodeCategory("3D", "SpriteMaterial", "RT sprite material (video on points)", 23, "SpriteMaterial", false)]
    public class SpriteMaterialModule : Module
    {
        /// <summary>
        /// Serialized form of the input values. UV scale starts at 1 and offset and rotation at 0,
        /// so a new node uses the texture unchanged. Tint starts at white.
        /// </summary>
        [Serializable]
        public class SpriteMaterialModuleData : PolymorphicModuleData
        {
            public bool opaque;
            public float uvOffsetX;
            public float uvOffsetY;
            public float uvRotate;
            public Color tint = Color.white;
            public float uvScaleX = 1f;
            public float uvScaleY = 1f;
        }

        /// <summary>
        /// After a load this is the same object as moduleData. GetDerivedModuleData replaces it
        /// with whatever object it is given.
        /// </summary>
        [SerializeField] private SpriteMaterialModuleData spriteData;

        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();
        [InputPort("Tint", "Tint", 1)]
        public ColorInput tintInput = new ColorInput(true);
        [InputPort("History", "History", 2)]
        public FrameBufferInput historyInput = new FrameBufferInput();
        [InputPort("Opaque", "Opaque", 3)]
        public BoolInput opaqueInput = new BoolInput(true);
        [InputPort("UV Offset X", "UVOffsetX", 4)]
        public FloatInput uvOffsetXInput = new FloatInput(true);
        [InputPort("UV Offset Y", "UVOffsetY", 5)]
        public FloatInput uvOffsetYInput = new FloatInput(true);
        [InputPort("UV Scale X", "UVScaleX", 6)]
        public FloatInput uvScaleXInput = new FloatInput(true);
        [InputPort("UV Scale Y", "UVScaleY", 7)]
        public FloatInput uvScaleYInput = new FloatInput(true);
        [InputPort("UV Rotate", "UVRotate", 8)]
        public FloatInput uvRotateInput = new FloatInput(true);

        [OutputPort("Material", "Material", 0)]
        public MaterialOutput materialOutput = new MaterialOutput();

        /// <summary>
        /// Created once in SetupEvent. It stays null if the shader is not found, and then Update
        /// returns at once.
        /// </summary>
        private Material material;
        /// <summary>
        /// Texture and size last passed to _MainTex. Update compares against these three so it
        /// calls SetTexture only when something changed.
        /// </summary>
        private RenderTexture boundTexture;
        private int boundWidth;
        private int boundHeight;
        /// <summary>
        /// Array last bound to _FrameArray. Only a different array causes a rebind and a new
        /// _Capacity.
        /// </summary>
        private Texture2DArray boundArray;
        /// <summary>
        /// Keeps the hint about Shader Access to one log per stretch of failures. A successful bind
        /// clears it, so a later failure logs again.
        /// </summary>
        private bool warnedNoArray;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            spriteData = new SpriteMaterialModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return spriteData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // If the cast fails, the method returns false and the current data and wrappers stay
            // as they are.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out SpriteMaterialModuleData loaded))
            {
                spriteData = loaded;
                moduleData = spriteData;

                // Copies the loaded values into the wrappers. Once SetupEvent has subscribed,
                // these writes reach the material.
                ApplyDataToWrappers();

                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            Shader shader = Shader.Find("SymeVex/SRSprite");

            if (shader == null)
            {
                Debug.LogError("[SpriteMaterial] Shader 'SymeVex/SRSprite' not found");

                return;
            }

            material = new Material(shader)
            {
                enableInstancing = true
            };

            BuiltinMeshUtil.ApplyDepthConvention(material);

            // Each UV handler ignores the value it gets and rewrites offset, scale and rotation
            // from all five wrappers, so a change to one axis never loses the others.
            tintInput.OnColorChanged.Subscribe(c => material.SetColor("_Tint", c)).AddTo(this);
            opaqueInput.OnBoolChanged.Subscribe(ApplyOpaque).AddTo(this);
            uvOffsetXInput.OnFloatChanged.Subscribe(_ => ApplyUVTransform()).AddTo(this);
            uvOffsetYInput.OnFloatChanged.Subscribe(_ => ApplyUVTransform()).AddTo(this);
            uvScaleXInput.OnFloatChanged.Subscribe(_ => ApplyUVTransform()).AddTo(this);
            uvScaleYInput.OnFloatChanged.Subscribe(_ => ApplyUVTransform()).AddTo(this);
            uvRotateInput.OnFloatChanged.Subscribe(_ => ApplyUVTransform()).AddTo(this);

            // Runs after the subscriptions so the stored values can reach the material through the
            // handlers above. The material is published only once, and later changes modify that
            // same instance.
            ApplyDataToWrappers();
            materialOutput.OnNext(material);
        }

        private void Update()
        {
            if (material == null)
            {
                return;
            }

            // With no source, width and height count as 0. Disconnecting sets _MainTex to null
            // once and then stops writing.
            RenderTexture source = inInput.Value;
            int w = source != null ? source.width : 0;
            int h = source != null ? source.height : 0;

            // The size is compared as well as the reference. Example: the same texture resized
            // from 512x512 to 1024x512 fails the width check, so SetTexture runs again.
            if (source != boundTexture || w != boundWidth || h != boundHeight)
            {
                boundTexture = source;
                boundWidth = w;
                boundHeight = h;

                material.SetTexture("_MainTex", source);
            }

            UpdateHistoryBinding();
        }

        private void UpdateHistoryBinding()
        {
            FrameBuffer history = historyInput.Value;

            // History is used only when a frame buffer is connected, it gives a texture array, and
            // that array holds at least one frame.
            if (history != null && history.TryGetTextureArray(out Texture2DArray array, out int count, out int oldest) && count > 0)
            {
                if (array != boundArray)
                {
                    boundArray = array;

                    material.SetTexture("_FrameArray", array);
                    // Only the array reference is cached. Capacity is taken from the array depth
                    // on a rebind, while frame count and oldest slice are sent again every frame.
                    material.SetFloat("_Capacity", array.depth);
                }

                material.SetFloat("_FrameCount", count);

                material.SetFloat("_OldestSlice", oldest);
                material.SetFloat("_HistoryOn", 1f);

                warnedNoArray = false;

                return;
            }

            // Reached when there is no frame buffer, no array, or a count of 0. The shader is told
            // to ignore history in each of these cases.
            material.SetFloat("_HistoryOn", 0f);

            if (history != null && !warnedNoArray)
            {
                warnedNoArray = true;

                Debug.Log("[SpriteMaterial] History を使うには Frame Buffer 側の Shader Access を ON にする");
            }
        }

        private void ApplyDataToWrappers()
        {
            // Before data is initialised or loaded there is nothing to copy, and the wrappers keep
            // their own values.
            if (spriteData == null)
            {
                return;
            }

            tintInput.Value = spriteData.tint;
            opaqueInput.Value = spriteData.opaque;

            uvOffsetXInput.Value = spriteData.uvOffsetX;
            uvOffsetYInput.Value = spriteData.uvOffsetY;
            uvScaleXInput.Value = spriteData.uvScaleX;
            uvScaleYInput.Value = spriteData.uvScaleY;
            uvRotateInput.Value = spriteData.uvRotate;
        }

        private void ApplyUVTransform()
        {
            if (material == null)
            {
                return;
            }

            // Offset and scale use only the xy parts. z and w are always 0.
            material.SetVector("_UVOffset", new Vector4(uvOffsetXInput.Value, uvOffsetYInput.Value, 0f, 0f));
            material.SetVector("_UVScale", new Vector4(uvScaleXInput.Value, uvScaleYInput.Value, 0f, 0f));

            material.SetFloat("_UVRotate", uvRotateInput.Value);
        }

        private void ApplyOpaque(bool opaque)
        {
            BuiltinMeshUtil.ApplyOpaqueState(material, opaque);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // An object of another type throws InvalidCastException here. Otherwise it becomes the
            // module's data and is filled from the current wrapper values.
            spriteData = (SpriteMaterialModuleData)md;

            spriteData.tint = tintInput.Value;
            spriteData.opaque = opaqueInput.Value;

            spriteData.uvOffsetX = uvOffsetXInput.Value;
            spriteData.uvOffsetY = uvOffsetYInput.Value;

            spriteData.uvScaleX = uvScaleXInput.Value;
            spriteData.uvScaleY = uvScaleYInput.Value;

            spriteData.uvRotate = uvRotateInput.Value;

            return spriteData;
        }

        protected override void OnModuleDestroy()
        {
            // The material is created and owned by this module, so it is destroyed here along with
            // it.
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }

            opaqueInput.Dispose();

            uvOffsetXInput.Dispose();
            uvOffsetYInput.Dispose();
            uvScaleXInput.Dispose();
            uvScaleYInput.Dispose();
            uvRotateInput.Dispose();
        }
    }
}
