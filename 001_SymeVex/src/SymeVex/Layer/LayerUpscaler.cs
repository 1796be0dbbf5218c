using SymeVex.Serialize;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.Layer
{
    /// <summary>
    /// 레이어 캡처 텍스처를 디스플레이 크기에 맞게 업스케일한다.
    /// EASU(FSR 1.0) 또는 Lanczos-emulation 3x3 중 하나로 확대하고,
    /// EASU 경로에서만 RCAS(Robust Contrast-Adaptive Sharpening)로 샤프닝한다.
    /// 임대한 중간 RT는 ReleaseRented() 호출까지 유지된다.
    /// </summary>
    public class LayerUpscaler
    {
        private const int PassEasu = 0;
        private const int PassRcas = 1;
        private const int PassLanczos = 2;

        // 이 비율 미만의 확대는 원본 반환(약 1% 미만 업스케일 방지)
        private const float MinUpscale = 1.01f;

        // 배율을 1/ScaleStep 단위로 올림 — 창 리사이즈 등으로 배율이 연속 변화해도
        // 매 프레임 할당이 반복되지 않도록 양자화
        private const float ScaleStep = 8.0f;

        private readonly Material material;
        private readonly System.Collections.Generic.List<RenderTexture> rented
            = new System.Collections.Generic.List<RenderTexture>(2);

        public LayerUpscaler(Shader shader)
        {
            material = new Material(shader);
            material.name = "LayerUpscale";
        }

        /// <summary>
        /// 캡처 텍스처를 목표 크기(디스플레이 크기, limit 이하)까지 업스케일한다.
        /// 임대 텍스처는 다음 ReleaseRented()까지 유효하다.
        /// 비활성화 또는 확대가 필요 없을 때는 원본 텍스처를 반환한다.
        /// </summary>
        public Texture Record(CommandBuffer cmd, RenderTexture source, Vector2 displaySize, Vector2Int limit)
        {
            var settings = SystemSettings.Values;
            var mode = (LayerUpscaleMethod)settings.layerUpscaleMethod;
            if (mode != LayerUpscaleMethod.Lanczos && mode != LayerUpscaleMethod.Fsr)
            {
                return source;
            }

            int targetWidth = UpscaledLength(source.width, displaySize.x, limit.x);
            int targetHeight = UpscaledLength(source.height, displaySize.y, limit.y);
            // Both axes under the minimum factor means no pass and no rented texture.
            if (targetWidth == source.width && targetHeight == source.height)
            {
                return source;
            }

            if (mode == LayerUpscaleMethod.Lanczos)
            {
                // Lanczos-emulation: 3x3 단일 패스
                var lanczosRt = Rent(source, targetWidth, targetHeight);
                cmd.Blit(source, lanczosRt, material, PassLanczos);
                return lanczosRt;
            }

            // FSR(EASU): 업스케일
            var upRt = Rent(source, targetWidth, targetHeight);
            cmd.Blit(source, upRt, material, PassEasu);

            // RCAS: 샤프니스 값이 0이면 별도 샤프닝 패스 없이 중간 텍스처를 바로 반환
            float sharpness = Mathf.Clamp01(settings.layerUpscaleSharpness);
            // The EASU result is returned directly, and it stays rented until ReleaseRented.
            if (sharpness <= 0.0f)
            {
                return upRt;
            }

            material.SetFloat(SharpnessId, sharpness);
            var sharpRt = Rent(source, targetWidth, targetHeight);
            // Uses the EASU output as input, so upRt must stay alive until this blit runs; both
            // remain in the rented list.
            cmd.Blit(upRt, sharpRt, material, PassRcas);
            return sharpRt;
        }

        /// <summary>
        /// 이 프레임에 임대한 중간 RT를 모두 반환한다.
        /// Record로 받은 텍스처는 이 호출 이후 무효가 된다.
        /// </summary>
        public void ReleaseRented()
        {
            foreach (var rt in rented)
            {
                RenderTexture.ReleaseTemporary(rt);
            }
            rented.Clear();
        }

        public void Dispose()
        {
            ReleaseRented();
            Object.Destroy(material);
        }

        /// <summary>
        /// 소스 길이를 디스플레이 길이로 확대해야 할 경우 업스케일 후의 길이를 계산한다.
        /// 배율은 1/ScaleStep 단위로 올림하고 디바이스 최대 텍스처 크기로 제한한다.
        /// </summary>
        private static int UpscaledLength(int sourceLength, float displayLength, int limit)
        {
            // Display length is capped by limit before dividing. Example: source 960, display
            // 2000, limit 1920 gives a factor of 2.0 and a length of 1920.
            float scale = Mathf.Min(Mathf.Abs(displayLength), limit) / sourceLength;
            if (scale < MinUpscale)
            {
                return sourceLength;
            }

            float step = Mathf.Ceil(scale * ScaleStep) / ScaleStep;
            // Also capped by the device's maximum texture size, so the result can fall below the
            // requested length.
            return Mathf.Min(Mathf.CeilToInt(sourceLength * step), SystemInfo.maxTextureSize);
        }

        private RenderTexture Rent(RenderTexture source, int width, int height)
        {
            // Copies the source format but drops depth, MSAA and mips, which the blit passes do
            // not use.
            var desc = source.descriptor;
            desc.width = width;
            desc.height = height;
            desc.depthBufferBits = 0;
            desc.msaaSamples = 1;
            desc.useMipMap = false;
            desc.autoGenerateMips = false;

            var rt = RenderTexture.GetTemporary(desc);
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            // Recorded so ReleaseRented can return every texture rented this frame.
            rented.Add(rt);
            return rt;
        }

        private static readonly int SharpnessId = Shader.PropertyToID("_Sharpness");
    }
}
