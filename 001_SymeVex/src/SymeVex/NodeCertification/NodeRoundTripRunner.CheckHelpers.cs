/*
 * Checks a node project's live state and its saved forms after a save-and-reload round trip, and
 * records each result. The Verify methods read module values, port contents and the generated UI
 * controls, and compare them with fixed expected values. The Check helpers add a pass or failure
 * entry to the shared report and carry on, while the Require helpers throw
 * InvalidOperationException to stop the run. The Compare methods match two serialized projects, or
 * two snapshots, module by module by GUID. WriteArtifacts then writes the report JSON and logs a
 * summary, and FinishRun can quit with an exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Filled by CaptureLog with error, exception and assert messages in arrival order, each
        /// holding its log type, message text and stack trace.
        /// </summary>
        readonly List<string> capturedErrors = new List<string>();

        /// <summary>
        /// Reads the private sourcePorts list by reflection. If the field is absent or holds
        /// another type, `as` gives null and `??` throws MissingFieldException, so the caller never
        /// gets a null list.
        /// </summary>
        static List<DynamicPort<RenderTextureInput>> GetAdaptiveMosaicSourcePorts(AdaptiveMosaicModule module)
        {
            var field = typeof(AdaptiveMosaicModule).GetField("sourcePorts", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return field?.GetValue(module) as List<DynamicPort<RenderTextureInput>> ?? throw new System.MissingFieldException(typeof(AdaptiveMosaicModule).FullName, "sourcePorts");
        }

        /// <summary>
        /// A missing field and a non-bool value both throw MissingFieldException instead of
        /// returning false, so a renamed field can't pass as "not requested".
        /// </summary>
        static bool IsAdaptiveMosaicLayoutRequested(AdaptiveMosaicModule module)
        {
            var field = typeof(AdaptiveMosaicModule).GetField("layoutRequested", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var value = field?.GetValue(module);
            return value is bool requested ? requested : throw new System.MissingFieldException(typeof(AdaptiveMosaicModule).FullName, "layoutRequested");
        }

        /// <summary>
        /// Writes the private flag directly with reflection, so none of the module's own logic
        /// runs; throws when the field can't be found.
        /// </summary>
        static void SetAdaptiveMosaicLayoutRequested(AdaptiveMosaicModule module, bool value)
        {
            var field = typeof(AdaptiveMosaicModule).GetField("layoutRequested", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (field == null) throw new System.MissingFieldException(typeof(AdaptiveMosaicModule).FullName, "layoutRequested");
            field.SetValue(module, value);
        }

        /// <summary>
        /// The phase string prefixes every check name, so the same checks can appear more than once
        /// in one report. For example, phase "X" gives "X.Float.RuntimeValue". Each module's detail
        /// checks run only when that module was found, so a missing module gives one null failure
        /// instead of an exception.
        /// </summary>
        void VerifyLiveFixture(string phase, NodeProject project)
        {
            // FindModule uses SingleOrDefault, so two modules of one type throw out of this method
            // instead of being recorded as a failure.
            var floatModule = FindModule<FloatModule>(project);
            var mosaic = FindModule<AdaptiveMosaicModule>(project);
            var appMedia = FindModule<AppMediaPlayerModule>(project);
            var appTexture = FindModule<AppTextureSourceModule>(project);
            CheckNotNull(phase + ".FloatModule", floatModule);
            CheckNotNull(phase + ".AdaptiveMosaicModule", mosaic);
            CheckNotNull(phase + ".AppMediaPlayerModule", appMedia);
            CheckNotNull(phase + ".AppTextureSourceModule", appTexture);

            if (floatModule != null)
            {
                CheckFloat(phase + ".Float.RuntimeValue", 7f, floatModule.currentValue.Value);
                CheckEqual(phase + ".Float.UserLabel", "RoundTrip Float", floatModule.UserLabel);
                // Takes the first TextField in the node's UI; the result is null when
                // GeneratedNode is null or contains no TextField.
                var textField = floatModule.GeneratedNode?.Query<TextField>().ToList().FirstOrDefault();
                CheckNotNull(phase + ".Float.UIField", textField);
                // Parsed with the current culture, so under a comma-decimal culture "7,0" reads as
                // 7. A field that exists but won't parse is its own failure. A missing field was
                // already reported by the null check, so it isn't reported twice.
                if (textField != null && float.TryParse(textField.value, NumberStyles.Float, CultureInfo.CurrentCulture, out var uiValue))
                    CheckFloat(phase + ".Float.UIValue", 7f, uiValue);
                else if (textField != null)
                    report.AddFailure(phase + ".Float.UIValue", "Could not parse TextField value '" + textField.value + "'.");
            }

            if (appMedia != null)
            {
                CheckEqual(phase + ".AppMediaPlayer.UserLabel", "RoundTrip App Media", appMedia.UserLabel);
                CheckEqual(phase + ".AppMediaPlayer.Path", ExpectedAppMediaPath, appMedia.mediaPath.Value);
                CheckEqual(phase + ".AppMediaPlayer.Input.Path", ExpectedAppMediaPath, appMedia.pathInput.Value);
                CheckNotNull(phase + ".AppMediaPlayer.OutputTexture", appMedia.renderTextureOutput.RenderTexture);
                // The port must hold the same RenderTexture the module holds. A null Port makes
                // the right side null.
                CheckEqual(phase + ".AppMediaPlayer.Output.PortReference", appMedia.renderTextureOutput.RenderTexture, appMedia.renderTextureOutput.Port?.Value.Value as RenderTexture);
                // IsCreated is guarded by the null test, so a missing texture records false
                // instead of throwing.
                CheckEqual(phase + ".AppMediaPlayer.Output.IsCreated", true, appMedia.renderTextureOutput.RenderTexture != null && appMedia.renderTextureOutput.RenderTexture.IsCreated());

                // The field is found by its label text "Path", so renaming that label in the node
                // UI makes this check fail.
                var pathField = appMedia.GeneratedNode?.Query<TextField>().ToList().FirstOrDefault(field => field.label == "Path");
                CheckNotNull(phase + ".AppMediaPlayer.UI.Path.Exists", pathField);
                if (pathField != null)
                    CheckEqual(phase + ".AppMediaPlayer.UI.Path.Value", ExpectedAppMediaPath, pathField.value);
            }

            if (appTexture != null)
            {
                CheckEqual(phase + ".AppTextureSource.UserLabel", "RoundTrip App Texture", appTexture.UserLabel);
                CheckEqual(phase + ".AppTextureSource.SourceName", ExpectedAppTextureSourceName, appTexture.sourceName.Value);
                CheckNotNull(phase + ".AppTextureSource.OutputTexture", appTexture.renderTextureOutput.RenderTexture);
                CheckEqual(phase + ".AppTextureSource.Output.PortReference", appTexture.renderTextureOutput.RenderTexture, appTexture.renderTextureOutput.Port?.Value.Value as RenderTexture);
                CheckEqual(phase + ".AppTextureSource.Output.IsCreated", true, appTexture.renderTextureOutput.RenderTexture != null && appTexture.renderTextureOutput.RenderTexture.IsCreated());

                var sourceField = appTexture.GeneratedNode?.Query<TextField>().ToList().FirstOrDefault(field => field.label == "Source");
                CheckNotNull(phase + ".AppTextureSource.UI.Source.Exists", sourceField);
                if (sourceField != null)
                    CheckEqual(phase + ".AppTextureSource.UI.Source.Value", ExpectedAppTextureSourceName, sourceField.value);
            }

            // Every check below needs the mosaic. When it is missing they are skipped and not
            // recorded at all.
            if (mosaic == null) return;

            // Counts the ports on the generated node whose ID starts with "source_", not the
            // entries in the reflected sourcePorts list.
            CheckEqual(phase + ".AdaptiveMosaic.SourceCount", 8, CountSourcePorts(mosaic));
            CheckEqual(phase + ".AdaptiveMosaic.TileCount", ExpectedTileCount, mosaic.currentTileCount.Value);
            CheckEqual(phase + ".AdaptiveMosaic.FocusSource", 7, mosaic.currentFocusSource.Value);
            CheckEqual(phase + ".AdaptiveMosaic.BeatInterval", 7, mosaic.currentBeatInterval.Value);
            CheckFloat(phase + ".AdaptiveMosaic.FocusAmount", ExpectedFocusAmount, mosaic.currentFocusAmount.Value);
            CheckFloat(phase + ".AdaptiveMosaic.Transition", ExpectedTransition, mosaic.currentTransitionSeconds.Value);
            CheckFloat(phase + ".AdaptiveMosaic.Randomness", ExpectedRandomness, mosaic.currentRandomness.Value);
            CheckFloat(phase + ".AdaptiveMosaic.Gap", ExpectedGap, mosaic.currentGap.Value);
            CheckFloat(phase + ".AdaptiveMosaic.Roundness", ExpectedRoundness, mosaic.currentRoundness.Value);
            CheckFloat(phase + ".AdaptiveMosaic.Drift", ExpectedDrift, mosaic.currentDrift.Value);
            CheckFloat(phase + ".AdaptiveMosaic.Accent", ExpectedAccent, mosaic.currentAccent.Value);
            CheckEqual(phase + ".AdaptiveMosaic.AutoBeat", false, mosaic.currentAutoBeat.Value);
            CheckEqual(phase + ".AdaptiveMosaic.PauseMotion", true, mosaic.currentPauseMotion.Value);
            CheckEqual(phase + ".AdaptiveMosaic.FocusOutline", true, mosaic.currentFocusOutline.Value);
            CheckNotNull(phase + ".AdaptiveMosaic.OutputTexture", mosaic.output.RenderTexture);
            CheckEqual(phase + ".AdaptiveMosaic.Output.PortReference", mosaic.output.RenderTexture, mosaic.output.Port?.Value.Value as RenderTexture);
            CheckEqual(phase + ".AdaptiveMosaic.Output.IsCreated", true, mosaic.output.RenderTexture != null && mosaic.output.RenderTexture.IsCreated());
            // These read the values on the input ports, separately from the current* values above,
            // so both the stored state and the port side must survive the round trip.
            CheckEqual(phase + ".AdaptiveMosaic.Input.TileCount", ExpectedTileCount, mosaic.tileCountInput.Value);
            CheckEqual(phase + ".AdaptiveMosaic.Input.FocusSource", 7, mosaic.focusSourceInput.Value);
            CheckEqual(phase + ".AdaptiveMosaic.Input.FocusOutline", true, mosaic.focusOutlineInput.Value);

            VerifyAdaptiveMosaicUi(phase, mosaic);

            // Matches only on port IDs: any edge from a port named "Out" into one named
            // "FocusSource" passes, whatever modules it joins. Edges with a null port fail the
            // test through `?.`.
            bool focusSourceConnected = project.connections.Any(connection =>
                connection.ToPort?.PortID == "FocusSource" &&
                connection.FromPort?.PortID == "Out");
            CheckEqual(phase + ".AdaptiveMosaic.Connection", true, focusSourceConnected);
        }

        /// <summary>
        /// Finds each control by type and label. A null GeneratedNode gives an empty toggle list
        /// and null slider and field, so each control is reported missing instead of throwing.
        /// </summary>
        void VerifyAdaptiveMosaicUi(string phase, AdaptiveMosaicModule module)
        {
            var toggles = module.GeneratedNode?.Query<Toggle>().ToList() ?? new List<Toggle>();
            var focusOutline = toggles.FirstOrDefault(toggle => toggle.label == "Focus outline");
            var pause = toggles.FirstOrDefault(toggle => toggle.label == "Pause motion");
            var autoBeat = toggles.FirstOrDefault(toggle => toggle.label == "Auto BPM");
            CheckNotNull(phase + ".AdaptiveMosaic.UI.FocusOutline.Exists", focusOutline);
            CheckNotNull(phase + ".AdaptiveMosaic.UI.Pause.Exists", pause);
            CheckNotNull(phase + ".AdaptiveMosaic.UI.AutoBeat.Exists", autoBeat);
            if (focusOutline != null) CheckEqual(phase + ".AdaptiveMosaic.UI.FocusOutline.Value", true, focusOutline.value);
            if (pause != null) CheckEqual(phase + ".AdaptiveMosaic.UI.Pause.Value", true, pause.value);
            if (autoBeat != null) CheckEqual(phase + ".AdaptiveMosaic.UI.AutoBeat.Value", false, autoBeat.value);

            var tileSlider = module.GeneratedNode?.Query<SliderInt>().ToList().FirstOrDefault(slider => slider.label == "Tiles");
            CheckNotNull(phase + ".AdaptiveMosaic.UI.Tiles.Exists", tileSlider);
            if (tileSlider != null) CheckEqual(phase + ".AdaptiveMosaic.UI.Tiles.Value", ExpectedTileCount, tileSlider.value);

            var focusSlotField = module.GeneratedNode?.Query<IntegerField>().ToList().FirstOrDefault(field => field.label == "Focus slot");
            CheckNotNull(phase + ".AdaptiveMosaic.UI.FocusSlot.Exists", focusSlotField);
            if (focusSlotField != null) CheckEqual(phase + ".AdaptiveMosaic.UI.FocusSlot.Value", 7, focusSlotField.value);
        }

        /// <summary>
        /// Counts are checked first, then each expected module is looked up by its guidStr. A
        /// module present only in actual shows up only in the count check. Position is split from
        /// the rest of the data, so a moved node fails only its Position entry while its Data entry
        /// can still pass.
        /// </summary>
        void CompareSerializedProjects(NodeProjectInformation expected, NodeProjectInformation actual, string prefix = "SecondSave")
        {
            CheckEqual(prefix + ".ModuleCount", expected.ModuleDataJsonList.Count, actual.ModuleDataJsonList.Count);
            CheckEqual(prefix + ".EdgeCount", expected.edges.Count, actual.edges.Count);

            var expectedModules = ParseModuleJsonByGuid(expected.ModuleDataJsonList);
            var actualModules = ParseModuleJsonByGuid(actual.ModuleDataJsonList);
            foreach (var moduleEntry in expectedModules)
            {
                if (!actualModules.TryGetValue(moduleEntry.Key, out var actualModule))
                {
                    report.AddFailure(prefix + ".Module." + moduleEntry.Key, "Module GUID was missing after the second save.");
                    continue;
                }

                var expectedModule = moduleEntry.Value;
                var expectedPosition = expectedModule["position"];
                var actualPosition = actualModule["position"];
                // The positions were captured above, so removing them here only takes layout out
                // of the Data comparison. The parsed objects belong to this call, so removing keys
                // changes no caller state.
                expectedModule.Remove("position");
                actualModule.Remove("position");

                if (JToken.DeepEquals(expectedModule, actualModule))
                    report.AddPass(prefix + ".Module." + moduleEntry.Key + ".Data", "");
                else
                    report.AddFailure(prefix + ".Module." + moduleEntry.Key + ".Data", "Expected " + expectedModule.ToString(Newtonsoft.Json.Formatting.None) + ", actual " + actualModule.ToString(Newtonsoft.Json.Formatting.None));

                // When both modules lack "position", both tokens are null and DeepEquals counts
                // them as equal.
                if (JToken.DeepEquals(expectedPosition, actualPosition))
                    report.AddPass(prefix + ".Module." + moduleEntry.Key + ".Position", "");
                else
                    report.AddFailure(prefix + ".Module." + moduleEntry.Key + ".Position", $"Expected {expectedPosition}, actual {actualPosition}");
            }
        }

        /// <summary>
        /// Port IDs are compared as ordered sequences, so the same IDs in a new order fail. Edges
        /// are compared in order with their default equality.
        /// </summary>
        void CompareSnapshots(ProjectSnapshot expected, ProjectSnapshot actual, string prefix = "RoundTrip")
        {
            CheckEqual(prefix + ".ModuleCount", expected.Modules.Count, actual.Modules.Count);
            CheckEqual(prefix + ".EdgeCount", expected.Edges.Count, actual.Edges.Count);
            foreach (var expectedModule in expected.Modules)
            {
                var actualModule = actual.Modules.FirstOrDefault(module => module.Guid == expectedModule.Guid);
                if (actualModule == null)
                {
                    report.AddFailure(prefix + ".Module." + expectedModule.Guid, "Missing module " + expectedModule.TypeName + ".");
                    continue;
                }

                CheckEqual(prefix + ".Module." + expectedModule.Guid + ".Type", expectedModule.TypeName, actualModule.TypeName);
                CheckSequence(prefix + ".Module." + expectedModule.Guid + ".InputPorts", expectedModule.InputPortIds, actualModule.InputPortIds);
                CheckSequence(prefix + ".Module." + expectedModule.Guid + ".OutputPorts", expectedModule.OutputPortIds, actualModule.OutputPortIds);
            }

            CheckSequence(prefix + ".Edges", expected.Edges, actual.Edges);
        }

        /// <summary>
        /// Modules without a guidStr are dropped. With duplicate GUIDs the last one wins. Malformed
        /// JSON makes JObject.Parse throw, which ends the comparison.
        /// </summary>
        static Dictionary<string, JObject> ParseModuleJsonByGuid(IEnumerable<string> moduleJson)
        {
            var dict = new Dictionary<string, JObject>();
            foreach (var json in moduleJson)
            {
                var jObj = JObject.Parse(json);
                var guid = jObj.Value<string>("guidStr");
                if (!string.IsNullOrEmpty(guid))
                    dict[guid] = jObj;
            }

            return dict;
        }

        /// <summary>
        /// Returns null when no module has type T and throws InvalidOperationException when more
        /// than one does.
        /// </summary>
        static T FindModule<T>(NodeProject project) where T : Module
        {
            return project.modules.OfType<T>().SingleOrDefault();
        }

        /// <summary>
        /// Throws at the first problem. It checks the restored user label and also that the node's
        /// "node-title" Label shows DisplayTitle, which catches a UI that wasn't refreshed after
        /// the label was restored.
        /// </summary>
        void RequireModuleLabel(Module module, string expectedLabel, string context)
        {
            RequireNotNull(module, context + " module was null.");
            Require(module.UserLabel == expectedLabel, context + " user label was not restored: '" + module.UserLabel + "'.");

            // With a null name, Q returns the first Label that has the "node-title" class.
            var titleElement = module.GeneratedNode?.Q<Label>(null, "node-title");
            RequireNotNull(titleElement, context + " node title UI was not found.");
            Require(titleElement.text == module.DisplayTitle, context + " node title UI was stale: expected '" + module.DisplayTitle + "', actual '" + titleElement.text + "'.");
        }

        /// <summary>
        /// Ports with a null PortID are skipped instead of throwing in StartsWith.
        /// </summary>
        static int CountSourcePorts(AdaptiveMosaicModule module)
        {
            return module.GeneratedNode
                .GetInputPorts()
                .Count(port => port.PortID != null && port.PortID.StartsWith("source_"));
        }

        /// <summary>
        /// Uses an absolute tolerance of 0.0001: expected 7 with actual 7.00005 passes, with 7.0002
        /// it fails. A NaN actual always fails because the comparison is false. The "R" format
        /// writes the exact float in the details.
        /// </summary>
        void CheckFloat(string name, float expected, float actual)
        {
            if (Mathf.Abs(expected - actual) <= 0.0001f)
                report.AddPass(name, actual.ToString("R", CultureInfo.InvariantCulture));
            else
                report.AddFailure(name, "Expected " + expected.ToString("R", CultureInfo.InvariantCulture) + ", actual " + actual.ToString("R", CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// Uses EqualityComparer&lt;T&gt;.Default, so the equality used depends on the T inferred
        /// from both arguments. A passing entry records the actual value, or "null".
        /// </summary>
        void CheckEqual<T>(string name, T expected, T actual)
        {
            if (EqualityComparer<T>.Default.Equals(expected, actual))
                report.AddPass(name, actual?.ToString() ?? "null");
            else
                report.AddFailure(name, $"Expected {expected}, actual {actual}.");
        }

        /// <summary>
        /// The parameter is typed object, so `!= null` is a plain reference test. A destroyed Unity
        /// object that is still referenced counts as present here.
        /// </summary>
        void CheckNotNull(string name, object value)
        {
            if (value != null)
                report.AddPass(name, "");
            else
                report.AddFailure(name, "Value was null.");
        }

        /// <summary>
        /// Each sequence is read once into a list. Order matters, and two empty sequences pass with
        /// empty details.
        /// </summary>
        void CheckSequence<T>(string name, IEnumerable<T> expected, IEnumerable<T> actual)
        {
            var expectedList = expected.ToList();
            var actualList = actual.ToList();
            if (expectedList.SequenceEqual(actualList))
                report.AddPass(name, string.Join(", ", actualList));
            else
                report.AddFailure(name, "Expected [" + string.Join(", ", expectedList) + "], actual [" + string.Join(", ", actualList) + "].");
        }

        /// <summary>
        /// Typed as UnityEngine.Object so `== null` uses Unity's overload, which also treats a
        /// destroyed object as null.
        /// </summary>
        static void RequireUnityObject(UnityEngine.Object value, string message)
        {
            if (value == null) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// When the node is missing, the exception states whether the registry holds a node for
        /// this behaviour, whether the component is enabled and whether its GameObject is active.
        /// This helps tell apart the causes. A null registry instance reports the binding as false.
        /// </summary>
        static void RequireGeneratedNode(NodeBehaviour behaviour, string name)
        {
            RequireUnityObject(behaviour, name + " component was destroyed.");
            if (behaviour.GeneratedNode == null)
            {
                var registeredNode = NodeRegistry.instance?.GetNode(behaviour);
                throw new InvalidOperationException(
                    name + ".GeneratedNode was null. " +
                    $"NodeRegistry binding exists: {registeredNode != null}; " +
                    $"component enabled: {behaviour.enabled}; " +
                    $"GameObject active: {behaviour.gameObject.activeInHierarchy}.");
            }
        }

        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        static void RequireNotNull(object value, string message)
        {
            if (value == null) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Matches the Application.LogCallback signature. Plain logs and warnings are ignored; only
        /// errors, exceptions and asserts are kept.
        /// </summary>
        void CaptureLog(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
            capturedErrors.Add(type + ": " + condition + "\n" + stackTrace);
        }

        /// <summary>
        /// Falls back to persistentDataPath/NodeCertification when OutputDirectory is null or
        /// empty. CreateDirectory does nothing if the folder already exists. JsonUtility writes
        /// only the fields it can serialize.
        /// </summary>
        void WriteArtifacts()
        {
            var outputDirectory = string.IsNullOrEmpty(OutputDirectory)
                ? Path.Combine(Application.persistentDataPath, "NodeCertification")
                : OutputDirectory;
            Directory.CreateDirectory(outputDirectory);

            var reportPath = Path.Combine(outputDirectory, "node-roundtrip-report.json");
            File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));

            // The source project file is written only when source data was captured.
            if (sourceProjectData != null)
                File.WriteAllText(Path.Combine(outputDirectory, "node-roundtrip-source-project.json"), JsonUtility.ToJson(sourceProjectData, true));

            // Passed count is checks.Count minus failureCount, so 10 checks with 2 failures give
            // "8/10 checks passed".
            var summary = "[Node RoundTrip] " + (report.success ? "PASS" : "FAIL") +
                $" - {report.checks.Count - report.failureCount}/{report.checks.Count} checks passed. " +
                "Report: " + reportPath;

            if (report.success)
            {
                Debug.Log(summary);
            }
            else
            {
                Debug.LogError(summary);
                // After the summary, each failing check is logged on its own line with its name
                // and details.
                foreach (var failure in report.checks.Where(check => !check.passed))
                    Debug.LogError("[Node RoundTrip] " + failure.name + ": " + failure.details);
            }
        }

        /// <summary>
        /// Exit code 0 on success and 1 otherwise. Application.Quit has no effect in the Editor, so
        /// there the run simply ends.
        /// </summary>
        void FinishRun()
        {
            var exitCode = report.success ? 0 : 1;
            if (ExitWhenDone) Application.Quit(exitCode);
        }

        void OnDestroy()
        {
            // Resets the started flag when this component is destroyed.
            hasStarted = false;
        }

        /// <summary>
        /// Exact, case-sensitive match against every argument, including the executable path at
        /// index 0.
        /// </summary>
        static bool HasArgument(string argument)
        {
            return Environment.GetCommandLineArgs().Any(value => value == argument);
        }

        /// <summary>
        /// Returns the token after the first exact match. The loop stops before the last entry, so
        /// a flag given last falls back. For example, [exe, "-out", "dir"] gives "dir", while [exe,
        /// "-out"] gives the fallback. The next token is returned even if it is another flag.
        /// </summary>
        static string GetArgumentValue(string argument, string fallback)
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == argument)
                    return args[i + 1];
            }

            return fallback;
        }
    }
}
