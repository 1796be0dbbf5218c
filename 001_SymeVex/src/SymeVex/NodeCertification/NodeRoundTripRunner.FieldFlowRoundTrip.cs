/*
 * Builds a throwaway project from eight modules, a ReactionDiffusionModule plus seven field and
 * spectrum modules, and checks that they survive a save, destroy and load cycle. First it drives
 * each module's parameters to test clamping, state-to-wrapper propagation and that parameter
 * changes keep the same output texture, then wires six connections. Next it serializes the
 * project, deletes it, loads it back from the same data, and compares snapshots, restored values,
 * connections, output textures and a second serialization with the first. The finally block
 * deletes any project that still exists, makes the original project active again and releases the
 * probe texture.
 */
#nullable disable
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using Cysharp.Threading.Tasks;
using UniRx;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// All three project and texture locals start null so the finally block can tell which ones
        /// were actually created before it tries to clean them up.
        /// </summary>
        private async UniTask RunFieldFlowRoundTrip()
        {
            var edgeManager = EdgeManager.instance;
            var projectManager = edgeManager.projectManager;
            var serializer = edgeManager.NodeProjectSerializer;
            var connectionManager = edgeManager.connectionManager;
            // The active project is read before CreateNewProject so the cleanup paths can switch
            // back to it afterwards.
            var originalProject = projectManager.ActiveProject;
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            RenderTexture smearProbeTexture = null;
            try
            {
                // The name ends with the UTC time as HHmmss, so a run at 14:03:07 produces
                // FieldWave4RT_Source_140307, and runs started in different seconds get different
                // names.
                sourceProject = projectManager.CreateNewProject($"FieldWave4RT_Source_{DateTime.UtcNow:HHmmss}");
                var factory = ModuleFactory.instance;
                var source = factory.CreateModule<ReactionDiffusionModule>();
                var fieldGradient = factory.CreateModule<FieldGradientModule>();
                var directionalSmear = factory.CreateModule<DirectionalSmearModule>();
                var attractor = factory.CreateModule<AttractorFieldModule>();
                var fieldAdvect = factory.CreateModule<FieldAdvectModule>();
                var fieldMirror = factory.CreateModule<FieldMirrorModule>();
                var fieldQuantize = factory.CreateModule<FieldQuantizeModule>();
                var spectrumField = factory.CreateModule<SpectrumFieldModule>();
                // Each null check names its own module, so a failed creation is reported before
                // the frame wait and before any later step uses the module.
                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(fieldGradient, "FieldGradientModule creation returned null.");
                RequireUnityObject(directionalSmear, "DirectionalSmearModule creation returned null.");
                RequireUnityObject(attractor, "AttractorFieldModule creation returned null.");
                RequireUnityObject(fieldAdvect, "FieldAdvectModule creation returned null.");
                RequireUnityObject(fieldMirror, "FieldMirrorModule creation returned null.");
                RequireUnityObject(fieldQuantize, "FieldQuantizeModule creation returned null.");
                RequireUnityObject(spectrumField, "SpectrumFieldModule creation returned null.");
                // Three frames pass before RequireGeneratedNode, so each module has had frames to
                // finish setup before its node is checked.
                await UniTask.DelayFrame(3);

                RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");
                RequireGeneratedNode(fieldGradient, "FieldGradientModule after fixture setup");
                RequireGeneratedNode(directionalSmear, "DirectionalSmearModule after fixture setup");
                RequireGeneratedNode(attractor, "AttractorFieldModule after fixture setup");
                RequireGeneratedNode(fieldAdvect, "FieldAdvectModule after fixture setup");
                RequireGeneratedNode(fieldMirror, "FieldMirrorModule after fixture setup");
                RequireGeneratedNode(fieldQuantize, "FieldQuantizeModule after fixture setup");
                RequireGeneratedNode(spectrumField, "SpectrumFieldModule after fixture setup");

                // Clamp contracts: the non-negative modules reject negatives at the slider surface,
                // the gradient is deliberately signed.
                fieldGradient.strengthInput.Value = 5f;
                // Only the wrapper is written, but both the module state and the wrapper are read
                // back, so the 5 to 1 clamp must reach both sides.
                Require(Mathf.Approximately(fieldGradient.currentStrength.Value, 1f)
                        && Mathf.Approximately(fieldGradient.strengthInput.Value, 1f),
                    $"FieldGradient Strength did not clamp 5 to 1: " +
                    $"state={fieldGradient.currentStrength.Value:R}, " +
                    $"wrapper={fieldGradient.strengthInput.Value:R}.");
                fieldGradient.strengthInput.Value = -5f;
                // Because -5 clamps to -1 and not to 0, this check proves the Strength range is
                // signed, [-1, 1].
                Require(Mathf.Approximately(fieldGradient.currentStrength.Value, -1f)
                        && Mathf.Approximately(fieldGradient.strengthInput.Value, -1f),
                    $"FieldGradient Strength did not clamp -5 to -1: " +
                    $"state={fieldGradient.currentStrength.Value:R}, " +
                    $"wrapper={fieldGradient.strengthInput.Value:R}.");
                // These are the final values for the gradient: -0.45 and tangent true are what the
                // serialized JSON and the loaded module are expected to hold later.
                fieldGradient.strengthInput.Value = -0.45f;
                fieldGradient.currentTangent.Value = true;

                // Length is clamped at 1 from above, then set to 0.62; it is never changed again,
                // so 0.62 is the value checked after load.
                directionalSmear.lengthInput.Value = 9f;
                Require(Mathf.Approximately(directionalSmear.currentLength.Value, 1f)
                        && Mathf.Approximately(directionalSmear.lengthInput.Value, 1f),
                    $"DirectionalSmear Length did not clamp 9 to 1: " +
                    $"state={directionalSmear.currentLength.Value:R}, " +
                    $"wrapper={directionalSmear.lengthInput.Value:R}.");
                directionalSmear.lengthInput.Value = 0.62f;

                // No clamp is tested on the attractor; these four values are the ones expected
                // after load, although Y is changed to 0.9 and Strength to 0.8 further down before
                // both are set back.
                attractor.xInput.Value = 0.35f;
                attractor.yInput.Value = 0.65f;
                attractor.strengthInput.Value = -0.4f;
                attractor.radiusInput.Value = 0.55f;

                // Momentum clamps 5 to 1, then takes 0.85, which stays untouched until save.
                fieldAdvect.momentumInput.Value = 5f;
                Require(Mathf.Approximately(fieldAdvect.currentMomentum.Value, 1f)
                        && Mathf.Approximately(fieldAdvect.momentumInput.Value, 1f),
                    $"FieldAdvect Momentum did not clamp 5 to 1: " +
                    $"state={fieldAdvect.currentMomentum.Value:R}, " +
                    $"wrapper={fieldAdvect.momentumInput.Value:R}.");
                fieldAdvect.momentumInput.Value = 0.85f;
                // Rate has a wider range than the other parameters: 99 clamps to 2, not 1, so the
                // later value 1.4 is legal.
                fieldAdvect.rateInput.Value = 99f;
                Require(Mathf.Approximately(fieldAdvect.currentRate.Value, 2f)
                        && Mathf.Approximately(fieldAdvect.rateInput.Value, 2f),
                    $"FieldAdvect Rate did not clamp 99 to 2: " +
                    $"state={fieldAdvect.currentRate.Value:R}, wrapper={fieldAdvect.rateInput.Value:R}.");
                fieldAdvect.rateInput.Value = 1.4f;

                // Segments are written on the state itself, not through a wrapper, so this checks
                // that the state clamps on its own (99 to 8); 5 is the value expected after load.
                fieldMirror.currentSegments.Value = 99;
                Require(fieldMirror.currentSegments.Value == 8,
                    $"FieldMirror Segments did not self-clamp 99 to 8: {fieldMirror.currentSegments.Value}.");
                fieldMirror.currentSegments.Value = 5;
                // Angle is first moved to 0.3 so that reading back 0 after the -1 write shows a
                // clamp to the lower bound and not an unchanged value.
                fieldMirror.angleInput.Value = 0.3f;
                fieldMirror.angleInput.Value = -1f;
                Require(Mathf.Approximately(fieldMirror.currentAngle.Value, 0f)
                        && Mathf.Approximately(fieldMirror.angleInput.Value, 0f),
                    $"FieldMirror Angle did not clamp -1 to 0: " +
                    $"state={fieldMirror.currentAngle.Value:R}, wrapper={fieldMirror.angleInput.Value:R}.");
                fieldMirror.angleInput.Value = 0.3f;

                // Angle Steps is another state-only field that clamps its own upper end, 99 to 16;
                // 6 is the saved value.
                fieldQuantize.currentAngleSteps.Value = 99;
                Require(fieldQuantize.currentAngleSteps.Value == 16,
                    "FieldQuantize Angle Steps did not self-clamp 99 to 16: " +
                    $"{fieldQuantize.currentAngleSteps.Value}.");
                fieldQuantize.currentAngleSteps.Value = 6;
                // Mag Steps clamps its lower end, -3 to 0, then takes 4, which is never changed
                // again before save.
                fieldQuantize.currentMagSteps.Value = -3;
                Require(fieldQuantize.currentMagSteps.Value == 0,
                    "FieldQuantize Mag Steps did not self-clamp -3 to 0: " +
                    $"{fieldQuantize.currentMagSteps.Value}.");
                fieldQuantize.currentMagSteps.Value = 4;

                // UI-only value 9 must land at the module's legal range max (2).
                spectrumField.gainInput.Value = 9f;
                // Gain is never set again, so the clamped 2 is also the value saved and checked
                // after load.
                Require(Mathf.Approximately(spectrumField.currentGain.Value, 2f)
                        && Mathf.Approximately(spectrumField.gainInput.Value, 2f),
                    $"SpectrumField Gain did not clamp 9 to 2: " +
                    $"state={spectrumField.currentGain.Value:R}, wrapper={spectrumField.gainInput.Value:R}.");

                // The serialized JSON check later expects this enum value to be written as the
                // integer 2 under the key mode.
                spectrumField.currentMode.Value = SpectrumFieldModule.FieldMode.Horizontal;
                // A saved device ID that resolves to nothing must fall back WITHOUT logging or erroring.
                int errorsBeforeDeviceFallback = capturedErrors.Count;
                spectrumField.currentDeviceID.Value = "RoundTrip Missing Audio Device";
                // Three frames let the module act on the unresolved device ID before the error
                // count is compared.
                await UniTask.DelayFrame(3);
                Require(capturedErrors.Count == errorsBeforeDeviceFallback,
                    "SpectrumField logged errors while falling back from a missing audio device.");

                // The graph has two branches: the reaction-diffusion output feeds both
                // FieldGradient and DirectionalSmear, and the gradient's Flow also feeds the
                // smear. The attractor chain runs Attractor to Advect to Mirror to Quantize.
                // SpectrumField stays unconnected, which makes six connections in total, the count
                // asserted before save.
                ConnectPorts(connectionManager, source, "Render Texture",
                    fieldGradient, "In");
                ConnectPorts(connectionManager, source, "Render Texture",
                    directionalSmear, "Source");
                ConnectPorts(connectionManager, fieldGradient, "Flow",
                    directionalSmear, "Flow");
                ConnectPorts(connectionManager, attractor, "Flow",
                    fieldAdvect, "Flow");
                ConnectPorts(connectionManager, fieldAdvect, "Out",
                    fieldMirror, "Flow");
                ConnectPorts(connectionManager, fieldMirror, "Out",
                    fieldQuantize, "Flow");
                // Eight frames give the newly connected chain time to publish outputs before the
                // textures are inspected.
                await UniTask.DelayFrame(8);

                // Six modules are checked here; DirectionalSmear is left out and checked below by
                // comparing its format with the source texture.
                VerifyFieldOutputTexture("FieldWave4.BeforeSave.FieldGradient", fieldGradient.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.BeforeSave.AttractorField", attractor.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.BeforeSave.FieldAdvect", fieldAdvect.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.BeforeSave.FieldMirror", fieldMirror.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.BeforeSave.FieldQuantize", fieldQuantize.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.BeforeSave.SpectrumField", spectrumField.OutputTexture);

                // The source texture is read from the reaction-diffusion port, the same output
                // that was connected into the smear's Source.
                var sourceTexture = source.renderTextureOutput.RenderTexture;
                RequireNotNull(sourceTexture, "ReactionDiffusion did not publish an output texture.");
                var smearTextureBefore = directionalSmear.OutputTexture;
                RequireNotNull(smearTextureBefore, "DirectionalSmear did not create its output texture.");
                Require(smearTextureBefore.IsCreated(), "DirectionalSmear output texture was not created.");
                // DirectionalSmear is input-preserving: its output must follow the source format.
                Require(smearTextureBefore.format == sourceTexture.format,
                    $"DirectionalSmear output was {smearTextureBefore.format} instead of the source format " +
                    $"{sourceTexture.format} (input-preserving contract).");

                // Remember each field module's output texture: the parameter changes below must
                // not reallocate it.
                var gradientTextureBefore = fieldGradient.OutputTexture;
                var attractorTextureBefore = attractor.OutputTexture;
                var advectTextureBefore = fieldAdvect.OutputTexture;
                var mirrorTextureBefore = fieldMirror.OutputTexture;
                var quantizeTextureBefore = fieldQuantize.OutputTexture;

                // One parameter per module moves to a new value inside its range; the checks after
                // the wait compare texture references, so any reallocation shows up as a different
                // object.
                fieldGradient.strengthInput.Value = 0.9f;
                attractor.strengthInput.Value = 0.8f;
                fieldAdvect.rateInput.Value = 0.2f;
                fieldMirror.angleInput.Value = 0.75f;
                fieldQuantize.currentAngleSteps.Value = 12;
                await UniTask.DelayFrame(3);
                Require(fieldGradient.OutputTexture == gradientTextureBefore,
                    "FieldGradient reallocated its output texture when Strength changed.");
                Require(attractor.OutputTexture == attractorTextureBefore,
                    "AttractorField reallocated its output texture when Strength changed.");
                Require(fieldAdvect.OutputTexture == advectTextureBefore,
                    "FieldAdvect reallocated its output texture when Rate changed.");
                Require(fieldMirror.OutputTexture == mirrorTextureBefore,
                    "FieldMirror reallocated its output texture when Angle changed.");
                Require(fieldQuantize.OutputTexture == quantizeTextureBefore,
                    "FieldQuantize reallocated its output texture when Angle Steps changed.");

                // Firing Reset must not publish a new texture.
                fieldAdvect.reset.Fire();
                await UniTask.DelayFrame(3);
                Require(fieldAdvect.OutputTexture == advectTextureBefore,
                    "FieldAdvect reallocated its output texture after Reset was fired.");

                // State-driven changes must reach the wrappers.
                attractor.currentCenterY.Value = 0.9f;
                Require(Mathf.Approximately(attractor.yInput.Value, 0.9f),
                    $"AttractorField Y state change did not propagate to its wrapper: " +
                    $"{attractor.yInput.Value:R}.");
                fieldAdvect.currentRate.Value = 0.5f;
                Require(Mathf.Approximately(fieldAdvect.rateInput.Value, 0.5f),
                    $"FieldAdvect Rate state change did not propagate to its wrapper: " +
                    $"{fieldAdvect.rateInput.Value:R}.");
                fieldMirror.currentAngle.Value = 0.6f;
                Require(Mathf.Approximately(fieldMirror.angleInput.Value, 0.6f),
                    $"FieldMirror Angle state change did not propagate to its wrapper: " +
                    $"{fieldMirror.angleInput.Value:R}.");

                // Every value changed since the first setup is set back: Y 0.9, Rate 0.5, Angle
                // 0.6 and Angle Steps 12 would otherwise be saved and fail the load checks, which
                // expect 0.65, 1.4, 0.3 and 6.
                fieldGradient.strengthInput.Value = -0.45f;
                attractor.strengthInput.Value = -0.4f;
                attractor.yInput.Value = 0.65f;
                fieldAdvect.rateInput.Value = 1.4f;
                fieldMirror.angleInput.Value = 0.3f;
                fieldQuantize.currentAngleSteps.Value = 6;
                await UniTask.DelayFrame(2);

                // Eight modules means the factory placed every created module in sourceProject;
                // six connections matches the six ConnectPorts calls.
                Require(sourceProject.modules.Count == 8,
                    $"Field wave4 source project unexpectedly contained {sourceProject.modules.Count} modules.");
                Require(sourceProject.connections.Count == 6,
                    $"Field wave4 source project unexpectedly contained {sourceProject.connections.Count} connections instead of 6.");

                // The guids are read before serialization because the saved module JSON is looked
                // up by guid, not by type.
                string gradientGuid = fieldGradient.GetModuleData().guidStr;
                string spectrumGuid = spectrumField.GetModuleData().guidStr;
                // The serialized data and the snapshot are both captured while the project still
                // exists; they are the only reference left once it is deleted below.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                report.AddPass("FieldWave4.SourceSerialized", "8 modules and 6 connections serialized.");

                var savedModules = ParseModuleJsonByGuid(sourceData.ModuleDataJsonList);
                Require(savedModules.TryGetValue(gradientGuid, out var gradientJson),
                    $"FieldGradient module JSON was not found by guid {gradientGuid}.");
                // These keys check the raw saved JSON directly, before any load code runs, so a
                // missing or wrong field fails here and not only after restore.
                CheckFloat("FieldWave4.FieldGradient.Serialized.Strength", -0.45f, gradientJson.Value<float>("strength"));
                CheckEqual("FieldWave4.FieldGradient.Serialized.Tangent", true, gradientJson.Value<bool>("tangent"));
                Require(savedModules.TryGetValue(spectrumGuid, out var spectrumJson),
                    $"SpectrumField module JSON was not found by guid {spectrumGuid}.");
                CheckEqual("FieldWave4.SpectrumField.Serialized.Mode", 2,
                    spectrumJson.Value<int>("mode"));
                // The device ID that resolves to no device is still saved as written, not replaced
                // by the fallback.
                CheckEqual("FieldWave4.SpectrumField.Serialized.DeviceID", "RoundTrip Missing Audio Device",
                    spectrumJson.Value<string>("deviceID"));

                // Connections are cleared while sourceProject is active, then the original project
                // is made active again before the delete; the finally block repeats the same
                // switch, clear, switch back, delete order.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "Field wave4 source project could not be deleted.");
                // Clearing the local after a successful delete keeps the finally block from trying
                // to delete the same project a second time.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // The project is rebuilt from the same data object captured before deletion, and
                // twelve frames pass before it is compared, more than any other wait in the
                // method.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "Field wave4 project load returned null.");
                await UniTask.DelayFrame(12);
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject),
                    "FieldWave4.AfterLoad");

                // Each type appears only once in the project, so looking up modules by type is
                // unambiguous; the reaction-diffusion source is not looked up because none of its
                // values are checked.
                var loadedGradient = FindModule<FieldGradientModule>(loadedProject);
                var loadedSmear = FindModule<DirectionalSmearModule>(loadedProject);
                var loadedAttractor = FindModule<AttractorFieldModule>(loadedProject);
                var loadedAdvect = FindModule<FieldAdvectModule>(loadedProject);
                var loadedMirror = FindModule<FieldMirrorModule>(loadedProject);
                var loadedQuantize = FindModule<FieldQuantizeModule>(loadedProject);
                var loadedSpectrum = FindModule<SpectrumFieldModule>(loadedProject);
                RequireNotNull(loadedGradient, "Loaded field wave4 project has no FieldGradientModule.");
                RequireNotNull(loadedSmear, "Loaded field wave4 project has no DirectionalSmearModule.");
                RequireNotNull(loadedAttractor, "Loaded field wave4 project has no AttractorFieldModule.");
                RequireNotNull(loadedAdvect, "Loaded field wave4 project has no FieldAdvectModule.");
                RequireNotNull(loadedMirror, "Loaded field wave4 project has no FieldMirrorModule.");
                RequireNotNull(loadedQuantize, "Loaded field wave4 project has no FieldQuantizeModule.");
                RequireNotNull(loadedSpectrum, "Loaded field wave4 project has no SpectrumFieldModule.");

                // Every restore check reads both the state and the wrapper, because load could
                // fill one side without the other.
                Require(Mathf.Approximately(loadedGradient.currentStrength.Value, -0.45f)
                        && Mathf.Approximately(loadedGradient.strengthInput.Value, -0.45f),
                    $"FieldGradient strength (state or wrapper) was not restored: " +
                    $"state={loadedGradient.currentStrength.Value:R}, " +
                    $"wrapper={loadedGradient.strengthInput.Value:R}.");
                // Tangent has no wrapper to compare, so only the state is checked.
                Require(loadedGradient.currentTangent.Value,
                    "FieldGradient tangent (UI-only bool) was not restored.");
                Require(Mathf.Approximately(loadedSmear.currentLength.Value, 0.62f)
                        && Mathf.Approximately(loadedSmear.lengthInput.Value, 0.62f),
                    $"DirectionalSmear length (state or wrapper) was not restored: " +
                    $"state={loadedSmear.currentLength.Value:R}, wrapper={loadedSmear.lengthInput.Value:R}.");

                // Y is expected at 0.65, the value set back before save, not the 0.9 used in the
                // propagation check.
                Require(Mathf.Approximately(loadedAttractor.currentCenterX.Value, 0.35f)
                        && Mathf.Approximately(loadedAttractor.xInput.Value, 0.35f)
                        && Mathf.Approximately(loadedAttractor.currentCenterY.Value, 0.65f)
                        && Mathf.Approximately(loadedAttractor.yInput.Value, 0.65f),
                    $"AttractorField center (state or wrapper) was not restored: " +
                    $"({loadedAttractor.currentCenterX.Value:R}, {loadedAttractor.currentCenterY.Value:R}) / " +
                    $"({loadedAttractor.xInput.Value:R}, {loadedAttractor.yInput.Value:R}).");
                Require(Mathf.Approximately(loadedAttractor.currentStrength.Value, -0.4f)
                        && Mathf.Approximately(loadedAttractor.strengthInput.Value, -0.4f),
                    $"AttractorField strength (state or wrapper) was not restored: " +
                    $"state={loadedAttractor.currentStrength.Value:R}, " +
                    $"wrapper={loadedAttractor.strengthInput.Value:R}.");
                Require(Mathf.Approximately(loadedAttractor.currentRadius.Value, 0.55f)
                        && Mathf.Approximately(loadedAttractor.radiusInput.Value, 0.55f),
                    $"AttractorField radius (state or wrapper) was not restored: " +
                    $"state={loadedAttractor.currentRadius.Value:R}, " +
                    $"wrapper={loadedAttractor.radiusInput.Value:R}.");
                Require(Mathf.Approximately(loadedAdvect.currentMomentum.Value, 0.85f)
                        && Mathf.Approximately(loadedAdvect.momentumInput.Value, 0.85f),
                    $"FieldAdvect momentum (state or wrapper) was not restored: " +
                    $"state={loadedAdvect.currentMomentum.Value:R}, " +
                    $"wrapper={loadedAdvect.momentumInput.Value:R}.");
                // Rate 1.4 proves the restore at the reset step reached the save; 0.5 would mean
                // the propagation test value leaked into the saved data.
                Require(Mathf.Approximately(loadedAdvect.currentRate.Value, 1.4f)
                        && Mathf.Approximately(loadedAdvect.rateInput.Value, 1.4f),
                    $"FieldAdvect rate (state or wrapper) was not restored: " +
                    $"state={loadedAdvect.currentRate.Value:R}, wrapper={loadedAdvect.rateInput.Value:R}.");
                Require(loadedMirror.currentSegments.Value == 5,
                    $"FieldMirror segments were not restored: {loadedMirror.currentSegments.Value}.");
                Require(Mathf.Approximately(loadedMirror.currentAngle.Value, 0.3f)
                        && Mathf.Approximately(loadedMirror.angleInput.Value, 0.3f),
                    $"FieldMirror angle (state or wrapper) was not restored: " +
                    $"state={loadedMirror.currentAngle.Value:R}, wrapper={loadedMirror.angleInput.Value:R}.");
                // Angle Steps must be 6, not the 12 used during the reallocation check.
                Require(loadedQuantize.currentAngleSteps.Value == 6
                        && loadedQuantize.currentMagSteps.Value == 4,
                    $"FieldQuantize steps were not restored: " +
                    $"angle={loadedQuantize.currentAngleSteps.Value}, mag={loadedQuantize.currentMagSteps.Value}.");

                // After load, Gain must still be 2, the clamped value, not the 9 written through
                // the UI.
                Require(Mathf.Approximately(loadedSpectrum.currentGain.Value, 2f)
                        && Mathf.Approximately(loadedSpectrum.gainInput.Value, 2f),
                    $"SpectrumField gain (state or wrapper) was not restored: " +
                    $"state={loadedSpectrum.currentGain.Value:R}, " +
                    $"wrapper={loadedSpectrum.gainInput.Value:R}.");
                CheckEqual("FieldWave4.SpectrumField.Mode", SpectrumFieldModule.FieldMode.Horizontal, loadedSpectrum.currentMode.Value);
                // The missing device ID survives load unchanged even though no device matches it.
                CheckEqual("FieldWave4.SpectrumField.DeviceID", "RoundTrip Missing Audio Device", loadedSpectrum.currentDeviceID.Value);

                // Restored connections are checked through each input port's value being non-null;
                // the attractor has no input connection, so it is not listed.
                Require(loadedGradient.input.Value != null, "FieldGradient In connection was not restored.");
                Require(loadedSmear.source.Value != null, "DirectionalSmear Source connection was not restored.");
                Require(loadedSmear.flowInput.Value != null, "DirectionalSmear Flow connection was not restored.");
                Require(loadedAdvect.flowInput.Value != null, "FieldAdvect Flow connection was not restored.");
                Require(loadedMirror.flowInput.Value != null, "FieldMirror Flow connection was not restored.");
                Require(loadedQuantize.flowInput.Value != null, "FieldQuantize Flow connection was not restored.");

                VerifyFieldOutputTexture("FieldWave4.AfterLoad.FieldGradient", loadedGradient.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.AfterLoad.AttractorField", loadedAttractor.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.AfterLoad.FieldAdvect", loadedAdvect.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.AfterLoad.FieldMirror", loadedMirror.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.AfterLoad.FieldQuantize", loadedQuantize.OutputTexture);
                VerifyFieldOutputTexture("FieldWave4.AfterLoad.SpectrumField", loadedSpectrum.OutputTexture);

                // Saving the loaded project again and comparing it with the first save shows that
                // load followed by save reproduces the same data.
                var secondData = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, secondData, "FieldWave4.SecondSave");
                CompareSnapshots(sourceSnapshot, ProjectSnapshot.Capture(loadedProject), "FieldWave4.SecondSave");

                // The probe is 64x36 ARGBHalf and filled white, so its format can differ from the
                // reaction-diffusion output and a non-black result can be measured.
                smearProbeTexture = new RenderTexture(64, 36, 0, RenderTextureFormat.ARGBHalf);
                smearProbeTexture.Create();
                Graphics.Blit(Texture2D.whiteTexture, smearProbeTexture);
                // Writing the port value directly replaces the restored source with the probe,
                // without going through the connection manager.
                loadedSmear.source.Value = smearProbeTexture;
                await UniTask.DelayFrame(4);

                var smearOutput = loadedSmear.OutputTexture;
                RequireNotNull(smearOutput, "DirectionalSmear lost its output after the source was swapped.");
                // The replacement source is deliberately a different format, and the output must
                // follow it.
                Require(smearOutput.format == RenderTextureFormat.ARGBHalf,
                    $"DirectionalSmear output was {smearOutput.format} instead of following the " +
                    $"ARGBHalf source (input-preserving contract).");
                // The output is averaged and its grayscale must exceed 0.1, so a fully black frame
                // fails while a dimmed or smeared white still passes.
                var smearColor = ReadAverageColor(smearOutput);
                Require(smearColor.grayscale > 0.1f,
                    $"DirectionalSmear produced a black frame for a white source: {smearColor}.");

                report.AddPass("FieldWave4.DirectionalSmear.OutputTexture",
                    $"{smearOutput.width}x{smearOutput.height} {smearOutput.format}");
                // This summary pass is only recorded after every earlier check in the try block
                // has run.
                report.AddPass("FieldWave4.RoundTrip",
                    "FieldGradient, DirectionalSmear, AttractorField, FieldAdvect, FieldMirror, FieldQuantize, and SpectrumField passed save, destroy, load, wrapper restore, second-save, clamp, and reallocation checks.");
            }
            finally
            {
                // The loaded project is removed only while the project manager still lists it,
                // using the same switch, clear and delete sequence as the main path.
                if (loadedProject != null
                    && projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                // sourceProject is still non-null here only if the try block ended before the
                // source project was deleted and the local was cleared.
                if (sourceProject != null
                    && projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // The original project is made active again only if it still exists, which also
                // covers the case where it was null at the start.
                if (originalProject != null
                    && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                // The probe texture is handed to ReleaseFixtureTexture even when the try block
                // ended before it was created, in which case it is still null.
                ReleaseFixtureTexture(smearProbeTexture);
                await UniTask.DelayFrame(2);
            }
        }
    }
}
