/*
 * Two ring-buffer stores of GPU frames behind IFrameStore. One keeps each frame in its own
 * RenderTexture. The other keeps frames as slices of one Texture2DArray so shaders can sample the
 * history. Both index the same way: writes go to WriteHead, which wraps at capacity. Once the ring
 * is full, the oldest frame sits at WriteHead, so offset 0 maps there and later offsets follow
 * around the ring.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Fixed-capacity ring of frames. WriteHead is the next slot to overwrite; read offsets run
    /// from 0 (oldest held) to Count-1 (newest).
    /// </summary>
    internal interface IFrameStore : IDisposable
    {
        int CapacityFrames { get; }
        int Count { get; }
        int WriteHead { get; }
        void Write(RenderTexture source);
        bool TryRead(int frameOffset, RenderTexture destination);
        void Clear();
    }

    /// <summary>A frame store whose frames are slices of one Texture2DArray that shaders sample.</summary>
    internal interface ITextureArrayFrameStore
    {
        Texture2DArray TextureArray { get; }
        int OldestSlice { get; }
    }

    /// <summary>
    /// All textures, one per capacity slot, are allocated up front, so memory use is fixed from
    /// construction.
    /// </summary>
    internal sealed class VramFrameStore : IFrameStore
    {
        readonly List<RenderTexture> frames;
        public int CapacityFrames { get; }
        public int Count { get; private set; }
        public int WriteHead { get; private set; }

        public VramFrameStore(int width, int height, int capacityFrames)
        {
            CapacityFrames = capacityFrames;
            frames = new List<RenderTexture>(capacityFrames);
            for (int i = 0; i < capacityFrames; i++)
            {
                var texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = $"FrameBuffer_{i}" };
                texture.Create(); frames.Add(texture);
            }
        }

        public void Write(RenderTexture source)
        {
            if (source == null) return;
            Graphics.Blit(source, frames[WriteHead]);
            WriteHead = (WriteHead + 1) % CapacityFrames;
            Count = Mathf.Min(Count + 1, CapacityFrames);
        }

        public bool TryRead(int frameOffset, RenderTexture destination)
        {
            if (destination == null || frameOffset < 0 || frameOffset >= Count) return false;
            // Until the ring fills, the oldest frame is slot 0. For example, with capacity 4 after
            // 6 writes, WriteHead is 2 and the oldest slot is 2. Offset 3 then reads slot (2+3)%4
            // = 1, the newest frame.
            int oldest = Count == CapacityFrames ? WriteHead : 0;
            Graphics.Blit(frames[(oldest + frameOffset) % CapacityFrames], destination);
            return true;
        }

        /// <summary>
        /// Only the counters reset. Old pixels stay in the textures but can no longer be reached
        /// through TryRead.
        /// </summary>
        public void Clear() { Count = 0; WriteHead = 0; }
        public void Dispose()
        {
            foreach (var frame in frames) if (frame != null) { frame.Release(); UnityEngine.Object.Destroy(frame); }
            frames.Clear(); Count = 0;
        }
    }

    internal sealed class TextureArrayFrameStore : IFrameStore, ITextureArrayFrameStore
    {
        readonly RenderTexture stagingTexture;
        public Texture2DArray TextureArray { get; }
        public int CapacityFrames { get; }
        public int Count { get; private set; }
        public int WriteHead { get; private set; }
        /// <summary>
        /// Same oldest-frame rule as VramFrameStore. It is exposed so shaders can turn offsets into
        /// slice indices themselves.
        /// </summary>
        public int OldestSlice => Count == CapacityFrames ? WriteHead : 0;

        public TextureArrayFrameStore(int width, int height, int capacityFrames)
        {
            CapacityFrames = capacityFrames;
            TextureArray = new Texture2DArray(width, height, capacityFrames, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "FrameBuffer Texture Array" };
            // Apply uploads the empty array to the GPU before the first CopyTexture into it.
            TextureArray.Apply(false, false);
            stagingTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "FrameBuffer Array Staging" };
            stagingTexture.Create();
        }

        public void Write(RenderTexture source)
        {
            if (source == null) return;
            // The blit into staging brings the source to the array's size before CopyTexture,
            // which copies only between textures of equal size.
            Graphics.Blit(source, stagingTexture);
            Graphics.CopyTexture(stagingTexture, 0, 0, TextureArray, WriteHead, 0);
            WriteHead = (WriteHead + 1) % CapacityFrames;
            Count = Mathf.Min(Count + 1, CapacityFrames);
        }

        public bool TryRead(int frameOffset, RenderTexture destination)
        {
            if (destination == null || frameOffset < 0 || frameOffset >= Count) return false;
            int slice = (OldestSlice + frameOffset) % CapacityFrames;
            // Reading reverses the write path: the slice is copied into staging, then blitted to
            // the destination at whatever size the destination has.
            Graphics.CopyTexture(TextureArray, slice, 0, stagingTexture, 0, 0);
            Graphics.Blit(stagingTexture, destination);
            return true;
        }

        public void Clear() { Count = 0; WriteHead = 0; }
        public void Dispose()
        {
            // The staging texture and the array are owned by this store and destroyed with it.
            stagingTexture.Release(); UnityEngine.Object.Destroy(stagingTexture);
            UnityEngine.Object.Destroy(TextureArray);
            Count = 0;
        }
    }
}
