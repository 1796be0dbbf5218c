/*
 * Turns one screen-space light into an entry of a chained light list. Each frame the node copies
 * the list arriving on its input into its own reused buffer, appends the light built from its
 * reactive state, and exposes that buffer on its output. Settings live in a serialized data
 * object: loading or refreshing clamps them and pushes them into both the reactive properties and
 * the input ports, and saving writes the reactive values back. Ports and sliders drive the same
 * reactive properties that Update reads, and a full list drops this node's light with a single
 * warning.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// A screen-space light for <c>DeferredLight</c>: every light is one node holding
    /// its own controls, and links pass the accumulated list.
    ///
    /// Each node copies the incoming list, appends the light it describes and
    /// forwards it on <c>Lights</c>.
    ///
    /// Positions are in screen space: <c>X/Y</c> run over <c>±1.5</c> and
    /// <c>Depth</c> over <c>[0, 2]</c>.
    ///
    /// Lights beyond <see cref="ScreenLightData.MaxLights"/> are dropped with a warning.
    /// </summary>
    [NodeCategory("Fx", "Screen Light", "A screen-space light for DeferredLight (chain them for multiple lights)", 49, "ScreenLight", false, null)]
    public class ScreenLightModule : Module
    {
        /// <summary>
        /// These bounds are shared by load-time clamping, the port bindings and the sliders, so a
        /// value keeps one range however it is entered. X and Y are symmetric, with the negated
        /// PositionRange as their minimum.
        /// </summary>
        private const float PositionRange = 1.5f;
        private const float DepthMin  = 0f;
        private const float DepthMax  = 2f;
        private const float IntensityMin = 0f;
        private const float IntensityMax = 4f;
        private const float RangeMin = 0.1f;
        private const float RangeMax = 4f;

        /// <summary>
        /// Each default is taken from ScreenLightData.DefaultLight, so a fresh node emits the
        /// default light. Kind is stored as an int and checked against the enum on load.
        /// </summary>
        [Serializable]
        public class ScreenLightModuleData : PolymorphicModuleData
        {
            public int kind = (int)ScreenLightData.DefaultLight.kind;
            public float x = ScreenLightData.DefaultLight.position.x;
            public float y = ScreenLightData.DefaultLight.position.y;
            public float depth = ScreenLightData.DefaultLight.position.z;
            public Color color = ScreenLightData.DefaultLight.color;
            public float intensity = ScreenLightData.DefaultLight.intensity;
            public float range = ScreenLightData.DefaultLight.range;
        }

        /// <summary>
        /// After init or load this is the same object as moduleData, so GetDerivedModuleData writes
        /// into the instance the base class holds.
        /// </summary>
        [SerializeField] private ScreenLightModuleData screenLightData;

        // --- Input Ports ---

        [InputPort("Lights In", "LightsIn", 0)]
        public ScreenLightInput lightsInput = new ScreenLightInput();

        [InputPort("X", "X", 1)]
        public FloatInput xInput = new FloatInput(true);

        [InputPort("Y", "Y", 2)]
        public FloatInput yInput = new FloatInput(true);

        [InputPort("Depth", "Depth", 3)]
        public FloatInput depthInput = new FloatInput(true);

        [InputPort("Color", "Color", 4)]
        public ColorInput colorInput = new ColorInput(true);

        [InputPort("Intensity", "Intensity", 5)]
        public FloatInput intensityInput = new FloatInput(true);

        // --- Output ---

        [OutputPort("Lights", "Lights", 0)]
        public ScreenLightOutput output = new ScreenLightOutput();

        // --- State ---

        public readonly ReactiveProperty<ScreenLightData.LightKind> currentKind
            = new ReactiveProperty<ScreenLightData.LightKind>(ScreenLightData.DefaultLight.kind);

        /// <summary>
        /// Update reads these live values, and sliders and bound ports edit them. They start at the
        /// default light, so the node emits a valid light before any data is applied.
        /// </summary>
        public readonly ReactiveProperty<float> currentX = new ReactiveProperty<float>(ScreenLightData.DefaultLight.position.x);
        public readonly ReactiveProperty<float> currentY = new ReactiveProperty<float>(ScreenLightData.DefaultLight.position.y);
        public readonly ReactiveProperty<float> currentDepth = new ReactiveProperty<float>(ScreenLightData.DefaultLight.position.z);
        public readonly ReactiveProperty<Color> currentColor = new ReactiveProperty<Color>(ScreenLightData.DefaultLight.color);
        public readonly ReactiveProperty<float> currentIntensity = new ReactiveProperty<float>(ScreenLightData.DefaultLight.intensity);
        public readonly ReactiveProperty<float> currentRange = new ReactiveProperty<float>(ScreenLightData.DefaultLight.range);

        /// <summary>
        /// Reused buffer holding the incoming lights plus this node's own.
        /// </summary>
        private readonly ScreenLightData lightData = new ScreenLightData();
        /// <summary>
        /// This is set after the first overflow warning and cleared when TryAdd succeeds.
        /// </summary>
        private bool overflowWarned;

        // =========================================================
        // Data
        // =========================================================

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A new node gets the field defaults, which are applied at once so state and ports
            // match the data from the start.
            screenLightData = new ScreenLightModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            ApplyDataToState(screenLightData);
            return screenLightData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // A payload of another type returns false and leaves the current data and state
            // untouched.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out ScreenLightModuleData loaded)) return false;

            screenLightData = loaded;
            ApplyDataToState(screenLightData);
            // moduleData is repointed so the base class serializes the loaded instance rather than
            // the previous one.
            moduleData = screenLightData;
            return true;
        }

        private void ApplyDataToState(ScreenLightModuleData value)
        {
            // Any out-of-range kind falls back to Point.
            currentKind.Value = Enum.IsDefined(typeof(ScreenLightData.LightKind), value.kind)
                ? (ScreenLightData.LightKind)value.kind
                : ScreenLightData.LightKind.Point;
            // Out-of-range saved values are clamped; for example, x = 2.3 loads as 1.5 and depth =
            // -0.5 loads as 0. Color is taken as is.
            currentX.Value = Mathf.Clamp(value.x, -PositionRange, PositionRange);
            currentY.Value = Mathf.Clamp(value.y, -PositionRange, PositionRange);
            currentDepth.Value = Mathf.Clamp(value.depth, DepthMin, DepthMax);
            currentColor.Value = value.color;
            currentIntensity.Value = Mathf.Clamp(value.intensity, IntensityMin, IntensityMax);
            currentRange.Value = Mathf.Clamp(value.range, RangeMin, RangeMax);

            // The ports receive the clamped values, so they hold the same numbers as the reactive
            // state.
            xInput.Value = currentX.Value;
            yInput.Value = currentY.Value;
            depthInput.Value = currentDepth.Value;
            colorInput.Value = currentColor.Value;
            intensityInput.Value = currentIntensity.Value;
        }

        // =========================================================
        // Events
        // =========================================================

        protected override void SetupEvent()
        {
            // Each port is bound to its property with the same bounds used on load.
            ClampedFloatBinding.Bind(this, xInput, currentX, -PositionRange, PositionRange);
            ClampedFloatBinding.Bind(this, yInput, currentY, -PositionRange, PositionRange);
            ClampedFloatBinding.Bind(this, depthInput, currentDepth, DepthMin, DepthMax);
            ClampedFloatBinding.Bind(this, intensityInput, currentIntensity, IntensityMin, IntensityMax);
            // Range has no input port; it is set from its slider only.

            colorInput.OnColorChanged
                .Subscribe(v => currentColor.Value = v)
                .AddTo(this);

            // Color is kept in step in both directions: port changes set the property, and
            // property changes set the port value.
            currentColor
                .Subscribe(v => colorInput.Value = v)
                .AddTo(this);

            // The buffer is published once. Update refills this same instance every frame, so
            // anything holding it sees each frame's list without a new emission.
            output.OnNext(lightData);
        }

        private void Update()
        {
            // Pass the incoming list through first, then append this light — so this
            // node's light comes after every upstream one.
            lightData.CopyFrom(lightsInput.Value);

            ScreenLightData.Light light = new ScreenLightData.Light
            {
                kind = currentKind.Value,
                position = new Vector3(currentX.Value, currentY.Value, currentDepth.Value),
                color = currentColor.Value,
                intensity = currentIntensity.Value,
                range = currentRange.Value
            };

            // For example, with eight lights upstream TryAdd fails and this light is dropped. If
            // the input is this node's own buffer, CopyFrom empties it and this light becomes the
            // only entry.
            if (lightData.TryAdd(light))
            {
                overflowWarned = false;
                return;
            }

            // Warn once until the light fits again, not every frame.
            if (overflowWarned) return;
            // The message carries the module's guid, so the node dropping its light can be told
            // apart from the others in the chain.
            overflowWarned = true;
            Debug.LogWarning(
                $"[ScreenLight:{moduleData.guidStr}] ライトが上限 {ScreenLightData.MaxLights} 灯を超えたため、この灯は無視されます" +
                $"（鎖が長すぎるか、Screen Light 同士が循環して結線されています）。");
        }

        // =========================================================
        // Custom UI
        // =========================================================

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            // The dropdown edits currentKind directly; kind has no port.
            var kindDropdown = ModuleUIHelper.CreateEnumDropdown(
                currentKind, this);
            root.Add(kindDropdown);

            // The sliders reuse the same bounds as loading and the port bindings.
            AddMidiSlider(root, "X", currentX, -PositionRange, PositionRange, "x");
            AddMidiSlider(root, "Y", currentY, -PositionRange, PositionRange, "y");
            AddMidiSlider(root, "Depth", currentDepth, DepthMin, DepthMax, "depth");
            AddMidiSlider(root, "Intensity", currentIntensity, IntensityMin, IntensityMax, "intensity");
            AddMidiSlider(root, "Range", currentRange, RangeMin, RangeMax, "range");

            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            // This returns early before the data object exists, that is, before init or load.
            if (screenLightData == null) return;
            ApplyDataToState(screenLightData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be a ScreenLightModuleData or the cast throws. The current reactive values
            // overwrite its fields, so the save reflects slider and port edits.
            screenLightData = (ScreenLightModuleData)md;
            screenLightData.kind = (int)currentKind.Value;
            screenLightData.x = currentX.Value;
            screenLightData.y = currentY.Value;
            screenLightData.depth = currentDepth.Value;
            screenLightData.color = currentColor.Value;
            screenLightData.intensity = currentIntensity.Value;
            screenLightData.range = currentRange.Value;
            return screenLightData;
        }

        protected override void OnModuleDestroy()
        {
            // Only the input port wrappers are disposed here; the subscriptions made in SetupEvent
            // are tied to this module through AddTo.
            lightsInput.Dispose();
            xInput.Dispose();
            yInput.Dispose();
            depthInput.Dispose();
            colorInput.Dispose();
            intensityInput.Dispose();
        }
    }
}
