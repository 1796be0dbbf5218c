/*
 * Checks that a blob-focus node aims at the largest detected blob and that a zoom-crop node then
 * magnifies it. VerifyEyeChain reads the published outputs of the detect, focus and crop modules
 * and recomputes the expected target from the raw blob list. It records a pass in report after its
 * Require checks. The two static helpers unwrap port values for those checks, yielding NaN or
 * false when a port holds another type.
 */
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;

#pragma warning disable CS0618

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner
    {
        // =======================================================================
        // EyeChain — 照準ターゲットの中心合わせ
        // =======================================================================

        /// <summary>
        /// BlobFocus が最大のブロブを照準し、ZoomCrop がその中心を拡大表示する条件を検査する。
        /// ターゲット座標 X = ターゲット中心 X、Y = ターゲット中心 Y + (anchorY - 0.5) * ターゲット高さ。
        /// </summary>
        private void VerifyEyeChain(string phase, BlobDetectModule detect, BlobFocusModule focus, ZoomCropModule crop,
            float anchorY, Vector2 expectedLarge)
        {
            var target = focus.targetOutput.Value;
            RequireNotNull(target, phase + ": BlobFocus did not publish a Target BlobData.");
            Require(target.Count == 1,
                $"{phase}: BlobFocus Target held {target.Count} blob(s) instead of 1.");
            var blob = target.Blobs[0];
            Require(Vector2.Distance(blob.center, expectedLarge) < 0.06f,
                $"{phase}: BlobFocus (Largest) locked {blob.center} instead of the large square.");

            var raw = detect.blobsOutput.Value;
            // The -1 starting values let the first blob with non-negative area win. The strict
            // comparison keeps the earliest blob on ties, and an empty list leaves largestId at
            // -1.
            var largestId = -1;
            var largestArea = -1f;
            for (int i = 0; i < raw.Count; i++)
            {
                if (raw.Blobs[i].area > largestArea)
                {
                    largestArea = raw.Blobs[i].area;
                    largestId = raw.Blobs[i].id;
                }
            }

            Require(blob.id == largestId, $"{phase}: BlobFocus Target id {blob.id} != largest blob id {largestId}.");
            // The type pattern fails when the port holds anything but an int, so a missing or
            // mistyped id fails this check.
            Require(focus.targetIdOutput.Port.Value.Value is int id && id == largestId,
                $"{phase}: BlobFocus Target Id port={focus.targetIdOutput.Port.Value.Value} != {largestId}.");

            // Worked example: center.y 0.4, anchorY 1 and size.y 0.2 give 0.4 + 0.5 × 0.2 = 0.5.
            // An anchorY of 0.5 leaves the blob centre unchanged, and the result is clamped to [0,
            // 1].
            var expectedY = Mathf.Clamp01(blob.center.y + (anchorY - 0.5f) * blob.size.y);
            Require(Mathf.Abs(FloatPortValue(focus.targetXOutput.Port) - blob.center.x) < 0.001f
                    && Mathf.Abs(FloatPortValue(focus.targetYOutput.Port) - expectedY) < 0.001f,
                $"{phase}: BlobFocus Target X/Y=({FloatPortValue(focus.targetXOutput.Port):R}, " +
                $"{FloatPortValue(focus.targetYOutput.Port):R}) != ({blob.center.x:R}, {expectedY:R}).");
            Require(Mathf.Abs(FloatPortValue(focus.targetWOutput.Port) - blob.size.x) < 0.001f
                    && Mathf.Abs(FloatPortValue(focus.targetHOutput.Port) - blob.size.y) < 0.001f,
                $"{phase}: BlobFocus Target W/H do not match the raw bbox {blob.size}.");
            Require(IsBoolPortTrue(focus.lockedOutput.Port), phase + ": BlobFocus did not report Locked.");

            var output = crop.output.RenderTexture;
            RequireNotNull(output, phase + ": ZoomCrop did not publish an output texture.");
            Require(output.width == output.height,
                $"{phase}: ZoomCrop (Square) output is {output.width}x{output.height}.");

            var zoom = crop.zoomOutput.Port.Value.Value;
            // A zoom above 1.5 requires real magnification, so an unzoomed pass-through fails.
            Require(zoom is float z && z > 1.5f,
                $"{phase}: ZoomCrop zoom={crop.zoomOutput.Port.Value.Value} did not zoom into the target.");
            // Averages the region starting at (0.2, 0.2) in the cropped output. A mostly red,
            // opaque average shows the target square fills the middle of the frame.
            var center = ReadAverageColor(output, new Vector2(0.2f, 0.2f), new Vector2(ExpectedText3DDepth, ExpectedText3DDepth));
            Require(center.r > 0.5f && center.a > 0.5f,
                $"{phase}: ZoomCrop center is not the target square (average={center}).");
            report.AddPass(phase + ".EyeChain",
                $"target id={largestId}, aim=({FloatPortValue(focus.targetXOutput.Port):R}, " +
                $"{FloatPortValue(focus.targetYOutput.Port):R}), zoom={crop.zoomOutput.Port.Value.Value}");
        }

        private static float FloatPortValue(Port port)
        {
            // Returning NaN makes every later tolerance comparison false, so a non-float port
            // fails instead of matching.
            return port.Value.Value is float value ? value : float.NaN;
        }

        private static bool IsBoolPortTrue(Port port)
        {
            return port.Value.Value is bool value && value;
        }
    }
}
