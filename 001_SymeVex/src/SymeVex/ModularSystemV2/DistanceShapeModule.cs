/*
 * Renders a fill, outline or ring shape from one or two distance-field render textures into a
 * render texture it owns, by running a shader each frame. The input ports hold every shader
 * parameter. Apply copies the serialized data into the ports, and GetDerivedModuleData copies the
 * port values back for saving. SetupEvent has to run first because it creates the material, and
 * until then Update does nothing. The output texture takes its size from input A, or from B when A
 * is absent, and is rebuilt and republished only when that size changes. A disconnect on either
 * distance input clears the output to transparent.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Fx", "Distance Shape", "Fill / outline / rings from a Text Render Distance field (blend two for font morph)",
        43, "DistanceShape")]
    public class DistanceShapeModule : Module
    {
        /// <summary>
        /// Looked up in SetupEvent; if the lookup fails, the material stays null and Update skips
        /// all rendering.
        /// </summary>
        private const string ShaderName = "SymeVex/DistanceShape";

        // ---------- Input Ports ----------

        [InputPort("Distance A", "DistanceA", 0)] public RenderTextureInput distanceA = new();
        [InputPort("Distance B", "DistanceB", 1)] public RenderTextureInput distanceB = new();
        [InputPort("Blend", "Blend", 2)] public FloatInput blendInput = new(true);
        [InputPort("Threshold", "Threshold", 3)] public FloatInput thresholdInput = new(true);
        [InputPort("Width", "Width", 4)] public FloatInput widthInput = new(true);
        [InputPort("Rings", "Rings", 5)] public FloatInput ringsInput = new(true);
        [InputPort("Flow", "Flow", 6)] public FloatInput flowInput = new(true);
        [InputPort("Softness", "Softness", 7)] public FloatInput softnessInput = new(true);
        [InputPort("Color", "Color", 8)] public ColorInput colorInput = new(true);
        [InputPort("Invert", "Invert", 9)] public BoolInput invertInput = new(true);

        // ---------- Output Ports ----------

        [OutputPort("Out", "Out", 0)] public RenderTextureOutput output = new();

        // ---------- Serialized Data ----------

        [SerializeField] private DistanceShapeModuleData data;

        /// <summary>
        /// Holds a serialized copy of the parameter ports. Its defaults, softness 1 and white
        /// colour, reach the ports on a new module because OnInitializeDerivedModuleData passes
        /// them through Apply.
        /// </summary>
        [System.Serializable]
        public class DistanceShapeModuleData : PolymorphicModuleData
        {
            public float blend;
            public float threshold;
            public float width;
            public float rings;
            public float flow;
            public float softness = 1f;
            public Color color = Color.white;
            public bool invert;
        }

        // ---------- Runtime ----------

        private Material material;
        /// <summary>
        /// Created by EnsureOutput and freed by ReleaseOutput. The same instance is drawn into
        /// every frame while the size holds, so downstream modules receive it once through the
        /// output port, not every frame.
        /// </summary>
        private RenderTexture outputTexture;

        // ---------- Data 初期化／ロード ----------

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A fresh data object carries the field defaults, and Apply pushes them into the ports
            // so the ports start from the same values that will be saved.
            data = new DistanceShapeModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a failed cast this returns false and leaves both data and the ports unchanged.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out DistanceShapeModuleData loaded)) return false;
            data = loaded;
            Apply(data);
            // Keeps the base moduleData and this class's data pointing at the same loaded
            // instance.
            moduleData = data;
            return true;
        }

        /// <summary>
        /// Copies each serialized field into its matching input port, the reverse of
        /// GetDerivedModuleData; it runs at initialization, on load and from RefreshFromData.
        /// </summary>
        private void Apply(DistanceShapeModuleData value)
        {
            blendInput.Value = value.blend;
            thresholdInput.Value = value.threshold;
            widthInput.Value = value.width;
            ringsInput.Value = value.rings;
            flowInput.Value = value.flow;
            softnessInput.Value = value.softness;
            colorInput.Value = value.color;
            invertInput.Value = value.invert;
        }

        protected override void SetupEvent()
        {
            Shader shader = Shader.Find(ShaderName);
            if (shader == null)
            {
                Debug.LogError($"[DistanceShape] Shader '{ShaderName}' が見つからない（Resources 配下に無い／ビルドから外れた）");
                return;
            }
            // The disconnect subscriptions below come after this, so they are skipped too when the
            // shader is missing.
            material = new Material(shader);

            // 上流が切れたら、次に値が入るまで古い出力を透かさない
            distanceA.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
            distanceB.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
        }

        /// <summary>
        /// Runs each frame: chooses a reference texture for the size, makes sure the output matches
        /// it, uploads every parameter, then draws with one blit.
        /// </summary>
        private void Update()
        {
            if (material == null) return;

            RenderTexture a = distanceA.Value;
            RenderTexture b = distanceB.Value;

            // 出力形は A に追随し、A が無ければ B に追随する。
            RenderTexture reference = a != null ? a : b;
            if (reference == null)
            {
                ClearOutput();
                return;
            }
            EnsureOutput(reference.width, reference.height);

            // A が無いときは B を片側だけの形としてそのまま出す。
            material.SetTexture("_DistA", a != null ? a : b);
            // The black texture keeps _DistB bound to a valid texture when B is absent, and _HasB
            // is 1 only when both inputs are present.
            material.SetTexture("_DistB", b != null ? b : Texture2D.blackTexture);
            material.SetFloat("_HasB", a != null && b != null ? 1f : 0f);
            // A fixed value sent every frame, not exposed as a port.
            material.SetFloat("_DistanceRange", 64f);

            material.SetFloat("_Blend", blendInput.Value);
            material.SetFloat("_Threshold", thresholdInput.Value);
            // Width, Rings and Softness are clamped at zero, so a port value of -3 reaches the
            // shader as 0; Blend, Threshold and Flow are passed unclamped.
            material.SetFloat("_Width", Mathf.Max(0f, widthInput.Value));
            material.SetFloat("_Rings", Mathf.Max(0f, ringsInput.Value));
            material.SetFloat("_Flow", flowInput.Value);
            material.SetFloat("_Softness", Mathf.Max(0f, softnessInput.Value));
            material.SetColor("_Color", colorInput.Value);
            material.SetFloat("_Invert", invertInput.Value ? 1f : 0f);

            // There is no source texture: pass 0 of the material draws the whole output from the
            // textures and values set above.
            Graphics.Blit(null, outputTexture, material, 0);
        }

        /// <summary>
        /// Does nothing when the size already matches. Example: 512x256 followed by 512x256 keeps
        /// the texture, while a change to 1024x1024 releases it and builds a new one.
        /// </summary>
        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;
            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "DistanceShapeRT"
            };
            outputTexture.Create();
            // The new texture is cleared before its first blit and then published, so downstream
            // modules switch to the new instance.
            ClearOutput();
            output.OnNext(outputTexture);
        }

        /// <summary>
        /// Clears colour and depth to transparent black, then restores the previously active render
        /// target so other rendering is not redirected; before the first EnsureOutput this does
        /// nothing.
        /// </summary>
        private void ClearOutput()
        {
            if (outputTexture == null) return;
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(clearDepth: true, clearColor: true, backgroundColor: Color.clear);
            RenderTexture.active = previous;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            Object.Destroy(outputTexture);
            // Nulling the field makes the next EnsureOutput build a new texture whatever the size.
            outputTexture = null;
        }

        public override void RefreshFromData()
        {
            // Pushes the stored data back into the ports and overwrites any port changes not yet
            // written by GetDerivedModuleData.
            Apply(data);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Adopts the passed instance as data and stores the raw port values, so a width of -2
            // is saved as -2; the clamping happens only in Update.
            data = (DistanceShapeModuleData)md;
            data.blend = blendInput.Value;
            data.threshold = thresholdInput.Value;
            data.width = widthInput.Value;
            data.rings = ringsInput.Value;
            data.flow = flowInput.Value;
            data.softness = softnessInput.Value;
            data.color = colorInput.Value;
            data.invert = invertInput.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            // Frees the output texture and the material, then disposes both texture inputs.
            ReleaseOutput();
            if (material != null) Object.Destroy(material);
            distanceA.Dispose();
            distanceB.Dispose();
        }
    }
}
