/*
 * Runs a save-and-reload check on a temporal warp node. It builds a throwaway project in which a
 * reaction-diffusion source and a field-noise flow feed a temporal warp, checks refresh clamping
 * and output format, serializes the project, deletes it, and loads it back from the serialized
 * data. The reloaded project is compared against a snapshot and the first save, then fed hand-made
 * ARGB32 and RFloat textures and disconnected one input at a time. Frame delays between steps give
 * the modules time to update before their outputs are read, and the finally block removes any
 * fixture projects still registered and restores the original active project.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.NodeCertification
  {
  public partial class NodeRoundTripRunner : MonoBehaviour
    {
    private async UniTask RunTemporalWarpRoundTrip()
      {
      EdgeManager edgeManager = EdgeManager.instance;
      NodeProjectManager projectManager = edgeManager.projectManager;
      NodeProjectSerializer serializer = edgeManager.NodeProjectSerializer;
      ConnectionManager connectionManager = edgeManager.connectionManager;
      // Kept so the finally block can make it active again once the fixture projects are gone.
      NodeProject originalProject = projectManager.ActiveProject;
      // These start as null so the finally block can tell which projects and textures were
      // actually created before a failure.
      NodeProject sourceProject = null;
      NodeProject loadedProject = null;
      RenderTexture colorSource = null;
      RenderTexture depthSource = null;

      try
        {
        // The UTC time suffix gives each run a distinct name, so a run at 14:05:09 creates
        // TemporalWarpRT_Source_140509.
        sourceProject = projectManager.CreateNewProject($"TemporalWarpRT_Source_{DateTime.UtcNow:HHmmss}");
        ModularSystemV2.ModuleFactory factory = ModularSystemV2.ModuleFactory.instance;
        var source = factory.CreateModule<ModularSystemV2.ReactionDiffusionModule>();
        var fieldNoise = factory.CreateModule<ModularSystemV2.FieldNoiseModule>();
        var temporalWarp = factory.CreateModule<ModularSystemV2.TemporalWarpModule>();
        RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
        RequireUnityObject(fieldNoise, "FieldNoiseModule creation returned null.");
        RequireUnityObject(temporalWarp, "TemporalWarpModule creation returned null.");

        // The nodes are only checked after three frames, giving the modules time to generate them
        // before RequireGeneratedNode runs.
        await UniTask.DelayFrame(3, PlayerLoopTiming.Update);
        RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");
        RequireGeneratedNode(fieldNoise, "FieldNoiseModule after fixture setup");
        RequireGeneratedNode(temporalWarp, "TemporalWarpModule after fixture setup");

        // Refresh must be clamped to the normalized range in both the state
        // and the wrapper.
        temporalWarp.refreshInput.Value = 99f;
        // Setting 99 on the wrapper must leave both the wrapper and currentRefresh at 1, so
        // clamping cannot happen in only one of them.
        Require(
            Mathf.Approximately(temporalWarp.currentRefresh.Value, 1f)
            && Mathf.Approximately(temporalWarp.refreshInput.Value, 1f),
            $"TemporalWarp Refresh did not clamp 99 to 1: " +
            $"state={temporalWarp.currentRefresh.Value:R}, " +
            $"wrapper={temporalWarp.refreshInput.Value:R}.");
        // The value 0.62 is the one checked again after the reload, so changing it here means
        // changing that later check too.
        temporalWarp.refreshInput.Value = 0.62f;

        ConnectPorts(connectionManager, source, "Render Texture", temporalWarp, "Source");
        ConnectPorts(connectionManager, fieldNoise, "Flow", temporalWarp, "Flow");
        // Eight frames let the new connections carry textures before the output is checked.
        await UniTask.DelayFrame(8, PlayerLoopTiming.Update);

        RenderTexture sourceOutput = source.renderTextureOutput.RenderTexture;
        RequireNotNull(sourceOutput, "ReactionDiffusion did not publish an output texture.");
        RequireNotNull(temporalWarp.OutputTexture, "TemporalWarp did not create its output texture.");
        Require(
            temporalWarp.OutputTexture.graphicsFormat == sourceOutput.graphicsFormat,
            $"TemporalWarp output was {temporalWarp.OutputTexture.graphicsFormat} instead of the " +
            $"source format {sourceOutput.graphicsFormat} (format-following contract).");
        // The counts are exact, so any extra module or connection created by the setup makes the
        // check fail.
        Require(
            sourceProject.modules.Count == 3,
            "TemporalWarp source project unexpectedly contained " +
            $"{sourceProject.modules.Count} modules.");
        Require(
            sourceProject.connections.Count == 2,
            "TemporalWarp source project unexpectedly contained " +
            $"{sourceProject.connections.Count} connections instead of 2.");

        NodeProjectInformation sourceData = serializer.SerializeProject(sourceProject);
        // The snapshot is taken before the project is deleted, so it records the state that the
        // reload must reproduce.
        ProjectSnapshot sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
        report.AddPass("TemporalWarp.SourceSerialized",
                       "3 modules and 2 connections serialized.");

        // The source project is made active while its connections are cleared, and the original is
        // made active again before the source project is deleted.
        projectManager.SetActiveProject(sourceProject);
        connectionManager.ClearAllConnections();
        projectManager.SetActiveProject(originalProject);
        Require(projectManager.DeleteProject(sourceProject),
                "TemporalWarp source project could not be deleted.");
        // Set to null after a successful delete so the finally block does not try to delete it a
        // second time.
        sourceProject = null;

        await UniTask.DelayFrame(3, PlayerLoopTiming.Update);
        // The load works only from the serialized data, because the live project no longer exists
        // at this point.
        loadedProject = await serializer.LoadProject(sourceData);
        RequireNotNull(loadedProject, "TemporalWarp project load returned null.");
        // Twelve frames let the loaded modules reconnect and render before the snapshot
        // comparison.
        await UniTask.DelayFrame(12, PlayerLoopTiming.Update);

        CompareSnapshots(sourceSnapshot,
                         ProjectSnapshot.Capture(loadedProject),
                         "TemporalWarp.AfterLoad");
        var loadedWarp = FindModule<ModularSystemV2.TemporalWarpModule>(loadedProject);
        RequireNotNull(loadedWarp, "Loaded TemporalWarp project has no TemporalWarpModule.");
        Require(
            Mathf.Approximately(loadedWarp.currentRefresh.Value, 0.62f)
            && Mathf.Approximately(loadedWarp.refreshInput.Value, 0.62f),
            "TemporalWarp refresh (state or wrapper) was not restored: " +
            $"state={loadedWarp.currentRefresh.Value:R}, wrapper={loadedWarp.refreshInput.Value:R}.");
        Require(loadedWarp.source.Value != null,
                "TemporalWarp Source connection was not restored.");
        Require(loadedWarp.flowInput.Value != null,
                "TemporalWarp Flow connection was not restored.");

        NodeProjectInformation loadedData = serializer.SerializeProject(loadedProject);
        // The second save must match the first, which catches data that was dropped or changed
        // during the load.
        CompareSerializedProjects(sourceData, loadedData,
                                  "TemporalWarp.SecondSave");
        CompareSnapshots(sourceSnapshot,
                         ProjectSnapshot.Capture(loadedProject),
                         "TemporalWarp.SecondSave");

        // Use an ARGB32 RenderTexture so the following contract can be checked
        // independently of whatever format the loaded source output used.
        colorSource = new RenderTexture(64, 36, 0, RenderTextureFormat.ARGB32);
        colorSource.Create();
        // The white fill gives the later average-color reads a bright baseline to compare against.
        Graphics.Blit(Texture2D.whiteTexture, colorSource);
        // Assigning the port value directly swaps the source without going through the connection
        // manager.
        loadedWarp.source.Value = colorSource;
        await UniTask.DelayFrame(6, PlayerLoopTiming.Update);
        RequireNotNull(loadedWarp.OutputTexture,
                       "TemporalWarp lost its output after the source swap.");
        Require(
            loadedWarp.OutputTexture.graphicsFormat == colorSource.graphicsFormat,
            $"TemporalWarp output was {loadedWarp.OutputTexture.graphicsFormat} instead of " +
            $"the ARGB32 source format {colorSource.graphicsFormat}.");

        // Exercise the real disconnection path rather than only assigning the
        // port value to null.
        DisconnectPort(connectionManager, loadedProject, loadedWarp.flowInput.Port);
        await UniTask.DelayFrame(6, PlayerLoopTiming.Update);
        Require(loadedWarp.flowInput.Value == null,
                "TemporalWarp Flow did not clear its reference on disconnect.");
        // The source is still white here, so the output should stay bright even though Flow is
        // gone, which is why the grayscale must be above 0.1.
        Color withoutFlow = ReadAverageColor(loadedWarp.OutputTexture);
        Require(withoutFlow.grayscale > 0.1f,
                $"TemporalWarp went black when only its Flow input was disconnected: {withoutFlow}.");

        // An RFloat source checks that a single-channel float format is also followed by the
        // output and created on the GPU.
        depthSource = new RenderTexture(64, 36, 0, RenderTextureFormat.RFloat);
        depthSource.Create();
        Graphics.Blit(Texture2D.whiteTexture, depthSource);
        loadedWarp.source.Value = depthSource;
        await UniTask.DelayFrame(6, PlayerLoopTiming.Update);
        RequireNotNull(loadedWarp.OutputTexture,
                       "TemporalWarp lost its output for an RFloat source.");
        Require(loadedWarp.OutputTexture.IsCreated(),
                "TemporalWarp did not create its output texture for an RFloat source.");
        Require(
            loadedWarp.OutputTexture.graphicsFormat == depthSource.graphicsFormat,
            $"TemporalWarp output was {loadedWarp.OutputTexture.graphicsFormat} instead of " +
            $"the RFloat source format {depthSource.graphicsFormat}.");
        report.AddPass("TemporalWarp.DepthSource.OutputTexture",
                       $"{loadedWarp.OutputTexture.width}x{loadedWarp.OutputTexture.height} " +
                       $"{loadedWarp.OutputTexture.graphicsFormat}");

        // Source is disconnected last, after Flow, so this step checks the other half of the
        // asymmetric disconnect behaviour.
        DisconnectPort(connectionManager, loadedProject, loadedWarp.source.Port);
        await UniTask.DelayFrame(4, PlayerLoopTiming.Update);
        Require(loadedWarp.source.Value == null,
                "TemporalWarp Source did not clear its reference on disconnect.");
        Color withoutSource = ReadAverageColor(loadedWarp.OutputTexture);
        // Once Source is removed, the output's average grayscale must fall below
        // ExpectedText3DBevel, showing that the previous frame was not kept.
        Require(withoutSource.grayscale < ExpectedText3DBevel,
                "TemporalWarp did not clear its state when the Source was disconnected: " +
                $"{withoutSource}.");
        report.AddPass(
            "TemporalWarp.RoundTrip",
            "TemporalWarp passed save, destroy, load, wrapper restore, second-save, " +
            "format-following, and asymmetric disconnect checks.");
        }
      finally
        {
        // Restore the original project for any later fixtures.
        if (loadedProject != null && projectManager.Projects.Contains(loadedProject))
          {
          // As in the main path, the project is made active so its connections can be cleared, and
          // the original is made active again before the delete.
          projectManager.SetActiveProject(loadedProject);
          connectionManager.ClearAllConnections();
          projectManager.SetActiveProject(originalProject);
          projectManager.DeleteProject(loadedProject);
          }
        // sourceProject is still set here only if a failure happened before its delete in the try
        // block.
        if (sourceProject != null && projectManager.Projects.Contains(sourceProject))
          {
          projectManager.SetActiveProject(sourceProject);
          connectionManager.ClearAllConnections();
          projectManager.SetActiveProject(originalProject);
          projectManager.DeleteProject(sourceProject);
          }
        // The original project is made active again only if it is still registered with the
        // project manager.
        if (originalProject != null && projectManager.Projects.Contains(originalProject))
          {
          projectManager.SetActiveProject(originalProject);
          }
        // Both textures are passed whether or not they were created, so they may be null if a
        // check failed earlier.
        ReleaseFixtureTexture(colorSource);
        ReleaseFixtureTexture(depthSource);
        // Two frames let the deletions and releases settle before any later fixture runs.
        await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
        }
      }
    }
  }
