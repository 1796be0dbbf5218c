/*
 * Measures the average color of a render texture without stalling the CPU. Tick downsizes the
 * source into a small square texture and starts an asynchronous GPU readback. OnReadback later
 * averages the returned pixels into Latest and hands the raw pixels to OnRawData listeners. Only
 * one readback runs at a time, so callers may call Tick freely, and extra calls return false.
 * Dispose frees the small texture, and a readback that finishes after that is ignored.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// RT が 1×1  に縮小されたらの色を取りたい場合はRTProbeを使用してください。
    /// </summary>
    public class RTProbe : IDisposable
    {
        readonly int size;
        RenderTexture probeRT;
        bool requestInFlight;

        public event Action<NativeArray<Color32>, int> OnRawData;
        public Color Latest => latest;
        public bool IsIdle => !requestInFlight;

        Color latest = Color.black;

        public RTProbe(int size = 16)
        {
            // The size is clamped so that zero or a negative value still gives a 1×1 target.
            this.size = Mathf.Max(1, size);
        }

        public bool Tick(RenderTexture source, Vector2? scale = null, Vector2? offset = null)
        {
            if (source == null || requestInFlight)
            {
                return false;
            }

            if (probeRT == null)
            {
                probeRT = new RenderTexture(size, size, 0,
                    RenderTextureFormat.ARGB32) { name = "SR_RTProbe" };
                probeRT.Create();
            }

            if (scale.HasValue || offset.HasValue)
            {
                // When only one of scale or offset is given, the other falls back to its identity
                // value.
                Graphics.Blit(source, probeRT, scale ?? Vector2.one,
                    offset ?? Vector2.zero);
            }
            else
            {
                Graphics.Blit(source, probeRT);
            }
            // This is set before the request, so later Ticks are rejected until OnReadback clears
            // it.
            requestInFlight = true;
            AsyncGPUReadback.Request(probeRT, 0, TextureFormat.RGBA32,
                OnReadback);
            return true;
        }

        void OnReadback(AsyncGPUReadbackRequest req)
        {
            // This is cleared first, so an errored or discarded readback does not block later
            // Ticks. A null probeRT means Dispose ran while the request was pending.
            requestInFlight = false;
            if (req.hasError || probeRT == null)
            {
                return;
            }

            var data = req.GetData<Color32>();
            if (data.Length == 0)
            {
                return;
            }

            float r = 0f, g = 0f, b = 0f, a = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                r += data[i].r;
                g += data[i].g;
                b += data[i].b;
                a += data[i].a;
            }

            // The sums are in 0–255 units, so dividing by pixel count times 255 gives 0–1. For
            // example, 256 pixels all at red 255 sum to 65280, and multiplying by 1/65280 gives 1.
            float inv = 1f / (data.Length * 255f);
            latest = new Color(r * inv, g * inv, b * inv, a * inv);

            OnRawData?.Invoke(data, size);
        }

        public void Dispose()
        {
            if (probeRT != null)
            {
                probeRT.Release();
                UnityEngine.Object.Destroy(probeRT);
                probeRT = null;
            }
        }
    }
}
