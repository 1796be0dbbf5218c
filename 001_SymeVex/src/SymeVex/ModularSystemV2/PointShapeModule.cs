/*
 * Procedurally generates a ring, sphere, spiral or line point cloud, with a position, rotation,
 * unit scale and white color for each point. SetupEvent merges changes from the count, radius, A
 * and B inputs and from the shape and plane selectors, and reruns Rebuild on each one. Rebuild
 * refills a single PointCloud instance that is published once and reused afterward. Saved data is
 * pushed into the inputs by ApplyDataToWrappers and read back out by GetDerivedModuleData. Update
 * draws the current cloud into the node preview.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Render3D;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Point Cloud from shape: generate points procedurally (Ring/Sphere/Spiral/Line).
    ///
    ///   Ring  : evenly distributed on a circle
    ///   Sphere: evenly distributed on a sphere
    ///   Spiral: A turns around, B vertical extent (as a fraction of Radius)
    ///   Line  : Radius long, scaled by B
    /// Plane: XZ / XY ... Ring's circle / Spiral's layout
    /// </summary>
    [NodeCategory("3D", "PointShape", "Ring/Sphere/Spiral/Line point cloud", 15, "PointShape", false, null)]
    public class PointShapeModule : Module
    {
        const int MaxPoints = 65536;

        public enum ShapeKind { Ring, Sphere, Spiral, Line }
        public enum PlaneKind { XZ, XY }

        [InputPort("Count", "Count", 0)]
        public IntInput countInput = new IntInput(true);

        [InputPort("Radius", "Radius / Length", 1)]
        public FloatInput radiusInput = new FloatInput(true);

        [InputPort("A", "ParamA", 2)]
        public FloatInput paramAInput = new FloatInput(true);

        [InputPort("B", "ParamB", 3)]
        public FloatInput paramBInput = new FloatInput(true);

        [OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        /// <summary>
        /// Both selectors feed Rebuild directly, so changing either one from the UI regenerates the
        /// cloud.
        /// </summary>
        public ReactiveProperty<ShapeKind> currentShape = new ReactiveProperty<ShapeKind>(ShapeKind.Ring);
        public ReactiveProperty<PlaneKind> currentPlane = new ReactiveProperty<PlaneKind>(PlaneKind.XZ);

        [SerializeField] PointShapeModuleData shapeData;

        readonly PointCloud points = new PointCloud();

        // Preview of the latest generated cloud
        VisualElement previewContainer;
        MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            shapeData = new PointShapeModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return shapeData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out PointShapeModuleData loaded)) return false;
            shapeData = loaded;
            moduleData = shapeData;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            Observable.Merge(
                countInput.OnIntChanged.AsUnitObservable(),
                radiusInput.OnFloatChanged.AsUnitObservable(),
                paramAInput.OnFloatChanged.AsUnitObservable(),
                paramBInput.OnFloatChanged.AsUnitObservable(),
                currentShape.AsUnitObservable(),
                currentPlane.AsUnitObservable()
            ).Subscribe(_ => Rebuild()).AddTo(this);

            ApplyDataToWrappers();
            pointsOutput.OnNext(points);
        }

        void ApplyDataToWrappers()
        {
            if (shapeData == null) return;
            // Stored ints are clamped so an out-of-range saved value still maps to a valid enum
            // member.
            currentShape.Value = (ShapeKind)Mathf.Clamp(shapeData.shape, 0, 3);
            currentPlane.Value = (PlaneKind)Mathf.Clamp(shapeData.plane, 0, 1);
            countInput.Value = shapeData.count;
            radiusInput.Value = shapeData.radius;
            paramAInput.Value = shapeData.paramA;
            paramBInput.Value = shapeData.paramB;
        }

        void Rebuild()
        {
            // Count is clamped to 1..MaxPoints, so the divisions by n below never divide by zero.
            int n = Mathf.Clamp(countInput.Value, 1, MaxPoints);
            float radius = radiusInput.Value;
            float a = paramAInput.Value;
            float b = paramBInput.Value;
            bool onXY = currentPlane.Value == PlaneKind.XY;

            points.EnsureCapacity(n);

            switch (currentShape.Value)
            {
                case ShapeKind.Ring:
                    // Circle ON the plane: evenly spaced directions around the perpendicular axis
                    for (int i = 0; i < n; i++)
                    {
                        // Dividing by n instead of n-1 leaves no duplicate point at 360°. For
                        // example, n = 4 gives 0°, 90°, 180° and 270°.
                        float ang = (i / (float)n) * Mathf.PI * 2f;
                        points.Positions[i] = onXY
                            ? new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * radius
                            : new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius;
                        // Each ring point is rotated to follow its angle around the ring.
                        points.Rotations[i] = onXY ? new Vector3(0f, 0f, ang * Mathf.Rad2Deg) : new Vector3(0f, -ang * Mathf.Rad2Deg, 0f);
                    }
                    break;

                case ShapeKind.Sphere:
                    // Sphere independent of the selected plane
                    float inc = Mathf.PI * (3f - Mathf.Sqrt(5f)); // golden-angle spiral (evenly distributed)
                    for (int i = 0; i < n; i++)
                    {
                        // Heights step evenly from 1-1/n down to -1+1/n, each at the center of its
                        // band, so neither pole gets a point. For example, n = 2 gives y = 0.5 and
                        // -0.5.
                        float y = 1f - 2f * ((i + 0.5f) / n);
                        // The ring radius at height y keeps every point on the unit sphere; Max
                        // guards against a slightly negative argument from rounding.
                        float r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                        float ang = inc * i;
                        Vector3 unit = new Vector3(Mathf.Cos(ang) * r, y, Mathf.Sin(ang) * r); // Y = normal
                        points.Positions[i] = unit * radius;
                        // Each point's normal is its unit direction.
                        points.Rotations[i] = Quaternion.FromToRotation(Vector3.up, unit).eulerAngles;
                    }
                    break;

                case ShapeKind.Spiral:
                    // A (turns) around + B height (as a fraction of Radius)
                    for (int i = 0; i < n; i++)
                    {
                        // Unlike Ring, t reaches 1 at the last point, so both ends of the spiral
                        // are included.
                        float t = i / (float)Mathf.Max(1, n - 1);
                        // A counts full turns. With A = 3 the last point sits at 6π, and a
                        // fractional A gives a partial turn.
                        float ang = t * a * Mathf.PI * 2f;
                        if (onXY)
                        {
                            // A flat spiral on the XY plane: radius grows from 15% to 100%
                            float rr = radius * Mathf.Lerp(0.15f, 1f, t);
                            points.Positions[i] = new Vector3(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * rr, 0f);
                            points.Rotations[i] = new Vector3(0f, 0f, ang * Mathf.Rad2Deg);
                        }
                        else
                        {
                            // Height runs from -B*Radius/2 to +B*Radius/2. With the defaults
                            // Radius 5 and B 2, that is -5 to 5.
                            points.Positions[i] = new Vector3(Mathf.Cos(ang) * radius, (t - 0.5f) * b * radius, Mathf.Sin(ang) * radius);
                            points.Rotations[i] = new Vector3(0f, -ang * Mathf.Rad2Deg, 0f);
                        }
                    }
                    break;

                default: // Line
                    // B scales the line's length along X.
                    for (int i = 0; i < n; i++)
                    {
                        // A single point sits at t = 0.5, which places it at the origin.
                        float t = n > 1 ? i / (float)(n - 1) : 0.5f;
                        // Length is Radius times B, with B floored at 0.01 so the line never
                        // collapses. With Radius 5 and B 2, x runs from -5 to 5.
                        points.Positions[i] = new Vector3((t - 0.5f) * radius * Mathf.Max(0.01f, b), 0f, 0f);
                        points.Rotations[i] = Vector3.zero;
                    }
                    break;
            }

            // Scale and color are reset for every point because the same arrays are reused across
            // rebuilds.
            for (int i = 0; i < n; i++)
            {
                points.Scales[i] = Vector3.one;
                points.Colors[i] = Vector4.one;
            }

            points.Count = n;
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentShape, this));
            GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentPlane, this));

            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        void Update()
        {
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            preview.RenderPoints(points, 0.3f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            shapeData = (PointShapeModuleData)md;
            shapeData.shape = (int)currentShape.Value;
            shapeData.plane = (int)currentPlane.Value;
            shapeData.count = countInput.Value;
            shapeData.radius = radiusInput.Value;
            shapeData.paramA = paramAInput.Value;
            shapeData.paramB = paramBInput.Value;
            return shapeData;
        }

        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
        }

        [Serializable]
        public class PointShapeModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Defaults give 64 points on a radius-5 shape, with A = 3 turns and B = 2 for the
            /// spiral height.
            /// </summary>
            public int shape;   // ShapeKind as int
            public int plane;   // PlaneKind as int (0 = XZ, 1 = XY)
            public int count = 64;
            public float radius = 5f;
            public float paramA = 3f;
            public float paramB = 2f;
        }
    }
}
