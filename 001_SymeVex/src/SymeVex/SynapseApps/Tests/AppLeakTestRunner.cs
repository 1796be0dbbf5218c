/*
 * Runs a batch-mode leak check of the SynapseApps runtime from a persistent GameObject. Start
 * first waits for the EdgeManager, factories and active project to appear and settle. It then
 * captures baseline counts of module components, node projects, Spout and Syphon senders, WebView
 * prefabs and runtime instances. Next it starts and stops the inline fixture app Cycles times,
 * comparing each post-stop count with that baseline. A reload phase then restarts the fixture,
 * reloads it five times against a post-start snapshot, and checks the baseline again after stop.
 * All checks go into one report, which the finally block writes as JSON before optionally quitting
 * with an exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using Module = SymeVex.ModularSystemV2.Module;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.SynapseApps.Tests
{
    ///<summary>
    ///Command-line leak certification harness for the SynapseApps runtime (W15).
    ///
    ///Drives repeated start/stop cycles of the fixture app and then reloads inside one
    ///instance, asserting that every runtime-owned side effect created by the app is
    ///removed from the tables/registry/Unity components that own it. Unlike the app
    ///registry check alone, this enumerates the underlying component tables directly:
    ///module components on the EdgeManager, node projects owned by the project manager,
    ///Spout/Syphon senders, WebView prefabs, and runtime instance bookkeeping.
    ///
    ///The baseline is captured once the managers are ready and the project state is
    ///stable; every delta against it must be zero, asserting no growth.
    ///
    ///Launch:
    ///  -batchmode -logFile &lt;log&gt; --run-app-leak-test
    ///    [--leak-output &lt;dir&gt;] [--leak-cycles &lt;n&gt;]
    ///</summary>
    public class AppLeakTestRunner : MonoBehaviour
    {
        /// <summary>
        /// Matched exactly and case-sensitively; the output and cycles switches take their value
        /// from the token that follows them.
        /// </summary>
        const string RunArgument = "--run-app-leak-test";
        const string OutputArgument = "--leak-output";
        const string CyclesArgument = "--leak-cycles";

        /// <summary>
        /// Budgets are in frames, not seconds: each wait loop yields once per frame, so real time
        /// depends on frame rate. ManagerWaitFrames also caps the project-stability loop.
        /// </summary>
        const int DefaultCycles = 20;
        const int ManagerWaitFrames = 1800;
        const int MinimumStartupFrames = 120;
        const int StableStartupFrames = 60;
        const int FixtureSignalTimeoutFrames = 1800;
        const int TeardownSettleFrames = 10;

        /// <summary>
        /// Used as the app id and as the third StartInlineAsync argument; StopInstanceAsync and
        /// ReloadInstanceAsync address the running fixture by this same id.
        /// </summary>
        const string FixtureAppId = "synapse-app-leak-fixture";
        const string FixtureTitle = "App Leak Fixture";

        /// <summary>
        /// Process-wide guard against a second runner. Launch resets it when it is set but no
        /// runner object can be found, and OnDestroy clears it.
        /// </summary>
        static bool hasStarted;
        /// <summary>
        /// Filled by CaptureLog while Start runs, then copied into the report in Start's finally
        /// block.
        /// </summary>
        readonly List<string> capturedErrors = new();

        AppLeakReport report;

        public string OutputDirectory { get; set; }
        public bool ExitWhenDone { get; set; }
        public int Cycles { get; set; } = DefaultCycles;

        /// <summary>
        /// Does nothing unless the run switch is present. A command-line launch always quits when
        /// the run ends.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void LaunchFromCommandLine()
        {
            if (!HasArgument(RunArgument)) return;

            var outputDirectory = GetArgumentValue(OutputArgument, Path.Combine(Application.persistentDataPath, "NodeCertification"));
            var cycles = GetArgumentInt(CyclesArgument, DefaultCycles);
            Launch(outputDirectory, cycles, exitWhenDone: true);
        }

        /// <summary>
        /// Returns the live runner instead of creating a second one. A cycles value of zero or
        /// below falls back to 20. The GameObject survives scene loads, so a scene change cannot
        /// cut off the async run.
        /// </summary>
        public static AppLeakTestRunner Launch(string outputDirectory, int cycles, bool exitWhenDone)
        {
            if (hasStarted)
            {
                var existing = FindAnyObjectByType<AppLeakTestRunner>();
                if (existing != null) return existing;
                hasStarted = false;
            }

            hasStarted = true;
            var go = new GameObject("[AppLeakTestRunner]");
            DontDestroyOnLoad(go);
            var runner = go.AddComponent<AppLeakTestRunner>();
            runner.OutputDirectory = outputDirectory;
            runner.ExitWhenDone = exitWhenDone;
            runner.Cycles = cycles > 0 ? cycles : DefaultCycles;
            return runner;
        }

        /// <summary>
        /// async void: Unity calls Start and nothing awaits it. The try/catch/finally is what turns
        /// any exception into a failed check and still guarantees the report is written and
        /// FinishRun runs.
        /// </summary>
        async void Start()
        {
            report = new AppLeakReport
            {
                startedAtUtc = DateTime.UtcNow.ToString("O"),
                unityVersion = Application.unityVersion,
                platform = Application.platform.ToString(),
                cycles = Cycles
            };

            // Subscribed before the readiness wait, so errors logged during startup also count
            // against Runtime.ErrorLog.
            Application.logMessageReceived += CaptureLog;
            try
            {
                await WaitForApplicationReady();
                await RunLeakLoop();
            }
            catch (Exception ex)
            {
                report.AddFailure("Runner.UnhandledException", ex.ToString());
            }
            finally
            {
                Application.logMessageReceived -= CaptureLog;
                foreach (var error in capturedErrors) report.capturedErrors.Add(error);
                // Any Error, Assert or Exception log during the run fails the report, even when
                // every leak check passed.
                if (capturedErrors.Count == 0)
                    report.AddPass("Runtime.ErrorLog", "No Error, Assert, or Exception logs were emitted.");
                else
                    report.AddFailure("Runtime.ErrorLog", $"{capturedErrors.Count} error log(s) were emitted. See capturedErrors in the JSON report.");

                report.finishedAtUtc = DateTime.UtcNow.ToString("O");
                // Must follow the last AddPass or AddFailure, because WriteArtifacts and FinishRun
                // read the report's success state.
                report.FinalizeResult();
                WriteArtifacts();
                FinishRun();
            }
        }

        /// <summary>
        /// Polls once per frame until every manager and an active project exist, then also waits
        /// for the project state to settle. After 1800 frames it throws, and Start records that as
        /// Runner.UnhandledException.
        /// </summary>
        async UniTask WaitForApplicationReady()
        {
            for (var frame = 0; frame < ManagerWaitFrames; frame++)
            {
                var manager = EdgeManager.instance;
                if (
                    manager != null &&
                    manager.projectManager != null &&
                    manager.connectionManager != null &&
                    ModuleFactory.instance != null &&
                    NodeRegistry.instance != null &&
                    manager.projectManager.ActiveProject != null
                )
                {
                    report.AddPass("Runtime.ManagersReady", $"Ready after {frame} frame(s).");
                    await WaitForProjectStateToStabilize(manager.projectManager);
                    return;
                }

                await UniTask.Yield();
            }

            throw new TimeoutException($"SymeVex managers did not become ready within {ManagerWaitFrames} frames.");
        }

        async UniTask WaitForProjectStateToStabilize(NodeProjectManager projectManager)
        {
            await UniTask.DelayFrame(MinimumStartupFrames);

            // Stability needs StableStartupFrames consecutive identical signatures. The first
            // sample differs from this empty string and leaves the count at 0, so with an
            // unchanging state the loop returns on its 61st sample (frame 60).
            var previousSignature = "";
            var stableFrames = 0;
            for (var frame = 0; frame < ManagerWaitFrames; frame++)
            {
                var signature = BuildProjectStateSignature(projectManager);
                stableFrames = signature == previousSignature ? stableFrames + 1 : 0;
                previousSignature = signature;

                if (stableFrames >= StableStartupFrames)
                {
                    report.AddPass("Runtime.ProjectStateStable", $"Stable for {StableStartupFrames} frames: {signature}");
                    return;
                }

                await UniTask.Yield();
            }

            throw new TimeoutException("Project/module state did not stabilize before the leak test.");
        }

        /// <summary>
        /// Combines the project count, the non-null module count across all projects, the registry
        /// behaviour count (0 without a registry) and the active project name. Any change between
        /// frames resets the stable run; for example,
        /// 'projects=1;modules=4;registry=12;active=Main' must repeat unchanged.
        /// </summary>
        static string BuildProjectStateSignature(NodeProjectManager projectManager)
        {
            var projects = projectManager.Projects;
            var modules = projects.Sum(project => project.modules.Count(module => module != null));
            var activeProject = projectManager.ActiveProject;
            var registryNodeCount = NodeRegistry.instance?.GetAllBehaviours().Count() ?? 0;

            return $"projects={projects.Count};"
                + $"modules={modules};"
                + $"registry={registryNodeCount};"
                + $"active={activeProject?.projectName ?? "<none>"}";
        }

        async UniTask RunLeakLoop()
        {
            // Ensure runs before the baseline is taken, so objects the runtime creates for itself
            // are part of the baseline and not counted as leaks.
            var runtime = SynapseAppRuntime.Ensure();
            // Settling first keeps destruction still pending from startup out of the baseline
            // counts.
            await StabilizeAfterTeardown();

            var baseline = CaptureSnapshot();
            report.baseline = new AppLeakBaseline
            {
                moduleComponents = baseline.ModuleComponents,
                nodeProjects = baseline.NodeProjects,
                spoutSenders = baseline.SpoutSenders,
                syphonServers = baseline.SyphonServers,
                webViewPrefabs = baseline.WebViewPrefabs,
                runtimeInstances = baseline.RuntimeInstances
            };
            report.AddPass("Leak.Baseline", baseline.ToString());

            // Check names use two-digit cycle numbers, e.g. cycle 3 gives Leak.Cycle03.Signal;
            // above 99 the number simply widens.
            for (var cycle = 1; cycle <= Cycles; cycle++)
            {
                var cycleResult = new AppLeakCycleResult { cycle = cycle };

                var instance = await runtime.StartInlineAsync(
                    FixtureAppId,
                    FixtureTitle,
                    FixtureAppId,
                    AppLeakFixture.Html);

                // Require the fixture to signal completion so the cycle covers a full
                // load rather than a partial one.
                var fixtureSignalled = await WaitForFixtureSignal(instance);
                cycleResult.signalled = fixtureSignalled;
                // A missing signal is recorded, but the cycle still stops the instance and runs
                // every leak check.
                if (!fixtureSignalled)
                    report.AddFailure($"Leak.Cycle{cycle:D2}.Signal",
                        "Fixture did not signal 'SYNAPSE_LEAK_FIXTURE_DONE' within " +
                        $"{FixtureSignalTimeoutFrames} frames (~30s). Console tail:\n{ConsoleTail(instance)}");
                else
                    report.AddPass($"Leak.Cycle{cycle:D2}.Signal");

                await runtime.StopInstanceAsync(FixtureAppId);
                // Unity destroys objects deferred to the end of a frame, so counts are read only
                // after the settle step.
                await StabilizeAfterTeardown();

                // 1. Registry side: the instance's resource registry must be empty.
                var remainingResources = instance.Resources.All.Count;
                // The instance reference outlives the stop, so its resource registry can still be
                // inspected here.
                cycleResult.registryCount = remainingResources;
                cycleResult.registryEmpty = remainingResources == 0;
                if (remainingResources == 0)
                {
                    report.AddPass($"Leak.Cycle{cycle:D2}.RegistryEmpty");
                }
                else
                {
                    var remaining = string.Join(", ", instance.Resources.All.Select(resource => $"{resource.Kind}:{resource.Key}"));
                    report.AddFailure($"Leak.Cycle{cycle:D2}.RegistryEmpty",
                        $"{remainingResources} resource(s) still registered after stop: {remaining}");
                }

                // 2. Direct table checks: the runtime-owned Unity-component tables must
                //    return to their pre-run baseline.
                var snapshot = CaptureSnapshot();
                // Deltas are stored signed per cycle: positive means growth over the baseline,
                // negative means baseline objects disappeared. CheckDelta fails both.
                cycleResult.moduleComponentsDelta = snapshot.ModuleComponents - baseline.ModuleComponents;
                cycleResult.nodeProjectsDelta = snapshot.NodeProjects - baseline.NodeProjects;
                cycleResult.spoutSendersDelta = snapshot.SpoutSenders - baseline.SpoutSenders;
                cycleResult.syphonServersDelta = snapshot.SyphonServers - baseline.SyphonServers;
                cycleResult.webViewPrefabsDelta = snapshot.WebViewPrefabs - baseline.WebViewPrefabs;
                cycleResult.runtimeInstancesDelta = snapshot.RuntimeInstances - baseline.RuntimeInstances;

                CheckDelta($"Leak.Cycle{cycle:D2}.ModuleComponents", baseline.ModuleComponents, snapshot.ModuleComponents);
                CheckDelta($"Leak.Cycle{cycle:D2}.NodeProjects", baseline.NodeProjects, snapshot.NodeProjects);
                CheckDelta($"Leak.Cycle{cycle:D2}.SpoutSenders", baseline.SpoutSenders, snapshot.SpoutSenders);
                CheckDelta($"Leak.Cycle{cycle:D2}.SyphonServers", baseline.SyphonServers, snapshot.SyphonServers);
                CheckDelta($"Leak.Cycle{cycle:D2}.WebViewPrefabs", baseline.WebViewPrefabs, snapshot.WebViewPrefabs);
                CheckDelta($"Leak.Cycle{cycle:D2}.RuntimeInstances", baseline.RuntimeInstances, snapshot.RuntimeInstances);

                report.cycleResults.Add(cycleResult);
            }

            // Runs even when cycles failed, and uses the baseline taken before the first cycle.
            await RunReloadPhase(runtime, baseline);
        }

        // W16 hot-reload certification: start the fixture, snapshot, reload five times,
        // and assert every reload restores the same resource counts and output GUID
        // without duplication. After stop, everything must return to the baseline.
        async UniTask RunReloadPhase(SynapseAppRuntime runtime, LeakSnapshot baseline)
        {
            var instance = await runtime.StartInlineAsync(
                FixtureAppId,
                FixtureTitle,
                FixtureAppId,
                AppLeakFixture.Html);

            // Index 0 scans the whole console. The returned endIndex is the line holding the DONE
            // marker, and each later search starts one past it so an old DONE line is not matched
            // again.
            var startIndex = 0;
            var (signalled, endIndex, firstOutputGuid) = await WaitForFixtureSignalAfter(instance, startIndex);
            // Without a first signal there is nothing to reload: the instance is stopped and
            // settled, but no baseline checks run.
            if (!signalled)
            {
                report.AddFailure("Reload.Start.Signal", $"Fixture did not signal after start. Console tail:\n{ConsoleTail(instance)}");
                await runtime.StopInstanceAsync(FixtureAppId);
                await StabilizeAfterTeardown();
                return;
            }

            report.AddPass("Reload.Start.Signal");
            // Reload counts are compared with this post-start snapshot, not the pre-run baseline,
            // because the fixture's own resources are alive during reloads.
            var postStart = CaptureSnapshot();
            report.AddPass("Reload.Start.Snapshot", $"{postStart} output={firstOutputGuid}");
            var lastConsoleIndex = endIndex;

            const int ReloadCount = 5;
            for (var reload = 1; reload <= ReloadCount; reload++)
            {
                await runtime.ReloadInstanceAsync(FixtureAppId);

                var (didSignal, nextIndex, outputGuid) = await WaitForFixtureSignalAfter(instance, lastConsoleIndex + 1);
                if (!didSignal)
                {
                    report.AddFailure($"Reload.{reload:D2}.Signal",
                        $"Fixture did not re-signal after reload {reload}. Console tail:\n{ConsoleTail(instance)}");
                    // Reloading stops at the first missing signal; the stop and baseline checks
                    // below still run.
                    break;
                }

                report.AddPass($"Reload.{reload:D2}.Signal");
                lastConsoleIndex = nextIndex;

                var afterReload = CaptureSnapshot();
                // RuntimeInstances is not compared per reload; it is only checked against the
                // baseline after stop.
                CheckReloadEqual($"Reload.{reload:D2}.ModuleComponents", postStart.ModuleComponents, afterReload.ModuleComponents);
                CheckReloadEqual($"Reload.{reload:D2}.WebViewPrefabs", postStart.WebViewPrefabs, afterReload.WebViewPrefabs);
                CheckReloadEqual($"Reload.{reload:D2}.SpoutSenders", postStart.SpoutSenders, afterReload.SpoutSenders);
                CheckReloadEqual($"Reload.{reload:D2}.SyphonServers", postStart.SyphonServers, afterReload.SyphonServers);
                CheckReloadEqual($"Reload.{reload:D2}.NodeProjects", postStart.NodeProjects, afterReload.NodeProjects);

                // Passes only when the GUID is non-empty and identical to the one parsed after the
                // first start; a null or empty first GUID fails every reload.
                if (string.Equals(firstOutputGuid, outputGuid, StringComparison.Ordinal) && !string.IsNullOrEmpty(firstOutputGuid))
                    report.AddPass($"Reload.{reload:D2}.StableOutputGuid", firstOutputGuid);
                else
                    report.AddFailure($"Reload.{reload:D2}.StableOutputGuid",
                        $"Output GUID changed across reload: start={firstOutputGuid}, reload={outputGuid}");
            }

            // After the last reload the same baseline rules as the cycle loop apply, plus an
            // empty-registry check.
            await runtime.StopInstanceAsync(FixtureAppId);
            await StabilizeAfterTeardown();

            var stopSnapshot = CaptureSnapshot();
            CheckDelta("Reload.Stop.ModuleComponents", baseline.ModuleComponents, stopSnapshot.ModuleComponents);
            CheckDelta("Reload.Stop.WebViewPrefabs", baseline.WebViewPrefabs, stopSnapshot.WebViewPrefabs);
            CheckDelta("Reload.Stop.SpoutSenders", baseline.SpoutSenders, stopSnapshot.SpoutSenders);
            CheckDelta("Reload.Stop.SyphonServers", baseline.SyphonServers, stopSnapshot.SyphonServers);
            CheckDelta("Reload.Stop.NodeProjects", baseline.NodeProjects, stopSnapshot.NodeProjects);
            CheckDelta("Reload.Stop.RuntimeInstances", baseline.RuntimeInstances, stopSnapshot.RuntimeInstances);

            if (instance.Resources.All.Count == 0)
                report.AddPass("Reload.Stop.RegistryEmpty");
            else
            {
                var remaining = string.Join(", ", instance.Resources.All.Select(r => $"{r.Kind}:{r.Key}"));
                report.AddFailure("Reload.Stop.RegistryEmpty",
                    $"{instance.Resources.All.Count} resource(s) still registered after stop: {remaining}");
            }
        }

        /// <summary>
        /// The +#;-#;0 format shows the sign: two more components than post-start gives 'delta +2',
        /// one fewer gives 'delta -1'.
        /// </summary>
        void CheckReloadEqual(string name, int expected, int actual)
        {
            if (expected == actual)
            {
                report.AddPass(name, $"{actual} (post-start {expected})");
                return;
            }

            report.AddFailure(name, $"Reload duplicated resources: post-start {expected}, after reload {actual} " +
                $"(delta {actual - expected:+#;-#;0}).");
        }

        /// <summary>
        /// Each frame it scans from startIndex (negative treated as 0) in console order, so
        /// whichever marker appears first wins. It returns found, the index of the marker line and
        /// the GUID parsed from it. A FAILED line records Reload.Fixture.Failed and returns false;
        /// a timeout returns (false, -1, null).
        /// </summary>
        async UniTask<(bool, int, string)> WaitForFixtureSignalAfter(SynapseAppInstance instance, int startIndex)
        {
            for (var frame = 0; frame < FixtureSignalTimeoutFrames; frame++)
            {
                var entries = instance.Console;
                for (var index = Math.Max(0, startIndex); index < entries.Count; index++)
                {
                    var message = entries[index].Message;
                    if (message == null) continue;

                    if (message.Contains("SYNAPSE_LEAK_FIXTURE_DONE"))
                        return (true, index, AppLeakFixture.OutputGuidFromConsole(message));

                    if (message.Contains("SYNAPSE_LEAK_FIXTURE_FAILED"))
                    {
                        report.AddFailure("Reload.Fixture.Failed", $"Fixture reported failure: {message}");
                        return (false, index, null);
                    }
                }

                await UniTask.Yield();
            }

            return (false, -1, null);
        }

        /// <summary>
        /// Unlike WaitForFixtureSignalAfter, it rescans the whole console from the first entry
        /// every frame and returns only a bool. It reads the instance returned by the current
        /// cycle's start.
        /// </summary>
        async UniTask<bool> WaitForFixtureSignal(SynapseAppInstance instance)
        {
            for (var frame = 0; frame < FixtureSignalTimeoutFrames; frame++)
            {
                foreach (var entry in instance.Console)
                {
                    if (entry.Message == null) continue;
                    if (entry.Message.Contains("SYNAPSE_LEAK_FIXTURE_DONE")) return true;
                    if (entry.Message.Contains("SYNAPSE_LEAK_FIXTURE_FAILED"))
                    {
                        report.AddFailure("Leak.Fixture.Failed", $"Fixture reported failure: {entry.Message}");
                        return false;
                    }
                }

                await UniTask.Yield();
            }

            return false;
        }

        /// <summary>
        /// Waits TeardownSettleFrames, unloads unused assets, forces a garbage collection, then
        /// waits two more frames before the caller counts objects.
        /// </summary>
        async UniTask StabilizeAfterTeardown()
        {
            await UniTask.DelayFrame(TeardownSettleFrames);
            await Resources.UnloadUnusedAssets().ToUniTask();
            GC.Collect();
            await UniTask.DelayFrame(2);
        }

        /// <summary>
        /// Value copy of the six counts; ToString supplies the details for Leak.Baseline and
        /// Reload.Start.Snapshot.
        /// </summary>
        struct LeakSnapshot
        {
            public int ModuleComponents;
            public int NodeProjects;
            public int SpoutSenders;
            public int SyphonServers;
            public int WebViewPrefabs;
            public int RuntimeInstances;

            public override string ToString()
            {
                return $"modules={ModuleComponents};projects={NodeProjects};"
                    + $"spout={SpoutSenders};syphon={SyphonServers};"
                    + $"webviews={WebViewPrefabs};instances={RuntimeInstances}";
            }
        }

        /// <summary>
        /// Types are looked up by full name, so a build without Spout, Syphon or WebView counts 0
        /// in both baseline and later snapshots, and those checks pass. Without a runtime instance,
        /// RuntimeInstances is 0.
        /// </summary>
        static LeakSnapshot CaptureSnapshot()
        {
            return new LeakSnapshot
            {
                ModuleComponents = CountModuleComponents(),
                NodeProjects = CountNodeProjects(),
                SpoutSenders = CountByType("Klak.Spout.SpoutSender"),
                SyphonServers = CountByType("Klak.Syphon.SyphonServer"),
                WebViewPrefabs = CountByType("Vuplex.WebView.CanvasWebViewPrefab"),
                RuntimeInstances = SynapseAppRuntime.Instance?.Instances.Count ?? 0
            };
        }

        ///<summary>
        ///Total Module components attached to the EdgeManager object.
        ///</summary>
        static int CountModuleComponents()
        {
            var manager = EdgeManager.instance;
            if (manager == null) return 0;
            // Counts only components on that one GameObject, not on its children.
            return manager.gameObject.GetComponents<Module>().Length;
        }

        ///<summary>
        ///NodeProjects owned by the EdgeManager's project manager. Projects created for
        ///app fixtures must be deleted again when their instance stops.
        ///</summary>
        static int CountNodeProjects()
        {
            return EdgeManager.instance?.projectManager?.Projects.Count ?? 0;
        }

        ///<summary>
        ///Counts live instances of a type looked up by name so the harness can run with
        ///WebView or Spout missing from the build. Uses Object.FindObjectsOfTypeAll
        ///because active-scene FindObjectsByType misses disabled or hidden instances.
        ///</summary>
        static int CountByType(string fullTypeName)
        {
            var type = ResolveType(fullTypeName);
            if (type == null) return 0;

            return UnityEngine.Object.FindObjectsOfTypeAll(type).Length;
        }

        /// <summary>
        /// Type.GetType with a bare full name searches only the calling assembly and the core
        /// library, so every loaded assembly is tried in turn. The first match wins, and null means
        /// the type is absent.
        /// </summary>
        static Type ResolveType(string fullTypeName)
        {
            var type = Type.GetType(fullTypeName);
            if (type != null) return type;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(fullTypeName);
                if (type != null) return type;
            }

            return null;
        }

        void CheckDelta(string name, int baseline, int actual)
        {
            // Any nonzero delta fails; for example, baseline 3 and actual 5 give 'Leaked +2', and
            // actual 2 gives 'Leaked -1'.
            var delta = actual - baseline;
            if (delta == 0)
            {
                report.AddPass(name, $"{actual} (baseline {baseline})");
                return;
            }

            report.AddFailure(name, $"Leaked {delta:+#;-#;0}: baseline {baseline}, after stop {actual}.");
        }

        /// <summary>
        /// Returns at most the last DefaultCycles (20) console entries, one per line, for failure
        /// details; with fewer entries it returns all of them.
        /// </summary>
        static string ConsoleTail(SynapseAppInstance instance)
        {
            var entries = instance.Console;
            var start = Math.Max(0, entries.Count - DefaultCycles);
            var lines = new List<string>();
            for (var index = start; index < entries.Count; index++) lines.Add(entries[index].ToString());
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Warnings and plain logs are ignored; each captured entry keeps its stack trace for the
        /// JSON report.
        /// </summary>
        void CaptureLog(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Error && type != LogType.Assert && type != LogType.Exception) return;
            capturedErrors.Add($"{type}: {condition}\n{stackTrace}");
        }

        void WriteArtifacts()
        {
            // Same fallback as the command-line default; used when Launch was given a null or
            // empty directory.
            var outputDirectory = string.IsNullOrEmpty(OutputDirectory)
                ? Path.Combine(Application.persistentDataPath, "NodeCertification")
                : OutputDirectory;

            Directory.CreateDirectory(outputDirectory);

            // The file name is fixed, so each run overwrites the previous report in that
            // directory.
            var reportPath = Path.Combine(outputDirectory, "app-leak-report.json");
            File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));

            // Example: 150 checks with 2 failures gives '148/150 checks passed'.
            var summary = "[App Leak] "
                + (report.success ? "PASS" : "FAIL")
                + $" - {report.checks.Count - report.failureCount}/{report.checks.Count} checks passed "
                + $"across {report.cycles} cycle(s). Report: {reportPath}";

            if (report.success)
            {
                Debug.Log(summary);
            }
            else
            {
                Debug.LogError(summary);
                // Each failed check is also logged on its own line after the summary, so failures
                // appear directly in the log file.
                foreach (var failure in report.checks.Where(check => !check.passed))
                    Debug.LogError($"[App Leak] {failure.name}: {failure.details}");
            }
        }

        void FinishRun()
        {
            // Exit code is 0 on success and 1 otherwise. With ExitWhenDone false, as from a
            // programmatic Launch, the run ends without quitting the player.
            var exitCode = report.success ? 0 : 1;
            if (ExitWhenDone) Application.Quit(exitCode);
        }

        void OnDestroy()
        {
            // Lets a later Launch create a fresh runner once this one is destroyed.
            hasStarted = false;
        }

        static bool HasArgument(string argument)
        {
            return Environment.GetCommandLineArgs().Any(value => value == argument);
        }

        /// <summary>
        /// Stops one token before the end, so a switch given as the last argument has no value and
        /// falls back. Only the first occurrence is read.
        /// </summary>
        static string GetArgumentValue(string argument, string fallback)
        {
            var args = Environment.GetCommandLineArgs();
            for (var index = 0; index < args.Length - 1; index++)
            {
                if (args[index] == argument) return args[index + 1];
            }
            return fallback;
        }

        /// <summary>
        /// A missing, non-numeric, zero or negative value gives the fallback; for example,
        /// '--leak-cycles 0' runs 20 cycles.
        /// </summary>
        static int GetArgumentInt(string argument, int fallback)
        {
            var value = GetArgumentValue(argument, null);
            return !string.IsNullOrEmpty(value) && int.TryParse(value, out var parsed) && parsed > 0
                ? parsed
                : fallback;
        }
    }
}
