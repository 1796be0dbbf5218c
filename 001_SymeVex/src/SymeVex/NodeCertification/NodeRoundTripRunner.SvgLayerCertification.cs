/*
 * Tests the SVG layer node end to end. It writes SVG fixtures to temporary files and drives one
 * SvgLayerModule through its file, Fit, Id, Select, Hide and Centered inputs. After each change it
 * waits a few frames, then checks regions of the rendered output, the element count, the offset
 * and the status text, adding a pass to the shared report for each finished stage. It then
 * rewrites the watched file to test polling reload and the per-version retry budget. Finally it
 * saves, deletes and reloads the project and compares snapshots and a second save, while the
 * finally block removes the projects, the texture and the temp files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner
    {
        /// <summary>
        /// Runs the whole scenario against a single module in a throwaway project. The locals
        /// declared before the try are the ones the finally block needs, so each is set as soon as
        /// its resource exists and cleared once the resource is released.
        /// </summary>
        private async UniTask RunSvgLayerRoundTrip()
        {
            // Every manager comes from the one EdgeManager instance, so the run works on the same
            // project list and connection state the editor uses.
            EdgeManager em = EdgeManager.instance;
            NodeProjectManager projectManager = em.projectManager;
            NodeProjectSerializer serializer = em.NodeProjectSerializer;
            ConnectionManager connectionManager = em.connectionManager;
            // Remembered so the finally block can make this project active again after the test
            // projects are gone.
            NodeProject originalProject = projectManager.ActiveProject;
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            string tempBase = null;
            string svgFile = null;
            string affinityFile = null;
            Texture2D bluePixels = null;

            try
            {
                // A 2x2 opaque blue texture (4 pixels, hence Repeat(…, 4)) whose PNG bytes are
                // embedded as base64 in the second fixture's image.
                bluePixels = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                bluePixels.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 255, 255), 4).ToArray());
                // Apply is needed before EncodeToPNG so the set pixels are part of the encoded
                // image.
                bluePixels.Apply();
                var pngBase64 = Convert.ToBase64String(bluePixels.EncodeToPNG());
                // GetTempFileName creates an empty file and returns a unique name. The SVG paths
                // reuse that name with a new extension, and the empty file itself is deleted in
                // the finally block.
                tempBase = Path.GetTempFileName();
                svgFile = Path.ChangeExtension(tempBase, ".svg");
                // The first version draws "box" red. The reload stage later rewrites the same path
                // with a blue box.
                File.WriteAllText(svgFile, SvgFixture("#ff0000"));

                // The UTC HHmmss suffix keeps the name distinct from earlier runs in the same
                // session.
                sourceProject = projectManager.CreateNewProject($"SvgLayerRT_Source_{DateTime.UtcNow:HHmmss}");
                var factory = ModuleFactory.instance;
                SvgLayerModule layer = factory.CreateModule<SvgLayerModule>();
                RequireUnityObject(layer, "SvgLayerModule creation returned null.");
                // The module's node is only checked after three frames, so frame-based setup has a
                // chance to finish first.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(layer, "SvgLayerModule after fixture setup");

                // Fit is set before the file so the first render already uses Stretch. Stretch is
                // also a value the load stage checks for.
                layer.currentFit.Value = SvgDocument.FitMode.Stretch;
                layer.fileInput.Value = svgFile;
                // Loading and rendering the file takes a few frames. Reading the output earlier
                // would sample a stale texture.
                await UniTask.DelayFrame(4);
                VerifySvgLayerOutput("SvgLayer.All", layer);
                // Count 3 is the fixture's top-level elements: box, line and pic.
                Require(ReadSvgLayerCount(layer) == 3, $"SvgLayer.All: Count was {ReadSvgLayerCount(layer)} instead of 3.");
                VerifySvgLayerRegion("SvgLayer.All", "center red", layer, SvgLayerCenter,
                    c => c.r > 0.5f && c.g < 0.2f && c.a > 0.5f);
                VerifySvgLayerRegion("SvgLayer.All", "bottom band green", layer, SvgLayerBottomBand,
                    c => c.g > 0.25f && c.r < 0.2f);
                VerifySvgLayerRegion("SvgLayer.All", "top-left blue", layer, SvgLayerTopLeft,
                    c => c.b > 0.5f && c.r < 0.2f && c.a > 0.5f);
                // The top band holds no element in the fixture, so its green must stay below the
                // ExpectedText3DBevel threshold, which this file uses throughout as the cutoff for
                // an empty region.
                VerifySvgLayerRegion("SvgLayer.All", "top band empty", layer, SvgLayerTopBand,
                    c => c.g < ExpectedText3DBevel);

                // Id wins over Select.
                layer.selectInput.Value = 2;
                // Select=2 would choose pic, but the output must show only box. This proves Id
                // overrides Select. "b*" matches by prefix and also hits box, not line or pic.
                layer.idInput.Value = "box,b*";
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.Id", "center red", layer, SvgLayerCenter,
                    c => c.r > 0.5f && c.a > 0.5f);
                VerifySvgLayerRegion("SvgLayer.Id", "bottom band empty", layer, SvgLayerBottomBand,
                    c => c.g < ExpectedText3DBevel && c.a < ExpectedText3DBevel);
                VerifySvgLayerRegion("SvgLayer.Id", "top-left empty", layer, SvgLayerTopLeft, c => c.a < ExpectedText3DBevel);
                // Clearing Id hands control back to Select. Select is zero-based, so 1 is the line
                // and the box region must be empty.
                layer.idInput.Value = "";
                layer.selectInput.Value = 1;
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.Select", "bottom band green", layer, SvgLayerBottomBand,
                    c => c.g > 0.25f);
                VerifySvgLayerRegion("SvgLayer.Select", "center empty", layer, SvgLayerCenter, c => c.a < ExpectedText3DBevel);
                // Select stays 1 here, yet an unknown Id still blanks the output, so Id keeps
                // priority even when it matches nothing. The status must carry the Japanese "not
                // found" phrase.
                layer.idInput.Value = "no_such_layer";
                await UniTask.DelayFrame(2);
                // Called without a region, ReadAverageColor averages the whole texture. An average
                // alpha under 0.01 means nothing was drawn anywhere.
                Color unmatched = ReadAverageColor(layer.output.RenderTexture);
                Require(unmatched.a < 0.01f, $"SvgLayer.MissingId: output was not transparent for an unknown Id (alpha={unmatched.a:R}).");
                Require(layer.StatusText.Contains("見つからない"), $"SvgLayer.MissingId: status did not report the unknown Id: '{layer.StatusText}'.");
                report.AddPass("SvgLayer.Id", "Id wins over Select, Select=1 draws the line only, unknown Id is transparent.");

                // Hide removes elements before Id/Select, by id and by index.
                layer.idInput.Value = "";
                // Select -1 means no selection, so every element not hidden is drawn.
                layer.selectInput.Value = -1;
                // Spaces around the entry and the trailing empty entry must be ignored, so only
                // "box" is hidden and line and pic remain.
                layer.hideInput.Value = " box , ";
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.HideId", "center empty", layer, SvgLayerCenter, c => c.a < ExpectedText3DBevel);
                VerifySvgLayerRegion("SvgLayer.HideId", "bottom band green", layer, SvgLayerBottomBand, c => c.g > 0.25f);
                VerifySvgLayerRegion("SvgLayer.HideId", "top-left blue", layer, SvgLayerTopLeft,
                    c => c.b > 0.5f && c.a > 0.5f);
                // A bare number hides by zero-based index, so "1" removes the line while box and
                // pic stay.
                layer.hideInput.Value = "1";
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.HideIndex", "bottom band empty", layer, SvgLayerBottomBand,
                    c => c.a < ExpectedText3DBevel);
                VerifySvgLayerRegion("SvgLayer.HideIndex", "center red", layer, SvgLayerCenter,
                    c => c.r > 0.5f && c.a > 0.5f);
                // Hide survives Id/Select: the selected box itself is hidden, so nothing comes out.
                layer.hideInput.Value = "box";
                // Hide applies before Id, so selecting the hidden box leaves nothing to draw.
                layer.idInput.Value = "box";
                await UniTask.DelayFrame(2);
                Color hiddenSelection = ReadAverageColor(layer.output.RenderTexture);
                Require(hiddenSelection.a < 0.01f,
                    $"SvgLayer.HideSelected: Id=box with Hide=box was not transparent (alpha={hiddenSelection.a:R}).");
                layer.idInput.Value = "";
                // The status must count exactly one unknown entry. The name is unknown, while
                // index 2 is valid and hides pic, which is why the top-left must be empty.
                layer.hideInput.Value = "no_such_layer, 2";
                await UniTask.DelayFrame(2);
                Require(layer.StatusText.Contains("未発見 1"), $"SvgLayer.HideUnknown: status did not count the unknown Hide entry: '{layer.StatusText}'.");
                VerifySvgLayerRegion("SvgLayer.HideUnknown", "top-left empty", layer, SvgLayerTopLeft,
                    c => c.a < ExpectedText3DBevel);
                report.AddPass("SvgLayer.Hide", "Hide removes elements by id and index, also from a single selection.");

                layer.hideInput.Value = "";
                // Centered with Id=box: box already spans 25..75 of the 0..100 viewBox, so its
                // centre sits at the canvas centre and the expected offset is zero.
                layer.centeredInput.Value = true;
                layer.idInput.Value = "box";
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.CenteredBox", "center red", layer, SvgLayerCenter,
                    c => c.r > 0.5f && c.a > 0.5f);
                Vector2 boxOffset = ReadSvgLayerOffset(layer);
                Require(Mathf.Abs(boxOffset.x) < 0.01f && Mathf.Abs(boxOffset.y) < 0.01f,
                    $"SvgLayer.CenteredBox: Offset was {boxOffset} instead of (0, 0).");
                // pic spans 0..20, centre 10. The expected x offset is the negative of
                // ExpectedText3DDepth and y the positive one. Centering moves pic into the middle,
                // leaving the top-left empty.
                layer.idInput.Value = "pic";
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.CenteredImage", "center blue", layer, SvgLayerCenter,
                    c => c.b > 0.5f && c.r < 0.2f && c.a > 0.5f);
                VerifySvgLayerRegion("SvgLayer.CenteredImage", "top-left empty", layer, SvgLayerTopLeft, c => c.a < ExpectedText3DBevel);
                Vector2 imageOffset = ReadSvgLayerOffset(layer);
                Require(Mathf.Abs(imageOffset.x + ExpectedText3DDepth) < 0.01f && Mathf.Abs(imageOffset.y - ExpectedText3DDepth) < 0.01f,
                    $"SvgLayer.CenteredImage: Offset was {imageOffset} instead of (-0.4, 0.4).");
                // With Centered off, pic is drawn in place but the reported offset must stay the
                // same. Offset is measured whether or not it is applied.
                layer.centeredInput.Value = false;
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.UncenteredImage", "top-left blue", layer, SvgLayerTopLeft,
                    c => c.b > 0.5f && c.a > 0.5f);
                Vector2 plainOffset = ReadSvgLayerOffset(layer);
                Require(Mathf.Abs(plainOffset.x + ExpectedText3DDepth) < 0.01f && Mathf.Abs(plainOffset.y - ExpectedText3DDepth) < 0.01f,
                    $"SvgLayer.UncenteredImage: Offset changed without Centered: {plainOffset}.");
                // With no Id the whole document is the target, so the offset must be zero. The
                // tighter 0.000001 tolerance expects it to be exact, not merely close.
                layer.idInput.Value = "";
                await UniTask.DelayFrame(2);
                Vector2 wholeOffset = ReadSvgLayerOffset(layer);
                Require(Mathf.Abs(wholeOffset.x) < 0.000001f && Mathf.Abs(wholeOffset.y) < 0.000001f,
                    $"SvgLayer.WholeOffset: Offset was {wholeOffset} for the whole document instead of 0.");
                report.AddPass("SvgLayer.Centered", $"box offset {boxOffset}, image offset {imageOffset}, whole document 0.");

                // Id accepts several targets in one go, with a * at the end of each one.
                layer.idInput.Value = "box,line";
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.MultiId", "center red", layer, SvgLayerCenter, c => c.r > 0.5f && c.a > 0.5f);
                VerifySvgLayerRegion("SvgLayer.MultiId", "bottom band green", layer, SvgLayerBottomBand, c => c.g > 0.25f);
                VerifySvgLayerRegion("SvgLayer.MultiId", "top-left empty", layer, SvgLayerTopLeft, c => c.a < ExpectedText3DBevel);
                // Whitespace, empty entries and a duplicate match must all be tolerated. "b*" and
                // "box" both resolve to box only, so the line band and top-left stay empty.
                layer.idInput.Value = " b* , box ,, ";
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.PrefixId", "center red", layer, SvgLayerCenter,
                    c => c.r > 0.5f && c.a > 0.5f);
                VerifySvgLayerRegion("SvgLayer.PrefixId", "bottom band empty", layer, SvgLayerBottomBand,
                    c => c.a < ExpectedText3DBevel);
                VerifySvgLayerRegion("SvgLayer.PrefixId", "top-left empty", layer, SvgLayerTopLeft, c => c.a < ExpectedText3DBevel);
                layer.idInput.Value = "";
                layer.selectInput.Value = -1;
                // Prefix matching also works in Hide: "li*" removes line and "box" removes box,
                // leaving only pic.
                layer.hideInput.Value = "box,li*";
                await UniTask.DelayFrame(2);
                VerifySvgLayerRegion("SvgLayer.PrefixHide", "center empty", layer, SvgLayerCenter, c => c.a < ExpectedText3DBevel);
                VerifySvgLayerRegion("SvgLayer.PrefixHide", "bottom band empty", layer, SvgLayerBottomBand,
                    c => c.a < ExpectedText3DBevel);
                VerifySvgLayerRegion("SvgLayer.PrefixHide", "top-left blue", layer, SvgLayerTopLeft, c => c.b > 0.5f && c.a > 0.5f);
                // A prefix that matches nothing must be reported in the status like an unknown
                // plain Id.
                layer.idInput.Value = "zz*";
                layer.hideInput.Value = "";
                await UniTask.DelayFrame(2);
                Require(layer.StatusText.Contains("見つからない"), $"SvgLayer.PrefixMissing: status did not report an unmatched prefix: '{layer.StatusText}'.");
                // Centering uses the union bounds of box (25..75) and pic (0..20), which span
                // 0..75 with centre 37.5. The expected -0.125 equals (37.5 − 50) / 100, and y has
                // the opposite sign.
                layer.idInput.Value = "box,pic";
                layer.centeredInput.Value = true;
                await UniTask.DelayFrame(2);
                Vector2 multiOffset = ReadSvgLayerOffset(layer);
                Require(Mathf.Abs(multiOffset.x + 0.125f) < 0.01f && Mathf.Abs(multiOffset.y - 0.125f) < 0.01f,
                    $"SvgLayer.MultiCentered: Offset was {multiOffset} instead of (-0.125, 0.125).");
                VerifySvgLayerRegion("SvgLayer.MultiCentered", "center red", layer, SvgLayerCenter,
                    c => c.r > 0.5f && c.a > 0.5f);
                // Shifting by 12.5 viewBox units moves pic out of its corner, so blue must appear
                // in this shifted region and the original top-left must be empty.
                VerifySvgLayerRegion("SvgLayer.MultiCentered", "moved pic blue", layer, (new Vector2(0.15f, 0.15f), new Vector2(0.15f, 0.7f)),
                    c => c.b > 0.5f && c.a > 0.5f);
                VerifySvgLayerRegion("SvgLayer.MultiCentered", "original top-left empty", layer, SvgLayerTopLeft, c => c.a < ExpectedText3DBevel);
                report.AddPass("SvgLayer.MultiId", $"comma list, trailing * prefix (Id and Hide), and union-bounds centering (offset {multiOffset}).");
                // Centered and Id are reset so the second fixture starts with no centering and no
                // Id filter.
                layer.centeredInput.Value = false;
                layer.idInput.Value = "";
                await UniTask.DelayFrame(2);

                // Second fixture in the style of a design-tool export. It has a top-level use of
                // an image defined in defs, a scaled g with one visible and one fill-opacity:0
                // path, a tiny corner square in a translated g, and a visible circle followed by
                // an invisible duplicate.
                var affinitySvg = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\n" +
                    "<!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" " +
                    "\"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\">\n" +
                    "<svg width=\"100%\" height=\"100%\" viewBox=\"0 0 100 100\" xmlns=\"http://www.w3.org/2000/svg\" " +
                    "xmlns:xlink=\"http://www.w3.org/1999/xlink\" xmlns:serif=\"http://www.serif.com/\" " +
                    "style=\"fill-rule:evenodd;clip-rule:evenodd;stroke-linecap:round;stroke-linejoin:round;\">\n" +
                    $"  <use xlink:href=\"#_Image1\" x=\"40\" y=\"45\" width=\"20px\" height=\"10px\"/>\n" +
                    "  <g transform=\"matrix(0.5,0,0,0.5,50,40)\">\n" +
                    "    <path d=\"M0,0L10,0L10,10L0,10Z\" style=\"fill:white;\"/>\n" +
                    "    <path d=\"M0,0L10,0L10,10L0,10Z\" style=\"fill:white;fill-opacity:0;\"/>\n" +
                    "  </g>\n" +
                    "  <g transform=\"translate(94,3)\"><path d=\"M0,0L3,0L3,3L0,3Z\" style=\"fill:white;\"/></g>\n" +
                    "  <circle cx=\"20\" cy=\"80\" r=\"5\" style=\"fill:white;\"/>\n" +
                    "  <circle cx=\"20\" cy=\"80\" r=\"5\" style=\"fill:white;fill-opacity:0;\"/>\n" +
                    $"  <defs>\n    <image id=\"_Image1\" width=\"20px\" height=\"10px\" xlink:href=\"data:image/png;base64,{pngBase64}\"/>\n  </defs>\n" +
                    "</svg>\n";
                // ChangeExtension replaces only the final extension of the temp name, so this path
                // sits beside the first SVG and is deleted separately.
                affinityFile = Path.ChangeExtension(tempBase, ".affinity.svg");
                File.WriteAllText(affinityFile, affinitySvg);
                layer.fileInput.Value = affinityFile;
                // Select 0 is the top-level use.
                layer.selectInput.Value = 0;
                await UniTask.DelayFrame(4);
                // Five top-level drawables: use, two g elements and two circles. defs is excluded,
                // so the image it holds is drawn only through the use.
                Require(ReadSvgLayerCount(layer) == 5, $"SvgLayer.Affinity: Count was {ReadSvgLayerCount(layer)} instead of 5 (defs must not count).");
                // The top-level use.
                VerifySvgLayerRegion("SvgLayer.AffinityUse", "center blue", layer, (new Vector2(0.10f, 0.04f), new Vector2(0.45f, 0.48f)),
                    c => c.b > 0.5f && c.a > 0.5f);
                // The g scales its 10x10 paths by 0.5 and moves them to (50,40). The visible one
                // covers 50..55 by 40..45, which is why the sampled region is so small.
                layer.selectInput.Value = 1;
                await UniTask.DelayFrame(2);
                // Select=1 is the `g` with two paths.
                VerifySvgLayerRegion("SvgLayer.AffinityGroup", "small square white", layer, (new Vector2(0.03f, 0.03f), new Vector2(0.51f, 0.56f)),
                    c => c.r > 0.5f && c.a > 0.5f);
                layer.selectInput.Value = 2;
                await UniTask.DelayFrame(2);
                // The translated square covers x 94..97 and y 3..6, about 3% of the canvas, near
                // the top-right corner.
                VerifySvgLayerRegion("SvgLayer.AffinityCorner", "corner white", layer, (new Vector2(0.02f, 0.02f), new Vector2(0.945f, 0.945f)),
                    c => c.r > 0.5f && c.a > 0.5f);
                // The preview must zoom onto the selected element. Sampling near its middle must
                // find opaque pixels even though the element is tiny in the full output.
                RenderTexture affinityPreview = layer.PreviewTexture;
                RequireNotNull(affinityPreview, "SvgLayer.AffinityCorner: SvgLayer did not create a preview texture.");
                Color previewCenter = ReadAverageColor(affinityPreview, new Vector2(ExpectedDistanceWidth, ExpectedDistanceWidth), new Vector2(0.35f, 0.35f));
                Require(previewCenter.a > 0.5f,
                    $"SvgLayer.AffinityCorner: the preview did not zoom onto the small element (center alpha={previewCenter.a:R}).");
                // The status must include the element position; the check looks for the Japanese
                // "position x" label.
                Require(layer.StatusText.Contains("位置 x"), $"SvgLayer.AffinityCorner: status did not show the element position: '{layer.StatusText}'.");
                layer.selectInput.Value = 3;
                await UniTask.DelayFrame(2);
                // The circle at (20,80) with radius 5 covers x 15..25 and y 75..85, so the region
                // sits low on the left.
                VerifySvgLayerRegion("SvgLayer.AffinityCircle", "circle white", layer,
                    (new Vector2(0.04f, 0.04f), new Vector2(0.18f, 0.18f)),
                    c => c.r > 0.5f && c.a > 0.5f);
                layer.selectInput.Value = 4;
                await UniTask.DelayFrame(2);
                // Same geometry with fill-opacity:0. It must count as its own element yet draw
                // nothing, and the status must say why, using the Japanese word for transparent.
                VerifySvgLayerRegion("SvgLayer.AffinityInvisibleCircle", "transparent", layer,
                    (new Vector2(0.04f, 0.04f), new Vector2(0.18f, 0.18f)),
                    c => c.a < 0.01f);
                Require(layer.StatusText.Contains("透明"), $"SvgLayer.AffinityInvisibleCircle: status did not explain the invisible element: '{layer.StatusText}'.");
                report.AddPass("SvgLayer.Affinity",
                    "top-level use, g with two paths, a small corner part, and a top-level circle draw alone; " +
                    $"fill-opacity:0 circle is reported as invisible; preview center alpha={previewCenter.a:F3}");

                // Switching back to the main file, which now holds the red box, before the reload
                // test. The waits below let this load settle before the subscription starts, so it
                // is not counted as a change.
                layer.fileInput.Value = svgFile;
                layer.selectInput.Value = -1;
                await UniTask.DelayFrame(4);

                layer.idInput.Value = "";
                layer.selectInput.Value = -1;
                await UniTask.DelayFrame(2);

                // Only incremented by the subscription below. Interlocked keeps the increment
                // atomic if the callback runs off the main thread.
                int changedCount = 0;
                // Counts Changed pulses (Unit) only while the file is rewritten, not the value the
                // port replays on subscribe; disposing the subscription keeps later reloads out of
                // the count.
                using (layer.changedOutput.Port.OnValueChanged.Subscribe(
                    value => { if (value is UniRx.Unit) System.Threading.Interlocked.Increment(ref changedCount); }))
                {
                    // Rewriting the watched file with a blue box should be noticed by polling,
                    // without changing any input.
                    File.WriteAllText(svgFile, SvgFixture("#0000ff"));
                    // Realtime delay so the wait is not stretched or shrunk by Unity's time scale.
                    // The two frames after it let the new render reach the output texture.
                    await UniTask.Delay(1500, DelayType.Realtime);
                    await UniTask.DelayFrame(2);
                }
                VerifySvgLayerRegion("SvgLayer.Reload", "center blue", layer, SvgLayerCenter,
                    c => c.b > 0.5f && c.r < 0.2f && c.a > 0.5f);
                // Exactly one pulse is required, so a missed reload and a double reload both fail.
                Require(changedCount == 1, $"SvgLayer.Reload: Changed fired {changedCount} time(s) instead of once after the file was rewritten.");
                report.AddPass("SvgLayer.Reload", "The rewritten file was picked up by polling and Changed fired once.");

                // The broken versions get forced write times 5 and 6 seconds past the current one.
                // Each version then has a distinct timestamp even when two writes land within the
                // file system's time resolution.
                DateTime brokenTime = File.GetLastWriteTimeUtc(svgFile).AddSeconds(5);
                File.WriteAllText(svgFile, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\"><rect");
                File.SetLastWriteTimeUtc(svgFile, brokenTime);
                // A truncated SVG must fail at least 4 times within 9 s of real time before the
                // test moves on.
                Require(await WaitUntilRealtime(() => layer.ReadFailures >= 4, 9000),
                    $"SvgLayer.RetryBudget: the broken file was retried {layer.ReadFailures} time(s) in 9 s instead of 4.");
                // A new version gets a new budget.
                File.WriteAllText(svgFile, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\"><rect");
                // The new timestamp marks a new version, and its failure count must restart from 1
                // rather than continue the earlier count. ReadFailures is checked again after the
                // wait so a count that already went past 1 still fails.
                File.SetLastWriteTimeUtc(svgFile, brokenTime.AddSeconds(1));
                Require(await WaitUntilRealtime(() => layer.ReadFailures == 1, 3000) && layer.ReadFailures == 1,
                    $"SvgLayer.RetryBudget: a new broken version inherited the old retry count ({layer.ReadFailures}).");
                // While the file is unreadable, the last good image, the blue box, must stay on
                // the output.
                VerifySvgLayerRegion("SvgLayer.RetryBudget", "center blue (kept)", layer, SvgLayerCenter,
                    c => c.b > 0.5f && c.r < 0.2f && c.a > 0.5f);
                // A valid rewrite must bring the failure count back to 0.
                File.WriteAllText(svgFile, SvgFixture("#0000ff"));
                Require(await WaitUntilRealtime(() => layer.ReadFailures == 0, 3000),
                    "SvgLayer.RetryBudget: a valid rewrite after broken versions was not picked up.");
                report.AddPass("SvgLayer.RetryBudget", "A new file version gets its own retry budget; the previous image is kept while the file is unreadable.");

                // Everything at once (Id + Select + Hide + Centered), then save/load.
                layer.idInput.Value = "box,b*";
                layer.selectInput.Value = 1;
                layer.hideInput.Value = "1";
                layer.centeredInput.Value = true;
                await UniTask.DelayFrame(2);

                // The source project must contain only the layer, so the snapshot and the
                // serialized data describe just this module.
                Require(sourceProject.modules.Count == 1, $"SvgLayer source project unexpectedly contained {sourceProject.modules.Count} modules.");
                NodeProjectInformation sourceData = serializer.SerializeProject(sourceProject);
                ProjectSnapshot sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("SvgLayer.SourceSerialized", "1 module serialized.");

                // ClearAllConnections takes no project argument, so the source project is made
                // active first. The original project is restored before the source is deleted.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject), "SvgLayer source project could not be deleted.");
                // Cleared so the finally block does not try to delete the source a second time.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // Loading from the serialized data alone proves the module can be rebuilt without
                // the deleted original.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "SvgLayer project load returned null.");
                // Ten frames let the loaded module reopen the file and rebuild its render texture
                // before any checks run.
                await UniTask.DelayFrame(10);
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "SvgLayer.AfterLoad");

                var loadedLayer = FindModule<SvgLayerModule>(loadedProject);
                RequireNotNull(loadedLayer, "Loaded SvgLayer project has no SvgLayerModule.");
                // Each input must come back exactly as saved, including the raw Id text "box,b*"
                // and Hide "1".
                Require(loadedLayer.fileInput.Value == svgFile, $"SvgLayer file was not restored: '{loadedLayer.fileInput.Value}'.");
                Require(loadedLayer.idInput.Value == "box,b*", $"SvgLayer id was not restored: '{loadedLayer.idInput.Value}'.");
                Require(loadedLayer.selectInput.Value == 1, $"SvgLayer select was not restored: {loadedLayer.selectInput.Value}.");
                Require(loadedLayer.currentFit.Value == SvgDocument.FitMode.Stretch,
                    $"SvgLayer fit mode was not restored: {loadedLayer.currentFit.Value}.");
                Require(loadedLayer.hideInput.Value == "1", $"SvgLayer hide was not restored: '{loadedLayer.hideInput.Value}'.");
                Require(loadedLayer.centeredInput.Value, "SvgLayer centered was not restored.");
                VerifySvgLayerOutput("SvgLayer.AfterLoad", loadedLayer);
                // The file now holds the blue box. It must be drawn after load, and the hidden
                // line band must stay empty.
                VerifySvgLayerRegion("SvgLayer.AfterLoad", "center blue", loadedLayer, SvgLayerCenter,
                    c => c.b > 0.5f && c.a > 0.5f);
                VerifySvgLayerRegion("SvgLayer.AfterLoad", "bottom band empty", loadedLayer, SvgLayerBottomBand,
                    c => c.a < ExpectedText3DBevel);

                // A save straight after loading must match the first save, and the snapshot must
                // still match. A load followed by a save therefore changes nothing.
                NodeProjectInformation firstSave = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, firstSave, "SvgLayer.SecondSave");
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "SvgLayer.SecondSave");
                report.AddPass("SvgLayer.RoundTrip",
                    "SvgLayer passed draw (fill/stroke/embedded PNG, orientation), Id/Select, Hide, Centered/Offset, hot reload, save, destroy, load, and RT rebuild checks.");
            }
            finally
            {
                // Only projects still in the manager's list are cleaned up. Each is made active so
                // ClearAllConnections applies to it, and then the original becomes active again
                // before deletion.
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // The original is made active again last, and only if it still exists, so the
                // editor ends on the project it started with.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                if (bluePixels != null)
                {
                    // The texture is destroyed explicitly because Unity does not free it on its
                    // own.
                    Destroy(bluePixels);
                }
                if (svgFile != null && File.Exists(svgFile))
                {
                    File.Delete(svgFile);
                }
                if (affinityFile != null && File.Exists(affinityFile))
                {
                    File.Delete(affinityFile);
                }
                // The empty file made by GetTempFileName is removed along with the two SVG files
                // built from its name.
                if (tempBase != null && File.Exists(tempBase))
                {
                    File.Delete(tempBase);
                }
                // A couple of frames let the deletions and the active-project switch settle before
                // the next test starts.
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// Main SvgLayer fixture (viewBox 0 0 100 100), three top-level elements in this order:
        /// "box" (centred 50x50 square in the given colour), "line" (green stroke across the bottom
        /// band) and "pic" (blue 20x20 embedded PNG in the top-left corner).
        /// </summary>
        private static string SvgFixture(string boxColor)
        {
            // A fresh 2x2 blue texture is built and destroyed on each call, and only its base64
            // PNG is kept. The reload stage can therefore call this again without leaking
            // textures.
            var blue = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            blue.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 255, 255), 4).ToArray());
            blue.Apply();
            string png = Convert.ToBase64String(blue.EncodeToPNG());
            Destroy(blue);
            // The element order fixes Select indices 0, 1 and 2 and Hide indices used by the run,
            // so reordering the elements would break those checks.
            return "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" viewBox=\"0 0 100 100\">\n" +
                $"  <rect id=\"box\" x=\"25\" y=\"25\" width=\"50\" height=\"50\" fill=\"{boxColor}\"/>\n" +
                "  <line id=\"line\" x1=\"10\" y1=\"90\" x2=\"90\" y2=\"90\" stroke=\"#00ff00\" stroke-width=\"12\"/>\n" +
                $"  <image id=\"pic\" x=\"0\" y=\"0\" width=\"20\" height=\"20\" xlink:href=\"data:image/png;base64,{png}\"/>\n" +
                "</svg>\n";
        }
    }
}
