/*
 * Runs two persistence checks. The first builds a Number Format node and two Text Log nodes, tests
 * their formatting, retention, ordering and culture behaviour, and wires the formatter into one of
 * the logs. The second selects a collab font on a Text Render node and gives the same id to Text
 * 3D and Text Split. Both follow the same order: create modules in a fresh project, wait frames
 * for their UI nodes, verify, serialize, delete the source, load the data back, compare snapshots
 * and a second serialization, then verify again. Each finally block deletes whichever project
 * still exists and reactivates the previously active project. The font check also toggles the
 * terms acknowledgement, and it ends with an atlas eviction probe that reuses the loaded project.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.Serialize;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Exercises the Text modules NumberFormat (decimal %/zero-pad/invalid-format
        /// behavior) and TextLog (recent-line ordering, clear trigger, retention clamp,
        /// push/on-change, invariant-culture text), connects them, then saves, loads,
        /// and saves again to prove the settings and the wire survive persistence.
        /// </summary>
        private async UniTask RunTextNodesRoundTrip()
        {
            // All collaborators come from the EdgeManager singleton. The originally active project
            // is captured so every exit path can switch back to it.
            var manager = EdgeManager.instance;
            var projectManager = manager.projectManager;
            var serializer = manager.NodeProjectSerializer;
            var connectionManager = manager.connectionManager;
            var originalProject = projectManager.ActiveProject;
            // Both stay nullable so the finally block can tell which projects were actually
            // created and still need deleting.
            NodeProject? sourceProject = null;
            NodeProject? loadedProject = null;

            try
            {
                // The project name carries the UTC time as hours, minutes and seconds, for example
                // TextNodesRT_Source_142305.
                sourceProject = projectManager.CreateNewProject(string.Format(
                    "TextNodesRT_Source_{0:HHmmss}", DateTime.UtcNow));

                var factory = ModuleFactory.instance;
                // logOnChange is a second Text Log that is never wired; it is used only for the
                // retention and on-change checks.
                var number = factory.CreateModule<NumberFormatModule>(null);
                var log = factory.CreateModule<TextLogModule>(null);
                var logOnChange = factory.CreateModule<TextLogModule>(null);
                Module[] all = { number, log, logOnChange };
                foreach (var module in all)
                {
                    RequireUnityObject(module, "Text node creation returned null.");
                }

                // Generated UI nodes are required only after three frames, and each module's node
                // is checked under its type name.
                await UniTask.DelayFrame(3);
                foreach (var module in all)
                {
                    RequireGeneratedNode(module, module.GetType().Name);
                }
                report.AddPass("TextNodes.Create", $"{all.Length} modules.");

                // ── NumberFormat: decimal separators, zero-padding, % and invalid formats. ──
                // These run BEFORE any connection so the graph stays static during format
                // verification.
                number.valueInput.Value = 0.7324f;
                // Each check sets the value and format, then reads the text output at once, so the
                // output must update synchronously. Here 0.7324 under "0.00" must round to 0.73.
                number.formatInput.Value = "0.00";
                CheckEqual("TextNodes.Number.Decimals", "0.73", TextOut(number.textOutput));
                // Zero-padding: 7 under "000" gives 007.
                number.valueInput.Value = 7f;
                number.formatInput.Value = "000";
                CheckEqual("TextNodes.Number.ZeroPad", "007", TextOut(number.textOutput));
                number.valueInput.Value = 0.5f;
                number.formatInput.Value = "0.0%";
                // 0.5 under "0.0%" is scaled by 100. The result must equal the same constant that
                // the log checks later expect as the last logged value.
                CheckEqual("TextNodes.Number.Percent", ExpectedLoggedValueText,
                    TextOut(number.textOutput));
                // An empty format falls back to general formatting, so 0.5 prints as 0.5.
                number.formatInput.Value = "";
                CheckEqual("TextNodes.Number.EmptyFormatIsG", "0.5", TextOut(number.textOutput));
                // An invalid format keeps printing the value in general form and must make the
                // error label visible.
                number.formatInput.Value = "Q9";
                CheckEqual("TextNodes.Number.InvalidFormatOut", "0.5", TextOut(number.textOutput));
                CheckEqual("TextNodes.Number.InvalidFormatLabel", true, HasVisibleFormatError(number));
                // While the format is still invalid, the output must keep following new values:
                // 0.25 gives 0.25.
                number.valueInput.Value = 0.25f;
                CheckEqual("TextNodes.Number.InvalidFormatFollowsValue", "0.25",
                    TextOut(number.textOutput));
                // Restoring a valid format must hide the label and format the current 0.25 as
                // 25.0%.
                number.formatInput.Value = "0.0%";
                CheckEqual("TextNodes.Number.InvalidFormatLabelCleared", false, HasVisibleFormatError(number));
                CheckEqual("TextNodes.Number.RecoveredFormat", "25.0%",
                    TextOut(number.textOutput));

                // With a decimal-comma culture active, NumberFormat and
                // StringInput.Convert must still emit a '.' separator.
                var previousCulture = Thread.CurrentThread.CurrentCulture;
                // The current culture is saved first and restored in finally, so a failing check
                // cannot leave the thread on de-DE.
                try
                {
                    var German = new CultureInfo("de-DE");
                    Require(German.NumberFormat.NumberDecimalSeparator == ",",
                        "de-DE culture was not available with a ',' decimal separator; the culture check would be vacuous.");
                    Thread.CurrentThread.CurrentCulture = German;
                    // Format and value are each reassigned twice under de-DE, so the output is
                    // recomputed with that culture active. The final pair, 0.7324 under "0.00",
                    // must still give 0.73 rather than 0,73.
                    number.formatInput.Value = "0.0";
                    number.valueInput.Value = 0.1f;
                    number.formatInput.Value = "0.00";
                    number.valueInput.Value = 0.7324f;
                    CheckEqual("TextNodes.Number.InvariantCulture", "0.73",
                        TextOut(number.textOutput));
                    // A StringInput built with false must convert the shared intensity constant
                    // with a '.' separator as well, giving the same 0.73.
                    var stringInput = new UIToolkit.StringInput(false);
                    CheckEqual("TextNodes.StringInput.InvariantCulture", "0.73",
                        stringInput.Convert(ExpectedShaderFxIntensity) as string);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = previousCulture;
                }

                // ── TextLog: retention, trigger ordering, clear, clamp, on-change. ──
                // Push sources are unwired; the triggers are fired manually. These also
                // run BEFORE the connection so the graph stays static while verifying.
                logOnChange.linesInput.Value = 2;
                // With retention 2, pushing a, b and c drops a. Out is b and c joined by a
                // newline, Count is 2 and Last is c.
                foreach (var line in new[] { "a", "b", "c" }) PushTextLogLine(logOnChange, line);
                CheckEqual("TextNodes.Log.Out", "b\nc", TextOut(logOnChange.outOutput));
                CheckEqual("TextNodes.Log.Count", 2,
                    (int)logOnChange.countOutput.Port.Value.Value);
                CheckEqual("TextNodes.Log.Last", "c", TextOut(logOnChange.lastOutput));
                // Newest-first only reverses the rendered order. It is switched back off before
                // the next push.
                logOnChange.newestFirstInput.Value = true;
                CheckEqual("TextNodes.Log.NewestFirst", "c\nb", TextOut(logOnChange.outOutput));
                logOnChange.newestFirstInput.Value = false;
                // An empty line still counts as a line. Retention 2 now holds c and an empty
                // string, so Out is c followed by a newline.
                PushTextLogLine(logOnChange, ""); // empty line
                CheckEqual("TextNodes.Log.EmptyLine", "c\n", TextOut(logOnChange.outOutput));
                // Lowering retention to 1 keeps only the newest entry, which is the empty line.
                // Out becomes empty while Count stays 1.
                logOnChange.linesInput.Value = 1; // shrink reclaims immediately
                CheckEqual("TextNodes.Log.ShrinkLines", "", TextOut(logOnChange.outOutput));
                CheckEqual("TextNodes.Log.ShrinkCount", 1,
                    (int)logOnChange.countOutput.Port.Value.Value);
                // Retention is clamped on assignment: 0 reads back as 1, and 999 reads back as
                // 200.
                logOnChange.linesInput.Value = 0;
                CheckEqual("TextNodes.Log.LinesClampedLow", 1, logOnChange.linesInput.Value);
                logOnChange.linesInput.Value = 999;
                CheckEqual("TextNodes.Log.LinesClampedHigh", 200, logOnChange.linesInput.Value);
                // Clear empties the buffer regardless of retention, so Out becomes empty and Count
                // becomes 0.
                logOnChange.clearTrigger.Fire();
                CheckEqual("TextNodes.Log.ClearOut", "", TextOut(logOnChange.outOutput));
                CheckEqual("TextNodes.Log.ClearCount", 0,
                    (int)logOnChange.countOutput.Port.Value.Value);
                logOnChange.linesInput.Value = 3;
                // With on-change on, each distinct Text value is recorded without firing Push. x
                // then y gives two lines, and a forced notification that repeats y adds nothing.
                logOnChange.onChangeInput.Value = true;
                logOnChange.textInput.Value = "x";
                logOnChange.textInput.Value = "y";
                logOnChange.textInput.SetAndForceNotify("y"); // unchanged — must NOT record
                CheckEqual("TextNodes.Log.OnChange", "x\ny", TextOut(logOnChange.outOutput));
                CheckEqual("TextNodes.Log.OnChangeCount", 2,
                    (int)logOnChange.countOutput.Port.Value.Value);
                // The seed becomes the third line under retention 3. The fixture check later
                // expects Count 3 and Out as x, y and the seed.
                logOnChange.textInput.Value = ExpectedTextLogSeed;
                CheckEqual("TextNodes.Log.OnChangeSeed", 3,
                    (int)logOnChange.countOutput.Port.Value.Value);

                // Connect Number Format → Text Log.
                number.formatInput.Value = "0.0%";
                // The format is set to "0.0%" before wiring, so the connected text and the saved
                // fixture use the percent form. This connects the formatter's Text output port to
                // the log's Text input port.
                ConnectPorts(connectionManager, number, "Text", log, "Text");

                await UniTask.DelayFrame(3);
                log.linesInput.Value = 5;
                log.newestFirstInput.Value = true; // newest line renders on top
                number.valueInput.Value = 0.25f;
                // After the wire settles, the log's Text input mirrors the formatted text at once,
                // and each Push records the current text.
                CheckEqual("TextNodes.Connected.Text", "25.0%", log.textInput.Value);
                log.pushTrigger.Fire();
                number.valueInput.Value = 0.5f;
                CheckEqual("TextNodes.Connected.Text2", ExpectedLoggedValueText, log.textInput.Value);
                log.pushTrigger.Fire();
                // With newest-first on, the second push (50.0%) renders above the first (25.0%).
                // Last still reports the most recent push.
                CheckEqual("TextNodes.Connected.Out", "50.0%\n25.0%", TextOut(log.outOutput));
                CheckEqual("TextNodes.Connected.Last", ExpectedLoggedValueText, TextOut(log.lastOutput));

                await UniTask.DelayFrame(5);
                // After five more frames the project must hold exactly the three created modules,
                // so the wire must not have added any modules.
                Require(sourceProject.modules.Count == all.Length,
                    $"The text nodes source project unexpectedly contained {sourceProject.modules.Count} modules instead of {all.Length}.");
                // The true flag makes the fixture check also expect the logged lines and counts
                // built above.
                VerifyTextNodesFixture("TextNodes.BeforeSave", sourceProject, true);

                // Only the serialized data carries across the delete. The snapshot is kept so the
                // loaded project can be compared against it.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("TextNodes.SourceSerialized", $"{sourceSnapshot.Modules.Count} modules, {sourceSnapshot.Edges.Count} edge(s).");

                // Connections are cleared while the source project is active, then the original
                // project is reactivated before the source is deleted. The finally blocks repeat
                // this same sequence.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "The text nodes source project could not be deleted before load.");
                // Clearing the reference stops the finally block from deleting the project a
                // second time.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // Loading builds a new project from the saved data, and ten frames pass before it
                // is inspected.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject,
                    "NodeProjectSerializer returned a null loaded text nodes project.");
                await UniTask.DelayFrame(10);

                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                // The loaded project must match the source snapshot and keep every input setting,
                // but its logs start empty.
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "TextNodes.RoundTrip");
                VerifyTextNodesFixture("TextNodes.AfterLoad", loadedProject, false);
                // Re-serializing the loaded project must reproduce the first data, and its fresh
                // snapshot must also match the source.
                var loadedData = serializer.SerializeProject(loadedProject);
                var secondSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSerializedProjects(sourceData, loadedData, "TextNodes.SecondSave");
                CompareSnapshots(sourceSnapshot, secondSnapshot, "TextNodes.SecondSave");
            }
            finally
            {
                // Every cleanup step checks Projects.Contains, so cleanup works whether the run
                // failed before creation, after the source was deleted, or after load.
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
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                // Two frames pass after cleanup before the method returns.
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>Pushes one line: sets Text, then fires Push.</summary>
        private static void PushTextLogLine(TextLogModule log, string text)
        {
            // Text must be assigned before Push fires; reversing the order would push the previous
            // text.
            log.textInput.Value = text;
            log.pushTrigger.Fire();
        }

        /// <summary>NumberFormat's visible format error label is showing.</summary>
        private static bool HasVisibleFormatError(NumberFormatModule number)
        {
            // Collects every Label under the generated node. It returns true only for a label
            // whose text starts with the fixed error prefix and whose display style is not None,
            // so a hidden label yields false.
            return number.GeneratedNode.Query<Label>().ToList().Any(l =>
                l.text.StartsWith("書式が不正")
                && l.style.display != DisplayStyle.None);
        }

        /// <summary>
        /// Finds the Number Format, the Text Log it feeds and the unconnected
        /// on-change Text Log, and checks their values.
        /// <paramref name="expectedLogged"/> is true before any save, false right
        /// after a fresh load — neither Outputs nor Counts persist.
        /// </summary>
        private void VerifyTextNodesFixture(string prefix, NodeProject project, bool expectedLogged)
        {
            // The two Text Logs are located by wiring, not by order. The fed log is the one whose
            // Text input port is fed by the formatter's Text output; the on-change log is the
            // first other Text Log.
            var number = FindModule<NumberFormatModule>(project);
            var logs = project.modules.OfType<TextLogModule>().ToList();
            RequireNotNull(number, prefix + ": Number Format was not found.");
            var log = logs.FirstOrDefault(m => IsFedBy(m.textInput.Port, number.textOutput.Port));
            var onChange = logs.FirstOrDefault(m => m != log);
            RequireNotNull(log, prefix + ": Text Log fed by Number Format was not found.");
            RequireNotNull(onChange, prefix + ": the unconnected Text Log was not found.");
            foreach (var module in new Module[] { number, log, onChange })
            {
                RequireGeneratedNode(module, prefix + " " + module.GetType().Name);
            }

            // The input settings must match in both phases, because they are persisted.
            CheckFloat(prefix + ".Number.Value", 0.5f, number.valueInput.Value);
            CheckEqual(prefix + ".Number.Format", "0.0%", number.formatInput.Value);
            CheckEqual(prefix + ".Number.Text", ExpectedLoggedValueText, TextOut(number.textOutput));
            CheckEqual(prefix + ".Log.Lines", 5, log.linesInput.Value);
            CheckEqual(prefix + ".Log.OnChange", false, log.onChangeInput.Value);
            CheckEqual(prefix + ".Log.NewestFirst", true, log.newestFirstInput.Value);
            CheckEqual(prefix + ".Log.Text", ExpectedLoggedValueText, log.textInput.Value);
            CheckEqual(prefix + ".OnChangeLog.Lines", 3, onChange.linesInput.Value);
            CheckEqual(prefix + ".OnChangeLog.OnChange", true, onChange.onChangeInput.Value);
            CheckEqual(prefix + ".OnChangeLog.NewestFirst", false, onChange.newestFirstInput.Value);
            CheckEqual(prefix + ".OnChangeLog.Text", ExpectedTextLogSeed, onChange.textInput.Value);
            // Counts and outputs depend on the flag. Before save they reflect the two pushes and
            // the three on-change lines; after load they are zero and empty.
            CheckEqual(prefix + ".Log.Count", expectedLogged ? 2 : 0,
                (int)log.countOutput.Port.Value.Value);
            CheckEqual(prefix + ".Log.Out", expectedLogged ? "50.0%\n25.0%" : "",
                TextOut(log.outOutput));
            CheckEqual(prefix + ".OnChangeLog.Count", expectedLogged ? 3 : 0,
                (int)onChange.countOutput.Port.Value.Value);
            CheckEqual(prefix + ".OnChangeLog.Out", expectedLogged ? "x\ny\nseed" : "",
                TextOut(onChange.outOutput));
        }

        /// <summary>
        /// Persists a Text Render node with a collab license font (selected AND
        /// consumed downstream by Text 3D / Text Split), reloads it, and proves the
        /// saved font survived, that withdrawing the font terms acknowledgement
        /// empties the consumers, and that acknowledging again restores the font.
        /// </summary>
        private async UniTask RunFontPickerRoundTrip()
        {
            // The fixture font must be registered as a bundled font.
            if (!AppTextRenderFontLibrary.TryGetBundled(ExpectedCollabFontId, out var fontEntry))
            {
                // A missing fixture font ends the run with a skip entry recorded as a pass, not a
                // failure.
                report.AddPass("FontPicker.Skipped", $"Bundled font '{ExpectedCollabFontId}' is not registered (BundledFontRegistry/database not wired).");
                return;
            }
            // CollabCreators yields tuples, and the creator chosen is the first whose name matches
            // the font entry's author. Its terms URL drives every acknowledgement toggle below.
            var creator = AppTextRenderFontLibrary.CollabCreators()
                .Select(c => c.Item1)
                .FirstOrDefault(c => c.name == fontEntry.author);
            RequireNotNull(creator, "No collab creator with terms URL for author '" + fontEntry.author + "'.");
            var termsUrl = creator.termsUrl;
            // The prior acknowledgement state is remembered so that finally can restore it
            // exactly.
            var wasAcknowledged = SystemSettings.Values.acknowledgedFontTerms.Contains(termsUrl);
            var manager = EdgeManager.instance;
            var projectManager = manager.projectManager;
            var serializer = manager.NodeProjectSerializer;
            var connectionManager = manager.connectionManager;
            var originalProject = projectManager.ActiveProject;
            NodeProject? sourceProject = null;
            NodeProject? loadedProject = null;

            try
            {
                // Acknowledge the terms up front; the previous state is restored in finally.
                AppTextRenderFontLibrary.SetTermsAcknowledged(termsUrl, true);
                sourceProject = projectManager.CreateNewProject(string.Format(
                    "FontRT_Source_{0:HHmmss}", DateTime.UtcNow));

                var factory = ModuleFactory.instance;
                var textRender = factory.CreateModule<AppTextRenderModule>(null);
                var text3d = factory.CreateModule<Text3DModule>(null);
                var split = factory.CreateModule<TextSplitModule>(null);
                Module[] all = { textRender, text3d, split };
                foreach (var module in all)
                {
                    RequireUnityObject(module, "Font picker module creation returned null.");
                }

                await UniTask.DelayFrame(3);
                foreach (var module in all)
                {
                    RequireGeneratedNode(module, module.GetType().Name);
                }

                // The font is selected through the FontPicker dropdown, while Text 3D and Text
                // Split get the id assigned directly.
                var picker = textRender.GeneratedNode.Q<FontPicker>();
                RequireNotNull(picker, "Text Render has no FontPicker.");
                picker.Dropdown.SelectValue(ExpectedCollabFontId);
                // Consumers take the id programmatically.
                text3d.fontInput.Value = ExpectedCollabFontId;
                split.fontName.Value = ExpectedCollabFontId;
                await UniTask.DelayFrame(3);
                // Three frames and then 600 milliseconds of real time pass before the fixture is
                // verified.
                await UniTask.Delay(600);

                // The true flag expects the consumers to carry the font id.
                VerifyFontPickerFixture("FontPicker.BeforeSave", sourceProject, true);

                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("FontPicker.SourceSerialized", $"{sourceSnapshot.Modules.Count} modules.");

                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "The font source project could not be deleted before load.");
                sourceProject = null;
                await UniTask.DelayFrame(3);

                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "NodeProjectSerializer returned a null loaded font project.");
                await UniTask.DelayFrame(10);
                await UniTask.Delay(600);

                // The loaded project must match the source snapshot and still carry the font, and
                // a second save must equal the first.
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "FontPicker.RoundTrip");
                VerifyFontPickerFixture("FontPicker.AfterLoad", loadedProject, true);
                var secondData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, secondData, "FontPicker.SecondSave");

                // Terms withdrawn: the consumers must lose the font.
                AppTextRenderFontLibrary.SetTermsAcknowledged(termsUrl, false);
                await UniTask.DelayFrame(3);
                await UniTask.Delay(600);
                VerifyFontPickerFixture("FontPicker.Disabled", loadedProject, false);

                // Terms acknowledged again: the saved font selection wins again.
                AppTextRenderFontLibrary.SetTermsAcknowledged(termsUrl, true);
                await UniTask.DelayFrame(3);
                await UniTask.Delay(600);
                // Re-acknowledging must restore the saved selection without reloading the project.
                VerifyFontPickerFixture("FontPicker.Reenabled", loadedProject, true);

                // The eviction probe runs last, while the terms are still acknowledged and the
                // loaded project still exists.
                await VerifyFontAtlasEviction(loadedProject);
            }
            finally
            {
                // The acknowledgement is restored first, before project cleanup, whichever path
                // led here.
                AppTextRenderFontLibrary.SetTermsAcknowledged(termsUrl, wasAcknowledged);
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
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// Loads several <i>other</i> bundled fonts through the node's selection
        /// path, then re-selects the first: loading them must leave the first
        /// font's atlas unloaded (IsAtlasUnloaded), and re-selecting it must bring
        /// its atlas texture back. The fixture font is deliberately NOT in the
        /// loaded set, and the dropdown settles back onto it at the end.
        /// </summary>
        private async UniTask VerifyFontAtlasEviction(NodeProject project)
        {
            // The Text Render module and its picker are looked up again in the given project
            // instead of being passed in by the caller.
            var textRender = FindModule<AppTextRenderModule>(project);
            RequireNotNull(textRender, "FontPicker.Eviction: Text Render was not found.");
            var picker = textRender.GeneratedNode.Q<FontPicker>();
            RequireNotNull(picker, "FontPicker.Eviction: Text Render has no FontPicker.");

            // Takes up to six bundled font names other than the fixture font, in the library's
            // name order.
            var auditioned = AppTextRenderFontLibrary.Names
                .Where(n => n != ExpectedCollabFontId
                    && AppTextRenderFontLibrary.TryGetBundled(n, out _))
                .Take(6)
                .ToList();
            // With fewer than six candidates the eviction cannot be provoked, so a skip is
            // recorded and the method returns.
            if (auditioned.Count < 6)
            {
                report.AddPass("FontPicker.Eviction.Skipped", $"Only {auditioned.Count} other bundled fonts are enabled.");
                return;
            }

            // Each font is selected through the dropdown, with two frames between selections.
            foreach (var name in auditioned)
            {
                picker.Dropdown.SelectValue(name);
                await UniTask.DelayFrame(2);
            }
            // After the five later selections, the first font must resolve and its atlas must
            // report unloaded.
            var first = AppTextRenderFontLibrary.Resolve(auditioned[0]);
            RequireNotNull(first, "FontPicker.Eviction: the first auditioned font did not resolve.");
            CheckEqual("FontPicker.Eviction.Unloaded", true,
                AppTextRenderFontLibrary.IsAtlasUnloaded(first));

            // Re-selecting the first font must reload its atlas: IsAtlasUnloaded turns false, and
            // the atlas texture exists with a non-zero width.
            picker.Dropdown.SelectValue(auditioned[0]);
            await UniTask.DelayFrame(3);
            CheckEqual("FontPicker.Eviction.Reloaded", false,
                AppTextRenderFontLibrary.IsAtlasUnloaded(first));
            CheckEqual("FontPicker.Eviction.AtlasPresent", true,
                first.atlasTexture != null && first.atlasTexture.width > 0);

            // Two frames pass after re-selecting the fixture font before control returns to the
            // caller's cleanup.
            picker.Dropdown.SelectValue(ExpectedCollabFontId);
            await UniTask.DelayFrame(2);
        }
    }
}
