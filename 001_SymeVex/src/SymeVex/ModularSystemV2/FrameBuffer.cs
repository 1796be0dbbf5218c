/*
 * Wraps one IFrameStore and adds the frame size, the store fps and a running count of every frame
 * written. Frames can then be addressed by relative offset, by normalized position or by absolute
 * frame number. Reconfigure chooses the store kind: a texture-array store when shader access is
 * requested, otherwise a set of RenderTextures.
 */
using System;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    public sealed class FrameBuffer : IDisposable
    {
        IFrameStore store;
        public int Width { get; private set; } = 1;
        public int Height { get; private set; } = 1;
        public int StoreFps { get; private set; } = 30;
        public int CapacityFrames => store?.CapacityFrames ?? 0;
        public int Count => store?.Count ?? 0;
        public int WriteHead => store?.WriteHead ?? 0;
        /// <summary>
        /// Counts every Write that had a store and a source, including frames since overwritten.
        /// Absolute frame numbers derive from it.
        /// </summary>
        public long TotalWritten { get; private set; }
        /// <summary>
        /// For example, with capacity 10 after 25 writes, Count is 10, the oldest absolute frame is
        /// 15 and the newest is 24. With nothing held, the newest equals TotalWritten.
        /// </summary>
        public long OldestAbsoluteFrame => TotalWritten - Count;
        public long NewestAbsoluteFrame => Count > 0 ? TotalWritten - 1 : TotalWritten;
        public bool SupportsShaderAccess => store is ITextureArrayFrameStore;

        public FrameBuffer(int width, int height, int storeFps, int capacityFrames, bool shaderAccess = false)
        {
            Reconfigure(width, height, storeFps, capacityFrames, shaderAccess);
        }

        public void Reconfigure(int width, int height, int storeFps, int capacityFrames, bool shaderAccess = false)
        {
            width = Mathf.Max(1, width); height = Mathf.Max(1, height); storeFps = Mathf.Max(1, storeFps); capacityFrames = Mathf.Max(1, capacityFrames);
            // True when the existing store is already of the requested kind. Only then, with
            // matching size, fps and capacity, is the rebuild skipped.
            bool currentShaderAccess = shaderAccess ? store is TextureArrayFrameStore : store is VramFrameStore;
            if (store != null && currentShaderAccess && Width == width && Height == height && StoreFps == storeFps && store.CapacityFrames == capacityFrames) return;
            // A rebuild disposes the old store, so all held frames are lost.
            store?.Dispose(); Width = width; Height = height; StoreFps = storeFps;
            store = CreateStore(width, height, capacityFrames, shaderAccess);
        }
        static IFrameStore CreateStore(int width, int height, int capacityFrames, bool shaderAccess) => shaderAccess
            ? new TextureArrayFrameStore(width, height, capacityFrames)
            : new VramFrameStore(width, height, capacityFrames);

        public bool TryGetTextureArray(out Texture2DArray textureArray, out int count, out int oldestSlice)
        {
            if (store is ITextureArrayFrameStore shaderStore)
            {
                textureArray = shaderStore.TextureArray; count = Count; oldestSlice = shaderStore.OldestSlice;
                return textureArray != null;
            }
            textureArray = null; count = 0; oldestSlice = 0; return false;
        }
        public void Write(RenderTexture source)
        {
            if (store == null || source == null) return;
            store.Write(source); TotalWritten++;
        }
        public bool TryRead(float normalizedPosition, RenderTexture destination)
        {
            if (Count == 0) return false;
            // Maps 0..1 across the held frames. For example, 0.5 with Count 11 gives offset 5, and
            // 1 gives the newest frame.
            int offset = Mathf.RoundToInt(Mathf.Clamp01(normalizedPosition) * (Count - 1));
            return store.TryRead(offset, destination);
        }
        public bool TryReadFrame(int frameOffset, RenderTexture destination) => store != null && store.TryRead(frameOffset, destination);

        public bool TryReadAbsolute(long absoluteFrame, RenderTexture destination)
        {
            if (Count == 0) return false;
            // Requests older than the held range or newer than the last write clamp to the nearest
            // held frame. In the capacity-10 example, absolute 3 reads the oldest frame and
            // absolute 20 reads offset 5.
            long clamped = Math.Max(OldestAbsoluteFrame, Math.Min(NewestAbsoluteFrame, absoluteFrame));
            return store.TryRead((int)(clamped - OldestAbsoluteFrame), destination);
        }
        public void Clear() => store?.Clear();
        public void Dispose() { store?.Dispose(); store = null; }
    }
}
