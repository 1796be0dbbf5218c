/*
 * Converts a Path into a fixed budget of evenly spaced points each frame for a point-cloud output.
 * Update measures every polyline with x stretched by the screen aspect ratio, splits the Count
 * budget across polylines in proportion to length, and resamples each at equal arc-length steps
 * into the shared PointCloud buffers, then sets the total written. The same PointCloud is emitted
 * once in SetupEvent and refilled in place; an empty or zero-length path sets its count to 0.
 * LateUpdate renders a small preview when the node UI asks for one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SymeVex.Render3D;
using TMPro;
using Unity.Collections;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>経路を等間隔に並ぶ点群に直す。</summary>
    [NodeCategory("Path", "Path To Points", "Resample a Path into a point cloud", RequiredPhase = 2)]
    public class PathToPointsModule : Module
    {
        /// <summary>
        /// Bounds applied to Count wherever it is read or saved; the minimum leaves room for at
        /// least four polylines of two points.
        /// </summary>
        private const int MinPoints = 8;
        private const int MaxPoints = 2048;

        [InputPort("Path", "Path")]
        public PathInput pathInput = new PathInput();

        [InputPort("Count", "Count", 1)]
        public IntInput countInput = new IntInput(true);

        [InputPort("Size", "Size", 2)]
        public FloatInput sizeInput = new FloatInput(true);

        [OutputPort("Points", "PointCloud")]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        /// <summary>
        /// lengths and shares are indexed by polyline; allocOrder lists polylines with positive
        /// length, longest first.
        /// </summary>
        private readonly PointCloud points = new PointCloud();
        private readonly List<float> lengths = new List<float>();
        private readonly List<int> shares = new List<int>();
        private readonly List<int> allocOrder = new List<int>();

        [SerializeField]
        private PathToPointsModuleData pathPointsData;

        // Count 不足の警告は解消されるまで 1 回だけ出す
        private bool warnedOverBudget;
        private VisualElement previewContainer;
        private MiniPreviewRenderer preview;

        [Serializable]
        public class PathToPointsModuleData : PolymorphicModuleData
        {
            public int count = 256;
            public float size = 20f;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            pathPointsData = new PathToPointsModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return pathPointsData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out PathToPointsModuleData data))
            {
                return false;
            }

            pathPointsData = data;
            moduleData = pathPointsData;
            ApplyDataToWrappers();
            return true;
        }

        private void ApplyDataToWrappers()
        {
            if (pathPointsData == null)
            {
                return;
            }

            // Count is clamped on load, e.g. a saved 5000 becomes 2048.
            countInput.Value = Mathf.Clamp(pathPointsData.count, MinPoints, MaxPoints);
            sizeInput.Value = pathPointsData.size;
        }

        protected override void SetupEvent()
        {
            // 経路が切断されたら点群を空にする
            pathInput.OnDisconnect.Subscribe(_ => points.Count = 0).AddTo(this);

            ApplyDataToWrappers();
            // Emitted once; Update changes this instance in place each frame.
            pointsOutput.OnNext(points);
        }

        private void Update()
        {
            // The path is polled every frame, so contents changed in place by the sender are
            // picked up.
            PathData path = pathInput.Value;

            if (path == null || path.Count == 0)
            {
                points.Count = 0;
                return;
            }

            // Count is clamped to 8..2048 each frame, e.g. 4 becomes 8. The aspect below divides
            // by at least 1 and has a floor of 0.01; 1920 by 1080 gives about 1.78.
            int budget = Mathf.Clamp(countInput.Value, MinPoints, MaxPoints);
            // 横方向を画面のアスペクト比（GlobalSettings の幅 / 高さ）で補正する
            float aspect = Mathf.Max(0.01f,
                (float)GlobalSettings.Instance.Global_x_width / Mathf.Max(1, GlobalSettings.Instance.Global_y_height));
            // A size below 0.1 is raised to 0.1.
            float size = Mathf.Max(0.1f, sizeInput.Value);

            // Count は頂点総数。経路長に比例して各輪郭へ配分する
            float totalLength = MeasureLengths(path, aspect);

            // A path whose polylines all have zero length leaves nothing to place.
            if (totalLength <= 0f)
            {
                points.Count = 0;
                return;
            }

            // Capacity for the whole budget is reserved first, since the shares never add up to
            // more than it.
            points.EnsureCapacity(budget);
            AllocateShares(path, budget);

            int written = 0;

            // Polylines with a share under two, such as dropped or zero-length ones, write
            // nothing.
            for (int i = 0; i < path.polylines.Count && written < budget; i++)
            {
                int share = shares[i];

                if (share < 2)
                {
                    continue;
                }

                bool isClosed = i < path.closed.Count && path.closed[i];
                // Each polyline writes its points right after the previous one's, starting at
                // offset written.
                written += Resample(path.polylines[i], isClosed, share, lengths[i], size, aspect, written);
            }

            points.Count = written;
        }

        // 各輪郭に最低 2 頂点を配り、残りの予算を経路長で按分する
        private void AllocateShares(PathData path, int budget)
        {
            // One zero entry per polyline, so polylines that are not allocated keep share 0.
            shares.Clear();
            allocOrder.Clear();

            float totalLength = 0f;

            for (int i = 0; i < path.polylines.Count; i++)
            {
                shares.Add(0);

                if (lengths[i] > 0f)
                {
                    allocOrder.Add(i);
                }
            }

            // Longest first, so trimming drops the shortest and leftover points go to the longest.
            allocOrder.Sort((a, b) => lengths[b].CompareTo(lengths[a]));

            // Every kept polyline needs two points, so at most budget/2 fit, e.g. 128 for Count
            // 256.
            int maxPerPath = budget / 2;

            // 全輪郭に 2 頂点ずつ配れない場合は短い輪郭を落とす
            if (allocOrder.Count > maxPerPath)
            {
                if (!warnedOverBudget)
                {
                    warnedOverBudget = true;
                    Debug.LogWarning($"[PathToPoints] 輪郭{allocOrder.Count}本に対し Count={budget} では足りないため、短い輪郭を落とす(解消まで再警告しない)");
                }

                allocOrder.RemoveRange(maxPerPath, allocOrder.Count - maxPerPath);
            }
            else
            {
                // Resetting lets the warning appear again if the budget falls short later.
                warnedOverBudget = false;
            }

            if (allocOrder.Count == 0)
            {
                return;
            }

            foreach (int i in allocOrder)
            {
                shares[i] = 2;
                totalLength += lengths[i];
            }

            // Worked example: budget 10, lengths 3 and 1; both get 2, extraBudget is 6, the floors
            // give 4 and 1, and the remainder of 1 goes to the longer, ending with 7 and 3.
            int extraBudget = budget - allocOrder.Count * 2;
            int distributed = 0;

            foreach (int i in allocOrder)
            {
                int extra = Mathf.FloorToInt(extraBudget * (lengths[i] / totalLength));
                shares[i] += extra;
                distributed += extra;
            }

            // FloorToInt で残った端数は長い順に 1 つずつ配る（Count は越えない）
            int remainder = extraBudget - distributed;

            // The loop makes at most one pass over the kept polylines, so none gets more than one
            // extra point here.
            for (int rank = 0; rank < allocOrder.Count && remainder > 0; rank++, remainder--)
            {
                shares[allocOrder[rank]]++;
            }
        }

        /// <summary>
        /// Uses the same aspect-stretched distance as Resample, so the per-polyline totals match
        /// the steps it walks.
        /// </summary>
        private float MeasureLengths(PathData path, float aspect)
        {
            lengths.Clear();

            float total = 0f;

            for (int pi = 0; pi < path.polylines.Count; pi++)
            {
                Vector2[] polyline = path.polylines[pi];
                bool isClosed = pi < path.closed.Count && path.closed[pi];
                float length = 0f;

                if (polyline != null && polyline.Length >= 2)
                {
                    // A closed polyline adds the segment from its last point back to the first
                    // through the modulo index.
                    int segmentCount = isClosed ? polyline.Length : polyline.Length - 1;

                    for (int i = 0; i < segmentCount; i++)
                    {
                        length += SegmentLength(polyline[i], polyline[(i + 1) % polyline.Length], aspect);
                    }
                }

                lengths.Add(length);
                total += length;
            }

            return total;
        }

        private static float SegmentLength(Vector2 a, Vector2 b, float aspect)
        {
            // Stretching x by the aspect measures distances as they appear on screen, so points
            // spread evenly in view rather than in 0..1 space.
            float dx = (b.x - a.x) * aspect;
            float dy = b.y - a.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        // 戻り値 = 書いた頂点数。閉曲線は端点を重複させずに count 等分する
        private int Resample(Vector2[] polyline, bool isClosed, int count, float length, float size, float aspect, int offset)
        {
            if (polyline == null || polyline.Length < 2 || count < 2)
            {
                return 0;
            }

            int segmentCount = isClosed ? polyline.Length : polyline.Length - 1;
            // Closed example: length 1 and count 4 give step 0.25 and targets 0, 0.25, 0.5, 0.75,
            // not repeating the start; open example: length 0.9 and count 4 give step 0.3, placing
            // points at both ends.
            float step = isClosed ? length / count : length / (count - 1);
            int segment = 0;
            float segmentStart = 0f;
            // The modulo keeps the index in range; callers pass at least two points.
            float segmentLength = SegmentLength(polyline[0], polyline[1 % polyline.Length], aspect);

            for (int i = 0; i < count; i++)
            {
                // Min against length keeps float error in step*i from passing the end.
                float target = Mathf.Min(step * i, length);

                // Advances through segments until the target falls inside one; it stops at the
                // last segment, where any overshoot is clamped through t.
                while (segment < segmentCount - 1 && target > segmentStart + segmentLength)
                {
                    segmentStart += segmentLength;
                    segment++;
                    segmentLength = SegmentLength(polyline[segment], polyline[(segment + 1) % polyline.Length], aspect);
                }

                // Zero-length segments take their start point to avoid dividing by zero.
                float t = segmentLength > 1e-6f ? Mathf.Clamp01((target - segmentStart) / segmentLength) : 0f;
                Vector2 p = Vector2.Lerp(polyline[segment], polyline[(segment + 1) % polyline.Length], t);
                // Example for the placement below: p = (1, 1), size 20, aspect 1.78 gives x = 10
                // and y ≈ 5.6, so the cloud spans size wide and size/aspect tall around the
                // origin.
                int dest = offset + i;

                // 中心原点に移し、縦はアスペクト比で割る
                points.Positions[dest] = new Vector3((p.x - 0.5f) * size, (p.y - 0.5f) * size / aspect, 0f);
                // Each written slot also gets zero rotation, unit scale and a color of all ones.
                points.Rotations[dest] = Vector3.zero;
                points.Scales[dest] = Vector3.one;
                points.Colors[dest] = Vector4.one;
            }

            return count;
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private void LateUpdate()
        {
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this))
            {
                return;
            }

            // The preview renderer is created on first use and only while the node UI requests
            // ticks.
            preview ??= new MiniPreviewRenderer();
            preview.RenderPoints(points, 0.3f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            pathPointsData = (PathToPointsModuleData)md;
            // Saved values come from the ports, with Count clamped the same way as on load.
            pathPointsData.count = Mathf.Clamp(countInput.Value, MinPoints, MaxPoints);
            pathPointsData.size = sizeInput.Value;
            return pathPointsData;
        }

        protected override void OnModuleDestroy()
        {
            preview?.Dispose();
            pathInput.Dispose();
            countInput.Dispose();
            sizeInput.Dispose();
        }
    }
}
