/*
 * Recolors an incoming point cloud by giving each point one of up to four palette colors, picked
 * either in repeating index order or by a seeded hash of the index. The serialized data object and
 * the reactive input wrappers mirror each other: loading and refreshing push data into the
 * wrappers, and saving pulls the wrappers back into data. SetupEvent publishes the single owned
 * output cloud once. Update then rewrites that same instance every frame, so downstream modules
 * see changes without any new emission. LateUpdate draws a small node preview only after
 * InitCustomUI has created its container.
 */
using System;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "ColorPalette", "Discrete palette coloring (mograph)",
        32, "ColorPalette")]
    public class ColorPaletteModule : Module
    {
        public enum PaletteMode
        {
            ByIndex,
            Random
        }

        /// <summary>
        /// The mode lives in a reactive property instead of an input port so the enum dropdown in
        /// InitCustomUI can bind to it. It is stored in the data as an int.
        /// </summary>
        public UniRx.ReactiveProperty<PaletteMode> currentMode = new UniRx.ReactiveProperty<PaletteMode>(PaletteMode.ByIndex);

        [SerializeField] private ColorPaletteModuleData paletteData;

        [Serializable]
        public class ColorPaletteModuleData : PolymorphicModuleData
        {
            public int   mode;
            public int   colorCount = 3;
            public int   seed       = 1;
            public Color c1         = new Color(0.95f, 0.30f, 0.25f);
            public Color c2         = new Color(0.25f, 0.60f, 0.95f);
            public Color c3         = new Color(0.98f, 0.85f, 0.30f);
            public Color c4         = Color.white;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            paletteData = new ColorPaletteModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return paletteData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ColorPaletteModuleData>(baseData, rawJson, out var parsed))
            {
                paletteData = parsed;
                moduleData = paletteData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            pointsOutput.OnNext(output);
        }

        /// <summary>
        /// Copies saved values into the live wrappers and does nothing until data exists. A stored
        /// mode outside 0..1 is clamped, so 5 becomes Random and -2 becomes ByIndex.
        /// </summary>
        private void ApplyDataToWrappers()
        {
            if (paletteData == null) return;
            currentMode.Value = (PaletteMode)Mathf.Clamp(paletteData.mode, 0, 1);
            countInput.Value  = paletteData.colorCount;
            seedInput.Value   = paletteData.seed;
            color1Input.Value = paletteData.c1;
            color2Input.Value = paletteData.c2;
            color3Input.Value = paletteData.c3;
            color4Input.Value = paletteData.c4;
        }

        /// <summary>
        /// Mixes index and seed into an unsigned value using multiply, xor and unsigned right-shift
        /// steps. In C#'s default unchecked context the int overflow wraps rather than throwing.
        /// The casts to uint before shifting keep sign bits from smearing into the result.
        /// </summary>
        private static uint Hash(int i, int seed)
        {
            int h = i * 374761393 + seed * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)(h ^ (int)((uint)h >> 16));
        }

        private void Update()
        {
            var src = pointsInput.Value;
            // An empty or missing input clears the output count, so downstream does not keep
            // drawing the previous frame's points.
            if (src == null || src.Count == 0) { output.Count = 0; return; }

            output.CopyFrom(src);
            // Count is clamped to 1..4: 0 becomes 1, which stops the modulo below from dividing by
            // zero, and 7 becomes 4 to stay inside the four-entry palette.
            int count = Mathf.Clamp(countInput.Value, 1, 4);
            int seed  = seedInput.Value;
            bool random = currentMode.Value == PaletteMode.Random;

            // All four colors are gathered every frame, but only the first count entries can ever
            // be chosen.
            Vector4[] palette =
            {
                (Vector4)color1Input.Value, (Vector4)color2Input.Value,
                (Vector4)color3Input.Value, (Vector4)color4Input.Value
            };

            for (int i = 0; i < output.Count; i++)
            {
                // ByIndex cycles through the palette: with count 3, point 4 gets 4 % 3 = 1, which
                // is Color 2. Random takes the hash modulo count as unsigned, so the index always
                // falls in 0..count-1, and the same seed gives the same colors from run to run.
                int idx = random ? (int)(Hash(i, seed) % (uint)count) : (i % count);
                output.Colors[i] = palette[idx];
            }
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentMode, this));
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;
        private void LateUpdate()
        {
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            preview.RenderPoints(output, 0.3f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        /// <summary>
        /// Writes the current wrapper values back into the passed data object and keeps it as the
        /// module's data, so the saved state matches what the user last saw.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            paletteData = (ColorPaletteModuleData)md;
            paletteData.mode       = (int)currentMode.Value;
            paletteData.colorCount = countInput.Value;
            paletteData.seed       = seedInput.Value;
            paletteData.c1         = color1Input.Value;
            paletteData.c2         = color2Input.Value;
            paletteData.c3         = color3Input.Value;
            paletteData.c4         = color4Input.Value;
            return paletteData;
        }

        [InputPort("Points", "PointCloud", 0)] public PointCloudInput pointsInput = new PointCloudInput();
        [InputPort("1", "Color 1", 1)] public ColorInput color1Input = new ColorInput(exposeAsPortWhenConnected: true);
        [InputPort("2", "Color 2", 2)] public ColorInput color2Input = new ColorInput(exposeAsPortWhenConnected: true);
        [InputPort("3", "Color 3", 3)] public ColorInput color3Input = new ColorInput(exposeAsPortWhenConnected: true);
        [InputPort("4", "Color 4", 4)] public ColorInput color4Input = new ColorInput(exposeAsPortWhenConnected: true);
        [InputPort("Count", "Active Colors", 5)] public IntInput countInput = new IntInput(exposeAsPortWhenConnected: true);
        [InputPort("Seed", "Seed", 6)] public IntInput seedInput = new IntInput(exposeAsPortWhenConnected: true);
        [OutputPort("Points", "PointCloud", 0)] public PointCloudOutput pointsOutput = new PointCloudOutput();

        /// <summary>
        /// Owned for the module's whole life and published once in SetupEvent, so it must be
        /// mutated in place rather than replaced.
        /// </summary>
        private readonly PointCloud output = new PointCloud();

        protected override void OnModuleDestroy() { preview?.Dispose(); }
    }
}
