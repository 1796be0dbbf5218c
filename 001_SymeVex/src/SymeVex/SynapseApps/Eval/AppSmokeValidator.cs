/*
 * Runs an end-to-end smoke check of one built Synapse app inside a running SymeVex player and
 * writes a pass/fail JSON report. A command-line hook or a direct Launch call creates one
 * persistent host object, and Unity's Start then drives the whole run: wait for the managers, wait
 * for the project graph to stop changing, load and start the app, run the checks for the chosen
 * scenario, stop the app and check that its resources were released. Every check appends a named
 * pass or failure to the shared report. Unity error logs are captured for the whole run. The
 * finally block always writes the report and, for command-line runs, quits the player with an exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using Module = SymeVex.ModularSystemV2.Module;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.SynapseApps.Eval
{
    /// <summary>
    /// Integration coverage for the full Synapse App lifecycle.
    /// Starts automatically after scene load when the command line contains `--run-app-smoke-validator`.
    ///
    /// Given a built `.synapseapp` folder, it boots SymeVex, starts the app via
    /// `SynapseAppRuntime.StartProjectAsync`, waits for `synapse.app.ready()`, and asserts
    /// on the actual live result - a real MediaOut texture, a real Spout sender - not on
    /// exit codes or "GetComponent != null". Then stops the app and verifies nothing leaked.
    /// </summary>
    public class AppSmokeValidator : MonoBehaviour
    {
        /// <summary>
        /// The run flag only needs to be present. Each of the three value flags below takes the
        /// next command-line token as its value (see GetArgumentValue).
        /// </summary>
        private const string RunArgument = "--run-app-smoke-validator";
        private const string AppArgument = "--eval-app";
        private const string OutputArgument = "--eval-output";
        private const string ScenarioArgument = "--eval-scenario";
        /// <summary>
        /// Used whenever no scenario is given. It is also the case label that shares the default
        /// branch in RunScenarioChecks, so scenario ids without a case of their own get the same
        /// checks.
        /// </summary>
        private const string DefaultScenario = "crossfader";

        // The error-propagation app logs this exact line once it has caught the structured
        // bridge error; the check looks for it in the app console.
        private const string ErrorPropagationMarker = "eval:error-propagation-ok";

        /// <summary>
        /// Only used to word the ready messages, divided by 60: 2700 / 60 gives the 45 seconds
        /// reported. The actual wait in WaitForReady is a fixed 45-second delay.
        /// </summary>
        private const int ReadyTimeoutFrames = 2700;
        /// <summary>
        /// Upper bound, in one-frame polls, for both the manager wait and the stabilization loop,
        /// so each can time out on its own.
        /// </summary>
        private const int ManagerWaitFrames = 1800;
        /// <summary>
        /// Frames waited unconditionally before stability sampling starts.
        /// </summary>
        private const int MinimumStartupFrames = 120;
        /// <summary>
        /// Consecutive unchanged signature samples needed before the project state counts as
        /// stable.
        /// </summary>
        private const int StableStartupFrames = 60;
        /// <summary>
        /// Frames waited before unloading assets in StabilizeAfterTeardown.
        /// </summary>
        private const int TeardownSettleFrames = 10;

        /// <summary>
        /// Static guard shared across the process so repeated Launch calls reuse one validator.
        /// OnDestroy clears it.
        /// </summary>
        private static bool hasStarted;

        /// <summary>
        /// Filled by CaptureLog for the whole run and copied into the report in Start's finally
        /// block.
        /// </summary>
        private readonly List<string> capturedErrors = new List<string>();
        /// <summary>
        /// Created at the top of Start. Every check method appends to it, so none of them may run
        /// before Start.
        /// </summary>
        private AppSmokeReport report;

        /// <summary>
        /// Launch sets these four right after AddComponent, and Unity calls Start later, so Start
        /// already sees them.
        /// </summary>
        public string AppFolderPath { get; set; }
        public string OutputDirectory { get; set; }
        public string ScenarioId { get; set; }
        public bool ExitWhenDone { get; set; }

        /// <summary>
        /// Runs once after the first scene loads. Without the run flag it returns at once, so
        /// normal launches are unaffected.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void LaunchFromCommandLine()
        {
            if (!HasArgument(RunArgument))
            {
                return;
            }

            // Null when --eval-app is absent. Start then records Runner.MissingAppFolder instead
            // of throwing.
            var appFolder = GetArgumentValue(AppArgument, null);
            // The default output folder matches the fallback used in WriteArtifacts.
            var outputDirectory = GetArgumentValue(
                OutputArgument,
                System.IO.Path.Combine(Application.persistentDataPath, "NodeCertification"));
            var scenarioId = GetArgumentValue(ScenarioArgument, DefaultScenario);

            // Command-line runs always quit when done, using the exit code chosen in FinishRun.
            Launch(appFolder, outputDirectory, scenarioId, true);
        }

        /// <summary>
        /// Creates a DontDestroyOnLoad host carrying a new validator unless one already exists. The
        /// run itself begins when Unity calls Start on the new component.
        /// </summary>
        public static AppSmokeValidator Launch(
            string appFolderPath,
            string outputDirectory,
            string scenarioId,
            bool exitWhenDone)
        {
            if (hasStarted)
            {
                // If a validator object is still alive, that one is returned and the new arguments
                // are ignored.
                var existing = FindAnyObjectByType<AppSmokeValidator>();
                if (existing != null)
                {
                    return existing;
                }

                // The flag is set but no validator exists, so the flag is treated as stale and a
                // fresh host is created below.
                hasStarted = false;
            }

            hasStarted = true;
            var host = new GameObject("[AppSmokeValidator]");
            // Keeps the validator alive across scene loads while the run is in progress.
            DontDestroyOnLoad(host);

            var validator = host.AddComponent<AppSmokeValidator>();
            validator.AppFolderPath = appFolderPath;
            validator.OutputDirectory = outputDirectory;
            // An empty or null scenario falls back to the default here, and again in Start and
            // RunValidation.
            validator.ScenarioId = string.IsNullOrEmpty(scenarioId) ? DefaultScenario : scenarioId;
            validator.ExitWhenDone = exitWhenDone;
            return validator;
        }

        /// <summary>
        /// Declared async void so Unity can call it. Every exception inside is caught below and
        /// becomes a report entry rather than an unobserved error.
        /// </summary>
        private async void Start()
        {
            report = new AppSmokeReport
            {
                startedAtUtc = DateTime.UtcNow.ToString("O"),
                unityVersion = Application.unityVersion,
                platform = Application.platform.ToString(),
                appFolderPath = AppFolderPath,
                scenarioId = string.IsNullOrEmpty(ScenarioId) ? DefaultScenario : ScenarioId,
            };

            // Subscribed before any waiting, so errors logged during manager startup, app start
            // and teardown all count toward Runtime.ErrorLog.
            Application.logMessageReceived += CaptureLog;

            try
            {
                if (string.IsNullOrEmpty(AppFolderPath))
                {
                    report.AddFailure("Runner.MissingAppFolder", "No app folder path was supplied (--eval-app).");
                    // This return still passes through the finally block, so a missing folder
                    // still writes the report and still calls FinishRun.
                    return;
                }

                // Throws TimeoutException if the managers or the project state never settle. The
                // catch below records it as Runner.UnhandledException.
                await WaitForApplicationReady();
                await RunValidation();
            }
            catch (Exception ex)
            {
                report.AddFailure("Runner.UnhandledException", ex.ToString());
            }
            finally
            {
                // Unsubscribed before the report is assembled, so the failure summary that
                // WriteArtifacts logs with Debug.LogError is not captured back into it.
                Application.logMessageReceived -= CaptureLog;

                foreach (var error in capturedErrors)
                {
                    report.capturedErrors.Add(error);
                }

                // Any Error, Assert or Exception log during the run fails this check, even when
                // every app check passed.
                if (capturedErrors.Count == 0)
                {
                    report.AddPass("Runtime.ErrorLog", "No Error, Assert, or Exception logs were emitted.");
                }
                else
                {
                    report.AddFailure(
                        "Runtime.ErrorLog",
                        $"{capturedErrors.Count} error log(s) were emitted. See capturedErrors in the JSON report.");
                }

                report.finishedAtUtc = DateTime.UtcNow.ToString("O");
                // Called after the last check is added and before WriteArtifacts and FinishRun,
                // both of which read report.success.
                report.FinalizeResult();
                WriteArtifacts();
                FinishRun();
            }
        }

        /// <summary>
        /// Wait for the global managers (EdgeManager with its project and connection managers,
        /// ModuleFactory, NodeRegistry) and an active project.
        /// </summary>
        private async UniTask WaitForApplicationReady()
        {
            EdgeManager edgeManager = null;
            // Polls once per frame for up to ManagerWaitFrames frames. The pass message records
            // how many frames it took, which is 0 when everything was already up.
            for (var frame = 0; frame < ManagerWaitFrames; frame++)
            {
                edgeManager = EdgeManager.instance;
                // The null checks are ordered so the chain never reaches through a null
                // EdgeManager or a null project manager.
                var ready = edgeManager != null
                    && edgeManager.projectManager != null
                    && edgeManager.connectionManager != null
                    && ModuleFactory.instance != null
                    && NodeRegistry.instance != null
                    && edgeManager.projectManager.ActiveProject != null;

                if (ready)
                {
                    report.AddPass("Runtime.ManagersReady", $"Ready after {frame} frame(s).");
                    // Managers existing is not enough, because projects may still be loading, so
                    // the graph must also settle before returning.
                    await WaitForProjectStateToStabilize(edgeManager.projectManager);
                    return;
                }

                await UniTask.Yield();
            }

            throw new TimeoutException(
                $"SymeVex managers did not become ready within {ManagerWaitFrames} frames.");
        }

        /// <summary>
        /// Wait until the loaded projects/modules graph has stopped changing before starting
        /// an app, so the validation sees a stable project tree.
        /// </summary>
        private async UniTask WaitForProjectStateToStabilize(NodeProjectManager projectManager)
        {
            await UniTask.DelayFrame(MinimumStartupFrames);

            // Starting from an empty string makes the first sample always count as a change.
            // Trace: sample 0 differs and sets the count to 0, and if samples 1 through 60 all
            // match, the count reaches 60 at sample 60. A settled graph therefore needs 61 samples
            // after the initial 120-frame delay.
            var previousSignature = string.Empty;
            var stableFrames = 0;

            for (var frame = 0; frame < ManagerWaitFrames; frame++)
            {
                var signature = BuildProjectStateSignature(projectManager);
                if (signature == previousSignature)
                {
                    stableFrames++;
                }
                else
                {
                    previousSignature = signature;
                    // Any change restarts the count, so a graph that keeps changing runs until the
                    // timeout below, after 1800 samples.
                    stableFrames = 0;
                }

                if (stableFrames >= StableStartupFrames)
                {
                    report.AddPass(
                        "Runtime.ProjectStateStable",
                        $"Stable for {StableStartupFrames} frames: {signature}");
                    return;
                }

                await UniTask.Yield();
            }

            throw new TimeoutException("Project/module state did not stabilize before the smoke validation.");
        }

        private static string BuildProjectStateSignature(NodeProjectManager projectManager)
        {
            // Builds a signature such as projects=1;modules=12;registry=40;active=Main. Only
            // changes in these counts or in the active project's name are seen as changes.
            var projects = projectManager.Projects;
            // Null entries in a project's module list are not counted.
            var moduleCount = projects.Sum(project => project.modules.Count(module => module != null));
            var registry = NodeRegistry.instance;
            // A missing registry counts as 0 behaviours instead of throwing.
            var registryCount = registry?.GetAllBehaviours().Count() ?? 0;
            var activeProject = projectManager.ActiveProject?.projectName ?? "<none>";
            return $"projects={projects.Count};modules={moduleCount};" +
                   $"registry={registryCount};active={activeProject}";
        }

        private async UniTask RunValidation()
        {
            var scenario = string.IsNullOrEmpty(ScenarioId) ? DefaultScenario : ScenarioId;
            var runtime = SynapseAppRuntime.Ensure();

            SynapseAppProject project;
            try
            {
                // A load failure ends the run early. Start's finally still adds the error-log
                // check and writes the report.
                project = SynapseAppProject.Load(AppFolderPath);
                report.AddPass("Project.Load", $"Loaded '{project.Name}' ({project.Id}) from {AppFolderPath}");
            }
            catch (Exception ex)
            {
                report.AddFailure("Project.Load", $"Failed to load manifest at {AppFolderPath}: {ex.Message}");
                return;
            }

            // `multi-instance` is structurally different from every other scenario: it starts
            // the same app *twice* and asserts the two runs are independently resolvable.
            if (string.Equals(scenario, "multi-instance", StringComparison.OrdinalIgnoreCase))
            {
                await RunMultiInstanceValidation(runtime, project);
                return;
            }

            // Settling before the baselines are taken keeps leftovers from earlier work from being
            // counted as this app's senders.
            await StabilizeAfterTeardown();

            // The baselines are counted before the start, so AddSpoutSyphonCheck counts only
            // senders that appeared after it.
            var spoutBaseline = CountByType("Klak.Spout.SpoutSender");
            var syphonBaseline = CountByType("Klak.Syphon.SyphonServer");

            SynapseAppInstance instance;
            try
            {
                // When the start throws, no instance exists, so the method returns without a stop
                // call or a clean-stop check.
                instance = await runtime.StartProjectAsync(project);
            }
            catch (Exception ex)
            {
                report.AddFailure("Project.Start", $"Starting the app threw: {ex}");
                return;
            }

            try
            {
                // A ready timeout is recorded but does not skip the scenario checks, so the report
                // still shows which outputs did or didn't come up.
                var ready = await WaitForReady(instance);
                if (ready)
                {
                    report.AddPass("App.Ready", $"App became ready within {ReadyTimeoutFrames / 60}s.");
                }
                else
                {
                    report.AddFailure(
                        "App.Ready",
                        $"App did not call synapse.app.ready() within {ReadyTimeoutFrames / 60}s. " +
                        $"Console tail:\n{ConsoleTail(instance)}");
                }

                RunScenarioChecks(scenario, instance, spoutBaseline, syphonBaseline);
                AddConsoleErrorsCheck(instance);
                report.consoleTail = ConsoleTail(instance);
            }
            finally
            {
                // Runs even if a check throws. If instance is null, the stop falls back to
                // project.Id.
                await runtime.StopInstanceAsync(instance?.InstanceId ?? project.Id);
                await StabilizeAfterTeardown();
                // Checked only after settling, so the registry reflects the finished teardown. See
                // AddCleanStopCheck for the null case.
                AddCleanStopCheck("App.CleanStop", instance);
            }
        }

        /// <summary>
        /// Starts the same app project TWICE and asserts both runs register (slot 2 gets its
        /// own instance id) and produce independent live MediaOut outputs, that neither run
        /// logged error-severity console entries, and that stopping one never disturbs the
        /// other.
        /// </summary>
        private async UniTask RunMultiInstanceValidation(SynapseAppRuntime runtime, SynapseAppProject project)
        {
            // A missing multiInstance flag is recorded as a failure, but the scenario continues,
            // so the id and output checks still show how the second start behaved.
            if (!project.MultiInstance)
            {
                report.AddFailure(
                    "App.MultiInstance",
                    "The app manifest does not declare \"multiInstance\": true, so a second Start " +
                    "reuses the one instance instead of allocating slot 2. The multi-instance scenario " +
                    "requires it.");
            }
            else
            {
                report.AddPass("App.MultiInstance", "Manifest declares multiInstance:true.");
            }

            await StabilizeAfterTeardown();

            SynapseAppInstance slot1 = null;
            SynapseAppInstance slot2 = null;

            try
            {
                // The starts are sequential: slot 2 is requested only after slot 1 has finished
                // starting.
                slot1 = await runtime.StartProjectAsync(project);
                slot2 = await runtime.StartProjectAsync(project);
            }
            catch (Exception ex)
            {
                report.AddFailure("Project.Start", $"Starting the app (two slots) threw: {ex}");
                // Only slots that were actually obtained are stopped. If the second start threw,
                // slot2 is still null.
                if (slot1 != null)
                {
                    await runtime.StopInstanceAsync(slot1.InstanceId);
                }
                if (slot2 != null)
                {
                    await runtime.StopInstanceAsync(slot2.InstanceId);
                }
                return;
            }

            try
            {
                // Each wait can last up to 45 seconds, so two slots that never become ready cost
                // up to 90 seconds.
                var slot1Ready = await WaitForReady(slot1);
                var slot2Ready = await WaitForReady(slot2);
                if (slot1Ready && slot2Ready)
                {
                    report.AddPass("App.Ready", $"Both slots became ready within {ReadyTimeoutFrames / 60}s.");
                }
                else
                {
                    report.AddFailure(
                        "App.Ready",
                        $"Not both slots reached ready within {ReadyTimeoutFrames / 60}s " +
                        $"(slot1={slot1Ready}, slot2={slot2Ready}). Console tails:\n" +
                        $"[slot1]\n{ConsoleTail(slot1)}\n[slot2]\n{ConsoleTail(slot2)}");
                }

                // Slot 1 keeps the bare project.Id; slot 2 gets a composed id. Asserting this
                // catches a regression where the second run reuses the slot-1 instance.
                var expectedSlot1 = project.Id;
                // ComposeInstanceId builds the expected slot-2 id from the project id and slot
                // number 2. Both ids are compared ordinally.
                var expectedSlot2 = SynapseAppInstance.ComposeInstanceId(project.Id, 2);
                if (string.Equals(slot1.InstanceId, expectedSlot1, StringComparison.Ordinal)
                    && string.Equals(slot2.InstanceId, expectedSlot2, StringComparison.Ordinal))
                {
                    report.AddPass(
                        "App.InstanceIds",
                        $"Slot ids are '{slot1.InstanceId}' and '{slot2.InstanceId}' as expected.");
                }
                else
                {
                    report.AddFailure(
                        "App.InstanceIds",
                        $"Expected instanceIds '{expectedSlot1}' and '{expectedSlot2}', " +
                        $"got '{slot1.InstanceId}' and '{slot2.InstanceId}'.");
                }

                // Each app must own its own MediaOut with a live texture; a single shared
                // output would mean the second run clobbered the first.
                var mediaOut1 = FindOwnedMediaOut(slot1);
                var mediaOut2 = FindOwnedMediaOut(slot2);

                // A slot counts as live only if its own scope's project holds a MediaOut whose
                // texture exists and reports IsCreated.
                var slot1OutputLive = mediaOut1 != null
                    && mediaOut1.OutputTexture != null
                    && mediaOut1.OutputTexture.IsCreated();
                var slot2OutputLive = mediaOut2 != null
                    && mediaOut2.OutputTexture != null
                    && mediaOut2.OutputTexture.IsCreated();

                if (slot1OutputLive && slot2OutputLive)
                {
                    report.AddPass(
                        "App.MediaOutOutput",
                        $"Two live MediaOut outputs: slot1 '{mediaOut1.MediaName}' " +
                        $"({mediaOut1.OutputTexture.width}x{mediaOut1.OutputTexture.height}), " +
                        $"slot2 '{mediaOut2.MediaName}' " +
                        $"({mediaOut2.OutputTexture.width}x{mediaOut2.OutputTexture.height}).");
                }
                else
                {
                    report.AddFailure(
                        "App.MediaOutOutput",
                        $"Expected one live MediaOut per slot; slot1 live={slot1OutputLive}, " +
                        $"slot2 live={slot2OutputLive} (each slot must call output.publish with a keyed id).");
                }

                // Console-error sweep: a healthy boot logs nothing at `error` severity.
                var slot1Errors = ErrorEntries(slot1);
                var slot2Errors = ErrorEntries(slot2);
                if (slot1Errors.Count == 0 && slot2Errors.Count == 0)
                {
                    report.AddPass("App.ConsoleErrors", "No error-severity entries in either slot's app console.");
                }
                else
                {
                    // Each error line is prefixed with its slot, slot 1 first, so both consoles'
                    // errors appear in one failure message.
                    var detail = string.Join(
                        "\n",
                        slot1Errors.Select(e => $"[slot1] {e}").Concat(slot2Errors.Select(e => $"[slot2] {e}")));
                    report.AddFailure(
                        "App.ConsoleErrors",
                        $"{slot1Errors.Count + slot2Errors.Count} error-severity console entrie(s):\n{detail}");
                }

                // Captured before slot 1 is stopped, while both consoles still reflect both
                // running apps.
                report.consoleTail = $"[slot1]\n{ConsoleTail(slot1)}\n[slot2]\n{ConsoleTail(slot2)}";

                // ---- isolation: stopping slot 1 must not disturb slot 2 ----
                await runtime.StopInstanceAsync(slot1.InstanceId);
                await StabilizeAfterTeardown();
                AddCleanStopCheck("App.CleanStop.Slot1", slot1);

                // Any state other than Running fails the isolation check, as does a slot-2
                // MediaOut that is missing or not created.
                var slot2StillRunning = slot2.State.Value == SynapseAppState.Running;
                var slot2OutputStillLive = FindOwnedMediaOut(slot2);
                var slot2StillLive = slot2OutputStillLive != null
                    && slot2OutputStillLive.OutputTexture != null
                    && slot2OutputStillLive.OutputTexture.IsCreated();

                if (slot2StillRunning && slot2StillLive)
                {
                    report.AddPass(
                        "App.SlotIsolation",
                        "After stopping slot 1, slot 2 is still Running and its MediaOut output " +
                        "texture is live.");
                }
                else
                {
                    report.AddFailure(
                        "App.SlotIsolation",
                        $"After stopping slot 1, slot 2 running={slot2StillRunning}, " +
                        $"outputLive={slot2StillLive} (stopping one slot must not tear down the other).");
                }
            }
            finally
            {
                // Runs on every path, including an exception in the checks above. Both slots are
                // non-null here because the start catch block returns, and slot 1 may already have
                // been stopped by the isolation step.
                await runtime.StopInstanceAsync(slot1.InstanceId);
                await runtime.StopInstanceAsync(slot2.InstanceId);
                await StabilizeAfterTeardown();
                // Only slot 2 gets a check here, because slot 1's check was recorded right after
                // its own stop.
                AddCleanStopCheck("App.CleanStop.Slot2", slot2);
            }
        }

        private void RunScenarioChecks(
            string scenario,
            SynapseAppInstance instance,
            int spoutBaseline,
            int syphonBaseline)
        {
            // Null falls back to the default, and ToLowerInvariant makes matching
            // case-insensitive. Any id without a case, including crossfader, gets the MediaOut and
            // Spout/Syphon checks.
            switch ((scenario ?? DefaultScenario).ToLowerInvariant())
            {
                case "stack":
                    AddOwnedModuleCheck<AppStackMixerModule>(
                        "App.StackModule", instance, "AppStackMixer (render.createStack)");
                    AddMediaOutCheck(instance);
                    break;
                case "text":
                    AddOwnedModuleCheck<AppTextRenderModule>(
                        "App.TextModule", instance, "AppTextRender (render.createText)");
                    AddMediaOutCheck(instance);
                    break;
                case "chain":
                    AddOwnedModuleCheck<AppFxChainModule>(
                        "App.ChainModule", instance, "AppFxChain (render.createChain)");
                    AddMediaOutCheck(instance);
                    break;
                // Expects two owned modules, the ShaderFx itself and an AppFxChain hosting it,
                // plus the MediaOut output.
                case "shaderfx":
                    AddOwnedModuleCheck<ShaderFxModule>(
                        "App.ShaderFxModule", instance, "ShaderFx (render.createShaderFx)");
                    AddOwnedModuleCheck<AppFxChainModule>(
                        "App.ShaderFxHostModule", instance, "AppFxChain host (render.createShaderFx)");
                    AddMediaOutCheck(instance);
                    break;
                // Only the console marker is checked here, and no output check runs for this
                // scenario.
                case "error-propagation":
                    AddErrorPropagationMarkerCheck(instance);
                    break;
                case DefaultScenario:
                default:
                    AddMediaOutCheck(instance);
                    AddSpoutSyphonCheck(spoutBaseline, syphonBaseline);
                    break;
            }
        }

        /// <summary>
        /// The app must have published at least one live MediaOut output. This proves the
        /// publish path really runs (output.publish / web.createWindow{publish:true}) rather
        /// than just that the web view rendered a page.
        /// </summary>
        private void AddMediaOutCheck(SynapseAppInstance instance)
        {
            var mediaOut = FindOwnedMediaOut(instance);
            if (mediaOut != null
                && mediaOut.OutputTexture != null
                && mediaOut.OutputTexture.IsCreated())
            {
                report.AddPass(
                    "App.MediaOutOutput",
                    $"Found live MediaOut '{mediaOut.MediaName}' with a created OutputTexture " +
                    $"({mediaOut.OutputTexture.width}x{mediaOut.OutputTexture.height}).");
                return;
            }

            // Tells a missing module apart from one whose texture is null or not created, so the
            // report says which stage failed.
            if (mediaOut != null)
            {
                report.AddFailure(
                    "App.MediaOutOutput",
                    "Found an app-owned MediaOut module but its OutputTexture is null or not created.");
            }
            else
            {
                report.AddFailure(
                    "App.MediaOutOutput",
                    "No app-owned MediaOut module was found (expected via output.publish / web.createWindow{publish:true}).");
            }
        }

        /// <summary>
        /// Proves `output.publishSyphon` / `output.publishSpout` actually registered a live
        /// sender, not merely that the manifest declared it.
        /// </summary>
        private void AddSpoutSyphonCheck(int spoutBaseline, int syphonBaseline)
        {
            // Example: a Spout baseline of 1 with 2 now gives +1 and passes. If the Syphon type
            // isn't loaded, both of its counts are 0 and its delta stays 0.
            var spoutDelta = CountByType("Klak.Spout.SpoutSender") - spoutBaseline;
            var syphonDelta = CountByType("Klak.Syphon.SyphonServer") - syphonBaseline;

            // Passing needs a new sender on either side, not both.
            if (spoutDelta > 0 || syphonDelta > 0)
            {
                report.AddPass(
                    "App.SpoutSyphonSender",
                    $"New sender(s) since baseline: Spout +{Math.Max(0, spoutDelta)}, " +
                    $"Syphon +{Math.Max(0, syphonDelta)}.");
            }
            else
            {
                report.AddFailure(
                    "App.SpoutSyphonSender",
                    "No new Spout/Syphon sender was found (expected via output.publishSyphon / output.publishSpout).");
            }
        }

        private void AddOwnedModuleCheck<TModule>(string checkName, SynapseAppInstance instance, string description)
            where TModule : Module
        {
            var module = FindOwnedModule<TModule>(instance);
            if (module != null)
            {
                report.AddPass(checkName, $"Found a live {description} module owned by the app scope.");
            }
            else
            {
                report.AddFailure(checkName, $"No app-owned {description} module was found in the app's graph scope.");
            }
        }

        /// <summary>
        /// The error-propagation app catches its own structured failures; the recovery marker
        /// in its console proves the error crossed the bridge instead of killing the app.
        /// </summary>
        private void AddErrorPropagationMarkerCheck(SynapseAppInstance instance)
        {
            // Scans every console entry, skipping null messages, for the marker as an ordinal,
            // case-sensitive substring. The first match is reported.
            var marker = instance.Console.FirstOrDefault(
                entry => entry.Message != null
                    && entry.Message.IndexOf(ErrorPropagationMarker, StringComparison.Ordinal) >= 0);

            if (marker != null)
            {
                report.AddPass("App.ErrorPropagation", $"Console contains the recovery marker: {marker}");
            }
            else
            {
                report.AddFailure(
                    "App.ErrorPropagation",
                    $"Console has no entry containing '{ErrorPropagationMarker}'. The app must call " +
                    $"a bridge method with a bad reference, catch the structured error, and log " +
                    $"the marker with err.code. Console tail:\n{ConsoleTail(instance)}");
            }
        }

        /// <summary>
        /// A healthy app produces no `error` severity entries in its console, so any such
        /// entry is a failure, recorded with its full text.
        /// </summary>
        private void AddConsoleErrorsCheck(SynapseAppInstance instance)
        {
            var errors = ErrorEntries(instance);
            if (errors.Count == 0)
            {
                report.AddPass("App.ConsoleErrors", "No error-severity entries in the app console.");
                return;
            }

            // Every error entry's full text goes into the failure details, one per line.
            var detail = string.Join("\n", errors.Select(entry => entry.ToString()));
            report.AddFailure(
                "App.ConsoleErrors",
                $"{errors.Count} error-severity console entrie(s):\n{detail}");
        }

        private void AddCleanStopCheck(string checkName, SynapseAppInstance instance)
        {
            // A null instance counts as zero remaining resources and passes. Otherwise, every
            // entry still in the registry is listed as Kind:Key in the failure.
            var remaining = instance?.Resources.All.Count ?? 0;
            if (remaining == 0)
            {
                report.AddPass(checkName, "Resource registry is empty after stop.");
                return;
            }

            var kinds = string.Join(", ", instance.Resources.All.Select(r => $"{r.Kind}:{r.Key}"));
            report.AddFailure(checkName, $"{remaining} resource(s) still registered after stop: {kinds}");
        }

        private static List<AppConsoleEntry> ErrorEntries(SynapseAppInstance instance)
        {
            // Severity is compared as a string ignoring case, so Error and error both count.
            return instance.Console
                .Where(entry => string.Equals(entry.Severity, "error", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static async UniTask<bool> WaitForReady(SynapseAppInstance instance)
        {
            // If the instance is already ready, this returns at once without subscribing to Ready.
            if (instance.IsReady)
            {
                return true;
            }

            // The completion source turns the Ready event into an awaitable task that races a
            // 45-second delay.
            var tcs = new UniTaskCompletionSource();
            void OnReady() => tcs.TrySetResult();
            instance.Ready += OnReady;
            try
            {
                // ignoreTimeScale keeps the timeout in real seconds even if Time.timeScale
                // changes. WhenAny returns the index of the first task to finish, and index 0
                // means Ready fired.
                var winner = await UniTask.WhenAny(tcs.Task, UniTask.Delay(TimeSpan.FromSeconds(45), ignoreTimeScale: true));
                // Re-reading IsReady still counts readiness that arrived when the delay finished
                // first.
                return winner == 0 || instance.IsReady;
            }
            finally
            {
                // Unsubscribed on every path so the local handler does not stay attached to the
                // instance.
                instance.Ready -= OnReady;
            }
        }

        private static MediaOutModule FindOwnedMediaOut(SynapseAppInstance instance)
        {
            return FindOwnedModule<MediaOutModule>(instance);
        }

        private static TModule FindOwnedModule<TModule>(SynapseAppInstance instance) where TModule : Module
        {
            // A null instance, scope or project yields null, which callers report as a missing
            // module.
            var scope = instance?.Scope;
            if (scope?.Project == null)
            {
                return null;
            }

            // Returns the first module of the type in list order, and later modules of the same
            // type are ignored.
            foreach (var module in scope.Project.modules)
            {
                if (module is TModule typed)
                {
                    return typed;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives a prior run's teardown and queued main-thread work a few frames to finish
        /// before the next launch, then unloads unused assets and collects garbage.
        /// </summary>
        private async UniTask StabilizeAfterTeardown()
        {
            // Runs before each start and after each stop, so sender baselines and clean-stop
            // checks are each taken after the same settling sequence.
            await UniTask.DelayFrame(TeardownSettleFrames);
            await Resources.UnloadUnusedAssets().ToUniTask();
            System.GC.Collect();
            await UniTask.DelayFrame(2);
        }

        private static int CountByType(string fullTypeName)
        {
            // The type is looked up by name, so no compile-time reference to the Spout or Syphon
            // packages is needed. A type that isn't loaded counts as 0.
            var type = ResolveType(fullTypeName);
            if (type == null)
            {
                return 0;
            }

            // FindObjectsOfTypeAll also returns inactive objects, so disabled senders count in
            // both the baseline and the later count.
            return UnityEngine.Object.FindObjectsOfTypeAll(type).Length;
        }

        private static Type ResolveType(string fullTypeName)
        {
            // Type.GetType with a name that has no assembly qualifier only searches the calling
            // assembly and the core library, hence the scan of every loaded assembly below.
            var type = Type.GetType(fullTypeName);
            if (type != null)
            {
                return type;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(fullTypeName);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        private static string ConsoleTail(SynapseAppInstance instance)
        {
            const int tail = 30;
            var console = instance.Console;
            // Keeps the last 30 entries. With 45 entries, start is 15 and entries 15 through 44
            // are kept. With fewer than 30, start is 0 and all entries are kept.
            var start = Math.Max(0, console.Count - tail);
            var lines = new List<string>();
            for (var i = start; i < console.Count; i++)
            {
                lines.Add(console[i].ToString());
            }

            return string.Join("\n", lines);
        }

        private void CaptureLog(string condition, string stackTrace, LogType type)
        {
            // Log and Warning messages are ignored, and only Error, Assert and Exception are kept.
            if (type != LogType.Error && type != LogType.Assert && type != LogType.Exception)
            {
                return;
            }

            // The stack trace is stored with each message so the JSON report shows where the error
            // came from.
            capturedErrors.Add($"{type}: {condition}\n{stackTrace}");
        }

        private void WriteArtifacts()
        {
            // The same default folder as LaunchFromCommandLine, used when Launch was called with
            // an empty output path.
            var outputDirectory = string.IsNullOrEmpty(OutputDirectory)
                ? System.IO.Path.Combine(Application.persistentDataPath, "NodeCertification")
                : OutputDirectory;
            System.IO.Directory.CreateDirectory(outputDirectory);

            var reportPath = System.IO.Path.Combine(outputDirectory, "eval-report.json");
            // File.WriteAllText overwrites, so each run replaces eval-report.json in the output
            // folder.
            System.IO.File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));

            var summary =
                $"[App Smoke Eval] {(report.success ? "PASS" : "FAIL")} - " +
                $"{report.checks.Count - report.failureCount}/{report.checks.Count} checks passed " +
                $"for scenario '{report.scenarioId}' at '{AppFolderPath}'. Report: {reportPath}";

            if (report.success)
            {
                Debug.Log(summary);
                return;
            }

            Debug.LogError(summary);
            // Each failed check is logged on its own after the summary, so the names and details
            // show up in the player log.
            foreach (var check in report.checks.Where(check => !check.passed))
            {
                Debug.LogError($"[App Smoke Eval] {check.name}: {check.details}");
            }
        }

        private void FinishRun()
        {
            // Exit code 0 on success and 1 otherwise. Callers that pass exitWhenDone as false keep
            // the player running.
            var exitCode = report.success ? 0 : 1;
            if (ExitWhenDone)
            {
                Application.Quit(exitCode);
            }
        }

        private void OnDestroy()
        {
            // Clearing the flag lets a later Launch create a new validator once this one is
            // destroyed.
            hasStarted = false;
        }

        private static bool HasArgument(string argument)
        {
            // Requires an exact, case-sensitive match on the whole token.
            return Environment.GetCommandLineArgs().Any(value => value == argument);
        }

        private static string GetArgumentValue(string argument, string fallback)
        {
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a flag given as the last token has no value
            // and the fallback is used. For example, --eval-scenario text returns text, and the
            // first occurrence of a flag wins.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == argument)
                {
                    return args[i + 1];
                }
            }

            return fallback;
        }
    }
}
