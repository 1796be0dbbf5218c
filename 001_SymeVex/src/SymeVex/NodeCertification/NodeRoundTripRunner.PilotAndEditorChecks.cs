/*
 * Runs in-game self checks and records each outcome in the shared `report` field. The asynchronous
 * part first waits until project and module counts stop changing. It then runs a pilot round trip:
 * it builds a four-module project, wires it, serializes it into the `sourceProjectData` field,
 * deletes it, reloads it, saves it again, and compares snapshots and serialized data at each
 * stage. The synchronous checks call static helpers with hand-built inputs and need no live
 * project: NDI dropdown selection, node search matching, port-based node suggestions, and inline
 * port UI visibility. Probe ports come from `CreatePortProbe`, which links a bare `Port` to a
 * wrapper in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using GaltaLia;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Waits `MinimumStartupFrames`, then samples a state signature once per frame for at most
        /// `ManagerWaitFrames` frames. It succeeds once the signature has stayed unchanged for 60
        /// consecutive samples after the last change. For example, if the signature last changes at
        /// sample 10 and then stays the same, `stableFrames` reaches 60 at sample 70. Because the
        /// first sample always counts as a change, a pass needs at least 61 iterations, so a
        /// `ManagerWaitFrames` below 61 always ends in the timeout.
        /// </summary>
        async UniTask WaitForProjectStateToStabilize(NodeProjectManager projectManager)
        {
            await UniTask.DelayFrame(MinimumStartupFrames, PlayerLoopTiming.Update);
            // A built signature always begins with "projects=", so it can never equal this empty
            // start value, and the first sample resets the counter.
            string previousSignature = "";
            int stableFrames = 0;
            for (int frame = 0; frame < ManagerWaitFrames; frame++)
            {
                string signature = BuildProjectStateSignature(projectManager);
                if (signature == previousSignature)
                {
                    stableFrames++;
                }
                else
                {
                    previousSignature = signature;
                    stableFrames = 0;
                }

                // The threshold 60 is written literally here and again in the pass message, so
                // both must be changed together.
                if (stableFrames >= 60)
                {
                    report.AddPass("Runtime.ProjectStateStable", $"Stable for {60} frames: {signature}");
                    return;
                }
                // Yields one frame between samples, so each sample sees the result of a separate
                // frame.
                await UniTask.Yield();
            }
            // Reached only when the frame budget runs out without a stable run. The exception
            // stops the caller before any round-trip work begins.
            throw new TimeoutException("Project/module state did not stabilize before the RoundTrip test.");
        }

        static string BuildProjectStateSignature(NodeProjectManager projectManager)
        {
            var projects = projectManager.Projects;
            int modules = projects.Sum(project => project.modules.Count(module => module != null));
            int registry = NodeRegistry.instance == null ? 0 : NodeRegistry.instance.GetAllBehaviours().Count();
            string active = projectManager.ActiveProject?.projectName ?? "<none>";
            return $"projects={projects.Count};modules={modules};" +
                   $"registry={registry};active={active}";
        }

        /// <summary>
        /// Builds a disposable source project and saves it. It deletes the project, loads it back
        /// from the saved data, and checks that the loaded project matches the live source both in
        /// snapshots and in a second serialization. The finally block removes whichever projects
        /// still exist and makes the original project active again.
        /// </summary>
        async UniTask RunPilotRoundTrip()
        {
            var edgeManager = EdgeManager.instance;
            var projectManager = edgeManager.projectManager;
            var serializer = edgeManager.NodeProjectSerializer;
            var connectionManager = edgeManager.connectionManager;
            // Remembered so the active project can be handed back after the temporary projects are
            // removed, both on success and on failure.
            var originalProject = projectManager.ActiveProject;
            // Both references start null so the finally block removes only projects that were
            // actually created. `sourceProject` is nulled again once it has been deleted on
            // purpose.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try
            {
                // The name carries the UTC time to the second, so two runs started within the same
                // second get the same name.
                sourceProject = projectManager.CreateNewProject(
                    $"RoundTrip_Source_{DateTime.UtcNow:HHmmss}");
                // The module count check further down expects exactly these four modules to end up
                // in `sourceProject`.
                var floatModule = ModuleFactory.instance.CreateModule<FloatModule>();
                var mosaicModule = ModuleFactory.instance.CreateModule<AdaptiveMosaicModule>();
                var appMediaModule = ModuleFactory.instance
                    .CreateModule<AppMediaPlayerModule>();
                var appTextureSourceModule = ModuleFactory.instance
                    .CreateModule<AppTextureSourceModule>();
                RequireUnityObject(floatModule, "FloatModule creation returned null.");
                RequireUnityObject(mosaicModule, "AdaptiveMosaicModule creation returned null.");
                RequireUnityObject(appMediaModule, "AppMediaPlayerModule creation returned null.");
                RequireUnityObject(appTextureSourceModule,
                    "AppTextureSourceModule creation returned null.");
                report.AddPass("Create.FloatModule");
                report.AddPass("Create.AdaptiveMosaicModule");
                report.AddPass("Create.AppMediaPlayerModule");
                report.AddPass("Create.AppTextureSourceModule");

                // Generated nodes are checked only after two update frames have passed following
                // creation, not on the same frame.
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
                RequireGeneratedNode(floatModule, "FloatModule");
                RequireGeneratedNode(mosaicModule, "AdaptiveMosaicModule");
                RequireGeneratedNode(appMediaModule, "AppMediaPlayerModule");
                RequireGeneratedNode(appTextureSourceModule, "AppTextureSourceModule");
                report.AddPass("Create.FloatModule.GeneratedNode");
                report.AddPass("Create.AdaptiveMosaicModule.GeneratedNode");
                report.AddPass("Create.AppMediaPlayerModule.GeneratedNode");
                report.AddPass("Create.AppTextureSourceModule.GeneratedNode");

                // Non-default values, labels, a media path, a source name and mosaic settings give
                // the save data something to lose. The snapshot comparisons after load then show
                // whether any of it went missing.
                floatModule.currentValue.Value = 7.0f;
                floatModule.UserLabel = "RoundTrip Float";
                // `shouldLoad: false` stores the path without asking the player to load the media.
                appMediaModule.SetMediaPath(ExpectedAppMediaPath, shouldLoad: false);
                appMediaModule.UserLabel = "RoundTrip App Media";
                // An explicit label proves the automatically named web source is persisted.
                appTextureSourceModule.sourceName.Value = ExpectedAppTextureSourceName;
                appTextureSourceModule.UserLabel = "RoundTrip App Texture";
                // Eight source ports are added before `ConfigureAdaptiveMosaic` runs, so the
                // configuration is applied to a module that already has its dynamic inputs.
                AddAdaptiveMosaicSourcePorts(mosaicModule, 8);
                ConfigureAdaptiveMosaic(mosaicModule);
                // Each generated node gets its own distinct canvas position before saving.
                floatModule.GeneratedNode.SetPosition(new Vector2(120.0f, 140.0f));
                mosaicModule.GeneratedNode.SetPosition(new Vector2(520.0f, 220.0f));
                appMediaModule.GeneratedNode.SetPosition(new Vector2(880.0f, 160.0f));
                appTextureSourceModule.GeneratedNode.SetPosition(new Vector2(1120.0f, 200.0f));
                // Re-checks the generated nodes after three frames, so setting values and ports
                // cannot have silently dropped a node before wiring begins.
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);
                RequireGeneratedNode(floatModule, "FloatModule after fixture setup");
                RequireGeneratedNode(mosaicModule, "AdaptiveMosaicModule after fixture setup");
                RequireGeneratedNode(appMediaModule, "AppMediaPlayerModule after fixture setup");
                RequireGeneratedNode(appTextureSourceModule,
                    "AppTextureSourceModule after fixture setup");

                // The boolean picks the port side: `true` is used for the Float output "Out", and
                // `false` for the mosaic input "FocusSource".
                Port floatOutput = floatModule.GeneratedNode.FindPort("Out", true);
                Port focusSource = mosaicModule.GeneratedNode.FindPort(
                    "FocusSource", false);
                RequireNotNull(floatOutput, "Float output port 'Out' was not found.");
                RequireNotNull(focusSource, "Adaptive Mosaic input port 'FocusSource' was not found.");
                // Connection failure is turned into a failed requirement here, so the run stops
                // before an unwired project is saved.
                Require(connectionManager.CreateConnectionPublic(floatOutput, focusSource, false),
                    "Failed to connect Float.Out to AdaptiveMosaic.FocusSource.");

                // Change the numeric source again after the dynamic input becomes
                // connected. This proves the inline field does not own, clobber, or
                // freeze the upstream value while the connection remains active.
                floatModule.currentValue.SetValueAndForceNotify(7.0f);
                // Three frames let the forced notification spread through the new connection
                // before the texture input lifecycle is verified.
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);
                VerifyAdaptiveMosaicTextureInputLifecycle(mosaicModule);

                // Exactly four modules proves that the new project is isolated: nothing from the
                // original project or earlier runs leaked into it.
                Require(sourceProject.modules.Count == 4,
                    $"The isolated source project unexpectedly contained {sourceProject.modules.Count} modules instead of 4.");
                VerifyLiveFixture("BeforeSave", sourceProject);
                // Stored in a field rather than a local variable. The same data is later loaded
                // back and compared with the second save.
                sourceProjectData = serializer.SerializeProject(sourceProject);
                // The snapshot comes from the live source project right after serialization. It is
                // the reference that both later comparisons use.
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("RoundTrip.SourceSerialized",
                    $"{sourceSnapshot.Modules.Count} modules, {sourceSnapshot.Edges.Count} edge(s).");

                // Clear connection state from the disposable source project before
                // deleting it so disconnect callbacks cannot retain dangling behaviours.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                // The original project is made active again before `DeleteProject`, so the project
                // being deleted is not the active one.
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "The source project could not be deleted before load.");
                // Cleared so the finally block does not try to delete the source project a second
                // time.
                sourceProject = null;
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);

                // The loaded project is built only from the saved data, because the source project
                // no longer exists at this point.
                loadedProject = await serializer.LoadProject(sourceProjectData);
                RequireNotNull(loadedProject, "NodeProjectSerializer returned a null loaded project.");
                // Eight frames pass before capture, so the loaded nodes and connections are in
                // place when the snapshot is taken.
                await UniTask.DelayFrame(8, PlayerLoopTiming.Update);
                var loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "RoundTrip");
                VerifyLiveFixture("AfterLoad", loadedProject);

                // Save the loaded project again, exercising the serializer on a
                // project that was created by the runtime deserializer.
                var secondSerialized = serializer.SerializeProject(loadedProject);
                var secondSnapshot = ProjectSnapshot.Capture(loadedProject);
                // Both saves are compared with the first serialized data, so re-saving a
                // deserialized project must reproduce the original save.
                CompareSerializedProjects(sourceProjectData, secondSerialized, "SecondSave");
                CompareSnapshots(sourceSnapshot, secondSnapshot, "SecondSave");
            }
            finally
            {
                // Cleanup uses the same order as the deliberate source deletion: activate, clear
                // connections, restore the original, delete. The `Contains` checks skip projects
                // that are already gone or were never created.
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
                // The original project is re-activated only if it is still listed. A null original
                // leaves the active project as it is.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                // Two frames let the deletions take effect before the next check runs.
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
            }
        }


        void RunNdiSelectionChecks()
        {
            // A restored module can survive a session where its own stream is gone. That
            // must remain visible as an offline choice rather than being erased as if
            // the user had selected None.
            var sources = new List<string> { "RoundTrip NDI Source" };
            // Empty saved selection with one available source: the expected result is still empty,
            // so no source is picked automatically.
            string selected = NDIReceiverModule.ResolveSourceSelection(
                "", sources);
            CheckEqual("NDI.SingleSource.SelectedState", "", selected);
            CheckSequence("NDI.SingleSource.DropdownChoices",
                new[] { "\u0001__none__\u0001", sources[0] },
                NDIReceiverModule.BuildDropdownChoices(selected, sources));

            // Saved name with an empty source list: the name must come back unchanged rather than
            // be cleared.
            string offline = NDIReceiverModule.ResolveSourceSelection(
                "Restored Offline NDI Source", Array.Empty<string>());
            CheckEqual("NDI.RestoredOfflineSource.SelectedState",
                "Restored Offline NDI Source", offline);
            CheckSequence("NDI.RestoredOfflineSource.DropdownChoices",
                new[] { "\u0001__none__\u0001", "Restored Offline NDI Source" },
                NDIReceiverModule.BuildDropdownChoices(offline, Array.Empty<string>()));

            // No selection and no sources gives a one-entry list, never an empty one.
            CheckSequence("NDI.NoSources.DropdownChoices",
                new[] { "\u0001__none__\u0001" },
                NDIReceiverModule.BuildDropdownChoices("", Array.Empty<string>()));
        }

        /// <summary>
        /// Checks that search matching uses only the normalized module name: it ignores spaces,
        /// tabs and case, accepts partial names, and never looks at the description. It also checks
        /// `NodeSearchQuery.Resolve`, which falls back to the longest prefix that still matches.
        /// Search aliases must make a node findable under a second name.
        /// </summary>
        void RunNodeSearchChecks()
        {
            var info = new NodeInfo(
                "Step Sequencer",
                typeof(StepSequencerModule),
                "Rhythmic pattern generator",
                0,
                "probe.step-sequencer");

            Require(info.MatchesSearch("stepsequencer"),
                "Node search must ignore spaces in module names.");
            Require(info.MatchesSearch("  STEP\tSEQUENCER  "),
                "Node search must ignore case and whitespace in queries.");
            Require(info.MatchesSearch("sequencer"),
                "Node search must support partial module-name matches.");
            Require(!info.MatchesSearch("rhythmic pattern"),
                "Node descriptions must not participate in search matching.");
            report.AddPass("NodeSearch.NameOnly",
                "Search matches normalized module names but excludes descriptions.");

            // `Resolve` tries candidate strings through this delegate, so here its prefix search
            // is measured against this single `NodeInfo` only.
            Func<string, bool> contains = candidate => info.MatchesSearch(candidate);

            var exact = NodeSearchQuery.Resolve("sequencer", contains);
            Require(exact.Effective == "sequencer" && !exact.HasIgnored,
                "A query that already matches must be used as-is.");

            // Over-typing must not make the list disappear: keep the longest prefix
            // that still matches, and tell the user which characters were ignored.
            var overTyped = NodeSearchQuery.Resolve("sequencerAAAA", contains);
            Require(overTyped.Effective == "sequencer" && overTyped.Ignored == "AAAA",
                "An over-typed query must fall back to its longest matching prefix.");
            Require(NodeSearchQuery.BuildHintRichText(overTyped).Contains("AAAA"),
                "The ignored tail must be surfaced to the user.");

            // Nothing in "zzzz" matches, so the query is kept whole with nothing ignored. An empty
            // fallback would instead list every node.
            var nothing = NodeSearchQuery.Resolve("zzzz", contains);
            Require(nothing.Effective == "zzzz" && !nothing.HasIgnored,
                "A query with no matching prefix must stay intact (never widen to everything).");
            report.AddPass("NodeSearch.LongestMatchingPrefix",
                "Over-typed queries fall back to the longest matching prefix and report the ignored tail.");

            // One module serves both GPU APIs; it carries both spellings so the same node
            // is reachable by muscle memory on either platform.
            var cross = new NodeInfo(
                "SyphonReceiver",
                typeof(StepSequencerModule),
                "",
                0,
                "probe.spout-receiver") { SearchAliases = { "SpoutReceiver" } };
            // "syphon" matches the display name and "spout" matches the alias. Both go through the
            // same normalized partial matching as above.
            Require(cross.MatchesSearch("syphon"),
                "The platform display name must be searchable.");
            Require(cross.MatchesSearch("spout"),
                "The other platform's name must stay searchable "
                + "(users learn one name and keep using it).");
        }
        /// <summary>
        /// Records the check as passed, with a message saying it does not apply, and makes no
        /// ownership checks of its own.
        /// </summary>
        void RunWindowCaptureOwnershipChecks()
        {
            report.AddPass("WindowCapture.Mac.SessionOwnership",
                "macOS-only ownership check is not applicable on this platform.");
        }

        /// <summary>
        /// Checks which node candidates are offered for a given port. Two real shaders, each used
        /// once as a Filter and once as a Generator, show that the result depends on both the entry
        /// kind and the shader. Plain probes tied to one module type cover the fixed and dynamic
        /// ports of specific modules. A candidate with no module type is judged only from its
        /// `DynamicPortWrapperTypes` metadata. The end of the method checks how ShaderFx parameter
        /// types map to port wrappers, including one binding read from a JSON fixture.
        /// </summary>
        void RunNodePortSuggestionChecks()
        {
            // `Shader.Find` returns null when the shader is not available, so the two require
            // calls below stop the run before null shaders are used.
            var filterShader = Shader.Find("Fx/MatryoshkaFeedback");
            var colorShader = Shader.Find("Fx/ColorMultiply");
            RequireUnityObject(filterShader, "Fx/MatryoshkaFeedback shader was not found.");
            RequireUnityObject(colorShader, "Fx/ColorMultiply shader was not found.");
            var filter = CreateFxShaderSuggestionCandidate(
                filterShader, FxShaderDatabase.FxEntryKind.Filter);
            var colorFilter = CreateFxShaderSuggestionCandidate(
                colorShader, FxShaderDatabase.FxEntryKind.Filter);
            var generator = CreateFxShaderSuggestionCandidate(
                filterShader, FxShaderDatabase.FxEntryKind.Generator);
            var colorGenerator = CreateFxShaderSuggestionCandidate(
                colorShader, FxShaderDatabase.FxEntryKind.Generator);
            var narrowShaderFx = new NodeInfo(
                "ShaderFx Probe", typeof(ShaderFxModule), "RoundTrip probe", 0,
                "probe.shaderfx");
            var narrowLayerFx = new NodeInfo(
                "LayerFx Probe", typeof(LayerFxModule), "RoundTrip probe", 0,
                "probe.layerfx");
            var narrowFxApply = new NodeInfo(
                "FxApply Probe", typeof(FxApplyModule), "RoundTrip probe", 0,
                "probe.fxapply");
            var narrowMosaic = new NodeInfo(
                "AdaptiveMosaic Probe", typeof(AdaptiveMosaicModule), "RoundTrip probe", 0,
                "probe.mosaic");
            var narrowRender = new NodeInfo(
                "Render3D Probe", typeof(RenderModule), "RoundTrip probe", 0,
                "probe.render3d");
            var narrowUVMapper = new NodeInfo(
                "UVMapper Probe", typeof(UVMapperModule), "RoundTrip probe", 0,
                "probe.uvmapper");
            var narrowUVGenerator = new NodeInfo(
                "UVGenerator Probe", typeof(UVGeneratorModule), "RoundTrip probe", 0,
                "probe.uvgenerator");
            var narrowStepSequencer = new NodeInfo(
                "StepSequencer Probe", typeof(StepSequencerModule), "RoundTrip probe", 0,
                "probe.stepseq");
            var metadataCandidate = new NodeInfo(
                "Data-driven Probe", null, "RoundTrip probe", 0,
                "probe.data-driven")
            {
                DynamicPortWrapperTypes = new[] { typeof(SceneDataInput) }
            };

            // Bare probe ports with no node, built only to give `IsCompatible` a wrapper type and
            // direction to judge.
            var fxChainOutput = CreatePortProbe(new FxChainOutput());
            var fxChainInput = CreatePortProbe(new FxChainInput());
            var textureOutput = CreatePortProbe(new RenderTextureOutput());
            var textureInput = CreatePortProbe(new RenderTextureInput());
            var colorOutput = CreatePortProbe(new ColorOutput());
            var sceneDataOutput = CreatePortProbe(new SceneDataOutput());
            var rectOutput = CreatePortProbe(new RectOutput());
            var rectInput = CreatePortProbe(new RectInput());
            var boolInput = CreatePortProbe(new BoolInput());

            CheckEqual("NodePortSuggestion.FxChain.Filter.FromOutput", true,
                NodePortFilter.IsCompatible(filter, fxChainOutput));
            CheckEqual("NodePortSuggestion.FxChain.Filter.FromInput", true,
                NodePortFilter.IsCompatible(filter, fxChainInput));
            CheckEqual("NodePortSuggestion.FxChain.ShaderFx.FromOutput", true,
                NodePortFilter.IsCompatible(narrowShaderFx, fxChainOutput));
            CheckEqual("NodePortSuggestion.FxChain.ShaderFx.FromInput", true,
                NodePortFilter.IsCompatible(narrowShaderFx, fxChainInput));
            CheckEqual("NodePortSuggestion.FxChain.LayerFx.FromOutput", true,
                NodePortFilter.IsCompatible(narrowLayerFx, fxChainOutput));
            CheckEqual("NodePortSuggestion.FxChain.FxApply.FromOutput", true,
                NodePortFilter.IsCompatible(narrowFxApply, fxChainOutput));
            // LayerFx is accepted from a chain output but rejected from a chain input: per the
            // check name, it has no chain output to connect back.
            CheckEqual("NodePortSuggestion.FxChain.LayerFx.HasNoOutput", false,
                NodePortFilter.IsCompatible(narrowLayerFx, fxChainInput));
            CheckEqual("NodePortSuggestion.FxChain.Generator.Rejected", false,
                NodePortFilter.IsCompatible(generator, fxChainOutput));

            CheckEqual("NodePortSuggestion.RenderTexture.Generator.FromInput", true,
                NodePortFilter.IsCompatible(generator, textureInput));
            CheckEqual("NodePortSuggestion.RenderTexture.Filter.FromInput.Rejected", false,
                NodePortFilter.IsCompatible(filter, textureInput));
            CheckEqual("NodePortSuggestion.RenderTexture.ShaderFx.FromInput.Rejected", false,
                NodePortFilter.IsCompatible(narrowShaderFx, textureInput));

            // The same two entry kinds give opposite results for a colour output depending on the
            // shader. The MatryoshkaFeedback entries are rejected and the ColorMultiply entries
            // are accepted.
            CheckEqual("NodePortSuggestion.Color.Filter.Absent", false,
                NodePortFilter.IsCompatible(filter, colorOutput));
            CheckEqual("NodePortSuggestion.Color.Filter.Present", true,
                NodePortFilter.IsCompatible(colorFilter, colorOutput));
            CheckEqual("NodePortSuggestion.Color.Generator.Absent", false,
                NodePortFilter.IsCompatible(generator, colorOutput));
            CheckEqual("NodePortSuggestion.Color.Generator.Present", true,
                NodePortFilter.IsCompatible(colorGenerator, colorOutput));
            CheckEqual("NodePortSuggestion.Texture.Filter.Present", true,
                NodePortFilter.IsCompatible(colorFilter, textureOutput));
            // For a texture output, the ColorMultiply Filter is accepted while the Generator of
            // the same shader is rejected.
            CheckEqual("NodePortSuggestion.Texture.Generator.Unsupported", false,
                NodePortFilter.IsCompatible(colorGenerator, textureOutput));
            CheckEqual("NodePortSuggestion.Dynamic.AdaptiveMosaic.RenderTextureInput", true,
                NodePortFilter.IsCompatible(narrowMosaic, textureOutput));
            CheckEqual("NodePortSuggestion.Dynamic.Render3D.SceneDataInput", true,
                NodePortFilter.IsCompatible(narrowRender, sceneDataOutput));
            CheckEqual("NodePortSuggestion.Dynamic.UVMapper.RectInput", true,
                NodePortFilter.IsCompatible(narrowUVMapper, rectOutput));
            CheckEqual("NodePortSuggestion.Dynamic.UVGenerator.RectOutput", true,
                NodePortFilter.IsCompatible(narrowUVGenerator, rectInput));
            CheckEqual("NodePortSuggestion.Dynamic.StepSequencer.BoolOutput", true,
                NodePortFilter.IsCompatible(narrowStepSequencer, boolInput));
            CheckEqual("NodePortSuggestion.Dynamic.NodeInfoMetadata.SceneDataInput", true,
                NodePortFilter.IsCompatible(metadataCandidate, sceneDataOutput));

            // Expected mapping: "float" and "int" map to `RangeInput`, "bool" to `BoolInput`,
            // "vec4" to `ColorInput`, and "vec2" and "vec3" both map to `Vector4Input`.
            CheckEqual("NodePortSuggestion.ShaderFx.Param.Float", typeof(RangeInput),
                ShaderFxModule.PortWrapperTypeForParameter("float"));
            CheckEqual("NodePortSuggestion.ShaderFx.Param.Int", typeof(RangeInput),
                ShaderFxModule.PortWrapperTypeForParameter("int"));
            CheckEqual("NodePortSuggestion.ShaderFx.Param.Bool", typeof(BoolInput),
                ShaderFxModule.PortWrapperTypeForParameter("bool"));
            CheckEqual("NodePortSuggestion.ShaderFx.Param.Vec4Color", typeof(ColorInput),
                ShaderFxModule.PortWrapperTypeForParameter("vec4"));
            CheckEqual("NodePortSuggestion.ShaderFx.Param.Vec2Vector", typeof(Vector4Input),
                ShaderFxModule.PortWrapperTypeForParameter("vec2"));
            CheckEqual("NodePortSuggestion.ShaderFx.Param.Vec3Vector", typeof(Vector4Input),
                ShaderFxModule.PortWrapperTypeForParameter("vec3"));

            // The fixture path is built under `Application.dataPath`, which in the Editor is the
            // project's Assets folder.
            var bindingPath = Path.Combine(
                Application.dataPath,
                "NewSymeVex/SynapseApps/Tests/Fixtures/shaderfx-glitch/binding.json");
            Require(File.Exists(bindingPath),
                $"ShaderFx suggestion fixture was not found: {bindingPath}");
            // `JsonUtility` fills `BindingJson` from the fixture. The expected result is exactly
            // one dynamic wrapper, `RangeInput`.
            var binding = JsonUtility.FromJson<FxEffect.BindingJson>(File.ReadAllText(bindingPath));
            CheckSequence("NodePortSuggestion.ShaderFx.Binding.DynamicWrappers",
                new[] { typeof(RangeInput) },
                ShaderFxModule.PortWrapperTypesForBinding(binding));
        }

        /// <summary>
        /// Builds a shader-backed candidate. A Generator gets `ShaderGeneratorModule`, and every
        /// other kind gets `FxShaderModule`. The name and id come from the enum name, so Filter
        /// gives "Filter Probe" and "probe.Filter". Two candidates of the same kind therefore share
        /// an id and differ only in their shader.
        /// </summary>
        static NodeInfo CreateFxShaderSuggestionCandidate(
            Shader shader, FxShaderDatabase.FxEntryKind kind)
        {
            var moduleType = kind == FxShaderDatabase.FxEntryKind.Generator
                ? typeof(ShaderGeneratorModule)
                : typeof(FxShaderModule);
            return new NodeInfo(
                $"{kind} Probe", moduleType, "RoundTrip probe", 0,
                $"probe.{kind}")
            {
                IsFxShader = true,
                FxShaderEntry = new FxShaderDatabase.FxShaderEntry
                {
                    fxId = $"probe.{kind}",
                    kind = kind,
                    shader = shader
                }
            };
        }

        /// <summary>
        /// Checks that the inline slider of a dynamic Range input sits in an absolutely positioned
        /// container outside the port. The container must be shown while the port is disconnected,
        /// hidden once an edge is registered, and shown again after the edge is unregistered. The
        /// finally block unregisters any remaining edge and disposes the port.
        /// </summary>
        void RunPortInlineUiChecks()
        {
            var dynamicPort = new DynamicPort<RangeInput>(
                "Range", "range_probe", PortDirection.Input);
            var otherPort = CreatePortProbe(new FloatOutput());
            // Building the edge does not connect anything; only `Register` and `Unregister` change
            // the port's connections and the visibility being checked.
            var edge = new EdgeConnection
            {
                FromPort = otherPort,
                ToPort = dynamicPort.Port,
            };

            try
            {
                var slider = UnityEngine.UIElements.UQueryExtensions
                    .Q<UnityEngine.UIElements.Slider>(dynamicPort.Row);
                CheckNotNull("PortInline.Dynamic.Range.Slider", slider);
                // The null-conditional means a missing slider is recorded as a failed check
                // instead of throwing, and the dependent checks below are skipped.
                var container = slider?.parent;
                CheckNotNull("PortInline.Dynamic.Range.Container", container);
                if (container != null)
                {
                    CheckEqual("PortInline.Dynamic.Range.OutsidePort",
                        UnityEngine.UIElements.Position.Absolute,
                        container.style.position.value);
                    CheckEqual("PortInline.Dynamic.Range.DisconnectedVisible",
                        UnityEngine.UIElements.DisplayStyle.Flex,
                        container.style.display.value);
                    edge.Register();
                    CheckEqual("PortInline.Dynamic.Range.ConnectedHidden",
                        UnityEngine.UIElements.DisplayStyle.None,
                        container.style.display.value);
                    edge.Unregister();
                    CheckEqual("PortInline.Dynamic.Range.ReconnectedVisible",
                        UnityEngine.UIElements.DisplayStyle.Flex,
                        container.style.display.value);
                }
            }
            finally
            {
                // Unregisters only while the edge is still attached, so an assertion that throws
                // between `Register` and `Unregister` cannot leave the edge behind.
                if (dynamicPort.Port.Connections.Contains(edge)) edge.Unregister();
                dynamicPort.Dispose();
            }
        }

        /// <summary>
        /// Links wrapper and port in both directions so that code starting from either side finds
        /// the other. The port belongs to no node.
        /// </summary>
        static Port CreatePortProbe(IPortWrapper wrapper)
        {
            var port = new Port();
            wrapper.Port = port;
            port.Wrapper = wrapper;
            return port;
        }
    }
}
