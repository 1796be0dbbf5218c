/*
 * Runs an end-to-end save and load check for five event-processing modules as one async step of
 * the round-trip runner. It builds a throwaway project with trigger divide, probability, burst,
 * beat-quantize and BPM-detect modules. It pushes their input wrappers past their ranges to check
 * clamping and wires divide to probability to burst to quantize. It then serializes the project,
 * deletes it and loads the saved data back. The loaded copy is checked against a snapshot and a
 * second serialization, value by value and edge by edge, and its divide module is pulsed to check
 * the firing ratio. A finally block removes any test project still registered and reactivates the
 * project that was active on entry.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SymeVex.UIToolkit;
using SymeVex.ModularSystemV2;
using UnityEngine;
using UniRx;
using UProject = SymeVex.UIToolkit.NodeProject;

namespace SymeVex.NodeCertification {
    public partial class NodeRoundTripRunner : MonoBehaviour {
        /// <summary>
        /// Shares report, capturedErrors and the Require/CheckEqual helpers with the rest of the
        /// partial class, so its results land in the same report as the other round trips.
        /// </summary>
        private async UniTask RunEventOpsRoundTrip() {
            var manager = EdgeManager.instance;
            var projectManager = manager.projectManager;
            var serializer = manager.NodeProjectSerializer;
            var connectionManager = manager.connectionManager;
            // Kept so every exit path can switch back to it; it may be null, which the finally
            // block checks before using it.
            UProject originalProject = projectManager.ActiveProject;
            // Both stay null until created or loaded; the finally block uses null plus a Contains
            // check to decide what still needs cleanup.
            UProject sourceProject = null;
            UProject loadedProject = null;
            try {
                // The UTC time to the second keeps runs apart by name, e.g. 14:05:09 gives
                // "EventOpsRT_Source_140509".
                sourceProject = projectManager.CreateNewProject($"EventOpsRT_Source_{DateTime.UtcNow:HHmmss}");
                var factory = ModuleFactory.instance;
                var divide = factory.CreateModule<TriggerDivideModule>();
                var probability = factory.CreateModule<TriggerProbabilityModule>();
                var burst = factory.CreateModule<TriggerBurstModule>();
                var quantize = factory.CreateModule<BeatQuantizeModule>();
                var bpmDetect = factory.CreateModule<BPMDetectModule>();
                // Null checks come straight after creation, before any frame has passed.
                RequireUnityObject(divide, "TriggerDivideModule creation returned null.");
                RequireUnityObject(probability, "TriggerProbabilityModule creation returned null.");
                RequireUnityObject(burst, "TriggerBurstModule creation returned null.");
                RequireUnityObject(quantize, "BeatQuantizeModule creation returned null.");
                RequireUnityObject(bpmDetect, "BPMDetectModule creation returned null.");
                // Three Update frames pass before the generated-node checks below, which run only
                // after this wait.
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);
                RequireGeneratedNode(divide, "TriggerDivideModule after fixture setup");
                RequireGeneratedNode(probability, "TriggerProbabilityModule after fixture setup");
                RequireGeneratedNode(burst, "TriggerBurstModule after fixture setup");
                RequireGeneratedNode(quantize, "BeatQuantizeModule after fixture setup");
                RequireGeneratedNode(bpmDetect, "BPMDetectModule after fixture setup");
                // Each clamp probe writes the wrapper and then reads both the module state and the
                // wrapper, so it also proves the clamped value is written back into the wrapper.
                divide.divideInput.Value = 0;
                Require(
                    divide.currentDivide.Value == 1 && divide.divideInput.Value == 1,
                    "TriggerDivide Divide did not clamp 0 to 1: " +
                        $"state={divide.currentDivide.Value}, wrapper={divide.divideInput.Value}.");
                // The upper bound is WideExtrudeSourceHeight; the failure text assumes 16, so 17
                // must come back as 16.
                divide.divideInput.Value = WideExtrudeSourceHeight + 1;
                Require(
                    divide.currentDivide.Value == WideExtrudeSourceHeight &&
                        divide.divideInput.Value == WideExtrudeSourceHeight,
                    "TriggerDivide Divide did not clamp 17 to 16: " +
                        $"state={divide.currentDivide.Value}, wrapper={divide.divideInput.Value}.");
                // This is the value kept for saving and checked after load; with the 16 the
                // messages assume, it is 7.
                divide.divideInput.Value = WideExtrudeSourceHeight - 9;
                probability.probabilityInput.Value = -1f;
                Require(
                    Mathf.Approximately(probability.currentProbability.Value, 0f) &&
                        Mathf.Approximately(probability.probabilityInput.Value, 0f),
                    "TriggerProbability Prob did not clamp -1 to 0: " +
                        $"state={probability.currentProbability.Value:R}, " +
                        $"wrapper={probability.probabilityInput.Value:R}.");
                probability.probabilityInput.Value = 2f;
                Require(
                    Mathf.Approximately(probability.currentProbability.Value, 1f) &&
                        Mathf.Approximately(probability.probabilityInput.Value, 1f),
                    "TriggerProbability Prob did not clamp 2 to 1: " +
                        $"state={probability.currentProbability.Value:R}, " +
                        $"wrapper={probability.probabilityInput.Value:R}.");
                // The probability of 0.25 and seed 4242 set here are the values later expected in
                // the saved JSON and in the loaded module.
                probability.probabilityInput.Value = 0.25f;
                probability.seedInput.Value = 4242;
                burst.countInput.Value = 0;
                Require(
                    burst.currentCount.Value == 1 && burst.countInput.Value == 1,
                    "TriggerBurst Count did not clamp 0 to 1: " +
                        $"state={burst.currentCount.Value}, wrapper={burst.countInput.Value}.");
                // Burst count shares the divide module's upper bound, so 99 must clamp to
                // WideExtrudeSourceHeight.
                burst.countInput.Value = 99;
                Require(
                    burst.currentCount.Value == WideExtrudeSourceHeight &&
                        burst.countInput.Value == WideExtrudeSourceHeight,
                    "TriggerBurst Count did not clamp 99 to 16: " +
                        $"state={burst.currentCount.Value}, wrapper={burst.countInput.Value}.");
                burst.countInput.Value = 12;
                // Together with the next probe, this pins the interval range to 0.01 through 2.
                burst.intervalInput.Value = 0.001f;
                Require(
                    Mathf.Approximately(burst.currentInterval.Value, 0.01f) &&
                        Mathf.Approximately(burst.intervalInput.Value, 0.01f),
                    "TriggerBurst Interval did not clamp 0.001 to 0.01: " +
                        $"state={burst.currentInterval.Value:R}, wrapper={burst.intervalInput.Value:R}.");
                burst.intervalInput.Value = 9f;
                Require(
                    Mathf.Approximately(burst.currentInterval.Value, 2f) &&
                        Mathf.Approximately(burst.intervalInput.Value, 2f),
                    "TriggerBurst Interval did not clamp 9 to 2: " +
                        $"state={burst.currentInterval.Value:R}, wrapper={burst.intervalInput.Value:R}.");
                // 1.75 lies inside that range, so it is kept unchanged and checked after load.
                burst.intervalInput.Value = 1.75f;
                quantize.resolution.Value = BeatQuantizeModule.QuantizeResolution.QuarterBeat;
                // The error count is sampled before the device change so only errors logged during
                // the fallback are counted.
                int errorsBeforeDeviceFallback = capturedErrors.Count;
                // The id names no real device; the check only requires that no new errors appear
                // within three frames, and the id itself must survive save and load.
                bpmDetect.currentDeviceID.Value = "RoundTrip Missing Audio Device";
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);
                Require(
                    capturedErrors.Count == errorsBeforeDeviceFallback,
                    "BPMDetect logged errors while falling back from a missing audio device.");
                // BPMDetect stays unconnected, which is why five modules give three connections.
                ConnectPorts(connectionManager, divide, "Out", probability, "In");
                ConnectPorts(connectionManager, probability, "Out", burst, "In");
                ConnectPorts(connectionManager, burst, "Out", quantize, "In");
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);
                Require(
                    sourceProject.modules.Count == 5,
                    $"Event ops source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(
                    sourceProject.connections.Count == 3,
                    "Event ops source project unexpectedly contained " +
                        $"{sourceProject.connections.Count} connections instead of 3.");
                // The guid is read before serializing so the probability module's entry can be
                // found among the per-module JSON strings.
                string probabilityGuid = probability.GetModuleData().guidStr;
                // The serialized data and the snapshot taken next are the reference for every
                // later comparison.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("EventOps.SourceSerialized", "5 modules and 3 connections serialized.");
                var snapshots = ParseModuleJsonByGuid(sourceData.ModuleDataJsonList);
                Require(
                    snapshots.TryGetValue(probabilityGuid, out JObject probabilityJson),
                    $"TriggerProbability module JSON was not found by guid {probabilityGuid}.");
                // The field named by ExpectedTextLogSeed is read as an int and must hold the seed
                // 4242 set above.
                CheckEqual(
                    "EventOps.TriggerProbability.Serialized.Seed",
                    4242,
                    probabilityJson.Value<int>(ExpectedTextLogSeed));

                // Connections are cleared while the source project is active, and the original is
                // reactivated before deletion, so the project being deleted is not the active one.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject), "Event ops source project could not be deleted.");
                // Nulled so the finally block does not try to delete it again.
                sourceProject = null;
                await UniTask.DelayFrame(3, PlayerLoopTiming.Update);

                // Loading works only from the in-memory sourceData, since the source project is
                // already gone.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Event ops project load returned null.");
                // Ten frames pass before the snapshot, more than the three used elsewhere.
                await UniTask.DelayFrame(10, PlayerLoopTiming.Update);
                CompareSnapshots(
                    sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "EventOps.AfterLoad");

                var loadedDivide = FindModule<TriggerDivideModule>(loadedProject);
                var loadedProbability = FindModule<TriggerProbabilityModule>(loadedProject);
                var loadedBurst = FindModule<TriggerBurstModule>(loadedProject);
                var loadedQuantize = FindModule<BeatQuantizeModule>(loadedProject);
                var loadedBpmDetect = FindModule<BPMDetectModule>(loadedProject);
                RequireNotNull(loadedDivide, "Loaded event ops project has no TriggerDivideModule.");
                RequireNotNull(loadedProbability, "Loaded event ops project has no TriggerProbabilityModule.");
                RequireNotNull(loadedBurst, "Loaded event ops project has no TriggerBurstModule.");
                RequireNotNull(loadedQuantize, "Loaded event ops project has no BeatQuantizeModule.");
                RequireNotNull(loadedBpmDetect, "Loaded event ops project has no BPMDetectModule.");
                // Each restored value is checked in both the module state and its wrapper,
                // matching the values kept after the clamp probes.
                Require(
                    loadedDivide.currentDivide.Value == WideExtrudeSourceHeight - 9 &&
                        loadedDivide.divideInput.Value == WideExtrudeSourceHeight - 9,
                    "TriggerDivide divide (state or wrapper) was not restored: " +
                        $"state={loadedDivide.currentDivide.Value}, wrapper={loadedDivide.divideInput.Value}.");
                Require(
                    Mathf.Approximately(loadedProbability.currentProbability.Value, 0.25f) &&
                        Mathf.Approximately(loadedProbability.probabilityInput.Value, 0.25f),
                    "TriggerProbability probability (state or wrapper) was not restored: " +
                        $"state={loadedProbability.currentProbability.Value:R}, " +
                        $"wrapper={loadedProbability.probabilityInput.Value:R}.");
                Require(
                    loadedProbability.currentSeed.Value == 4242 && loadedProbability.seedInput.Value == 4242,
                    "TriggerProbability seed (state or wrapper) was not restored: " +
                        $"state={loadedProbability.currentSeed.Value}, wrapper={loadedProbability.seedInput.Value}.");
                Require(
                    loadedBurst.currentCount.Value == 12 && loadedBurst.countInput.Value == 12,
                    "TriggerBurst count (state or wrapper) was not restored: " +
                        $"state={loadedBurst.currentCount.Value}, wrapper={loadedBurst.countInput.Value}.");
                Require(
                    Mathf.Approximately(loadedBurst.currentInterval.Value, 1.75f) &&
                        Mathf.Approximately(loadedBurst.intervalInput.Value, 1.75f),
                    "TriggerBurst interval (state or wrapper) was not restored: " +
                        $"state={loadedBurst.currentInterval.Value:R}, wrapper={loadedBurst.intervalInput.Value:R}.");
                CheckEqual(
                    "EventOps.BeatQuantize.Resolution",
                    BeatQuantizeModule.QuantizeResolution.QuarterBeat,
                    loadedQuantize.resolution.Value);
                // The missing-device id is expected to come back verbatim, not replaced by
                // whatever device the module fell back to.
                CheckEqual(
                    "EventOps.BPMDetect.DeviceID",
                    "RoundTrip Missing Audio Device",
                    loadedBpmDetect.currentDeviceID.Value);
                // HasEdge looks up each edge by module and port name in the loaded project.
                Require(
                    HasEdge(loadedProject, loadedDivide, "Out", loadedProbability, "In"),
                    "TriggerDivide to TriggerProbability connection was not restored.");
                Require(
                    HasEdge(loadedProject, loadedProbability, "Out", loadedBurst, "In"),
                    "TriggerProbability to TriggerBurst connection was not restored.");
                Require(
                    HasEdge(loadedProject, loadedBurst, "Out", loadedQuantize, "In"),
                    "TriggerBurst to BeatQuantize connection was not restored.");
                // Serializing the loaded project again and comparing it to the first save checks
                // that a load then save reproduces the same data.
                var secondSaveData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, secondSaveData, "EventOps.SecondSave");
                CompareSnapshots(
                    sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject),
                    "EventOps.SecondSave");

                // Counts output pulses; AddTo ties the subscription to the loaded module, so UniRx
                // disposes it when that component is destroyed.
                int divideFires = 0;
                loadedDivide.outTrigger.Port.OnValueChanged
                    .Subscribe(value => {
                        // Only Unit values count as fires; any other value on the port is ignored.
                        if (value is Unit) divideFires++;
                    })
                    .AddTo(loadedDivide);
                // With the 16 the messages assume, this sends 14 pulses.
                const int pulseCount = WideExtrudeSourceHeight - 2;
                for (int pulse = 0; pulse < pulseCount; pulse++) {
                    // The pulses are fired back to back in one frame, and the count is read after
                    // two more frames.
                    loadedDivide.inTrigger.Fire();
                }
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
                // Integer division gives the expected count: 14 / 7 = 2 with a height of 16; any
                // remainder pulses produce no fire.
                int expectedFires = pulseCount / (WideExtrudeSourceHeight - 9);
                Require(
                    divideFires == expectedFires,
                    $"TriggerDivide fired {divideFires} time(s) for {pulseCount} inputs " +
                        $"at a divide of {WideExtrudeSourceHeight - 9} (expected {expectedFires}).");
                report.AddPass(
                    "EventOps.TriggerDivide.Ratio",
                    $"{divideFires} fire(s) for {pulseCount} inputs");
                report.AddPass(
                    "EventOps.RoundTrip",
                    "TriggerDivide, TriggerProbability, TriggerBurst, BeatQuantize, and BPMDetect " +
                        "passed save, destroy, load, wrapper restore, second-save, and clamp checks.");
            } finally {
                // Cleanup repeats the deletion order used above: activate the project, clear its
                // connections, reactivate the original, then delete it.
                if (loadedProject != null &&
                    projectManager.Projects.Contains(loadedProject)) {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                // Reached with a non-null source only when the run stopped before the source was
                // deleted in the try block.
                if (sourceProject != null &&
                    projectManager.Projects.Contains(sourceProject)) {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // The original may be null or no longer registered, so it is reactivated only if
                // it is still in the project list.
                if (originalProject != null &&
                    projectManager.Projects.Contains(originalProject)) {
                    projectManager.SetActiveProject(originalProject);
                }
                // Two frames pass so the deletions and the reactivation settle before the next
                // round trip starts.
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
            }
        }
    }
}
