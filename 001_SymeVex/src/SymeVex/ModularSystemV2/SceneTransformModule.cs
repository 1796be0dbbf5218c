/*
 * Applies one TRS transform to a whole scene. Every instance matrix is pre-multiplied by it, and
 * each light's position, direction and range are mapped into the same space. The node publishes a
 * single SceneData instance in SetupEvent and rewrites its items each Update through a slot pool.
 * Settings move between the serialized data object and the input wrappers on load, refresh and
 * save.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using SymeVex.Render3D;


namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Scene 全体に TRS を乗せる（プリミティブ自体には触らない）。
    /// ライトの位置・向き・範囲も同じ変換に従う。
    /// </summary>
    [NodeCategory("3D", "SceneTransform", "TRS transform on whole scene", 26, "SceneTransform")]
    public class SceneTransformModule : Module
    {
        [SymeVex.UIToolkit.InputPort("Scene", "Scene", 0)]
        public SceneDataInput sceneInput = new SceneDataInput();
        [SymeVex.UIToolkit.InputPort("X", "Translate X", 1)]
        public FloatInput txInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Y", "Translate Y", 2)]
        public FloatInput tyInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Z", "Translate Z", 3)]
        public FloatInput tzInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Rot X", "Rotate X", 4)]
        public FloatInput rxInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Rot Y", "Rotate Y", 5)]
        public FloatInput ryInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Rot Z", "Rotate Z", 6)]
        public FloatInput rzInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Scale", "Uniform Scale", 7)]
        public FloatInput scaleInput = new FloatInput(true);
        [SymeVex.UIToolkit.OutputPort("Scene", "Scene", 0)]
        public SceneDataOutput sceneOutput = new SceneDataOutput();

        [System.Serializable]
        public class SceneTransformModuleData : PolymorphicModuleData
        {
            public float tx, ty, tz;
            public float rx, ry, rz;
            /// <summary>
            /// The defaults give the identity transform: no offset, no rotation and unit scale.
            /// </summary>
            public float scale = 1f;
        }

        [SerializeField] SceneTransformModuleData transformData;

        readonly SceneData scene = new SceneData();
        readonly SceneItemPool pool = new SceneItemPool();
        /// <summary>
        /// Reusable light objects. The list only grows, and the output scene's lights are these
        /// copies, never the input's own objects.
        /// </summary>
        readonly List<LightItem> lightPool = new List<LightItem>();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            transformData = new SceneTransformModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return transformData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out SceneTransformModuleData d))
            {
                transformData = d;
                moduleData = transformData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            sceneOutput.OnNext(scene);
        }

        void ApplyDataToWrappers()
        {
            if (transformData == null) return;
            txInput.Value = transformData.tx;
            tyInput.Value = transformData.ty;
            tzInput.Value = transformData.tz;
            rxInput.Value = transformData.rx;
            ryInput.Value = transformData.ry;
            rzInput.Value = transformData.rz;
            scaleInput.Value = transformData.scale;
        }

        void Update()
        {
            SceneData input = sceneInput.Value;
            // With no input, the pool is synced to zero items and the light list is cleared, so
            // stale items are not drawn.
            if (input == null) { pool.SyncSceneItems(scene, 0); scene.Lights.Clear(); return; }

            Quaternion rot = Quaternion.Euler(rxInput.Value, ryInput.Value, rzInput.Value);
            // The scale is floored at 0.0001, so a zero or negative value cannot collapse or
            // mirror the scene. The same value also scales light ranges below.
            float s = Mathf.Max(0.0001f, scaleInput.Value);
            // TRS composes scale first, then rotation, then translation.
            Matrix4x4 m = Matrix4x4.TRS(
                new Vector3(txInput.Value, tyInput.Value, tzInput.Value),
                rot,
                Vector3.one * s);

            pool.SyncSceneItems(scene, input.Items.Count);
            for (int k = 0; k < input.Items.Count; k++)
            {
                DrawItem src = input.Items[k];
                SceneItemSlot slot = pool.GetSlot(k);
                int count = src != null ? src.Count : 0;
                // Null, empty or matrix-less items keep their slot with a zero count, so slot
                // indices stay aligned with the input items.
                if (count == 0 || src.Matrices == null) { slot.Item.Count = 0; continue; }

                slot.EnsureCapacity(count);
                slot.Item.Mesh = src.Mesh;
                slot.Item.Material = src.Material;
                for (int i = 0; i < count; i++)
                {
                    // m on the left transforms each instance in scene space, so the arrangement
                    // moves as a whole. Colours and time offsets are copied unchanged, with white
                    // and 0 used where the source arrays are missing or short.
                    slot.Matrices[i] = m * src.Matrices[i];
                    slot.Colors[i] = src.Colors != null && src.Colors.Length > i ? src.Colors[i] : Vector4.one;
                    slot.TimeOffset[i] = src.TimeOffset != null && src.TimeOffset.Length > i ? src.TimeOffset[i] : 0f;
                }
                slot.Item.Count = count;
            }

            while (lightPool.Count < input.Lights.Count) lightPool.Add(new LightItem());
            scene.Lights.Clear();
            // The light pool has already been grown to the input's light count, so lightPool[i]
            // exists for every i here.
            for (int i = 0; i < input.Lights.Count; i++)
            {
                LightItem src = input.Lights[i];
                LightItem dst = lightPool[i];
                dst.Kind = src.Kind;
                // The position takes the full transform. A light at (1,0,0), with scale 2 and
                // translation (0,5,0), ends up at (2,5,0).
                dst.Position = m.MultiplyPoint3x4(src.Position);
                // The direction is only rotated, so the scale does not change its length.
                dst.Direction = rot * src.Direction;
                dst.Color = src.Color;
                dst.Intensity = src.Intensity;
                // The range grows with the same uniform scale, so lit volumes keep their size
                // relative to the geometry.
                dst.Range = src.Range * s;
                dst.SpotAngle = src.SpotAngle;
                dst.Cookie = src.Cookie;
                scene.Lights.Add(dst);
            }
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is another data type. The current port values are written back
            // so that they are saved.
            transformData = (SceneTransformModuleData)md;
            transformData.tx = txInput.Value;
            transformData.ty = tyInput.Value;
            transformData.tz = tzInput.Value;
            transformData.rx = rxInput.Value;
            transformData.ry = ryInput.Value;
            transformData.rz = rzInput.Value;
            transformData.scale = scaleInput.Value;
            return transformData;
        }
    }
}
