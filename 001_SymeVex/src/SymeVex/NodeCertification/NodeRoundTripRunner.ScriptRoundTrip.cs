/*
 * Runs an end-to-end check of the script module. It builds a throwaway project with five script
 * modules and assigns their code from outside the code field. It then drives inputs through port
 * wrappers, reads the published outputs, and checks the error status for code that does not
 * compile, output values that cannot be carried and defaults that throw. The source module is left
 * holding a draft that does not compile before the project is saved, so the save, the load and a
 * later ApplyLiveData must carry both the draft and the last program that compiled, and rebuild
 * ports from that program. The project is serialized, deleted, loaded, compared by snapshot and
 * serialized again. The private helpers find ports by their id and raise failures through the
 * Require family of checks. The finally block removes every project the run created and makes the
 * original project active again.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Klak.Ndi;
using Klak.Spout;
using Klak.Syphon;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using Unity.InferenceEngine;
using UnityEngine;
using Image = UnityEngine.UI.Image;
namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Each step leaves state that a later step relies on: for example, gain is reset to 5
        /// before saving and the source keeps its draft that does not compile. Reordering the steps
        /// changes what the save and load checks must expect. The finally block cleans up whether
        /// or not the checks get through.
        /// </summary>
        async UniTask RunScriptRoundTrip()
        {
            var edgeManager = EdgeManager.instance;
            var projectManager = edgeManager.projectManager;
            var serializer = edgeManager.NodeProjectSerializer;
            var connectionManager = edgeManager.connectionManager;
            // Kept so cleanup can make the user's project active again. It may be null, and the
            // finally block checks for that before using it.
            var originalProject = projectManager.ActiveProject;
            // Both project references are declared outside the try so the finally block can delete
            // whichever project still exists. Each is set back to null once it has been deleted.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try
            {
                // The UTC time of day in the name keeps runs in different seconds apart.
                sourceProject = projectManager.CreateNewProject($"ScriptRT_Source_{DateTime.UtcNow:HHmmss}");
                var creator = ModuleFactory.instance;
                // Five modules are created in all (source, sink, random, counter, typed). The
                // module count checked before saving depends on this.
                var source = creator.CreateModule<ScriptModule>();
                var sink = creator.CreateModule<ScriptModule>();
                var random = creator.CreateModule<ScriptModule>();
                var counter = creator.CreateModule<ScriptModule>();
                // Supported runtime kinds beyond float/string/bool: int, color and trigger.
                var typed = creator.CreateModule<ScriptModule>();
                RequireUnityObject(typed, "ScriptModule (typed) creation returned null.");
                RequireUnityObject(counter, "ScriptModule (counter) creation returned null.");
                RequireUnityObject(random, "ScriptModule (random) creation returned null.");
                RequireUnityObject(source, "ScriptModule (source) creation returned null.");
                RequireUnityObject(sink, "ScriptModule (sink) creation returned null.");
                // GeneratedNode is only checked after this three-frame wait.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(source, "ScriptModule (source) after fixture setup");
                RequireGeneratedNode(sink, "ScriptModule (sink) after fixture setup");
                // The default program exposes in_a and out_sum. The check that in_a is later gone
                // proves that assigning the code replaced the ports. A second argument of true to
                // FindPort looks among the output ports, and every out_ id below is read that way.
                RequireNotNull(source.GeneratedNode.FindPort("in_a"), "Script default code did not create in_a.");
                RequireNotNull(source.GeneratedNode.FindPort("out_sum", true), "Script default code did not create out_sum.");

                // With the default gain of 2, value becomes 6. The text is label plus "!" when on
                // is true, or "?" when it is false. The go trigger is declared but run never reads
                // it, so only the existence of its port is checked.
                source.codeProperty.Value =
                    "const gain = input.float(\"gain\", 2);\n" +
                    "const label = input.string(\"label\", \"x\");\n" +
                    "const on = input.bool(\"on\", false);\n" +
                    "const go = input.trigger(\"go\");\n" +
                    "const value = output.float(\"value\");\n" +
                    "const text = output.string(\"text\");\n" +
                    "function run(changed) {\n" +
                    "  value.set(gain.value * 3);\n" +
                    "  text.set(label.value + (on.value ? \"!\" : \"?\"));\n" +
                    "}\n";
                // Doubles whatever arrives on x. This module is wired to the source's out_value
                // further down.
                sink.codeProperty.Value =
                    "const x = input.float(\"x\", 0);\n" +
                    "const twice = output.float(\"twice\");\n" +
                    "function run(changed) { twice.set(x.value * 2); }\n";
                // The first value is kept and compared, exactly, with the value from the loaded
                // copy of this module.
                random.codeProperty.Value =
                    "const r = output.float(\"r\");\n" +
                    "function run(changed) { r.set(Math.random()); }\n";
                // Only the red channel is halved. With the defaults n = 3 and tint [1, 0.5, 0.25,
                // 1], doubled is 6 and dim is (0.5, 0.5, 0.25, 1), which is what the next checks
                // expect.
                typed.codeProperty.Value =
                    "const n = input.int(\"n\", 3);\n" +
                    "const tint = input.color(\"tint\", [1, 0.5, 0.25, 1]);\n" +
                    "const doubled = output.int(\"doubled\");\n" +
                    "const dim = output.color(\"dim\");\n" +
                    "function run(changed) {\n" +
                    "  doubled.set(n.value * 2);\n" +
                    "  dim.set({ r: tint.value.r * 0.5, g: tint.value.g, b: tint.value.b, a: tint.value.a });\n" +
                    "}\n";
                // Read straight after the code was assigned, with no frame wait, so the program
                // must already have run once with its defaults.
                CheckEqual("Script.Typed.DefaultIntOutput", 3 * 2,
                    ScriptOutput<int>(typed, "out_doubled"));
                var defaultDim = ScriptOutput<Color>(typed, "out_dim");
                Require(Mathf.Approximately(defaultDim.r, 0.5f) && Mathf.Approximately(defaultDim.g, 0.5f) &&
                    Mathf.Approximately(defaultDim.b, 0.25f) && Mathf.Approximately(defaultDim.a, 1f),
                    $"Script color output did not reflect the declared default: {defaultDim}.");
                // With this input, dim is expected to be (0.1, 0.4, 0.6, 0.8). These inputs,
                // together with n = 7, stay set through the save, and the load checks expect them
                // back.
                var dimInput = new Color(0.2f, 0.4f, 0.6f, 0.8f);
                ScriptInput<IntInput>(typed, "in_n").Value = 7;
                ScriptInput<ColorInput>(typed, "in_tint").Value = dimInput;
                CheckEqual("Script.Typed.IntOutput", 7 * 2,
                    ScriptOutput<int>(typed, "out_doubled"));
                var dim = ScriptOutput<Color>(typed, "out_dim");
                Require(Mathf.Approximately(dim.r, 0.2f * 0.5f) &&
                    Mathf.Approximately(dim.g, 0.4f) && Mathf.Approximately(dim.b, 0.6f) &&
                    Mathf.Approximately(dim.a, 0.8f),
                    $"Script color output was {dim} for input {dimInput}.");
                report.AddPass("Script.Typed.ColorOutput", dim.ToString());

                // Each change of a bool input must run the program exactly once.
                counter.codeProperty.Value =
                    "let n = 0;\n" +
                    "const flag = input.bool(\"flag\", false);\n" +
                    "const count = output.float(\"count\");\n" +
                    "function run(changed) { if (changed === \"flag\") n++; count.set(n); }\n";
                // Going from false to true runs run once with changed equal to "flag", so n
                // becomes 1. Going back gives 2. If each change ran the program twice, the results
                // would be 2 and then 4.
                ScriptInput<BoolInput>(counter, "in_flag").Value = true;
                CheckEqual("Script.BoolInput.RunsOncePerChange", 1f,
                    ScriptOutputFloat(counter, "out_count"));
                ScriptInput<BoolInput>(counter, "in_flag").Value = false;
                CheckEqual("Script.BoolInput.RunsOncePerChangeBack", 2f,
                    ScriptOutputFloat(counter, "out_count"));
                // A value the declared output kind cannot carry is reported as an error.
                counter.codeProperty.Value =
                    "const c = output.color(\"c\");\n" +
                    "function run(changed) { c.set(\"red\"); }\n";
                // The program handed the string "red" to a color output. The status message has to
                // start with the port's name, "c".
                Require(((IModuleStatus)counter).HasError,
                    "Script reported OK although run() passed a value the color output could not accept.");
                Require(((IModuleStatus)counter).StatusMessage.StartsWith("c: expected a color"),
                    "Script output error was not reported: " + ((IModuleStatus)counter).StatusMessage);
                report.AddPass("Script.Status.OutputError", ((IModuleStatus)counter).StatusMessage);
                // A color component that does not fit in a float must be refused, and the last
                // valid color stays published.
                counter.codeProperty.Value =
                    "const c = output.color(\"c\");\n" +
                    "function run(changed) { c.set([0.5, 0, 0]); c.set([1e100, 0, 0]); }\n";
                // 1e100 is above the largest float, about 3.4e38. The earlier three-element set of
                // [0.5, 0, 0], with alpha omitted, was valid, so the red channel must stay at 0.5.
                Require(((IModuleStatus)counter).HasError,
                    "Script accepted a color whose component does not fit in a float.");
                Require(Mathf.Approximately(ScriptOutput<Color>(counter, "out_c").r, 0.5f),
                    $"Script published a color with a component out of the float range: {ScriptOutput<Color>(counter, "out_c")}.");
                report.AddPass("Script.Status.ColorOutOfRange", ((IModuleStatus)counter).StatusMessage);
                // A default that throws while being read is reported as an error, and the ports
                // of the previous program are kept.
                counter.codeProperty.Value =
                    "let n = 0;\n" +
                    "const flag = input.bool(\"flag\", false);\n" +
                    "const count = output.float(\"count\");\n" +
                    "function run(changed) { if (changed === \"flag\") n++; count.set(n); }\n";
                // The assignment just before this one installed the flag/count program again, so
                // in_flag and out_count exist. This code has a default whose r getter throws, and
                // the checks below require those earlier ports to survive.
                counter.codeProperty.Value =
                    "const c = input.color(\"c\", { get r() { throw new Error(\"bad default\"); }, g: 0, b: 0 });\n" +
                    "function run(changed) {}\n";
                Require(((IModuleStatus)counter).HasError,
                    "Script did not report an error for a color default that throws while being read.");
                RequireNotNull(counter.GeneratedNode.FindPort("in_flag"),
                    "Script dropped its ports when a color default threw while being read.");
                RequireNotNull(counter.GeneratedNode.FindPort("out_count", true),
                    "Script dropped its ports when a color default threw while being read.");
                report.AddPass("Script.Status.ThrowingDefault", ((IModuleStatus)counter).StatusMessage);
                // Valid code must clear the error. This also leaves the counter module without an
                // error before the project is saved.
                counter.codeProperty.Value =
                    "let n = 0;\n" +
                    "const flag = input.bool(\"flag\", false);\n" +
                    "const count = output.float(\"count\");\n" +
                    "function run(changed) { if (changed === \"flag\") n++; count.set(n); }\n";
                Require(!((IModuleStatus)counter).HasError,
                    "Script stayed in error after valid code was restored: " + ((IModuleStatus)counter).StatusMessage);

                var firstRandom = ScriptOutputFloat(random, "out_r");
                // The R format prints the float so that it round-trips exactly.
                Require(firstRandom >= 0f && firstRandom < 1f, $"Script Math.random() returned {firstRandom:R}.");

                // Regression guard: assigning the module's codeProperty from outside the code
                // field must rebuild the ports, without a UI event.
                foreach (var id in new[] { "in_gain", "in_label", "in_on", "in_go" })
                {
                    // in_a was removed by the first code assignment, so these ports can only come
                    // from the source program assigned above.
                    RequireNotNull(source.GeneratedNode.FindPort(id),
                        $"Script did not create input port '{id}' when the code was assigned from outside the code field.");
                }
                foreach (var id in new[] { "out_value", "out_text" })
                {
                    RequireNotNull(source.GeneratedNode.FindPort(id, true),
                        $"Script did not create output port '{id}' when the code was assigned from outside the code field.");
                }
                Require(source.GeneratedNode.FindPort("in_a") == null, "Script kept the port 'in_a' after the declaration was removed from the code.");
                report.AddPass("Script.ExternalCode.Ports", "Assigning codeProperty rebuilt the ports at once.");

                // With gain 5, label "hi" and on true, value becomes 5 × 3 = 15 and text becomes
                // "hi!".
                ScriptInput<FloatInput>(source, "in_gain").Value = 5f;
                ScriptInput<StringInput>(source, "in_label").Value = "hi";
                ScriptInput<BoolInput>(source, "in_on").Value = true;
                CheckEqual("Script.Run.FloatOutput", 5f * 3f, ScriptOutputFloat(source, "out_value"));
                CheckEqual("Script.Run.StringOutput", "hi!", ScriptOutputString(source, "out_text"));

                // The downstream value is read only after a three-frame wait, and 15 × 2 gives the
                // 30 expected from the sink.
                ConnectPorts(connectionManager, source, "out_value", sink, "in_x");
                await UniTask.DelayFrame(3);
                CheckEqual("Script.Connected.Downstream", (5f * 3f) * 2f, ScriptOutputFloat(sink, "out_twice"));
                Require(!((IModuleStatus)source).HasError,
                    "Script reported an error while running valid code: " + ((IModuleStatus)source).StatusMessage);

                // Broken intermediate state: the code field keeps it, no compile clobbers it.
                source.codeProperty.Value = "const gain = input.float(\"gain\", 2);\nfunction run( {";
                Require(((IModuleStatus)source).HasError, "Script did not report an error for code that does not compile.");
                Require(((IModuleStatus)source).StatusMessage.StartsWith("Line 2:"),
                    "Script error did not name the failing line: " + ((IModuleStatus)source).StatusMessage);
                report.AddPass("Script.Status.CompileError", ((IModuleStatus)source).StatusMessage);
                // The invalid draft must not tear down the ports or the connection: only a valid
                // program replaces them.
                foreach (var id in new[] { "in_gain", "in_label", "in_on", "in_go" })
                {
                    RequireNotNull(source.GeneratedNode.FindPort(id),
                        $"Script dropped input port '{id}' when an invalid draft was assigned.");
                }
                // HasEdge looks the connection up in the project itself, so this checks that it is
                // still stored after the draft.
                Require(HasEdge(sourceProject, source, "out_value", sink, "in_x"),
                    "Script lost its connection when an invalid draft was assigned.");
                // The value edited while the draft was invalid must still take effect: the script
                // keeps executing its last valid program with the current input values.
                ScriptInput<FloatInput>(source, "in_gain").Value = 6f;
                // 6 × 3 = 18, computed by the last valid program while the compile error stays
                // reported.
                CheckEqual("Script.InvalidDraft.StillRunning", 6f * 3f, ScriptOutputFloat(source, "out_value"));
                Require(((IModuleStatus)source).HasError &&
                    ((IModuleStatus)source).StatusMessage.StartsWith("Line 2:"),
                    "Script lost its compile error when the previous program ran: " + ((IModuleStatus)source).StatusMessage);
                report.AddPass("Script.Status.CompileErrorSurvivesRun", ((IModuleStatus)source).StatusMessage);
                // Reset to 5 so that the saved state gives the outputs checked after load: 15 on
                // out_value and 30 downstream.
                ScriptInput<FloatInput>(source, "in_gain").Value = 5f;

                // Five modules and a single connection, from source.out_value to sink.in_x.
                Require(sourceProject.modules.Count == 5,
                    $"Script source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 1,
                    $"Script source project unexpectedly contained {sourceProject.connections.Count} connections instead of 1.");

                // The guids are recorded now because loading creates new module objects. The
                // loaded modules and the saved JSON are matched through these guids.
                var sourceGuid = source.GetModuleData().guidStr;
                var sinkGuid = sink.GetModuleData().guidStr;
                var randomGuid = random.GetModuleData().guidStr;
                var typedGuid = typed.GetModuleData().guidStr;
                // This one serialized form is used for the load, for the second-save comparison
                // and later for ApplyLiveData. The snapshot is taken at the same moment so both
                // describe the same state.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                var sourceDocs = ParseModuleJsonByGuid(sourceData.ModuleDataJsonList);
                Require(sourceDocs.TryGetValue(sourceGuid, out var sourceDoc),
                    $"Script module JSON was not found by guid {sourceGuid}.");
                // Both the code field and the code the script is actually running are saved.
                CheckEqual("Script.Serialized.Code",
                    "const gain = input.float(\"gain\", 2);\nfunction run( {",
                    sourceDoc.Value<string>("code"));
                // runningCode must hold the full source program from earlier, not the draft in the
                // code field.
                CheckEqual("Script.Serialized.RunningCode",
                    "const gain = input.float(\"gain\", 2);\n" +
                    "const label = input.string(\"label\", \"x\");\n" +
                    "const on = input.bool(\"on\", false);\n" +
                    "const go = input.trigger(\"go\");\n" +
                    "const value = output.float(\"value\");\n" +
                    "const text = output.string(\"text\");\n" +
                    "function run(changed) {\n" +
                    "  value.set(gain.value * 3);\n" +
                    "  text.set(label.value + (on.value ? \"!\" : \"?\"));\n" +
                    "}\n",
                    sourceDoc.Value<string>("runningCode"));
                // A script whose code has always compiled has nothing to add.
                Require(sourceDocs.TryGetValue(sinkGuid, out var sinkDoc),
                    $"Script module JSON was not found by guid {sinkGuid}.");
                // runningCode is expected to be an empty string for the sink.
                CheckEqual("Script.Serialized.RunningCodeOmitted", "",
                    sinkDoc.Value<string>("runningCode"));

                // Connections are cleared while the source project is active. The original project
                // is made active again before the source project is deleted, and the reference is
                // then set to null so the finally block skips it.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject), "Script source project could not be deleted.");
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // Ten frames pass before the snapshot comparison, giving the loaded modules time
                // to generate their nodes.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Script project load returned null.");
                await UniTask.DelayFrame(10);
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "Script.AfterLoad");

                // FirstOrDefault returns null when no loaded module has the guid, which the
                // RequireNotNull checks then report.
                var loadedSource = loadedProject.modules.OfType<ScriptModule>()
                    .FirstOrDefault(m => m.GetModuleData().guidStr == sourceGuid);
                var loadedSink = loadedProject.modules.OfType<ScriptModule>()
                    .FirstOrDefault(m => m.GetModuleData().guidStr == sinkGuid);
                RequireNotNull(loadedSource, "Loaded Script project has no source ScriptModule.");
                RequireNotNull(loadedSink, "Loaded Script project has no sink ScriptModule.");
                var loadedRandom = loadedProject.modules.OfType<ScriptModule>()
                    .FirstOrDefault(m => m.GetModuleData().guidStr == randomGuid);
                RequireNotNull(loadedRandom, "Loaded Script project has no random ScriptModule.");
                var loadedTyped = loadedProject.modules.OfType<ScriptModule>()
                    .FirstOrDefault(m => m.GetModuleData().guidStr == typedGuid);
                RequireNotNull(loadedTyped, "Loaded Script project has no typed ScriptModule.");
                // Both inputs come from the saved values, and the outputs must already be computed
                // from them without any input being changed after the load.
                CheckEqual("Script.Loaded.IntInput", 7,
                    ScriptInput<IntInput>(loadedTyped, "in_n").Value);
                var loadedDim = ScriptInput<ColorInput>(loadedTyped, "in_tint").Value;
                Require(Mathf.Approximately(loadedDim.r, 0.2f) && Mathf.Approximately(loadedDim.g, 0.4f) &&
                    Mathf.Approximately(loadedDim.b, 0.6f) && Mathf.Approximately(loadedDim.a, 0.8f),
                    $"Script color input was not restored: {loadedDim}.");
                CheckEqual("Script.Loaded.InitialIntOutput", 7 * 2,
                    ScriptOutput<int>(loadedTyped, "out_doubled"));
                var loadedTypedDim = ScriptOutput<Color>(loadedTyped, "out_dim");
                Require(Mathf.Approximately(loadedTypedDim.r, 0.2f * 0.5f),
                    $"Script color output was not produced after load: {loadedTypedDim}.");
                // Exact equality is required, so the loaded module's output must equal the value
                // captured before saving rather than a new draw.
                CheckEqual("Script.Loaded.RandomIsRepeatable", firstRandom, ScriptOutputFloat(loadedRandom, "out_r"));
                // The code field gets back the draft that does not compile, exactly as saved.
                CheckEqual("Script.Loaded.Code", "const gain = input.float(\"gain\", 2);\nfunction run( {", loadedSource.codeProperty.Value);
                // The ports must be rebuilt from the program that is running: the failing line is
                // still in the code field, but only the declarations of the last compiling code exist.
                foreach (var id in new[] { "in_gain", "in_label", "in_on", "in_go" })
                {
                    RequireNotNull(loadedSource.GeneratedNode.FindPort(id),
                        $"Script input port '{id}' was not restored from the running code after load.");
                }
                Require(HasEdge(loadedProject, loadedSource, "out_value", loadedSink, "in_x"), "Script to Script connection was not restored.");
                // Float inputs are compared with Mathf.Approximately.
                Require(Mathf.Approximately(ScriptInput<FloatInput>(loadedSource, "in_gain").Value, 5f),
                    $"Script float input was not restored: {ScriptInput<FloatInput>(loadedSource, "in_gain").Value:R}.");
                CheckEqual("Script.Loaded.StringInput", "hi", ScriptInput<StringInput>(loadedSource, "in_label").Value);
                CheckEqual("Script.Loaded.BoolInput", true, ScriptInput<BoolInput>(loadedSource, "in_on").Value);
                // 15 and "hi!" are expected again, without any input being set after the load.
                CheckEqual("Script.Loaded.InitialFloatOutput", 5f * 3f, ScriptOutputFloat(loadedSource, "out_value"));
                CheckEqual("Script.Loaded.InitialStringOutput", "hi!", ScriptOutputString(loadedSource, "out_text"));
                CheckEqual("Script.Loaded.Downstream", (5f * 3f) * 2f, ScriptOutputFloat(loadedSink, "out_twice"));

                var secondSave = serializer.SerializeProject(loadedProject);
                // Saving the loaded project must give the same data as the first save, and its
                // snapshot must still match the one taken before saving.
                CompareSerializedProjects(sourceData, secondSave, "Script.SecondSave");
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "Script.SecondSave");

                // An external code change on the loaded module takes effect at once.
                loadedSource.codeProperty.Value =
                    "const gain = input.float(\"gain\", 2);\n" +
                    "const label = input.string(\"label\", \"x\");\n" +
                    "const on = input.bool(\"on\", false);\n" +
                    "const go = input.trigger(\"go\");\n" +
                    "const value = output.float(\"value\");\n" +
                    "const text = output.string(\"text\");\n" +
                    "function run(changed) {\n" +
                    "  value.set(gain.value * 3);\n" +
                    "  text.set(label.value + (on.value ? \"!\" : \"?\"));\n" +
                    "}\n";
                // The code assigned just above is the full source program, so with gain 7 the
                // output must at once be 7 × 3 = 21.
                ScriptInput<FloatInput>(loadedSource, "in_gain").Value = 7f;
                CheckEqual("Script.Loaded.ExternalCode", 7f * 3f, ScriptOutputFloat(loadedSource, "out_value"));

                // Re-applying the saved data (undo) must restore the saved code field, the ports
                // and the running program.
                loadedSource.codeProperty.Value =
                    "const x = input.float(\"x\", 0);\n" +
                    "const twice = output.float(\"twice\");\n" +
                    "function run(changed) { twice.set(x.value * 2); }\n";
                // Installing the sink's program removes in_gain, so the restore that follows can
                // be seen.
                Require(loadedSource.GeneratedNode.FindPort("in_gain") == null,
                    "Script fixture setup failed: the replacement code still exposes in_gain.");
                // The module's saved JSON is found as the first entry whose text contains the
                // source guid.
                var sourceStringData = sourceData.ModuleDataJsonList
                    .FirstOrDefault(json => json != null && json.Contains(sourceGuid));
                RequireNotNull(sourceStringData, "Script draft snapshot JSON was not found.");
                // ApplyLiveData is given both the parsed data and the raw JSON string. Afterwards
                // out_value must be 15, from the saved gain of 5, not 21 from the gain of 7 set
                // before.
                loadedSource.ApplyLiveData(JsonUtility.FromJson<PolymorphicModuleData>(sourceStringData), sourceStringData);
                CheckEqual("Script.LiveData.Code", "const gain = input.float(\"gain\", 2);\nfunction run( {",
                    loadedSource.codeProperty.Value);
                foreach (var id in new[] { "in_gain", "in_label", "in_on", "in_go" })
                {
                    RequireNotNull(loadedSource.GeneratedNode.FindPort(id),
                        $"Script input port '{id}' was not restored when the saved data was re-applied (undo).");
                }
                RequireNotNull(loadedSource.GeneratedNode.FindPort("out_value", true),
                    "Script output port 'out_value' was not restored when the saved data was re-applied (undo).");
                CheckEqual("Script.LiveData.RunningProgram", 5f * 3f, ScriptOutputFloat(loadedSource, "out_value"));

                // The running program is in the saved data so that a module whose code field holds
                // a draft still restores onto it. Feeding that snapshot back must give back both:
                // the draft stays in the field, and the ports and behavior follow the running program.
                var sourceDetails = JObject.Parse(sourceStringData);
                // The saved runningCode is kept while the code field is replaced with a program
                // that does compile, so the draft is valid but was never applied.
                sourceDetails["code"] = "const x = input.float(\"x\", 0);\n" +
                    "const twice = output.float(\"twice\");\n" +
                    "function run(changed) { twice.set(x.value * 2); }\n";
                // Formatting.None writes the edited object back as a single-line JSON string.
                var draftDetailsData = sourceDetails.ToString(Newtonsoft.Json.Formatting.None);
                // The random program has neither in_gain nor in_x, so either set of ports would
                // show up once the data is re-applied.
                loadedSource.codeProperty.Value =
                    "const r = output.float(\"r\");\n" +
                    "function run(changed) { r.set(Math.random()); }\n";
                Require(loadedSource.GeneratedNode.FindPort("in_gain") == null,
                    "Script fixture setup failed: the replacement code still exposes in_gain.");
                loadedSource.ApplyLiveData(JsonUtility.FromJson<PolymorphicModuleData>(draftDetailsData),
                    draftDetailsData);
                CheckEqual("Script.UnappliedDraft.Code",
                    "const x = input.float(\"x\", 0);\n" +
                    "const twice = output.float(\"twice\");\n" +
                    "function run(changed) { twice.set(x.value * 2); }\n",
                    loadedSource.codeProperty.Value);
                // The ports must come from the saved runningCode, not from the valid code in the
                // field, so in_gain must exist and in_x must not.
                RequireNotNull(loadedSource.GeneratedNode.FindPort("in_gain"),
                    "Script restored the unapplied draft's ports instead of the saved running program's.");
                Require(loadedSource.GeneratedNode.FindPort("in_x") == null,
                    "Script installed a valid but unapplied draft when the saved data was re-applied.");
                CheckEqual("Script.UnappliedDraft.RunningProgram", 5f * 3f,
                    ScriptOutputFloat(loadedSource, "out_value"));
                // The module data is serialized with JsonUtility and parsed with JObject so its
                // code and runningCode fields can be read by name.
                var unappliedDraftSave = JObject.Parse(JsonUtility.ToJson(
                    loadedSource.GetModuleData()));
                CheckEqual("Script.UnappliedDraft.SavedCode",
                    "const x = input.float(\"x\", 0);\n" +
                    "const twice = output.float(\"twice\");\n" +
                    "function run(changed) { twice.set(x.value * 2); }\n",
                    unappliedDraftSave.Value<string>("code"));
                CheckEqual("Script.UnappliedDraft.SavedRunningCode",
                    "const gain = input.float(\"gain\", 2);\n" +
                    "const label = input.string(\"label\", \"x\");\n" +
                    "const on = input.bool(\"on\", false);\n" +
                    "const go = input.trigger(\"go\");\n" +
                    "const value = output.float(\"value\");\n" +
                    "const text = output.string(\"text\");\n" +
                    "function run(changed) {\n" +
                    "  value.set(gain.value * 3);\n" +
                    "  text.set(label.value + (on.value ? \"!\" : \"?\"));\n" +
                    "}\n",
                    unappliedDraftSave.Value<string>("runningCode"));

                report.AddPass("Script.RoundTrip", "Script passed external code assignment, wrapper-driven run, invalid-draft retention, save, destroy, load from running code, connection restore, initial output, and second-save checks.");
            }
            finally
            {
                // Only projects still registered with the manager are removed. As in the main
                // path, connections are cleared while the project is active, and the original
                // project is made active again before the delete.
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
                // Makes the user's project active again when it still exists.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                // The two-frame wait comes after all of the deletes and the switch back to the
                // original project.
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// Finds an input port by id and casts its Wrapper with "as", so a wrapper of another type
        /// becomes null and gets its own message. The class constraint on T is what allows "as".
        /// </summary>
        static T ScriptInput<T>(ScriptModule module, string portId) where T : class
        {
            var port = module.GeneratedNode.FindPort(portId);
            RequireNotNull(port, $"Script input port '{portId}' was not found.");
            var value = port.Wrapper as T;
            RequireNotNull(value, $"Script input port '{portId}' is not a {typeof(T).Name}.");
            return value;
        }

        /// <summary>
        /// Reads the boxed value of an output port and requires it to be a float, which reports an
        /// output that has not been published yet instead of failing on the cast.
        /// </summary>
        static float ScriptOutputFloat(ScriptModule module, string portId)
        {
            var port = module.GeneratedNode.FindPort(portId, true);
            RequireNotNull(port, $"Script output port '{portId}' was not found.");
            Require(port.Value.Value is float, $"Script output port '{portId}' has not published a float yet.");
            return (float)port.Value.Value;
        }

        /// <summary>
        /// Generic form of the float reader. For value types such as int or Color, the "is T" test
        /// needs the boxed value to be of exactly that type, so a boxed float would not pass as an
        /// int.
        /// </summary>
        static T ScriptOutput<T>(ScriptModule module, string portId)
        {
            var port = module.GeneratedNode.FindPort(portId, true);
            RequireNotNull(port, $"Script output port '{portId}' was not found.");
            Require(port.Value.Value is T,
                $"Script output port '{portId}' has not published a {typeof(T).Name} yet.");
            return (T)port.Value.Value;
        }

        /// <summary>
        /// Unlike the other readers, this does not check the type: any value that is not a string
        /// comes back as null, which the callers' CheckEqual calls then compare against the
        /// expected text.
        /// </summary>
        static string ScriptOutputString(ScriptModule module, string portId)
        {
            var port = module.GeneratedNode.FindPort(portId, true);
            RequireNotNull(port, $"Script output port '{portId}' was not found.");
            return port.Value.Value as string;
        }
    }
}
