/*
 * Holds render-side scene data. SceneItemPool owns reusable slots whose DrawItems point at
 * per-slot arrays that only grow. SyncSceneItems keeps SceneData.Items pointing at the DrawItems
 * of the first count slots, rebuilding the list only when its length or references differ.
 * PointCloud keeps parallel per-point arrays with Count as the live length, and CameraData builds
 * view and projection matrices from clamped parameters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.Render3D
{
    /// <summary>
    /// スロットは List 要素だが、要素が配列差し替えされてもクロス参照が追従できるように、
    /// Sync の比較は「順番かつ同一参照」に限定する。
    /// </summary>
    public class SceneItemSlot
    {
        public readonly DrawItem Item = new DrawItem();
        public Matrix4x4[] Matrices = Array.Empty<Matrix4x4>();
        public Vector4[] Colors = Array.Empty<Vector4>();
        public float[] TimeOffset = Array.Empty<float>();

        /// <summary>
        /// Array.Resize allocates new arrays, so the DrawItem is re-pointed on every call to keep
        /// it referring to the current ones; Item.Count is left for the caller to set.
        /// </summary>
        public void EnsureCapacity(int n)
        {
            // The three arrays are always resized together, so the length of Matrices stands for
            // all of them.
            if (Matrices.Length < n)
            {
                Array.Resize(ref Matrices, n);
                Array.Resize(ref Colors, n);
                Array.Resize(ref TimeOffset, n);
            }
            Item.Matrices = Matrices;
            Item.Colors = Colors;
            Item.TimeOffset = TimeOffset;
        }
    }

    public class SceneItemPool
    {
        private readonly List<SceneItemSlot> slots = new List<SceneItemSlot>();

        public SceneItemSlot GetSlot(int index)
        {
            while (slots.Count <= index) slots.Add(new SceneItemSlot());
            return slots[index];
        }

        public void SyncSceneItems(SceneData scene, int count)
        {
            // Unused slots keep their DrawItem but drop to Count 0, so any remaining reference
            // draws nothing.
            for (int i = count; i < slots.Count; i++) slots[i].Item.Count = 0;

            // When the list already holds the same DrawItems in the same order, it is left
            // untouched rather than cleared and refilled.
            if (scene.Items.Count == count)
            {
                bool same = true;
                for (int i = 0; i < count; i++)
                {
                    if (!ReferenceEquals(scene.Items[i], slots[i].Item)) { same = false; break; }
                }
                if (same) return;
            }

            // Rebuilding drops any other items that were in scene.Items.
            scene.Items.Clear();
            for (int i = 0; i < count; i++) scene.Items.Add(GetSlot(i).Item);
        }
    }

    public class LightItem
    {
        public LightKind Kind;
        public Vector3 Position;
        public Vector3 Direction = Vector3.forward;
        public Color Color = Color.white;
        public float Intensity = 1f;
        public float Range = 20f;
        public float SpotAngle = 45f;
        public RenderTexture Cookie;
    }

    public class DrawItem
    {
        public Mesh Mesh;
        public Material Material;
        public Matrix4x4[] Matrices;
        public Vector4[] Colors;
        public float[] TimeOffset;
        public int Count;
        public bool Transparent;
    }

    public class SceneData
    {
        public readonly List<DrawItem> Items = new List<DrawItem>();
        public readonly List<LightItem> Lights = new List<LightItem>();

        public void Clear()
        {
            Items.Clear();
            Lights.Clear();
        }
    }

    /// <summary>
    /// 点データ。
    /// 配列は毎フレーム再確保せず容量を保ったまま使い回す(Count が有効数)。
    /// </summary>
    public class PointCloud
    {
        /// <summary>
        /// Index i of each array describes one point; only the first Count entries are valid.
        /// </summary>
        public Vector3[] Positions = Array.Empty<Vector3>();
        public Vector3[] Rotations = Array.Empty<Vector3>();
        public Vector3[] Scales = Array.Empty<Vector3>();
        public Vector4[] Colors = Array.Empty<Vector4>();
        public float[] TimeOffset = Array.Empty<float>();
        public float[] Weight = Array.Empty<float>();
        /// <summary>点のキー値の同梱。false の場合は index/Count を 0..1 として扱ってよい</summary>
        public bool HasWeight;
        public int Count;

        /// <summary>点 i のキー値(0..1)。重みがあればそれを、なければ順序を正規化したものを返す</summary>
        public float KeyAt(int i) => HasWeight ? Weight[i] : (Count <= 1 ? 0f : (float)i / (Count - 1));

        public void EnsureCapacity(int n)
        {
            if (Positions.Length >= n) return;
            Array.Resize(ref Positions, n);
            Array.Resize(ref Rotations, n);
            Array.Resize(ref Scales, n);
            Array.Resize(ref Colors, n);
            Array.Resize(ref TimeOffset, n);
            Array.Resize(ref Weight, n);
        }

        /// <summary>
        /// Only src.Count elements are copied; entries beyond Count keep whatever they held before.
        /// A null source empties the cloud.
        /// </summary>
        public void CopyFrom(PointCloud src)
        {
            if (src == null) { Count = 0; return; }
            EnsureCapacity(src.Count);
            Array.Copy(src.Positions, Positions, src.Count);
            Array.Copy(src.Rotations, Rotations, src.Count);
            Array.Copy(src.Scales, Scales, src.Count);
            Array.Copy(src.Colors, Colors, src.Count);
            Array.Copy(src.TimeOffset, TimeOffset, src.Count);
            Array.Copy(src.Weight, Weight, src.Count);
            HasWeight = src.HasWeight;
            Count = src.Count;
        }
    }

    /// <summary>
    /// 3D空間カメラ {位置, 回転, 画角, near, far, 投影方式}。
    /// </summary>
    public struct CameraData
    {
        public Vector3 Position;
        public Quaternion Rotation;
        /// <summary>垂直画角(度・Perspective 時)</summary>
        public float Fov;
        public float Near;
        public float Far;
        /// <summary>true なら Orthographic、false なら Perspective</summary>
        public bool Orthographic;
        public float OrthoSize;

        /// <summary>既定値: Z=-10 に置いた画角60度の透視カメラ。near/far は広めの安全域。</summary>
        public static CameraData Default => new CameraData
        {
            Position = new Vector3(0f, 0f, -10f),
            Rotation = Quaternion.identity,
            Fov = 60f,
            Near = 0.1f,
            Far = 1000f,
            Orthographic = false,
            OrthoSize = 10f,
        };

        /// <summary>
        /// Validity depends on Fov alone, even for orthographic cameras; default(CameraData) has
        /// Fov 0 and is invalid.
        /// </summary>
        public bool IsValid => Fov > 0f;

        /// <summary>View 行列(ワールド→カメラ空間)。カメラ姿勢の逆行列に Z 反転を掛ける。</summary>
        public Matrix4x4 GetViewMatrix()
        {
            // Unity's view convention has the camera looking down -Z, so a Z flip is applied after
            // the inverted pose.
            var m = Matrix4x4.TRS(Position, Rotation, Vector3.one).inverse;
            var conv = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
            return conv * m;
        }

        public Matrix4x4 GetProjectionMatrix(float aspect)
        {
            if (Orthographic)
            {
                // OrthoSize is the half-height and is floored at 0.01. Near is floored at 0.001,
                // and Far is kept at least Near+0.001, e.g. Near 5 with Far 2 gives a far plane of
                // 5.001.
                float halfH = Mathf.Max(0.01f, OrthoSize);
                float halfW = halfH * aspect;
                return Matrix4x4.Ortho(-halfW, halfW, -halfH, halfH, Mathf.Max(0.001f, Near), Mathf.Max(Near + 0.001f, Far));
            }
            // Fov is clamped to 1..179 degrees so the perspective matrix stays finite.
            return Matrix4x4.Perspective(Mathf.Clamp(Fov, 1f, 179f), aspect, Mathf.Max(0.001f, Near), Mathf.Max(Near + 0.001f, Far));
        }
    }
}
