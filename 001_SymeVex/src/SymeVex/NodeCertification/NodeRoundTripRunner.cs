/*
 * Runs an in-process certification pass for SymeVex nodes. When the player is started with a
 * command-line flag, it creates a persistent runner object, waits for the editor managers and an
 * active project to exist, then runs a long fixed sequence of round-trip and behaviour checks.
 * Every check writes pass or failure entries into one shared report. Each check is wrapped on its
 * own, so an exception becomes a named failure and the next check still runs. Log messages
 * gathered by CaptureLog during the run are folded into the report, and then artifacts are written
 * and the run is finished.
 */
using System;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.NodeCertification
{
    /// <summary>
    /// Runtime-side node certification runner.
    ///
    /// It waits for SymeVex's normal startup path, then exercises
    /// serialization and node-family-specific recreation checks.
    /// </summary>
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Presence of this argument is the only trigger for the command-line launch. Without it,
        /// LaunchFromCommandLine returns and no runner is created.
        /// </summary>
        const string RunArgument = "--run-node-roundtrip";
        /// <summary>
        /// The value after this argument overrides the output directory. When it is absent, the
        /// default is a NodeCertification folder under Application.persistentDataPath.
        /// </summary>
        const string OutputArgument = "--roundtrip-output";

        /// <summary>
        /// Upper bound on the frames WaitForApplicationReady polls before it throws a
        /// TimeoutException. At 60 frames per second, 1800 frames is about 30 seconds.
        /// </summary>
        const int ManagerWaitFrames = 1800;
        const int MinimumStartupFrames = 120;
        const int StableStartupFrames = 60;

        const float ExpectedFloatValue = 7.0f;

        const int ExpectedSourceCount = 8;
        const int ExpectedTileCount = 23;
        const int ExpectedFocusSource = 7;
        const int ExpectedBeatInterval = 7;
        const float ExpectedFocusAmount = 0.81f;
        const float ExpectedTransition = 0.33f;
        const float ExpectedRandomness = 0.64f;
        const float ExpectedGap = 0.012f;
        const float ExpectedRoundness = 0.14f;
        /// <summary>
        /// Also reused as the ADSR sustain value in the signal check, where it must survive save
        /// and load unchanged.
        /// </summary>
        const float ExpectedDrift = 0.42f;
        const float ExpectedAccent = 0.53f;
        const string ExpectedAppTextureSourceName = "RoundTrip Web Texture";
        /// <summary>
        /// Static so it outlives any single runner instance and survives scene loads. Launch uses
        /// it to avoid creating a second runner while one is alive.
        /// </summary>
        static bool hasStarted;
        /// <summary>
        /// Created at the start of Start and shared by every check. Each check adds its own named
        /// pass and failure entries to it.
        /// </summary>
        NodeRoundTripReport report;
        NodeProjectInformation sourceProjectData;

        /// <summary>
        /// Contains an embedded newline, so the note text round trip also covers multi-line
        /// content.
        /// </summary>
        const string ExpectedNoteText = "RoundTrip note\nsecond line";
        const int ExpectedNoteColorIndex = 3;
        const float ExpectedNoteWidth = 264f;
        const float ExpectedNoteHeight = 178f;
        const float ExpectedNoteOpacity = 0.55f;
        const float ExpectedNoteFontSize = 20f;
        const float WideNoteWidth = 1200f;
        const string TypedNoteText = "typed without leaving the field";
        const string ExternalNoteText = "external update while editing";

        const int ExpectedWebCameraFps = 48;
        const int ExpectedWebCameraWidth = 960;
        const int ExpectedWebCameraHeight = 540;

        const int ExpectedGridCountX = 7;
        const float ExpectedGridSpacing = 1.25f;
        const float ExpectedNoiseAmount = 0.77f;
        const float ExpectedFieldCenterX = 1.5f;
        const float ExpectedFieldSoft = 0.25f;
        const float ExpectedFieldMax = 2.5f;
        const float ExpectedEmission = 2.5f;
        const float ExpectedCopyScale = 0.66f;
        const float ExpectedLightIntensity = 3.3f;
        const float ExpectedSwitchIndex = 2f;
        const int ExpectedSwitchSlotCount = 4;

        /// <summary>
        /// Newline-separated entries, so index ExpectedEnumIndex (1) selects "Test2".
        /// </summary>
        const string ExpectedEnumEntries = "Test1\nTest2\nTest3";
        const int ExpectedEnumIndex = 1;
        const string ExpectedFormatTemplate = "{0} - {1}";
        const string ExpectedFormatB = "x{0}y";
        /// <summary>
        /// Derived from the constants above: "{0}" in the template takes "Test2" and "{1}" takes
        /// ExpectedFormatB literally. "{0} - {1}" therefore becomes "Test2 - x{0}y", with the inner
        /// "{0}" left unexpanded.
        /// </summary>
        const string ExpectedFormatResult = "Test2 - x{0}y";
        const string ExpectedLyricJsonTemplate = "[{\"plainLyrics\":\"Hello\\nWorld\"}]";
        /// <summary>
        /// Path into ExpectedLyricJsonTemplate: element 0 of the array, field plainLyrics, whose
        /// value is "Hello\nWorld".
        /// </summary>
        const string ExpectedLyricPath = "[0].plainLyrics";
        const string ExpectedHttpUrl = "http://127.0.0.1:9/never-sent";
        const float ExpectedCountdownDuration = 12.5f;
        const float ExpectedDistanceWidth = 0.3f;
        const float ExpectedDistanceRings = 3f;
        const int ExpectedWarpColumns = 3;
        const int ExpectedWarpRows = 2;
        const float ExpectedWarpSize = 1.2f;
        const float ExpectedKeyAngle = 315f;
        const float ExpectedWaveWidth = 0.35f;
        const string ExpectedLoggedValueText = "50.0%";
        const int ExpectedTextLogLines = 5;
        const int ExpectedTextLogOnChangeLines = 3;
        const string ExpectedTextLogSeed = "seed";

        const string ExpectedCollabFontId = "Y1HypeType";
        const int FontPickerSettleMs = 600;
        const int FontAuditionCount = 6;

        const string ExpectedText3DText = "RT";
        /// <summary>
        /// Four repetitions of ExpectedText3DText, so the edit changes the length of the text and
        /// not only its content.
        /// </summary>
        const string ExpectedText3DEditedText = "RTRTRTRT";
        const string BudgetText3DText = "SYMEVEX SYMEVEX SYMEVEX SYMEVEX SYMEVEX SYMEVEX SYMEVEX SYMEVEX";
        const string ExpectedText3DFont = "SymeVex RoundTrip Font";
        const float ExpectedText3DFontSize = 3.5f;
        const float ExpectedText3DDepth = 0.4f;
        const float ExpectedText3DBevel = 0.05f;
        const int ExpectedText3DBevelSegments = 3;

        const float ExpectedExtrudeThreshold = 0.35f;
        const float ExpectedExtrudeSmooth = 0.75f;
        const string ExpectedExtrudeSourceText = "O";
        const float ExpectedExtrudeSourceFontSize = 160f;
        const int ExtrudeSourceRtSize = 256;
        const int WideExtrudeSourceWidth = 512;
        const int WideExtrudeSourceHeight = 16;
        const int NarrowExtrudeSourceWidth = 4;
        const float ExpectedExtrudeRebakeThreshold = 0.6f;
        const int MinExtrudeVertexCount = 32;

        const float ExpectedUVScaleX = 2.5f;
        const float ExpectedUVOffsetX = 0.25f;
        const float ExpectedUVRotation = 30f;

        const float ExpectedMeshRendererTx = 1.5f;
        const float ExpectedMeshRendererTy = -0.75f;
        const float ExpectedMeshRendererTz = 2.25f;
        const float ExpectedMeshRendererRx = 15f;
        const float ExpectedMeshRendererRy = 30f;
        const float ExpectedMeshRendererRz = 45f;
        const float ExpectedMeshRendererScale = 2.5f;
        const float ExpectedPrimRendererTx = -3.5f;
        const float ExpectedPrimRendererScale = 0.5f;
        const int MeshBakeWaitFrames = 600;
        const int MeshFollowWaitFrames = 60;
        const float MaxSeamUSpan = 0.5f;

        const float ExpectedShaderFxIntensity = 0.73f;
        const string ShaderFxVecBundleRelative = "NewSymeVex/SynapseApps/Tests/Fixtures/shaderfx-vec";
        const string ShaderFxBundleRelative = "NewSymeVex/SynapseApps/Tests/Fixtures/shaderfx-glitch";

        /// <summary>
        /// Set by Launch immediately after AddComponent, which happens before Unity calls Start, so
        /// the value is in place when the run begins.
        /// </summary>
        public string OutputDirectory { get; set; }
        /// <summary>
        /// True on the command-line path. Callers of Launch choose it otherwise.
        /// </summary>
        public bool ExitWhenDone { get; set; }

        /// <summary>
        /// With AfterSceneLoad, Unity calls this once after the first scene has loaded, so the
        /// runner starts alongside the scene's own objects.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void LaunchFromCommandLine()
        {
            if (!HasArgument(RunArgument))
            {
                return;
            }

            // Falls back to persistentDataPath/NodeCertification when no output argument is given.
            string outputDirectory = GetArgumentValue(
                OutputArgument,
                Path.Combine(Application.persistentDataPath, "NodeCertification"));

            Launch(outputDirectory, exitWhenDone: true);
        }

        /// <summary>
        /// Returns the live runner if one exists instead of starting a second run. If hasStarted is
        /// set but no runner can be found, the flag is reset and a fresh runner is created.
        /// </summary>
        public static NodeRoundTripRunner Launch(string outputDirectory, bool exitWhenDone)
        {
            if (hasStarted)
            {
                NodeRoundTripRunner existing = FindAnyObjectByType<NodeRoundTripRunner>();
                if (existing != null)
                {
                    return existing;
                }
                // Covers the case where the earlier runner object no longer exists. Without this
                // reset, no new run could start.
                hasStarted = false;
            }

            hasStarted = true;

            GameObject go = new GameObject("[NodeRoundTripRunner]");
            // Keeps the runner alive across scene changes, so a load triggered by a check does not
            // end the run halfway through.
            DontDestroyOnLoad(go);

            NodeRoundTripRunner runner = go.AddComponent<NodeRoundTripRunner>();
            runner.OutputDirectory = outputDirectory;
            runner.ExitWhenDone = exitWhenDone;
            return runner;
        }

        /// <summary>
        /// Unity calls this as async void. Every exception is caught inside, so the finally block
        /// always writes the report and finishes the run.
        /// </summary>
        async void Start()
        {
            // Timestamps use the "O" round-trip format, so start and finish times parse back
            // exactly.
            report = new NodeRoundTripReport
            {
                startedAtUtc = DateTime.UtcNow.ToString("O"),
                unityVersion = Application.unityVersion,
                platform = Application.platform.ToString()
            };

            // Subscribed before the readiness wait, so errors logged during startup also count
            // against Runtime.ErrorLog.
            Application.logMessageReceived += CaptureLog;

            try
            {
                // If this times out, the outer catch records Runner.UnhandledException and every
                // check below is skipped.
                await WaitForApplicationReady();

                // Each check is awaited before the next begins, so none overlap. Each catch tags
                // its failure with the check's own name.
                try { await RunPilotRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Pilot.Unhandled", ex.ToString()); }
                try { RunNdiSelectionChecks(); }
                catch (Exception ex) { report.AddFailure("NDI.Unhandled", ex.ToString()); }
                try { RunNodeSearchChecks(); }
                catch (Exception ex) { report.AddFailure("NodeSearch.Unhandled", ex.ToString()); }
                try { RunWindowCaptureOwnershipChecks(); }
                catch (Exception ex) { report.AddFailure("WindowCapture.Unhandled", ex.ToString()); }
                try { RunNodePortSuggestionChecks(); }
                catch (Exception ex) { report.AddFailure("NodePortSuggestion.Unhandled", ex.ToString()); }
                try { RunPortInlineUiChecks(); }
                catch (Exception ex) { report.AddFailure("PortInline.Unhandled", ex.ToString()); }
                try { await RunSignalNodeRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Signal.Unhandled", ex.ToString()); }
                try { await RunRecordNodeChecks(); }
                catch (Exception ex) { report.AddFailure("Record.Unhandled", ex.ToString()); }

                try { await RunGroupRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Group.Unhandled", ex.ToString()); }

                try { await RunGraphInsertRoundTrip(); }
                catch (Exception ex) { report.AddFailure("GraphInsert.Unhandled", ex.ToString()); }

                try { await RunMapperOutputRoundTrip(); }
                catch (Exception ex) { report.AddFailure("MapperOutput.Unhandled", ex.ToString()); }

                try { await RunSyphonSenderRoundTrip(); }
                catch (Exception ex) { report.AddFailure("SyphonSender.Unhandled", ex.ToString()); }

                try { await RunWebCameraRoundTrip(); }
                catch (Exception ex) { report.AddFailure("WebCamera.Unhandled", ex.ToString()); }

                try { await RunStickyNoteRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Note.Unhandled", ex.ToString()); }

                try { await RunContentRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Content.Unhandled", ex.ToString()); }

                try { await RunShaderFxRoundTrip(); }
                catch (Exception ex) { report.AddFailure("ShaderFx.Unhandled", ex.ToString()); }
                try { await RunShaderFxVecRoundTrip(); }
                catch (Exception ex) { report.AddFailure("ShaderFxVec.Unhandled", ex.ToString()); }
                try { await RunShaderFxBundleIdRoundTrip(); }
                catch (Exception ex) { report.AddFailure("ShaderFxBundleId.Unhandled", ex.ToString()); }
                try { await RunAnalysisNodeRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Analysis.Unhandled", ex.ToString()); }

                try { await RunFieldProcessRoundTrip(); }
                catch (Exception ex) { report.AddFailure("FieldChain.Unhandled", ex.ToString()); }

                try { await RunPathRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Path.Unhandled", ex.ToString()); }

                try { await RunBlobRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Blob.Unhandled", ex.ToString()); }

                try { await RunEyeNodesRoundTrip(); }
                catch (Exception ex) { report.AddFailure("EyeNodes.Unhandled", ex.ToString()); }

                try { await RunSvgPathRoundTrip(); }
                catch (Exception ex) { report.AddFailure("SvgPath.Unhandled", ex.ToString()); }
                try { await RunSvgLayerRoundTrip(); }
                catch (Exception ex) { report.AddFailure("SvgLayer.Unhandled", ex.ToString()); }
                try { RunSvgDocumentCacheChecks(); }
                catch (Exception ex) { report.AddFailure("SvgDocumentCache.Unhandled", ex.ToString()); }

                try { await RunStackMixerAlphaChecks(); }
                catch (Exception ex) { report.AddFailure("StackMixer.Unhandled", ex.ToString()); }

                try { RunLayerMixShaderChecks(); }
                catch (Exception ex) { report.AddFailure("LayerMix.Unhandled", ex.ToString()); }

                try { RunAlphaConvertShaderChecks(); }
                catch (Exception ex) { report.AddFailure("AlphaConvert.Unhandled", ex.ToString()); }

                try { await RunFieldFlowRoundTrip(); }
                catch (Exception ex) { report.AddFailure("FieldWave4.Unhandled", ex.ToString()); }

                try { await RunTemporalWarpRoundTrip(); }
                catch (Exception ex) { report.AddFailure("TemporalWarp.Unhandled", ex.ToString()); }

                try { await RunGlowRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Glow.Unhandled", ex.ToString()); }

                try { await RunEventOpsRoundTrip(); }
                catch (Exception ex) { report.AddFailure("EventOps.Unhandled", ex.ToString()); }

                try { await RunScriptRoundTrip(); }
                catch (Exception ex) { report.AddFailure("Script.Unhandled", ex.ToString()); }
                try { await RunPaletteDepthRoundTrip(); }
                catch (Exception ex) { report.AddFailure("PaletteDepth.Unhandled", ex.ToString()); }
                try { await RunDepthFamilyRoundTrip(); }
                catch (Exception ex) { report.AddFailure("DepthFamily.Unhandled", ex.ToString()); }
                try { await RunDepthOutputLegacyRestore(); }
                catch (Exception ex) { report.AddFailure("DepthLegacy.Unhandled", ex.ToString()); }
                try { await RunDeferredLaneRoundTrip(); }
                catch (Exception ex) { report.AddFailure("DeferredLane.Unhandled", ex.ToString()); }

                try { await RunMlSensorRoundTrip(); }
                catch (Exception ex) { report.AddFailure("MlSensor.Unhandled", ex.ToString()); }

                try { await RunTextPipelineRoundTrip(); }
                catch (Exception ex) { report.AddFailure("TextPipeline.Unhandled", ex.ToString()); }

                try { await RunTextNodesRoundTrip(); }
                catch (Exception ex) { report.AddFailure("TextNodes.Unhandled", ex.ToString()); }

                try { await RunFontPickerRoundTrip(); }
                catch (Exception ex) { report.AddFailure("FontPicker.Unhandled", ex.ToString()); }

                try { await RunMeshPipelineRoundTrip(); }
                catch (Exception ex) { report.AddFailure("MeshPipeline.Unhandled", ex.ToString()); }

                try { await RunChangeOnlyNotifyChecks(); }
                catch (Exception ex) { report.AddFailure("ChangeNotify.Unhandled", ex.ToString()); }
            }
            catch (Exception ex)
            {
                report.AddFailure("Runner.UnhandledException", ex.ToString());
            }
            finally
            {
                // Unsubscribed first, so messages logged while the report is built are not added
                // to capturedErrors.
                Application.logMessageReceived -= CaptureLog;

                foreach (string error in capturedErrors)
                {
                    report.capturedErrors.Add(error);
                }

                // Any captured error fails Runtime.ErrorLog, even when every individual check
                // passed.
                if (capturedErrors.Count == 0)
                {
                    report.AddPass("Runtime.ErrorLog", "No Error, Assert, or Exception logs were emitted.");
                }
                else
                {
                    report.AddFailure("Runtime.ErrorLog",
                        $"{capturedErrors.Count} error log(s) were emitted. See capturedErrors in the JSON report.");
                }

                // Finalized only after the last pass or failure entry is added, and before
                // artifacts are written.
                report.finishedAtUtc = DateTime.UtcNow.ToString("O");
                report.FinalizeResult();
                WriteArtifacts();
                FinishRun();
            }
        }

        /// <summary>
        /// Polls once per frame until all of these are present: the EdgeManager instance, its
        /// project manager, serializer and connection manager, ModuleFactory, NodeRegistry, and an
        /// active project. If readiness is seen on the fourth poll, the report says "Ready after 3
        /// frame(s)". The project-state stabilization wait runs only after that.
        /// </summary>
        async UniTask WaitForApplicationReady()
        {
            for (int frame = 0; frame < ManagerWaitFrames; frame++)
            {
                EdgeManager em = EdgeManager.instance;
                if (em != null &&
                    em.projectManager != null &&
                    em.NodeProjectSerializer != null &&
                    em.connectionManager != null &&
                    ModuleFactory.instance != null &&
                    NodeRegistry.instance != null &&
                    em.projectManager.ActiveProject != null)
                {
                    report.AddPass("Runtime.ManagersReady", $"Ready after {frame} frame(s).");
                    await WaitForProjectStateToStabilize(em.projectManager);
                    return;
                }

                await UniTask.Yield();
            }

            // Reached only after all ManagerWaitFrames polls found something missing.
            throw new TimeoutException($"SymeVex managers did not become ready within {ManagerWaitFrames} frames.");
        }

        /// <summary>
        /// Builds an ADSR feeding a Curve in a scratch project and checks that the curve does not
        /// overshoot its points. It then serializes and deletes the project, reloads it from the
        /// data alone, and compares snapshots and individual values. It finishes with a test that
        /// the gate opens only on a rising edge.
        /// </summary>
        async UniTask RunSignalNodeRoundTrip()
        {
            EdgeManager edgeManager = EdgeManager.instance;
            NodeProjectManager projectManager = edgeManager.projectManager;
            NodeProjectSerializer serializer = edgeManager.NodeProjectSerializer;
            ConnectionManager connectionManager = edgeManager.connectionManager;

            // Remembered so the finally block can make it active again whatever happens.
            NodeProject originalProject = projectManager.ActiveProject;
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try
            {
                // The HHmmss suffix gives each run's scratch project a distinct name within a day.
                sourceProject = projectManager.CreateNewProject($"SignalRT_Source_{DateTime.UtcNow:HHmmss}");

                ModuleFactory factory = ModuleFactory.instance;
                ADSRModule adsr = factory.CreateModule<ADSRModule>();
                CurveModule curve = factory.CreateModule<CurveModule>();
                RequireUnityObject(adsr, "ADSRModule creation returned null.");
                RequireUnityObject(curve, "CurveModule creation returned null.");

                // Waits three frames before checking, so the modules' generated nodes exist.
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(adsr, "ADSRModule after fixture setup");
                RequireGeneratedNode(curve, "CurveModule after fixture setup");

                // Distinct, non-default values, so a field that is dropped or swapped during load
                // shows up as a mismatch.
                adsr.attackInput.Value = 0.13f;
                adsr.decayInput.Value = 0.27f;
                adsr.sustainInput.Value = ExpectedDrift;
                adsr.releaseInput.Value = ExpectedNoteOpacity;
                // The ForceNotify variant is used so listeners are notified even if the value
                // equals the current one.
                adsr.currentEase.SetValueAndForceNotify(Ease.OutCubic);
                adsr.UserLabel = "RoundTrip ADSR";

                curve.currentMode.SetValueAndForceNotify(CurveModule.CurveMode.Shaper);
                curve.timeInput.Value = 2.5f;
                curve.loopInput.Value = true;
                curve.UserLabel = "RoundTrip Curve";

                // Three points peaking at y = 1.0 in the middle. Any smoothing that rises above
                // 1.0 between the points counts as overshoot.
                curve.EditPointsForTest(points =>
                {
                    points.Clear();
                    points.Add(new Vector2(0.0f, 0.0f));
                    points.Add(new Vector2(0.5f, 1.0f));
                    points.Add(new Vector2(1.0f, 0.9f));
                });

                float maxSampled = 0.0f;
                // Samples 65 evenly spaced positions from 0 to 1 inclusive, for example i = 32
                // gives 0.5, the peak point. The 1.0001 bound allows for floating-point rounding
                // only.
                for (int i = 0; i <= 64; i++)
                {
                    maxSampled = Mathf.Max(maxSampled, curve.EvaluateForTest(i / 64.0f));
                }
                Require(maxSampled <= 1.0001f, $"Curve overshot its points: max sampled value was {maxSampled:R}.");
                report.AddPass("Signal.Curve.NoOvershoot", $"max={maxSampled:R}");

                // The boolean differs between the 'Envelope' port and the 'In' and 'Gate' ports.
                // The error messages name them as output and input ports respectively.
                Port envelopeOut = adsr.GeneratedNode.FindPort("Envelope", true);
                Port curveIn = curve.GeneratedNode.FindPort("In", false);
                RequireNotNull(envelopeOut, "ADSR output port 'Envelope' was not found.");
                RequireNotNull(curveIn, "Curve input port 'In' was not found.");

                bool connected = connectionManager.CreateConnectionPublic(envelopeOut, curveIn, false);
                Require(connected, "Failed to connect ADSR.Out to Curve.In.");

                await UniTask.DelayFrame(3);
                // Exactly one connection and two modules are required, so the serialized data
                // holds only this fixture.
                Require(sourceProject.connections.Count == 1,
                    $"Signal source project unexpectedly contained {sourceProject.connections.Count} connections instead of 1.");
                CheckFloat("Signal.ADSR.AttackBeforeSave", 0.13f, adsr.attackInput.Value);
                Require(sourceProject.modules.Count == 2,
                    $"Signal source project unexpectedly contained {sourceProject.modules.Count} modules.");

                // Data and snapshot are captured before teardown, because the source project is
                // deleted before the load.
                NodeProjectInformation sourceData = serializer.SerializeProject(sourceProject);
                ProjectSnapshot sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("Signal.SourceSerialized", $"2 modules and 1 connection serialized.");

                // Connections are cleared with sourceProject active, then the original project is
                // reactivated before DeleteProject. The finally block uses the same order.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);

                Require(projectManager.DeleteProject(sourceProject), "Signal source project could not be deleted.");
                // Cleared so the finally block does not try to delete this project a second time.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // Loads only from the serialized data, so every value checked below must have come
                // through serialization.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Signal project load returned null.");
                // Ten frames for the restored modules and their generated nodes to settle before
                // the snapshot is taken.
                await UniTask.DelayFrame(10);

                ProjectSnapshot loadedSnapshot = ProjectSnapshot.Capture(loadedProject);
                // Compares the structure captured before save with the structure after load.
                CompareSnapshots(sourceSnapshot, loadedSnapshot, "Signal.AfterLoad");

                ADSRModule loadedAdsr = FindModule<ADSRModule>(loadedProject);
                CurveModule loadedCurve = FindModule<CurveModule>(loadedProject);
                RequireNotNull(loadedAdsr, "ADSRModule was not restored.");
                RequireNotNull(loadedCurve, "CurveModule was not restored.");
                RequireGeneratedNode(loadedAdsr, "ADSRModule after load");
                RequireGeneratedNode(loadedCurve, "CurveModule after load");

                CheckFloat("Signal.ADSR.Attack", 0.13f, loadedAdsr.attackInput.Value);
                CheckFloat("Signal.ADSR.Decay", 0.27f, loadedAdsr.decayInput.Value);
                CheckFloat("Signal.ADSR.Sustain", ExpectedDrift, loadedAdsr.sustainInput.Value);
                CheckFloat("Signal.ADSR.Release", ExpectedNoteOpacity, loadedAdsr.releaseInput.Value);
                CheckEqual("Signal.ADSR.Ease", Ease.OutCubic, loadedAdsr.currentEase.Value);

                CheckEqual("Signal.Curve.Mode", CurveModule.CurveMode.Shaper, loadedCurve.currentMode.Value);
                CheckFloat("Signal.Curve.Duration", 2.5f, loadedCurve.timeInput.Value);
                CheckEqual("Signal.Curve.Loop", true, loadedCurve.loopInput.Value);
                CheckEqual("Signal.Curve.PointCount", 3, loadedCurve.PointCountForTest);
                CheckFloat("Signal.Curve.MidPointX", 0.5f, loadedCurve.PointForTest(1).x);
                CheckFloat("Signal.Curve.MidPointY", 1.0f, loadedCurve.PointForTest(1).y);

                RequireModuleLabel(loadedAdsr, "RoundTrip ADSR", "Signal.ADSR");
                RequireModuleLabel(loadedCurve, "RoundTrip Curve", "Signal.Curve");

                // Rising-edge check: the first true write records the gate open time. Two further
                // true writes must leave that time unchanged. The final false write leaves the
                // gate closed.
                Port gatePort = loadedAdsr.GeneratedNode.FindPort("Gate", false);
                RequireNotNull(gatePort, "ADSR input port 'Gate' was not found.");
                gatePort.Value.SetValueAndForceNotify(true);
                await UniTask.DelayFrame(2);
                float openedAt = loadedAdsr.GateOpenTimeForTest;
                gatePort.Value.SetValueAndForceNotify(true);
                gatePort.Value.SetValueAndForceNotify(true);
                await UniTask.DelayFrame(2);
                CheckFloat("Signal.ADSR.GateRisingEdgeOnly", openedAt, loadedAdsr.GateOpenTimeForTest);
                gatePort.Value.SetValueAndForceNotify(false);
            }
            finally
            {
                // Each project is cleaned up only if it is still registered, which skips projects
                // already deleted in the try block. Connections are cleared while the project is
                // active, and the original project is reactivated before deletion.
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

                // Restores the project that was active before the check, provided it still exists.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }

                // Two frames for the deletions and the project switch to settle before the next
                // check runs.
                await UniTask.DelayFrame(2);
            }
        }
    }
}
