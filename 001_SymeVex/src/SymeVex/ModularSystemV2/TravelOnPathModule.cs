/*
 * Places a number of travelers evenly along a polyline taken from an input point cloud, moves them
 * with a phase value, and outputs them as a point cloud whose colors, time offsets and weights are
 * interpolated from the path. Phase, count and scale are port inputs. Orientation mode and the
 * closed-loop flag are reactive properties edited through the custom UI. ApplyDataToWrappers and
 * GetDerivedModuleData sync all five with the serialized data. SetupEvent publishes the reused
 * buffer once, and Update refills it each frame. LateUpdate renders the buffer into a small
 * preview texture once InitCustomUI has created the container, and the renderer is disposed when
 * the module is destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;
using Unity.AppUI.UI;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "TravelOnPath", "Travelers moving along path", 36, "TravelOnPath")]
    public class TravelOnPathModule : Module
    {
        public enum OrientKind { None, Tangent2D, Tangent3D }
        /// <summary>
        /// Upper bound for the traveler count; Update clamps the Count input to 1..1024.
        /// </summary>
        const int MaxTravelers = 1024;

        [Serializable]
        public class TravelOnPathModuleData : PolymorphicModuleData
        {
            public float phase;
            public int travelers = 3;
            /// <summary>
            /// Stored as an int; ApplyDataToWrappers clamps it into the OrientKind range when
            /// loading.
            /// </summary>
            public int orient = 1; // Tangent2D
            public bool closed = true;
            public float scale = 1.0f;
        }

        [SerializeField]
        private TravelOnPathModuleData travelData;

        [InputPort("Points", "PointCloud", 0)]
        public PointCloudInput pointsInput = new PointCloudInput();
        [InputPort("Phase", "Phase", 1)]
        public FloatInput phaseInput = new FloatInput(true);
        [InputPort("Count", "Travelers", 2)]
        public IntInput travelersInput = new IntInput(true);
        [InputPort("Scale", "Traveler Scale", 3)]
        public FloatInput scaleInput = new FloatInput(true);

        [OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        public ReactiveProperty<OrientKind> currentOrient = new ReactiveProperty<OrientKind>(OrientKind.Tangent2D);
        public ReactiveProperty<bool> closed = new ReactiveProperty<bool>(true);

        // Reused output buffer
        private readonly PointCloud output = new PointCloud();

        // Preview under the module's port/property cards
        private VisualElement previewContainer;
        /// <summary>
        /// Created lazily on the first LateUpdate that actually draws.
        /// </summary>
        private MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            travelData = new TravelOnPathModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return travelData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out TravelOnPathModuleData data))
            {
                travelData = data;
                moduleData = travelData;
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

        private void ApplyDataToWrappers()
        {
            if (travelData == null) return;
            // Out-of-range stored values are clamped, for example 5 becomes Tangent3D and -1
            // becomes None.
            currentOrient.Value = (OrientKind)Mathf.Clamp(travelData.orient, 0, (int)OrientKind.Tangent3D);
            closed.Value = travelData.closed;
            travelersInput.Value = travelData.travelers;
            phaseInput.Value = travelData.phase;
            scaleInput.Value = travelData.scale;
        }

        private void Update()
        {
            var src = pointsInput.Value;
            // At least two points are needed to form a segment; anything less produces an empty
            // output.
            if (src == null || src.Count < 2)
            {
                output.Count = 0;
                return;
            }

            int n = Mathf.Clamp(travelersInput.Value, 1, MaxTravelers);
            float basePhase = phaseInput.Value;
            float s = Mathf.Max(0.001f, scaleInput.Value);
            bool isClosed = closed.Value;
            OrientKind orient = currentOrient.Value;

            // A closed path adds a segment from the last point back to the first: 4 points give 4
            // segments when closed and 3 when open.
            int segments = isClosed ? src.Count : src.Count - 1;
            // Sizes the buffers for n travelers before they are written by index below.
            output.EnsureCapacity(n);

            for (int i = 0; i < n; i++)
            {
                // Traveler i is offset by (i / count) along the path.
                float u = basePhase + (float)i / n;
                // Subtracting Floor keeps only the fractional part of u, so any phase, including a
                // negative one, wraps into [0,1) before being scaled to segments. Example: phase
                // 0.9, n=3, i=1, 4 segments gives u≈1.233, fraction 0.233, f≈0.933, i0=0 and
                // t≈0.933.
                float f = (u - Mathf.Floor(u)) * segments;
                // The Min keeps i0 a valid segment index if float rounding makes f equal segments.
                int i0 = Mathf.Min(Mathf.FloorToInt(f), segments - 1);
                float t = f - i0;

                Vector3 p0 = src.Positions[i0];
                // The modulo wraps the last segment of a closed loop back to point 0. On an open
                // path i0 is at most Count-2, so no wrap happens.
                Vector3 p1 = src.Positions[(i0 + 1) % src.Count];
                Vector3 pos = Vector3.Lerp(p0, p1, t);
                // Unnormalized segment direction; it is zero when two consecutive points coincide.
                Vector3 tangent = p1 - p0;

                output.Positions[i] = pos;
                output.Scales[i] = Vector3.one * s;
                output.Colors[i] = Vector4.Lerp(src.Colors[i0], src.Colors[(i0 + 1) % src.Count], t);
                // Colors and time offsets use the same t as the position. The weight on the next
                // line lerps src.KeyAt values of the same two points.
                output.TimeOffset[i] = Mathf.Lerp(src.TimeOffset[i0], src.TimeOffset[(i0 + 1) % src.Count], t);
                // Weight interpolates along the path - a numeric field rides along.
                output.Weight[i] = Mathf.Lerp(src.KeyAt(i0), src.KeyAt((i0 + 1) % src.Count), t);

                switch (orient)
                {
                    case OrientKind.Tangent2D:
                        // Rotates only about Z, using the tangent's angle in the XY plane in
                        // degrees; a tangent of (0,1,0) gives 90.
                        output.Rotations[i] = new Vector3(0, 0, Mathf.Atan2(tangent.y, tangent.x) * Mathf.Rad2Deg);
                        break;
                    case OrientKind.Tangent3D:
                        // Faces along the tangent with world up. Near-zero tangents get a zero
                        // rotation, because LookRotation needs a non-zero direction.
                        output.Rotations[i] = tangent.sqrMagnitude > 1e-8f
                            ? Quaternion.LookRotation(tangent.normalized, Vector3.up).eulerAngles
                            : Vector3.zero;
                        break;
                    default:
                        output.Rotations[i] = Vector3.zero;
                        break;
                }
            }
            // Count is set only after all n entries are filled. HasWeight follows the source
            // cloud.
            output.Count = n;
            output.HasWeight = src.HasWeight;
        }

        /// <summary>
        /// Creates UI controls for the orientation mode, closed switch and a preview
        /// that draws the travelers in place.
        /// </summary>
        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(SymeVex.UIToolkit.ModuleUIHelper.CreateEnumDropdown<OrientKind>(currentOrient, this));
            GeneratedNode.AddContent(SymeVex.UIToolkit.ModuleUIHelper.CreateToggle(closed, this, "Closed (loop)"));

            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        /// <summary>Draws the traveler points under the property cards.</summary>
        private void LateUpdate()
        {
            // Skips drawing until InitCustomUI has created the container and NodePreviewUI allows
            // a tick.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this))
                return;

            preview ??= new MiniPreviewRenderer();
            preview.RenderPoints(output, 0.5f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast assumes md is this module's data type. The current property and input
            // values are written into it.
            travelData = (TravelOnPathModuleData)md;
            travelData.orient = (int)currentOrient.Value;
            travelData.closed = closed.Value;
            travelData.travelers = travelersInput.Value;
            travelData.phase = phaseInput.Value;
            travelData.scale = scaleInput.Value;
            return travelData;
        }

        protected override void OnModuleDestroy()
        {
            // Null-conditional because the preview exists only if LateUpdate ever drew.
            preview?.Dispose();
        }
    }
}
