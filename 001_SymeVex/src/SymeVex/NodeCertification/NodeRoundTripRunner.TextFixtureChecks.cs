/*
 * Checks that the text-related nodes of a loaded project came back as they were authored. One
 * method checks that three font-using modules hold the expected font id and that each node's
 * FontPicker shows the matching display name. The same method checks that both font resolvers
 * agree with whether that font is bundled. The other method finds the modules of a text pipeline
 * and checks their stored values and vertical alignment, then checks the inputs that should have
 * received values through their connections. IsFedBy picks render modules by what feeds them, and
 * every check label begins with the caller's prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SymeVex.ModularSystemV2;
using Module = SymeVex.ModularSystemV2.Module;
using SymeVex.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// expectBundled flips every later expectation: when true, the collab prompt and disabled
        /// notice must be hidden and both resolvers must return bundled fonts; when false, the
        /// reverse must hold.
        /// </summary>
        void VerifyFontPickerFixture(string prefix, NodeProject project, bool expectBundled)
        {
            var ttr = FindModule<AppTextRenderModule>(project);
            var t3d = FindModule<Text3DModule>(project);
            var split = FindModule<TextSplitModule>(project);
            RequireNotNull(ttr, prefix + ": Text Render was not found.");
            RequireNotNull(t3d, prefix + ": Text 3D was not found.");
            RequireNotNull(split, prefix + ": TextSplit was not found.");
            // The display name is computed once and then used in two ways: it is compared with
            // each picker's dropdown text and searched for inside each picker's disabled notice.
            var displayName = AppTextRenderFontLibrary.DisplayName(ExpectedCollabFontId);
            CheckEqual(prefix + ".TextRender.Font", ExpectedCollabFontId, ttr.fontName.Value);
            CheckEqual(prefix + ".Text3D.Font", ExpectedCollabFontId, t3d.fontName.Value);
            CheckEqual(prefix + ".Text3D.FontInput", ExpectedCollabFontId, t3d.fontInput.Value);
            CheckEqual(prefix + ".TextSplit.Font", ExpectedCollabFontId, split.fontName.Value);
            // Each node's inspector shows the saved display name.
            foreach (var nodeCase in new (string Name, Module Module)[] { ("TextRender", ttr), ("Text3D", t3d), ("TextSplit", split) })
            {
                // The UI Toolkit query returns the first FontPicker under the node's generated
                // view, or null when there is none.
                var picker = nodeCase.Module.GeneratedNode.Q<FontPicker>();
                RequireNotNull(picker, prefix + ": " + nodeCase.Name + " has no FontPicker.");
                CheckEqual(prefix + "." + nodeCase.Name + ".Display", displayName, picker.Dropdown.DisplayText);
                CheckEqual(prefix + "." + nodeCase.Name + ".Prompt", !expectBundled, picker.CollabPromptVisible);
                // The notice counts as shown only when it is non-null and names this font, so a
                // notice about some other font still reads as hidden.
                CheckEqual(prefix + "." + nodeCase.Name + ".DisabledNotice", !expectBundled,
                    picker.DisabledNotice != null && picker.DisabledNotice.Contains(displayName));
            }
            CheckEqual(prefix + ".DisabledCollab", !expectBundled, AppTextRenderFontLibrary.IsDisabledCollab(ExpectedCollabFontId));
            // Both render backends must resolve the Collab font exactly when it is bundled.
            var asset = AppTextRenderFontLibrary.Resolve(ExpectedCollabFontId);
            // The SDF side counts as bundled only when an asset exists, uses a static atlas, and
            // has a name that starts with the font id under ordinal comparison. A dynamically
            // populated asset fails this test.
            var sdfBundled = asset != null && asset.atlasPopulationMode == AtlasPopulationMode.Static
                             && asset.name.StartsWith(ExpectedCollabFontId, StringComparison.Ordinal);
            CheckEqual(prefix + ".Sdf.Bundled", expectBundled, sdfBundled);
            // A null result or any non-baked outline font makes the `is` test false, which counts
            // as not bundled.
            CheckEqual(prefix + ".Outline.Baked", expectBundled, TextOutlineFontCache.Resolve(ExpectedCollabFontId) is BakedOutlineFont);
        }

        /// <summary>
        /// Returns false rather than throwing when either port is null, so a missing upstream
        /// module makes the later render search return null.
        /// </summary>
        static bool IsFedBy(Port input, Port output)
        {
            return input != null && output != null && input.Connections.Any(c => c.FromPort == output);
        }

        void VerifyTextPipelineFixture(string prefix, NodeProject project)
        {
            var enumModule = FindModule<EnumModule>(project);
            var distance = FindModule<DistanceShapeModule>(project);
            var warp = FindModule<MeshWarpModule>(project);
            var jsonPath = FindModule<JsonPathModule>(project);
            var lyric = FindModule<LyricSequenceModule>(project);
            var key = FindModule<PointKeyModule>(project);
            var wave = FindModule<WaveModule>(project);
            var attribute = FindModule<AttributeMapModule>(project);
            var http = FindModule<HttpRequestModule>(project);
            var countdown = FindModule<CountdownModule>(project);
            var clock = FindModule<ClockTextModule>(project);
            // Identify the two format modules by their saved template rather than by creation order.
            var formats = project.modules.OfType<TextFormatModule>().ToList();
            // When two format modules share a template, the first in module order wins; when none
            // matches, the result is null.
            var format = formats.FirstOrDefault(m => m.template.Value == ExpectedFormatTemplate);
            var lyricFormat = formats.FirstOrDefault(m => m.template.Value == ExpectedLyricJsonTemplate);
            var renders = project.modules.OfType<AppTextRenderModule>().ToList();
            // The render is found by wiring: it is the one whose text input has a connection from
            // the format's output. The null guard lets the RequireNotNull checks below report a
            // missing format instead of throwing here.
            var render = format == null ? null : renders.FirstOrDefault(m => IsFedBy(m.textInput.Port, format.outOutput.Port));
            var lyricRender = lyric == null ? null : renders.FirstOrDefault(m => IsFedBy(m.textInput.Port, lyric.lineOutput.Port));

            RequireNotNull(enumModule, prefix + ": EnumModule was not found.");
            RequireNotNull(format, prefix + ": Text Format (label template) was not found.");
            RequireNotNull(lyricFormat, prefix + ": Text Format (JSON template) was not found.");
            RequireNotNull(render, prefix + ": Text Render fed by Text Format was not found.");
            RequireNotNull(lyricRender, prefix + ": Text Render fed by Lyric Sequence was not found.");
            // These modules are only checked for presence and a generated node here. Their stored
            // values are compared further down, and the clock's generated node is read at the end.
            foreach (var module in new Module[] { distance, warp, jsonPath, lyric, key, wave, attribute, http, countdown, clock })
            {
                RequireNotNull(module, prefix + ": a text pipeline module was not found.");
                RequireGeneratedNode(module, prefix + " " + module.GetType().Name);
            }

            // ── Controller properties must equal the authored values. ──
            CheckEqual(prefix + ".Enum.Entries", ExpectedEnumEntries, enumModule.entriesText.Value);
            CheckEqual(prefix + ".Enum.Loop", false, enumModule.currentLoop.Value);
            CheckEqual(prefix + ".Format.B", ExpectedFormatB, format.inputB.Value);
            CheckEqual(prefix + ".JsonPath.Path", ExpectedLyricPath, jsonPath.currentPath.Value);
            CheckEqual(prefix + ".Http.Url", ExpectedHttpUrl, http.currentUrl.Value);
            CheckEqual(prefix + ".Http.AutoSend", false, http.currentAutoSend.Value);
            CheckFloat(prefix + ".Countdown.Duration", ExpectedCountdownDuration, countdown.durationInput.Value);
            CheckFloat(prefix + ".Distance.Width", ExpectedDistanceWidth, distance.widthInput.Value);
            CheckFloat(prefix + ".Distance.Rings", 3f, distance.ringsInput.Value);
            CheckEqual(prefix + ".Warp.Columns", 3, warp.columnsInput.Value);
            CheckEqual(prefix + ".Warp.Rows", 2, warp.rowsInput.Value);
            CheckFloat(prefix + ".Warp.Size", ExpectedWarpSize, warp.sizeInput.Value);
            CheckEqual(prefix + ".Warp.FlipV", true, warp.flipVInput.Value);
            CheckEqual(prefix + ".Key.Kind", PointKeyModule.KeyKind.Axis, key.currentKind.Value);
            CheckFloat(prefix + ".Key.Angle", ExpectedKeyAngle, key.angleInput.Value);
            CheckEqual(prefix + ".Wave.Mode", WaveModule.WaveMode.Sweep, wave.currentMode.Value);
            CheckFloat(prefix + ".Wave.Width", 0.35f, wave.widthInput.Value);
            CheckEqual(prefix + ".Attribute.Target", AttributeMapModule.TargetAttr.ColorGradient, attribute.currentTarget.Value);

            // ── Vertical alignment survives the load. ──
            CheckEqual(prefix + ".TextRender.VAlign", 2, render.verticalAlignment.Value);
            CheckEqual(prefix + ".LyricRender.VAlign", 0, lyricRender.verticalAlignment.Value);

            // ── Values propagate through the whole chain. ──
            CheckEqual(prefix + ".TextRender.Text", ExpectedFormatResult, render.textInput.Value);
            CheckNotNull(prefix + ".TextRender.Distance", distance.distanceA.Value);
            CheckNotNull(prefix + ".Distance.Out", warp.sourceInput.Value);
            CheckNotNull(prefix + ".Warp.Points", warp.pointsInput.Value);
            // A null input becomes an empty string, so missing JSON makes this check fail instead
            // of throwing.
            CheckEqual(prefix + ".JsonPath.In", true, (jsonPath.jsonInput.Value ?? "").Contains("plainLyrics"));
            CheckEqual(prefix + ".Lyric.Parsed", true, (lyric.text.Value ?? "").Contains("Hello"));
            CheckEqual(prefix + ".Lyric.Line", "Hello", lyricRender.textInput.Value);
            CheckNotNull(prefix + ".Key.Points", key.pointsInput.Value);
            // The null test comes first, so a missing point set reads as false rather than
            // throwing.
            CheckEqual(prefix + ".Wave.HasWeight", true, wave.pointsInput.Value != null && wave.pointsInput.Value.HasWeight);
            CheckEqual(prefix + ".Attribute.HasWeight", true, attribute.pointsInput.Value != null && attribute.pointsInput.Value.HasWeight);
            // The clock's generated node must expose exactly three output ports.
            CheckEqual(prefix + ".Clock.OutputPorts", 3, clock.GeneratedNode.GetOutputPorts().Count);
        }
    }
}
