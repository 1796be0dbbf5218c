/*
 * Builds one scene light from position, pitch/yaw, color, intensity, range and spot-angle inputs
 * plus a kind chosen in a dropdown, and emits a scene that contains only that light. The light and
 * scene objects are created once. SetupEvent wires each input stream to mutate the light in place
 * and emits the scene a single time. For Directional and Point kinds, a connected cookie texture
 * is averaged by a probe in Update and multiplied onto the base color as a tint. Settings
 * round-trip through the serialized data record via ApplyDataToWrappers and GetDerivedModuleData.
 */
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Render3D;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // Light descriptor → Scene (Directional / Point / Spot).
    [NodeCategory("3D", "Light", "Light descriptor → Scene", 21, "Light3D")]
    public class LightModule : Module
    {
        [SerializeField] LightModuleData lightData;

        [InputPort("X", "PosX", 0)]
        public FloatInput posXInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Y", "PosY", 1)]
        public FloatInput posYInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Z", "PosZ", 2)]
        public FloatInput posZInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Pitch", "RotX", 3)]
        public FloatInput rotXInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Yaw", "RotY", 4)]
        public FloatInput rotYInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Color", "Color", 5)]
        public ColorInput colorInput = new ColorInput(isConnectionOptional: true);
        [InputPort("Intensity", "Intensity", 6)]
        public FloatInput intensityInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Range", "Range", 7)]
        public FloatInput rangeInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Angle", "Spot Angle", 8)]
        public FloatInput spotAngleInput = new FloatInput(isConnectionOptional: true);
        [InputPort("Cookie", "Cookie", 9)]
        public RenderTextureInput cookieInput = new RenderTextureInput();

        [OutputPort("Scene", "Scene", 0)]
        public SceneDataOutput sceneOutput = new SceneDataOutput();

        /// <summary>
        /// Public so the dropdown built in InitCustomUI can bind to it; its subscription in
        /// SetupEvent keeps light.Kind in step.
        /// </summary>
        public ReactiveProperty<LightKind> currentKind = new ReactiveProperty<LightKind>(LightKind.Directional);

        readonly SceneData scene = new SceneData();
        readonly LightItem light = new LightItem();
        /// <summary>
        /// Untinted color from the Color input, kept apart from light.Color so the cookie tint can
        /// be recomputed or removed without losing it.
        /// </summary>
        Color baseColor = Color.white;
        RTProbe ambilightProbe;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            lightData = new LightModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return lightData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out LightModuleData data))
            {
                lightData = data;
                moduleData = lightData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            posXInput.OnFloatChanged.Subscribe(v => light.Position.x = v).AddTo(this);
            posYInput.OnFloatChanged.Subscribe(v => light.Position.y = v).AddTo(this);
            posZInput.OnFloatChanged.Subscribe(v => light.Position.z = v).AddTo(this);
            rotXInput.OnFloatChanged.Subscribe(_ => UpdateDirection()).AddTo(this);
            rotYInput.OnFloatChanged.Subscribe(_ => UpdateDirection()).AddTo(this);
            colorInput.OnColorChanged.Subscribe(c => { baseColor = c; light.Color = c; }).AddTo(this);
            // The clamps apply only to the light; the wrappers keep the raw value, and that raw
            // value is what GetDerivedModuleData saves.
            intensityInput.OnFloatChanged.Subscribe(v => light.Intensity = Mathf.Max(0f, v)).AddTo(this);
            rangeInput.OnFloatChanged.Subscribe(v => light.Range = Mathf.Max(0.01f, v)).AddTo(this);
            spotAngleInput.OnFloatChanged.Subscribe(v => light.SpotAngle = Mathf.Clamp(v, 1f, 179f)).AddTo(this);
            currentKind.Subscribe(k =>
            {
                light.Kind = k;
                light.Color = baseColor;  // drop any stale cookie tint
            }).AddTo(this);
            cookieInput.OnRenderTextureChanged.Subscribe(rt => light.Cookie = rt).AddTo(this);
            // Disconnecting also restores the base color. Update stops sampling once Cookie is
            // null, so without this the last sampled tint would stay on the light.
            cookieInput.OnDisconnect.Subscribe(_ => { light.Cookie = null; light.Color = baseColor; }).AddTo(this);

            ApplyDataToWrappers();
            // The same light object is added once and emitted once; later changes reach consumers
            // through mutation, not through new emissions.
            scene.Lights.Add(light);
            sceneOutput.OnNext(scene);
        }

        public override void InitCustomUI()
        {
            EnumField kindField = ModuleUIHelper.CreateEnumDropdown<LightKind>(currentKind, this);
            GeneratedNode.AddContent(kindField);
        }

        void UpdateDirection()
        {
            // Roll is fixed at 0. With the default pitch 50 and yaw -30, forward becomes about
            // (-0.32, -0.77, 0.56), pointing downward.
            light.Direction = Quaternion.Euler(rotXInput.Value, rotYInput.Value, 0f) * Vector3.forward;
        }

        // Directional/Point cookies act as ambient tint: sample the cookie's mean
        // (RTProbe) and multiply it onto the base color.
        void Update()
        {
            // Spot lights keep the cookie as a real cookie, so no tint is applied, and returning
            // here leaves light.Color untouched.
            if (light.Cookie == null || light.Kind == LightKind.Spot) return;
            if (ambilightProbe == null) ambilightProbe = new RTProbe(16);
            // Amortize readback to every 3rd frame.
            if (Time.frameCount % 3 == 0)
                ambilightProbe.Tick(light.Cookie, null, null);
            // Runs every frame with the last sampled mean, so the tint holds steady between
            // readbacks.
            light.Color = baseColor * ambilightProbe.Latest;
        }

        void ApplyDataToWrappers()
        {
            if (lightData == null) return;
            // Clamping keeps stored ints inside the enum range; for example, 5 becomes 2 and -1
            // becomes 0.
            currentKind.Value = (LightKind)Mathf.Clamp(lightData.kind, 0, 2);
            posXInput.Value = lightData.posX;
            posYInput.Value = lightData.posY;
            posZInput.Value = lightData.posZ;
            rotXInput.Value = lightData.rotX;
            rotYInput.Value = lightData.rotY;
            colorInput.Value = lightData.color;
            intensityInput.Value = lightData.intensity;
            rangeInput.Value = lightData.range;
            spotAngleInput.Value = lightData.spotAngle;
            // Direction depends on both rotation wrappers, so it is recomputed once after both
            // have been written.
            UpdateDirection();
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            lightData = (LightModuleData)md;
            lightData.kind = (int)currentKind.Value;
            lightData.posX = posXInput.Value;
            lightData.posY = posYInput.Value;
            lightData.posZ = posZInput.Value;
            lightData.rotX = rotXInput.Value;
            lightData.rotY = rotYInput.Value;
            lightData.color = colorInput.Value;
            lightData.intensity = intensityInput.Value;
            lightData.range = rangeInput.Value;
            lightData.spotAngle = spotAngleInput.Value;
            return lightData;
        }

        protected override void OnModuleDestroy()
        {
            // The probe exists only if Update has seen a non-Spot cookie, hence the null check.
            ambilightProbe?.Dispose();
        }

        [System.Serializable]
        public class LightModuleData : PolymorphicModuleData
        {
            public int kind;
            public float posX = 0f;
            public float posY = 5f;
            public float posZ = -5f;
            public float rotX = 50f;
            public float rotY = -30f;
            public Color color = Color.white;
            public float intensity = 1.5f;
            public float range = 20f;
            public float spotAngle = 45f;
        }
    }
}
