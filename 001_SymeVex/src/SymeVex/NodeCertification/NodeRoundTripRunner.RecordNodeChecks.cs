/*
 * Builds a source node project with one module of each record, buffer, field, tempo, layer and
 * wireless type, drives each through its ports, UI fields and properties, and checks the runtime
 * state before saving. Along the way it checks FrameBuffer ring arithmetic, BufferPlayer and
 * TimeScratch playheads, BeatQuantize holding and releasing triggers against the shared
 * GlobalTempo transport, and Clock timing from both its internal BPM and an external beat. The
 * project is then serialized and snapshotted, deleted, and loaded back from the serialized data.
 * Every setting, connection and volatile state is checked on the loaded modules, and a second save
 * is compared with the first. The active project and the global transport are shared with the rest
 * of the editor, and the finally block puts both back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UniRx;
using SymeVex.Wrapper;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.NodeCertification
{
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Runs as one long ordered sequence in which later checks depend on the state left by
        /// earlier ones. Examples are the player settings that end up saved, the clock values left
        /// at 123 BPM and division index 5, and the UV region removed after wiring. Reordering
        /// steps changes what is saved and what the loaded checks expect. Failures are reported
        /// through Require, RequireNotNull and CheckEqual with a message. Passes are recorded on
        /// the report.
        /// </summary>
        private async UniTask RunRecordNodeChecks()
        {
            // All managers come from the one EdgeManager instance. The same project manager,
            // serializer and connection manager serve both the source project and the loaded copy,
            // so the round trip runs through the objects the editor itself uses.
            EdgeManager manager = EdgeManager.instance;
            // The project manager decides which project is active. ClearAllConnections further
            // down works on the active project, so the calls that switch projects come in a fixed
            // order.
            NodeProjectManager projectManager = manager.projectManager;
            NodeProjectSerializer serializer = manager.NodeProjectSerializer;
            ConnectionManager connectionManager = manager.connectionManager;
            // The project active on entry is remembered. Source and loaded projects are made
            // active only briefly, and control is handed back to this one both on the normal path
            // and in the finally block.
            NodeProject originalProject = projectManager.ActiveProject;
            // The shared transport may be absent, and each captured value below then falls back to
            // a default. The defaults never reach RestoreTransportState, because the finally block
            // restores only when sharedTempo is not null.
            GlobalTempo sharedTempo = GlobalTempoWrapper.Instance != null
                ? GlobalTempoWrapper.Instance.globalTempo
                : null;
            // Beat position, BPM and beats per bar are captured before any check moves the
            // transport, so the finally block can return it to where it stood. For example, a
            // transport at beat 10.5, 128 BPM in 4/4 comes back at 10.5, 128 and 4.
            double originalGlobalBeatPosition = sharedTempo != null
                ? sharedTempo.BeatPosition
                : 0.0;
            float originalGlobalBpm = sharedTempo != null
                ? sharedTempo.bpm.Value
                : 128f;
            int originalGlobalBeatsPerBar = sharedTempo != null
                ? sharedTempo.beatsPerBar.Value
                : 4;
            // These four are declared outside the try so the finally block can reach whichever
            // were created before a failure and remove or delete only those. A null value means
            // not yet created or already disposed of by the normal path.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;
            VisualElement waveformControlView = null;
            VisualElement loadedWaveformControlView = null;

            // Everything from here on runs inside the try, so a failing check at any point still
            // reaches the cleanup that deletes the temporary projects and restores the transport.
            try
            {
                // The two helper check groups run first, before the source project exists, so
                // nothing they create is counted in the source module and connection totals
                // checked later.
                RunMatryoshkaLegacyChecks();
                RunInstancingKeepAliveChecks();
                // The project name ends with the UTC time of day as HHmmss, so repeated runs get
                // distinct names. The modules created below are later counted through
                // sourceProject.modules, so they are expected to land in this new project.
                sourceProject = projectManager.CreateNewProject(
                    $"RecordRT_Source_{DateTime.UtcNow:HHmmss}");

                ModuleFactory factory = ModuleFactory.instance;
                // One module of each type under test is created, and LayerSelect is created twice
                // so the single-source Layer input can be shown to swap one source for another.
                // These 44 creations plus the duplicate reader made later give the 45 modules
                // expected before save.
                FrameBufferModule tape = factory.CreateModule<FrameBufferModule>(null);
                BufferReadModule reader =
                    factory.CreateModule<BufferReadModule>(null);
                BufferPlayerModule player =
                    factory.CreateModule<BufferPlayerModule>(null);
                TimeScratchModule timeScratch =
                    factory.CreateModule<TimeScratchModule>(null);
                FileRecorderModule recorder =
                    factory.CreateModule<FileRecorderModule>(null);
                BufferShuffleModule shuffle =
                    factory.CreateModule<BufferShuffleModule>(null);
                BufferGranularModule granular =
                    factory.CreateModule<BufferGranularModule>(null);
                DatamoshModule datamosh =
                    factory.CreateModule<DatamoshModule>(null);
                TimeDisplacementModule displacement =
                    factory.CreateModule<TimeDisplacementModule>(null);
                FrameEchoModule echo =
                    factory.CreateModule<FrameEchoModule>(null);
                GlobalTempoModule globalTempoNode =
                    factory.CreateModule<GlobalTempoModule>(null);
                ClockModule clock = factory.CreateModule<ClockModule>(null);
                AudioFilePlayerModule gen = factory.CreateModule<AudioFilePlayerModule>(null);
                ReactionDiffusionModule reactionDiffusion =
                    factory.CreateModule<ReactionDiffusionModule>(null);
                MaskMixModule maskMix = factory.CreateModule<MaskMixModule>(null);
                MoshLiveModule moshLive = factory.CreateModule<MoshLiveModule>(null);
                SendRTModule sendRt = factory.CreateModule<SendRTModule>(null);
                ReceiveRTModule receiveRt =
                    factory.CreateModule<ReceiveRTModule>(null);
                SendFloatModule sendFloat =
                    factory.CreateModule<SendFloatModule>(null);
                ReceiveFloatModule receiveFloat =
                    factory.CreateModule<ReceiveFloatModule>(null);
                UVGeneratorModule uvGenerator =
                    factory.CreateModule<UVGeneratorModule>(null);
                UVMapperModule uvMapper =
                    factory.CreateModule<UVMapperModule>(null);
                FxApplyModule fxApply =
                    factory.CreateModule<FxApplyModule>(null);
                FieldNoiseModule fieldNoise =
                    factory.CreateModule<FieldNoiseModule>(null);
                FieldShapesModule fieldShapes =
                    factory.CreateModule<FieldShapesModule>(null);
                OpticalFlowModule opticalFlow =
                    factory.CreateModule<OpticalFlowModule>(null);
                FieldScaleModule fieldScale =
                    factory.CreateModule<FieldScaleModule>(null);
                FieldBlendModule fieldBlend =
                    factory.CreateModule<FieldBlendModule>(null);
                IFFilterModule ifFilter = factory.CreateModule<IFFilterModule>(null);
                FieldVisualizeModule fieldVisualize =
                    factory.CreateModule<FieldVisualizeModule>(null);
                FlowSmearModule flowSmear =
                    factory.CreateModule<FlowSmearModule>(null);
                FieldConstantModule fieldConstant =
                    factory.CreateModule<FieldConstantModule>(null);
                MotionAmountModule motionAmount =
                    factory.CreateModule<MotionAmountModule>(null);
                BrightestPointModule brightestPoint =
                    factory.CreateModule<BrightestPointModule>(null);
                LayerSeekModule layerSeek =
                    factory.CreateModule<LayerSeekModule>(null);
                LayerVolumeModule layerVolume =
                    factory.CreateModule<LayerVolumeModule>(null);
                LayerLoopModule layerLoop =
                    factory.CreateModule<LayerLoopModule>(null);
                LayerHotCueModule layerHotCue =
                    factory.CreateModule<LayerHotCueModule>(null);
                BeatQuantizeModule beatQuantize =
                    factory.CreateModule<BeatQuantizeModule>(null);
                LayerWaveformModule layerWaveform =
                    factory.CreateModule<LayerWaveformModule>(null);
                LayerSelectModule layerSelect =
                    factory.CreateModule<LayerSelectModule>(null);
                LayerSelectModule spareLayerSelect =
                    factory.CreateModule<LayerSelectModule>(null);
                LayerJogWheelModule layerJogWheel =
                    factory.CreateModule<LayerJogWheelModule>(null);
                JogWheelModule midiJogWheel =
                    factory.CreateModule<JogWheelModule>(null);

                // Each creation result is checked before any property is set. A failed creation is
                // then reported with its module name, instead of showing up later as a null
                // reference in an unrelated step.
                RequireUnityObject(tape, "FrameBufferModule creation returned null.");
                RequireUnityObject(reader,
                    "BufferReadModule creation returned null.");
                RequireUnityObject(player,
                    "BufferPlayerModule creation returned null.");
                RequireUnityObject(timeScratch,
                    "TimeScratchModule creation returned null.");
                RequireUnityObject(recorder,
                    "FileRecorderModule creation returned null.");
                RequireUnityObject(shuffle,
                    "BufferShuffleModule creation returned null.");
                RequireUnityObject(granular,
                    "BufferGranularModule creation returned null.");
                RequireUnityObject(datamosh,
                    "DatamoshModule creation returned null.");
                RequireUnityObject(displacement,
                    "TimeDisplacementModule creation returned null.");
                RequireUnityObject(echo,
                    "FrameEchoModule creation returned null.");
                RequireUnityObject(globalTempoNode,
                    "GlobalTempoModule creation returned null.");
                RequireUnityObject(clock, "ClockModule creation returned null.");
                RequireUnityObject(gen, "AudioFilePlayerModule creation returned null.");
                RequireUnityObject(reactionDiffusion,
                    "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(maskMix,
                    "MaskMixModule creation returned null.");
                RequireUnityObject(moshLive,
                    "MoshLiveModule creation returned null.");
                RequireUnityObject(sendRt,
                    "SendRTModule creation returned null.");
                RequireUnityObject(receiveRt,
                    "ReceiveRTModule creation returned null.");
                RequireUnityObject(sendFloat,
                    "SendFloatModule creation returned null.");
                RequireUnityObject(receiveFloat,
                    "ReceiveFloatModule creation returned null.");
                RequireUnityObject(fxApply,
                    "FxApplyModule creation returned null.");
                RequireUnityObject(fieldNoise,
                    "FieldNoiseModule creation returned null.");
                RequireUnityObject(fieldShapes,
                    "FieldShapesModule creation returned null.");
                RequireUnityObject(opticalFlow,
                    "OpticalFlowModule creation returned null.");
                RequireUnityObject(fieldScale,
                    "FieldScaleModule creation returned null.");
                RequireUnityObject(fieldBlend,
                    "FieldBlendModule creation returned null.");
                RequireUnityObject(fieldVisualize,
                    "FieldVisualizeModule creation returned null.");
                RequireUnityObject(flowSmear,
                    "FlowSmearModule creation returned null.");
                RequireUnityObject(fieldConstant,
                    "FieldConstantModule creation returned null.");
                RequireUnityObject(motionAmount,
                    "MotionAmountModule creation returned null.");
                RequireUnityObject(brightestPoint,
                    "BrightestPointModule creation returned null.");
                RequireUnityObject(layerSeek,
                    "LayerSeekModule creation returned null.");
                RequireUnityObject(layerVolume,
                    "LayerVolumeModule creation returned null.");
                RequireUnityObject(layerLoop,
                    "LayerLoopModule creation returned null.");
                RequireUnityObject(layerHotCue,
                    "LayerHotCueModule creation returned null.");
                RequireUnityObject(beatQuantize,
                    "BeatQuantizeModule creation returned null.");
                RequireUnityObject(layerWaveform,
                    "LayerWaveformModule creation returned null.");
                RequireUnityObject(layerSelect,
                    "LayerSelectModule creation returned null.");
                RequireUnityObject(spareLayerSelect,
                    "Second LayerSelectModule creation returned null.");
                RequireUnityObject(layerJogWheel,
                    "LayerJogWheelModule creation returned null.");
                RequireUnityObject(midiJogWheel,
                    "JogWheelModule creation returned null.");
                // These four modules have their generated node UI queried by element name further
                // down, so their GeneratedNode is checked right after creation.
                RequireGeneratedNode(layerSelect, "LayerSelectModule after creation");
                RequireGeneratedNode(spareLayerSelect,
                    "Second LayerSelectModule after creation");
                RequireGeneratedNode(layerJogWheel,
                    "LayerJogWheelModule after creation");
                RequireGeneratedNode(midiJogWheel,
                    "JogWheelModule after creation");

                // From here to the LayerSeek toggle, values are written through the modules'
                // public properties and port wrappers. Most are read twice: on these modules
                // before save, and on the loaded modules after load. Each value here must
                // therefore match a later expectation.
                tape.currentCapacitySeconds.Value = 1.5f;
                // The 1 fps store rate is compared on the loaded tape, where it must come back
                // unchanged.
                tape.currentStoreFps.Value = FrameBufferModule.StoreFps.Fps1;
                tape.currentResolutionScale.Value =
                    FrameBufferModule.ResolutionScale.Quarter;
                // Shader Access on and the record gate off are both expected on the loaded tape.
                // With the gate off, currentRecording must read false before save.
                tape.currentShaderAccess.Value = true;
                tape.recordGate.Value = false;
                // The user label is copied by the duplicate command, so both readers, and both
                // readers after load, are expected to carry it.
                reader.UserLabel = "RoundTrip Buffer Reader";
                // Position 0.37 is read back from currentPosition once the input has been applied.
                reader.position.Value = 0.37f;
                // Loaded checks expect reverse speed with Play and Loop on. The playhead section
                // further down changes these values again and ends with currentSpeed at -1 and
                // Loop on, which is the state that is saved.
                player.speed.Value = -1f;
                player.play.Value = true;
                player.loop.Value = true;
                timeScratch.loop.Value = true;
                // Recorder fps and file prefix are compared before save and again after load.
                recorder.currentFps.Value = 24;
                recorder.currentFileNamePrefix.Value = "roundtrip_rec";
                // The shuffle, granular, datamosh, displacement and echo inputs take the named
                // Expected constants. The same constants are compared against the modules' current
                // values before save and after load.
                shuffle.chaosInput.Value = ExpectedShaderFxIntensity;
                granular.positionInput.Value = ExpectedDrift;
                granular.sprayInput.Value = 0.2f;
                granular.reverseInput.Value = ExpectedText3DDepth;
                granular.speedJitterInput.Value = 0.5f;
                datamosh.amountInput.Value = ExpectedCopyScale;
                // Enable off on Datamosh must read back as currentEnabled false, before and after
                // the round trip.
                datamosh.enableInput.Value = false;
                displacement.depthInput.Value = ExpectedExtrudeSmooth;
                echo.decayInput.Value = ExpectedNoteOpacity;
                // The node and the clock both start at 120 BPM in 3 beats per bar. The worked
                // timing checks below are computed from these values.
                globalTempoNode.bpmInput.Value = 120f;
                globalTempoNode.beatsPerBarInput.Value = 3;
                clock.bpmInput.Value = 120f;
                clock.beatsPerBarInput.Value = 3;
                // Division index 4 is the one the clock timing check below treats as a whole
                // 3-beat bar: after 2 beats the phase is 2/3 with Count 0, and at the bar boundary
                // Count becomes 1.
                clock.currentDivisionIndex.Value = 4;
                // The path and loop flag are compared as plain values after load.
                gen.currentFilePath.Value = "/tmp/roundtrip_missing_audio.wav";
                gen.currentLoop.Value = false;
                // Feed, kill and speed are compared after load as feed, kill and speed on the
                // loaded ReactionDiffusion.
                reactionDiffusion.feedInput.Value = 0.041f;
                reactionDiffusion.killInput.Value = 0.059f;
                reactionDiffusion.speedInput.Value = 4f;
                maskMix.invertInput.Value = true;
                // The keyframe gate, fps, keyframe interval and Quarter scale are all compared
                // after load, with the gate checked on both state and wrapper.
                moshLive.keyframeGate.Value = true;
                moshLive.currentFps.Value = 24;
                moshLive.currentKeyframeInterval.Value = 60;
                moshLive.currentScale.Value =
                    MoshLiveModule.ResolutionScale.Quarter;
                // SendRT and ReceiveRT share one channel name, and SendFloat and ReceiveFloat
                // share another. The bus lookups below build their key from the sending module and
                // the same name through GroupScopeKeyFor.
                sendRt.currentChannel.Value = "roundtrip_rt";
                // Half precision is checked after load as an ARGBHalf texture on the bus.
                sendRt.currentPrecision.Value = SendRTModule.Precision.Half;
                receiveRt.currentChannel.Value = "roundtrip_rt";
                sendFloat.currentChannel.Value = "roundtrip_float";
                // Two regions are added. The port loop below expects region_0 to region_2, so the
                // generator already holds one region ahead of these. Region_1 becomes list index 1
                // and Region_2 index 2 until the middle one is removed.
                uvGenerator.regions.Add(new UVGeneratorModule.UVRegion
                {
                    name = "Region_1",
                    uvRect = new Rect(0.5f, 0f, 0.5f, 0.5f),
                    order = 1
                });
                uvGenerator.regions.Add(new UVGeneratorModule.UVRegion
                {
                    name = "Region_2",
                    uvRect = new Rect(0f, 0.5f, 0.5f, 0.5f),
                    order = 2
                });
                // RefreshFromData is called after the direct list edits, so the generator's ports
                // follow its regions list. The port lookups below depend on this call.
                uvGenerator.RefreshFromData();
                // Three mapper rect ports pair with the three region ports by index: region_N
                // feeds rect_N.
                uvMapper.SetRectCount(3);
                // The value 0.7 is later seen by ReceiveFloat, and through it by the Clock
                // BeatPosition input. It yields phase 0.7 / 6 = 0.11666667 at division index 5.
                sendFloat.input.Value = 0.7f;
                receiveFloat.currentChannel.Value = "roundtrip_float";
                // Enable off is read back as currentOn false on FxApply, and after load on both
                // state and wrapper.
                fxApply.enableInput.Value = false;
                // Scale 5, speed 1.5 and seed 4242 are only compared after load. The offset is
                // also compared before save.
                fieldNoise.currentScale.Value = 5f;
                fieldNoise.currentSpeed.Value = 1.5f;
                fieldNoise.currentSeed.Value = 4242;
                fieldNoise.offsetInput.Value = ExpectedDistanceWidth;
                fieldShapes.currentShape.Value = FieldShapesModule.ShapeType.Star;
                // Count 99 is above the shape loop limit, so it is expected to clamp to
                // WideExtrudeSourceHeight. The check further down then sets the count to 5, which
                // is the value expected after load.
                fieldShapes.currentCount.Value = 99;
                fieldShapes.currentSize.Value = ExpectedText3DDepth;
                // Negative strength, negative gain and mix above 1 are stored as given. The checks
                // compare -0.6, -2 and 2.5 directly rather than clamped values.
                fieldShapes.strengthInput.Value = -0.6f;
                fieldShapes.phaseInput.Value = ExpectedGridSpacing;
                fieldShapes.currentSeed.Value = 777;
                // Large32 block size and scale 2 are only compared after load.
                opticalFlow.currentBlockSize.Value =
                    OpticalFlowModule.BlockSize.Large32;
                opticalFlow.currentScale.Value = 2f;
                fieldScale.gainInput.Value = -2f;
                fieldBlend.mixInput.Value = 2.5f;
                fieldBlend.currentMode.Value = FieldBlendModule.BlendMode.Lerp;
                // The IFFilter values and condition are only compared after load, on state and
                // wrapper both.
                ifFilter.floatInputA.Value = 0.5f;
                ifFilter.floatInputB.Value = 0.25f;
                ifFilter.currentCondition.Value =
                    IFFilterModule.Conditions.LessOrEqual;
                // Rotate 90 and invert on are only compared after load, on the loaded FieldScale.
                fieldScale.currentRotate.Value = 90f;
                fieldScale.currentInvert.Value = true;
                fieldVisualize.gainInput.Value = 3f;
                flowSmear.strengthInput.Value = 2.5f;
                flowSmear.persistenceInput.Value = 0.8f;
                // Angle and strength feed the constant FlowField that MotionAmount receives
                // through the edge made below.
                fieldConstant.angleInput.Value = ExpectedMeshRendererRz;
                fieldConstant.strengthInput.Value = 0.5f;
                motionAmount.currentGain.Value = 4f;
                // Q<T>(name) returns the first descendant with that type and name, or null. The
                // toggle is driven from the UI side, so the check covers UI-to-runtime propagation
                // rather than a property write.
                SynapseToggle layerSeekToggle = layerSeek.GeneratedNode.Q<SynapseToggle>(
                    "continuous-seek-toggle");
                RequireNotNull(layerSeekToggle,
                    "LayerSeek Continuous toggle was not created.");
                layerSeekToggle.Value = true;
                // Two frames are awaited after each UI or wrapper write before runtime state is
                // read. No check here reads a propagated value on the same frame as the write.
                await UniTask.DelayFrame(2);
                Require(layerSeek.continuousSeek.Value && layerSeekToggle.Value,
                    "LayerSeek Continuous toggle did not update runtime state before save.");
                // Volume and mute are written only through the port wrappers. The check after two
                // frames reads the module's current values, which must have followed.
                layerVolume.volumeInput.Value = ExpectedDrift;
                layerVolume.muteInput.Value = false;
                await UniTask.DelayFrame(2);
                Require(Mathf.Approximately(
                            layerVolume.currentVolume.Value,
                            ExpectedDrift) &&
                        !layerVolume.currentMuted.Value,
                    "LayerVolume did not take volume/mute from the port wrappers before save.");
                // Resolution is set at runtime. The node's first DropdownField is expected to show
                // the enum name OneBar two frames later.
                beatQuantize.resolution.Value =
                    BeatQuantizeModule.QuantizeResolution.OneBar;
                await UniTask.DelayFrame(2);
                DropdownField quantizeDropdown =
                    beatQuantize.GeneratedNode.Q<DropdownField>();
                RequireNotNull(quantizeDropdown,
                    "BeatQuantize resolution dropdown was not created.");
                string expectedQuantizeLabel =
                    BeatQuantizeModule.QuantizeResolution.OneBar.ToString();
                Require(quantizeDropdown.value == expectedQuantizeLabel,
                    "BeatQuantize dropdown did not follow runtime state before save.");
                // At least eight input ports must exist. The exact LayerLoop and LayerHotCue
                // counts are captured further down and compared after load.
                Require(layerHotCue.GeneratedNode.GetInputPorts().Count >= 8,
                    "LayerHotCue did not create all hot cue trigger inputs.");
                // Mid is turned off while Low and High keep their initial on state. After load,
                // Mid off with Low and High on is checked, and the control UI's Mid button colour
                // must differ from Low's.
                layerWaveform.showMid.Value = false;
                await UniTask.DelayFrame(2);
                Require(!layerWaveform.showMid.Value,
                    "LayerWaveform Mid band toggle did not update runtime state before save.");
                // The control UI is added to the node editor content area so it gets a panel. An
                // element's panel is non-null only once it sits in a hierarchy attached to a
                // panel.
                VisualElement waveformAttachTarget =
                    EdgeManager.instance.NodeEditorContentArea;
                RequireNotNull(waveformAttachTarget,
                    "Node editor content area was not available for attach checks.");
                // The view is kept in the outer variable so the finally block can detach it even
                // if a later check fails.
                waveformControlView = layerWaveform.CreateControlUI();
                RequireNotNull(waveformControlView,
                    "LayerWaveform CreateControlUI returned null.");
                waveformAttachTarget.Add(waveformControlView);
                await UniTask.DelayFrame(2);
                Require(waveformControlView.panel != null,
                    "LayerWaveform ControlUI was not attached to a panel.");

                // The labels tell the two LayerSelects apart. After load, the primary one is
                // looked up by this label.
                layerSelect.UserLabel = "RoundTrip Layer Select";
                spareLayerSelect.UserLabel = "RoundTrip Layer Select Spare";
                // Jog wheel settings are entered through the UI fields: 236 and 0.12 for the MIDI
                // wheel, and 2.5, 0.8 and ExpectedExtrudeRebakeThreshold for the layer wheel. Two
                // frames later the module properties must hold them. After load, both the
                // properties and the rebuilt fields must show them again.
                IntegerField ticksPerRevField = midiJogWheel.GeneratedNode
                    .Q<IntegerField>("ticks-per-rev-field");
                FloatField jogSmoothingField = midiJogWheel.GeneratedNode
                    .Q<FloatField>("smoothing-field");
                RequireNotNull(ticksPerRevField,
                    "JogWheel Ticks/Rev field was not created.");
                RequireNotNull(jogSmoothingField,
                    "JogWheel Smoothing field was not created.");
                ticksPerRevField.value = 236;
                jogSmoothingField.value = 0.12f;
                FloatField secondsPerRevField = layerJogWheel.GeneratedNode
                    .Q<FloatField>("seconds-per-rev-field");
                FloatField nudgeGainField = layerJogWheel.GeneratedNode
                    .Q<FloatField>("nudge-gain-field");
                FloatField rampSecondsField = layerJogWheel.GeneratedNode
                    .Q<FloatField>("ramp-seconds-field");
                RequireNotNull(secondsPerRevField,
                    "LayerJogWheel Sec/Rev field was not created.");
                RequireNotNull(nudgeGainField,
                    "LayerJogWheel Nudge field was not created.");
                RequireNotNull(rampSecondsField,
                    "LayerJogWheel Ramp field was not created.");
                secondsPerRevField.value = 2.5f;
                nudgeGainField.value = 0.8f;
                rampSecondsField.value = ExpectedExtrudeRebakeThreshold;
                await UniTask.DelayFrame(2);
                Require(midiJogWheel.ticksPerRev.Value == 236 &&
                        Mathf.Approximately(midiJogWheel.smoothing.Value, 0.12f),
                    "JogWheel UI fields did not update runtime state before save.");
                Require(Mathf.Approximately(layerJogWheel.secondsPerRev.Value, 2.5f) &&
                        Mathf.Approximately(layerJogWheel.nudgeGain.Value, 0.8f) &&
                        Mathf.Approximately(
                            layerJogWheel.rampSeconds.Value,
                            ExpectedExtrudeRebakeThreshold),
                    "LayerJogWheel UI fields did not update runtime state before save.");

                // Index 1 and then 0, a frame apart, makes the Index input change twice. Either no
                // layer (-1) or layer 0 is accepted, so the check holds whatever number of layers
                // is present.
                layerSelect.indexInput.Value = 1;
                await UniTask.DelayFrame(1);
                layerSelect.indexInput.Value = 0;
                await UniTask.DelayFrame(2);
                Require(layerSelect.selectedLayerIndex.Value == -1 ||
                        layerSelect.selectedLayerIndex.Value == 0,
                    $"LayerSelect Index input produced an unexpected selection: {layerSelect.selectedLayerIndex.Value}.");

                // Connecting LayerSelect.Layer to the jog wheel should disable the jog wheel's own
                // layer dropdown. The dropdown's enabledSelf is read after two frames.
                ConnectPorts(connectionManager, layerSelect, "Layer",
                    layerJogWheel, "Layer");
                ConnectPorts(connectionManager, layerSelect, "Layer",
                    layerSeek, "Layer");
                await UniTask.DelayFrame(2);
                DropdownField selectedLayerDropdown =
                    layerJogWheel.GeneratedNode.Q<DropdownField>(
                        "layer-dropdown");
                RequireNotNull(selectedLayerDropdown,
                    "LayerJogWheel layer dropdown was not created.");
                Require(!selectedLayerDropdown.enabledSelf,
                    "LayerJogWheel layer dropdown stayed enabled while the Layer port was connected.");
                // The jog wheel's Layer input takes one source. Connecting the spare LayerSelect
                // must leave exactly one connection, from the spare. Reconnecting the primary must
                // swap it back, so the primary edge is the one saved.
                ConnectPorts(connectionManager, spareLayerSelect, "Layer",
                    layerJogWheel, "Layer");
                await UniTask.DelayFrame(2);
                Require(layerJogWheel.layerInput.Port.Connections.Count == 1 &&
                        layerJogWheel.layerInput.Port.Connections[0]
                            .FromPort == spareLayerSelect.layerOutput.Port,
                    "LayerJogWheel Layer input did not replace its single connection.");
                ConnectPorts(connectionManager, layerSelect, "Layer",
                    layerJogWheel, "Layer");
                await UniTask.DelayFrame(2);
                Require(layerJogWheel.layerInput.Port.Connections.Count == 1 &&
                        layerJogWheel.layerInput.Port.Connections[0]
                            .FromPort == layerSelect.layerOutput.Port,
                    "LayerJogWheel Layer input was not restored to the primary LayerSelect.");
                // LayerSeek got its own Layer edge from the primary LayerSelect above. That edge
                // is left alone by the jog wheel swaps and is checked after load as well.
                Require(layerSeek.layerInput.Port.Connections.Count == 1,
                    "LayerSelect -> LayerSeek Layer connection was not created.");
                // Input port counts are captured now and compared after load, so a loaded module
                // that generates more or fewer inputs is reported.
                int layerLoopInputPortCount =
                    layerLoop.GeneratedNode.GetInputPorts().Count;
                int layerHotCueInputPortCount =
                    layerHotCue.GeneratedNode.GetInputPorts().Count;
                // The second FindPort argument picks the side, true for output and false for
                // input. GlobalTempo, for one, has both an input and an output named Reset.
                Port beatQuantizeOutPort = beatQuantize.GeneratedNode.FindPort("Out", true);
                Port hotCueAPort = layerHotCue.GeneratedNode.FindPort("Cue A", false);
                RequireNotNull(beatQuantizeOutPort,
                    "BeatQuantize Out port was not found.");
                RequireNotNull(hotCueAPort,
                    "LayerHotCue Cue A port was not found.");
                // CreateConnectionPublic returns whether the edge was made. This edge is saved,
                // and its presence on Cue A is checked after load.
                Require(connectionManager.CreateConnectionPublic(
                            beatQuantizeOutPort, hotCueAPort),
                    "Failed to connect BeatQuantize.Out to LayerHotCue.Cue A.");
                // The subscription counts only Unit values, which are trigger notifications. The
                // using block disposes of it on exit, so triggers in the boundary cases below are
                // not counted here.
                int beatQuantizeReleases = 0;
                using (beatQuantize.triggerOutput.Port.OnValueChanged
                    .Subscribe(value =>
                    {
                        if (value is UniRx.Unit)
                        {
                            beatQuantizeReleases++;
                        }
                    }))
                {
                    // With bypass on, a forced trigger on the input must come out at once and
                    // leave nothing pending. Bypass is switched off again once the case is
                    // checked.
                    beatQuantize.bypassInput.Value = true;
                    await UniTask.DelayFrame(1);
                    // SetValueAndForceNotify notifies even when the value is already Unit.Default,
                    // where a plain assignment of an unchanged value would not.
                    beatQuantize.triggerInput.Port.Value.SetValueAndForceNotify(
                        UniRx.Unit.Default);
                    await UniTask.DelayFrame(2);
                    Require(beatQuantizeReleases > 0,
                        "BeatQuantize did not pass the trigger through while bypassed.");
                    Require(!beatQuantize.IsPending.Value,
                        "BeatQuantize stayed pending while bypassed.");
                    beatQuantize.bypassInput.Value = false;
                }
                // The boundary cases need the shared transport, so they run only when it exists.
                // The NotNull check after this block turns its absence into a failure anyway.
                if (sharedTempo != null)
                {
                    beatQuantize.resolution.Value =
                        BeatQuantizeModule.QuantizeResolution.FourBars;
                    // The next four-bar boundary from beat 0 is four bars' worth of beats: 12 with
                    // 3 beats per bar, 16 with 4. Max(1, ...) keeps the boundary at 4 or more when
                    // beats per bar is 0 or negative.
                    double nextBoundary = Math.Max(
                        1,
                        sharedTempo.beatsPerBar.Value) * 4.0;
                    // The transport is put 0.0005 beats before the boundary, for example 11.9995
                    // of 12, so a trigger must be held pending with no release.
                    double beforeBoundary = nextBoundary - 0.0005;
                    int beatQuantizeEarlyReleases = 0;
                    // This monitor is disposed of in finally rather than by a using block, because
                    // the same variable is reassigned to the next monitor below.
                    IDisposable beatQuantizeEarlyMonitor =
                        beatQuantize.triggerOutput.Port.OnValueChanged
                            .Subscribe(value =>
                            {
                                if (value is UniRx.Unit)
                                {
                                    beatQuantizeEarlyReleases++;
                                }
                            });
                    try
                    {
                        // RestoreTransportState moves the transport directly, with the current BPM
                        // and meter, so no time has to pass to reach the position.
                        sharedTempo.RestoreTransportState(
                            beforeBoundary,
                            sharedTempo.bpm.Value,
                            sharedTempo.beatsPerBar.Value);
                        Require(sharedTempo.BeatPosition < nextBoundary,
                            "BeatQuantize fixture expected the transport to sit before the next boundary.");
                        beatQuantize.triggerInput.Port.Value.SetValueAndForceNotify(
                            UniRx.Unit.Default);
                        // The release count is read synchronously right after the forced trigger,
                        // so a release on the same call would already show here.
                        Require(beatQuantizeEarlyReleases == 0,
                            "BeatQuantize released a trigger before reaching the next boundary.");
                        Require(beatQuantize.IsPending.Value,
                            "BeatQuantize did not hold the trigger while waiting for the boundary.");
                    }
                    finally
                    {
                        beatQuantizeEarlyMonitor?.Dispose();
                    }
                    // Grid change just past a boundary: with a trigger still pending, the
                    // transport moves to 1.0005 and the resolution changes to OneBeat. Beat 1 has
                    // only just been passed, so the trigger must stay pending. A release would
                    // mean the grid change itself was treated as reaching a boundary.
                    int beatQuantizeGridChangeReleases = 0;
                    beatQuantizeEarlyMonitor =
                        beatQuantize.triggerOutput.Port.OnValueChanged
                            .Subscribe(value =>
                            {
                                if (value is UniRx.Unit)
                                {
                                    beatQuantizeGridChangeReleases++;
                                }
                            });
                    try
                    {
                        Require(beatQuantize.IsPending.Value,
                            "BeatQuantize fixture expected a pending trigger before changing the grid.");
                        // 1.0005 is 0.0005 beats past beat 1, the most recent OneBeat boundary.
                        sharedTempo.RestoreTransportState(
                            1.0005,
                            sharedTempo.bpm.Value,
                            sharedTempo.beatsPerBar.Value);
                        beatQuantize.resolution.Value =
                            BeatQuantizeModule.QuantizeResolution.OneBeat;
                        Require(beatQuantizeGridChangeReleases == 0,
                            "BeatQuantize released the pending trigger when the grid changed just past a boundary.");
                        Require(beatQuantize.IsPending.Value,
                            "BeatQuantize dropped the pending trigger when the grid changed.");
                    }
                    finally
                    {
                        beatQuantizeEarlyMonitor?.Dispose();
                    }
                    // Grid change exactly on a boundary: the transport sits at one bar, such as
                    // beat 3 in 3/4, and the resolution moves from OneBeat to OneBar. Landing
                    // exactly on the boundary while the grid changes must not release the held
                    // trigger, even after two frames.
                    int beatQuantizeOnBoundaryReleases = 0;
                    using (beatQuantize.triggerOutput.Port.OnValueChanged
                        .Subscribe(value =>
                        {
                            if (value is UniRx.Unit)
                            {
                                beatQuantizeOnBoundaryReleases++;
                            }
                        }))
                    {
                        Require(beatQuantize.IsPending.Value,
                            "BeatQuantize fixture expected a pending trigger before the on-boundary grid change.");
                        Require(beatQuantize.resolution.Value !=
                                BeatQuantizeModule.QuantizeResolution.OneBar,
                            "BeatQuantize fixture would be vacuous: the resolution is already OneBar, so the assignment below would not notify.");
                        // One bar in beats equals beats per bar, again held at 1 or more.
                        double oneBarBoundary = Math.Max(
                            1,
                            sharedTempo.beatsPerBar.Value);
                        sharedTempo.RestoreTransportState(
                            oneBarBoundary,
                            sharedTempo.bpm.Value,
                            sharedTempo.beatsPerBar.Value);
                        beatQuantize.resolution.Value =
                            BeatQuantizeModule.QuantizeResolution.OneBar;
                        await UniTask.DelayFrame(2);
                        Require(beatQuantizeOnBoundaryReleases == 0,
                            "BeatQuantize released at the current boundary when the grid changed exactly on it.");
                        Require(beatQuantize.IsPending.Value,
                            "BeatQuantize dropped the pending trigger when the grid changed on a boundary.");
                    }
                    // The meter is saved here because the meter-change case sets 4 and then 3, and
                    // it ends by restoring this value.
                    int beatQuantizeOriginalBeatsPerBar =
                        sharedTempo.beatsPerBar.Value;
                    int beatQuantizeMeterReleases = 0;
                    // Bypass on and then off clears the trigger still pending from the earlier
                    // cases, so the meter case starts with nothing held.
                    beatQuantize.bypassInput.Value = true;
                    await UniTask.DelayFrame(2);
                    beatQuantize.bypassInput.Value = false;
                    Require(!beatQuantize.IsPending.Value,
                        "BeatQuantize fixture expected no pending trigger before building the meter-change case.");
                    using (beatQuantize.triggerOutput.Port.OnValueChanged
                        .Subscribe(value =>
                        {
                            if (value is UniRx.Unit)
                            {
                                beatQuantizeMeterReleases++;
                            }
                        }))
                    {
                        // Meter change: in 4/4 at beat 0.5, the next FourBars boundary is 16. The
                        // trigger is held, then the meter becomes 3/4 and the position 12.5. The
                        // new four-bar grid has its boundary at 12, which is already passed, so
                        // the trigger is expected to be released rather than wait for 16.
                        beatQuantize.resolution.Value =
                            BeatQuantizeModule.QuantizeResolution.FourBars;
                        sharedTempo.RestoreTransportState(
                            0.5,
                            sharedTempo.bpm.Value,
                            4);
                        Require(sharedTempo.beatsPerBar.Value == 4,
                            "BeatQuantize fixture expected 4/4 before the meter change (otherwise the change below would not notify).");
                        beatQuantize.triggerInput.Port.Value.SetValueAndForceNotify(
                            UniRx.Unit.Default);
                        Require(beatQuantize.IsPending.Value,
                            "BeatQuantize fixture expected a pending trigger before the meter change.");
                        // beatsPerBar is set to 3 before RestoreTransportState so the change from
                        // 4 notifies. The Require above guards that the value really was 4.
                        sharedTempo.beatsPerBar.Value = 3;
                        sharedTempo.RestoreTransportState(
                            12.5,
                            sharedTempo.bpm.Value,
                            3);
                        await UniTask.DelayFrame(2);
                        Require(beatQuantizeMeterReleases > 0,
                            "BeatQuantize kept waiting for the old grid boundary after the meter changed.");
                    }
                    // Position 0 and the original meter are put back before bypass flushes any
                    // trigger still pending.
                    sharedTempo.RestoreTransportState(
                        0.0,
                        sharedTempo.bpm.Value,
                        beatQuantizeOriginalBeatsPerBar);
                    beatQuantize.bypassInput.Value = true;
                    await UniTask.DelayFrame(2);
                    beatQuantize.bypassInput.Value = false;
                    Require(!beatQuantize.IsPending.Value,
                        "BeatQuantize did not release the pending trigger when bypassed.");
                    // OneBar is the resolution saved and expected after load, together with the
                    // dropdown label OneBar.
                    beatQuantize.resolution.Value =
                        BeatQuantizeModule.QuantizeResolution.OneBar;
                    await UniTask.DelayFrame(2);
                }

                // From here on the shared transport is required, because the tempo checks drive it
                // directly.
                RequireNotNull(sharedTempo,
                    "Shared GlobalTempo instance was not found.");
                // The three counters feed the exact-count checks below. AddTo ties each
                // subscription to the node's lifetime, so counting continues for the rest of the
                // sequence and ends when the node is destroyed with its project.
                int globalBeatTriggers = 0;
                int globalBarTriggers = 0;
                int globalResetTriggers = 0;
                globalTempoNode.beatTriggerOutput.Port.OnValueChanged
                    .Subscribe(value =>
                    {
                        if (value is UniRx.Unit)
                        {
                            globalBeatTriggers++;
                        }
                    })
                    .AddTo(globalTempoNode);
                globalTempoNode.barTriggerOutput.Port.OnValueChanged
                    .Subscribe(value =>
                    {
                        if (value is UniRx.Unit)
                        {
                            globalBarTriggers++;
                        }
                    })
                    .AddTo(globalTempoNode);
                globalTempoNode.resetOutput.Port.OnValueChanged
                    .Subscribe(value =>
                    {
                        if (value is UniRx.Unit)
                        {
                            globalResetTriggers++;
                        }
                    })
                    .AddTo(globalTempoNode);
                // Reset returns the transport to beat 0 and emits the Reset output once. Advancing
                // 1.0 s at 120 BPM gives 2 beats: position 2.0, beat phase 0, bar phase 2/3 in
                // 3/4, two beat triggers and no bar trigger yet.
                globalTempoNode.resetInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                sharedTempo.AdvanceTransport(1.0);
                Require(Math.Abs(sharedTempo.BeatPosition - 2.0) < 0.0001 &&
                        Mathf.Approximately(sharedTempo.BeatPhase, 0f) &&
                        Mathf.Approximately(
                            sharedTempo.BarPhase,
                            2f / 3f) &&
                        globalBeatTriggers == 2 &&
                        globalBarTriggers == 0 &&
                        globalResetTriggers == 1,
                    "GlobalTempo did not publish deterministic continuous beat and beat triggers.");
                // Another 0.5 s is one more beat, reaching beat 3, the first bar boundary in 3/4.
                // Bar phase returns to 0, beat triggers reach 3 and one bar trigger fires.
                sharedTempo.AdvanceTransport(0.5);
                Require(Math.Abs(sharedTempo.BeatPosition - 3.0) < 0.0001 &&
                        Mathf.Approximately(sharedTempo.BarPhase, 0f) &&
                        globalBeatTriggers == 3 &&
                        globalBarTriggers == 1,
                    "GlobalTempo did not publish its Beats/Bar boundary.");
                // Sync rounds to the nearest beat. After a reset, 0.3 s at 120 BPM is 0.6 beats,
                // which rounds to 1.0.
                globalTempoNode.resetInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                sharedTempo.AdvanceTransport(0.3);
                globalTempoNode.syncInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(Math.Abs(sharedTempo.BeatPosition - 1.0) < 0.0001,
                    "GlobalTempo Sync did not align the transport to the nearest beat.");
                // 123 BPM and 3 beats per bar are the values saved for the node and, through the
                // edges made below, for the clock. The reset then puts the transport back to 0.
                globalTempoNode.bpmInput.Value = 123f;
                globalTempoNode.beatsPerBarInput.Value = 3;
                globalTempoNode.resetInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                // The clock checks call AdvanceInternal with seconds and use the clock's own 120
                // BPM and 3 beats per bar, starting from a reset. 1.0 s is 2 beats. At division
                // index 4 the cycle is one 3-beat bar, so the phase is 2/3 and Count is 0.
                clock.resetInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                clock.AdvanceInternal(1.0);
                Require(clock.CurrentCount == 0 &&
                        Mathf.Approximately(clock.CurrentPhase, 2f / 3f),
                    "Clock did not derive a three-beat bar from BPM and Beats/Bar inputs.");
                // Another 0.5 s reaches beat 3, the end of the first 3-beat cycle: Count becomes 1
                // and the phase wraps to 0.
                clock.AdvanceInternal(0.5);
                Require(clock.CurrentCount == 1 &&
                        Mathf.Approximately(clock.CurrentPhase, 0f),
                    "Clock did not emit one divided cycle at the three-beat bar boundary.");
                // At division index 2 the checks treat one beat as a cycle. 0.4 s at 120 BPM is
                // 0.8 beats, and the expected beat position and phase are both 0.8.
                clock.currentDivisionIndex.Value = 2;
                clock.AdvanceInternal(0.4);
                Require(Math.Abs(clock.CurrentBeatPosition - 0.8) < 0.0001 &&
                        Mathf.Approximately(clock.CurrentPhase, 0.8f),
                    "Clock internal BPM integration was incorrect.");
                // Sync moves beat position 0.8 to the nearest beat, 1.0. This sets the phase to 0
                // without counting a cycle, so Count stays 0.
                clock.syncInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(Math.Abs(clock.CurrentBeatPosition - 1.0) < 0.0001 &&
                        Mathf.Approximately(clock.CurrentPhase, 0f) &&
                        clock.CurrentCount == 0,
                    "Clock Sync did not align to the nearest beat while preserving Count.");
                // From beat 1.0, another 0.5 s is one beat and completes a one-beat cycle: Count
                // 1, phase 0.
                clock.AdvanceInternal(0.5);
                Require(clock.CurrentCount == 1 &&
                        Mathf.Approximately(clock.CurrentPhase, 0f),
                    "Clock did not continue from the synchronized beat boundary.");
                // A BPM change keeps the phase. After a reset, 0.25 s at 120 BPM is half a beat.
                // Dropping to 60 BPM must leave that phase in place. Then 0.5 s at 60 BPM is the
                // remaining half beat, reaching Count 1 and phase 0.
                clock.resetInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                clock.AdvanceInternal(0.25);
                float phaseBeforeBpmChange = clock.CurrentPhase;
                clock.bpmInput.Value = 60f;
                Require(Mathf.Approximately(
                            clock.CurrentPhase,
                            phaseBeforeBpmChange),
                    "Clock BPM change reset its phase unexpectedly.");
                clock.AdvanceInternal(0.5);
                Require(clock.CurrentCount == 1 &&
                        Mathf.Approximately(clock.CurrentPhase, 0f),
                    "Clock did not apply the changed BPM from its public input wrapper.");
                // The clock ends at 123 BPM, 3 beats per bar and division index 5. These are the
                // values checked on the clock after load.
                clock.bpmInput.Value = 123f;
                clock.beatsPerBarInput.Value = 3;
                clock.currentDivisionIndex.Value = 5;
                clock.resetInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);

                // One FrameBuffer output feeds eight inputs: reader, player, scratch, the
                // recorder's DumpSource and four effects. A failed lookup is reported before its
                // connection is tried, and the connection message names the input by PortID.
                Port bufferOutput = tape.GeneratedNode.FindPort("Buffer", true);
                RequireNotNull(bufferOutput,
                    "FrameBuffer output port was not found.");
                Port[] bufferInputs =
                {
                    reader.GeneratedNode.FindPort("Buffer", false),
                    player.GeneratedNode.FindPort("Buffer", false),
                    timeScratch.GeneratedNode.FindPort("Buffer", false),
                    recorder.GeneratedNode.FindPort("DumpSource", false),
                    shuffle.GeneratedNode.FindPort("Buffer", false),
                    granular.GeneratedNode.FindPort("Buffer", false),
                    displacement.GeneratedNode.FindPort("Buffer", false),
                    echo.GeneratedNode.FindPort("Buffer", false)
                };
                foreach (Port input in bufferInputs)
                {
                    RequireNotNull(input,
                        "A Record FrameBuffer input port was not found.");
                    Require(connectionManager.CreateConnectionPublic(
                                bufferOutput, input),
                        "Failed to connect FrameBuffer.Buffer to " +
                        input.PortID + ".");
                }
                // ReactionDiffusion's Render Texture output is reused as the source for FxApply,
                // OpticalFlow, FlowSmear, the Datamosh override and BrightestPoint, so this one
                // output carries five edges.
                Port reactionDiffusionOutput =
                    reactionDiffusion.GeneratedNode.FindPort("Render Texture", true);
                Port fxApplyInput = fxApply.GeneratedNode.FindPort("In", false);
                RequireNotNull(reactionDiffusionOutput,
                    "ReactionDiffusion output port was not found.");
                RequireNotNull(fxApplyInput, "FxApply In port was not found.");
                Require(connectionManager.CreateConnectionPublic(
                            reactionDiffusionOutput, fxApplyInput),
                    "Failed to connect ReactionDiffusion.Out to FxApply.In.");
                // ReceiveFloat drives the clock's BeatPosition input. This switches the clock to
                // an external beat source fed by the SendFloat value 0.7.
                Port receiveFloatOutput =
                    receiveFloat.GeneratedNode.FindPort("Out", true);
                Port clockBeatPositionInput =
                    clock.GeneratedNode.FindPort("BeatPosition", false);
                RequireNotNull(receiveFloatOutput,
                    "ReceiveFloat Out port was not found.");
                RequireNotNull(clockBeatPositionInput,
                    "Clock BeatPosition input port was not found.");
                Require(connectionManager.CreateConnectionPublic(
                            receiveFloatOutput, clockBeatPositionInput),
                    "Failed to connect ReceiveFloat.Out to Clock.BeatPosition.");
                // region_N is connected to rect_N for N = 0, 1 and 2 while all three regions still
                // exist, so the later removal acts on a connected port.
                for (int regionIndex = 0; regionIndex < 3; regionIndex++)
                {
                    Port regionOutput =
                        uvGenerator.GeneratedNode.FindPort(
                            $"region_{regionIndex}", true);
                    Port rectInput =
                        uvMapper.GeneratedNode.FindPort($"rect_{regionIndex}", false);
                    RequireNotNull(regionOutput,
                        $"UVGenerator region_{regionIndex} port was not found.");
                    RequireNotNull(rectInput,
                        $"UVMapper rect_{regionIndex} port was not found.");
                    Require(connectionManager.CreateConnectionPublic(
                                regionOutput, rectInput),
                        $"Failed to connect UVGenerator.region_{regionIndex} to UVMapper.rect_{regionIndex}.");
                }
                // Remove the middle region AFTER the UV mapper is wired, so a
                // connected dynamic port is the one removed (sparse-ID
                // persistence).
                uvGenerator.RemoveRegion(1);
                // GlobalTempo's BPM, BeatsPerBar and Reset outputs are wired to the matching clock
                // inputs. These three edges, with BeatPosition, are the ones whose active counts
                // are checked on the loaded clock.
                Port globalBpmOutput =
                    globalTempoNode.GeneratedNode.FindPort("Out", true);
                Port globalBeatsPerBarOutput =
                    globalTempoNode.GeneratedNode.FindPort("BeatsPerBar", true);
                Port globalResetOutput =
                    globalTempoNode.GeneratedNode.FindPort("Reset", true);
                Port clockBpmInput = clock.GeneratedNode.FindPort("BPM", false);
                Port clockBeatsPerBarInput =
                    clock.GeneratedNode.FindPort("BeatsPerBar", false);
                Port clockResetInput =
                    clock.GeneratedNode.FindPort("Reset", false);
                RequireNotNull(globalBpmOutput,
                    "GlobalTempo BPM output port was not found.");
                RequireNotNull(globalBeatsPerBarOutput,
                    "GlobalTempo BeatsPerBar output port was not found.");
                RequireNotNull(globalResetOutput,
                    "GlobalTempo Reset output port was not found.");
                RequireNotNull(clockBpmInput,
                    "Clock BPM input port was not found.");
                RequireNotNull(clockBeatsPerBarInput,
                    "Clock BeatsPerBar input port was not found.");
                RequireNotNull(clockResetInput,
                    "Clock Reset input port was not found.");
                Require(connectionManager.CreateConnectionPublic(
                        globalBpmOutput,
                        clockBpmInput),
                    "Failed to connect GlobalTempo.BPM to Clock.BPM.");
                Require(connectionManager.CreateConnectionPublic(
                        globalBeatsPerBarOutput,
                        clockBeatsPerBarInput),
                    "Failed to connect GlobalTempo.BeatsPerBar to Clock.BeatsPerBar.");
                Require(connectionManager.CreateConnectionPublic(
                        globalResetOutput,
                        clockResetInput),
                    "Failed to connect GlobalTempo.Reset to Clock.Reset.");
                // FieldNoise.Flow -> FieldScale.Flow (this edge survives loading)
                Port noiseFlowOutput = fieldNoise.GeneratedNode.FindPort("Flow", true);
                // Field graph: Noise feeds Scale, Scale and Shapes feed the two Blend inputs, and
                // Blend feeds Visualize. ReactionDiffusion feeds OpticalFlow, whose Flow goes to
                // FlowSmear, with ReactionDiffusion also connected as FlowSmear's Source.
                Port shapesFlowOutput =
                    fieldShapes.GeneratedNode.FindPort("Flow", true);
                Port opticalFlowOutput =
                    opticalFlow.GeneratedNode.FindPort("Flow", true);
                Port scaleFlowInput = fieldScale.GeneratedNode.FindPort("Flow", false);
                Port scaleFlowOutput = fieldScale.GeneratedNode.FindPort("Out", true);
                Port visualizeFlowInput =
                    fieldVisualize.GeneratedNode.FindPort("Flow", false);
                Port opticalFlowInput =
                    opticalFlow.GeneratedNode.FindPort("In", false);
                Port smearSourceInput =
                    flowSmear.GeneratedNode.FindPort("Source", false);
                Port smearFlowInput =
                    flowSmear.GeneratedNode.FindPort("Flow", false);
                Port moshOverrideInput =
                    datamosh.GeneratedNode.FindPort("MotionOverride", false);
                Port maskInput = maskMix.GeneratedNode.FindPort("Mask", false);
                RequireNotNull(noiseFlowOutput,
                    "FieldNoise Flow output port was not found.");
                RequireNotNull(shapesFlowOutput,
                    "FieldShapes Flow output port was not found.");
                RequireNotNull(opticalFlowOutput,
                    "OpticalFlow Flow output port was not found.");
                RequireNotNull(scaleFlowInput,
                    "FieldScale Flow input port was not found.");
                RequireNotNull(scaleFlowOutput,
                    "FieldScale Out port was not found.");
                RequireNotNull(visualizeFlowInput,
                    "FieldVisualize Flow input port was not found.");
                RequireNotNull(opticalFlowInput,
                    "OpticalFlow In port was not found.");
                RequireNotNull(smearSourceInput,
                    "FlowSmear Source port was not found.");
                RequireNotNull(smearFlowInput,
                    "FlowSmear Flow port was not found.");
                RequireNotNull(moshOverrideInput,
                    "Datamosh MotionOverride port was not found.");
                RequireNotNull(maskInput,
                    "MaskMix Mask port was not found.");
                // Every port lookup above is checked before the first edge is made, so a lookup
                // failure is reported by name rather than as a failed connection.
                Require(connectionManager.CreateConnectionPublic(
                            noiseFlowOutput, scaleFlowInput),
                    "Failed to connect FieldNoise.Flow to FieldScale.Flow.");
                Port blendAInput = fieldBlend.GeneratedNode.FindPort("A", false);
                Port blendBInput = fieldBlend.GeneratedNode.FindPort("B", false);
                Port blendOutput = fieldBlend.GeneratedNode.FindPort("Out", true);
                RequireNotNull(blendAInput,
                    "FieldBlend A input port was not found.");
                RequireNotNull(blendBInput,
                    "FieldBlend B input port was not found.");
                RequireNotNull(blendOutput,
                    "FieldBlend Out port was not found.");
                Require(connectionManager.CreateConnectionPublic(
                            scaleFlowOutput, blendAInput),
                    "Failed to connect FieldScale.Out to FieldBlend.A.");
                Require(connectionManager.CreateConnectionPublic(
                            shapesFlowOutput, blendBInput),
                    "Failed to connect FieldShapes.Flow to FieldBlend.B.");
                Require(connectionManager.CreateConnectionPublic(
                            blendOutput, visualizeFlowInput),
                    "Failed to connect FieldBlend.Out to FieldVisualize.Flow.");
                Require(connectionManager.CreateConnectionPublic(
                            reactionDiffusionOutput, opticalFlowInput),
                    "Failed to connect ReactionDiffusion.Out to OpticalFlow.In.");
                Require(connectionManager.CreateConnectionPublic(
                            opticalFlowOutput, smearFlowInput),
                    "Failed to connect OpticalFlow.Flow to FlowSmear.Flow.");
                Require(connectionManager.CreateConnectionPublic(
                            reactionDiffusionOutput, smearSourceInput),
                    "Failed to connect ReactionDiffusion.Out to FlowSmear.Source.");
                // Tolerant cross-category pairs without an explicit conversion node.
                Require(connectionManager.CreateConnectionPublic(
                            reactionDiffusionOutput, moshOverrideInput),
                    "Failed to connect ReactionDiffusion.Out (RT) to Datamosh.MotionOverride (tolerant conversion).");
                // Shapes.Flow feeds two inputs, Blend.B and MaskMix.Mask. The second carries a
                // FlowField into a texture input, and the check below expects MaskMix to receive a
                // non-null mask through it.
                Require(connectionManager.CreateConnectionPublic(
                            shapesFlowOutput, maskInput),
                    "Failed to connect FieldShapes.Flow (FlowField) to MaskMix.Mask (tolerant conversion).");
                // FieldConstant to MotionAmount is a separate FlowField edge. MotionAmount is
                // expected to hold the very object FieldConstant publishes.
                Port constantFlowOutput =
                    fieldConstant.GeneratedNode.FindPort("Flow", true);
                Port amountFlowInput =
                    motionAmount.GeneratedNode.FindPort("Flow", false);
                Port brightestInput =
                    brightestPoint.GeneratedNode.FindPort("In", false);
                RequireNotNull(constantFlowOutput,
                    "FieldConstant Flow output port was not found.");
                RequireNotNull(amountFlowInput,
                    "MotionAmount Flow input port was not found.");
                RequireNotNull(brightestInput,
                    "BrightestPoint In port was not found.");
                Require(connectionManager.CreateConnectionPublic(
                            constantFlowOutput, amountFlowInput),
                    "Failed to connect FieldConstant.Flow to MotionAmount.Flow.");
                Require(connectionManager.CreateConnectionPublic(
                            reactionDiffusionOutput, brightestInput),
                    "Failed to connect ReactionDiffusion.Out to BrightestPoint.In.");
                // Three frames pass so that the new connections can deliver their values to the
                // inputs before anything is read.
                await UniTask.DelayFrame(3);

                // DuplicateCommand is executed on a list holding only the reader. After three
                // frames exactly one new BufferRead must exist, and both must carry the user
                // label. The duplicate stays in the project and is saved with it.
                new DuplicateCommand(
                    new List<NodeBehaviour> { reader }).Execute();
                await UniTask.DelayFrame(3);
                List<BufferReadModule> readers =
                    sourceProject.modules.OfType<BufferReadModule>().ToList();
                Require(readers.Count == 2,
                    "Ctrl+D path did not create exactly one BufferRead duplicate.");
                foreach (BufferReadModule currentReader in readers)
                {
                    RequireModuleLabel(currentReader,
                        "RoundTrip Buffer Reader", "Ctrl+D BufferRead");
                }
                // The checks from here to the FrameBuffer JSON compare read-back runtime state
                // with the values set at the top. They also cover port IDs and connection limits
                // that the loaded project has to reproduce.
                Require(Mathf.Approximately(tape.currentCapacitySeconds.Value, 1.5f),
                    "FrameBuffer capacity state did not update.");
                Require(!tape.currentRecording.Value,
                    "FrameBuffer record input did not update runtime state.");
                Require(Mathf.Approximately(
                            reader.currentPosition.Value, 0.37f),
                    "BufferRead position input did not update runtime state.");
                Require(Mathf.Approximately(player.currentSpeed.Value, -1f),
                    "BufferPlayer speed input did not update runtime state.");
                Require(player.currentPlaying.Value &&
                        player.currentLoopEnabled.Value && player.loop.Value,
                    "BufferPlayer Play/Loop state did not update.");
                // Loop must exist as an input while LoopStart and LoopLength must not. A null
                // FindPort result means the port does not exist on the node.
                Require(player.GeneratedNode.FindPort("Loop", false) != null &&
                        player.GeneratedNode.FindPort("LoopStart", false) == null &&
                        player.GeneratedNode.FindPort("LoopLength", false) == null,
                    "BufferPlayer must expose Loop without Loop Start/Length ports.");
                // Speed, Scratch, Reset and Loop are looked up by these exact IDs. The
                // neutral-takeover and manual Scratch checks further down drive the Speed, Scratch
                // and Reset ports.
                Require(timeScratch.GeneratedNode.FindPort("Speed", false) != null &&
                        timeScratch.GeneratedNode.FindPort("Scratch", false) != null &&
                        timeScratch.GeneratedNode.FindPort("Reset", false) != null &&
                        timeScratch.GeneratedNode.FindPort("Loop", false) != null,
                    "TimeScratch control ports were not created with stable IDs.");
                Require(recorder.currentFps.Value == 24 &&
                        recorder.currentFileNamePrefix.Value == "roundtrip_rec",
                    "FileRecorder settings did not update.");
                // ReferenceEquals checks that the published and replayed buffers are the same
                // object. The tape's output and the recorder's DumpSource must both be tape.Buffer
                // itself.
                Require(ReferenceEquals(
                            tape.bufferOutput.Value, tape.Buffer),
                    "FrameBuffer reference was not published.");
                Require(ReferenceEquals(
                            recorder.dumpSource.Value, tape.Buffer),
                    "FileRecorder Dump Buffer did not replay the connected FrameBuffer reference.");
                Require(reader.buffer.Port.MaxConnections == 1 &&
                        player.buffer.Port.MaxConnections == 1 &&
                        timeScratch.buffer.Port.MaxConnections == 1 &&
                        recorder.dumpSource.Port.MaxConnections == 1,
                    "FrameBuffer inputs must allow one source.");
                Require(Mathf.Approximately(
                            shuffle.currentChaos.Value,
                            ExpectedShaderFxIntensity),
                    "BufferShuffle input did not update runtime state.");
                Require(Mathf.Approximately(
                            granular.currentPosition.Value,
                            ExpectedDrift),
                    "BufferGranular position did not update runtime state.");
                Require(Mathf.Approximately(
                            granular.currentReverseProbability.Value,
                            ExpectedText3DDepth),
                    "BufferGranular reverse chance did not update.");
                Require(Mathf.Approximately(
                            datamosh.currentAmount.Value,
                            ExpectedCopyScale),
                    "Datamosh amount did not update runtime state.");
                Require(!datamosh.currentEnabled.Value,
                    "Datamosh Enable input did not update runtime state.");
                Require(Mathf.Approximately(
                            displacement.currentDepth.Value,
                            ExpectedExtrudeSmooth),
                    "TimeDisplacement depth did not update runtime state.");
                Require(Mathf.Approximately(echo.currentDecay.Value,
                            ExpectedNoteOpacity),
                    "FrameEcho decay did not update runtime state.");
                // MoshLive's keyframe gate must read as an active keyframe pass, and its fps 24,
                // before save.
                Require(moshLive.currentKeyframePass.Value,
                    "MoshLive keyframe gate input did not update runtime state.");
                Require(moshLive.currentFps.Value == 24,
                    "MoshLive fps did not update runtime state.");
                // The bus is keyed by the group-scoped key built from the sending module and
                // channel name. A texture there shows SendRT has registered, while ReceiveRT
                // creating its own output is checked separately.
                Require(FeedbackBus.GetTexture(GroupScopeKeyFor(sendRt, "roundtrip_rt")) != null,
                    "SendRT did not publish its channel to the FeedbackBus.");
                Require(receiveRt.OutputTexture != null,
                    "ReceiveRT did not create an output texture.");
                // TryGetFloat returns false when the key is absent, so the whole condition fails
                // before busFloat is compared with 0.7.
                Require(FeedbackBus.TryGetFloat(GroupScopeKeyFor(sendFloat, "roundtrip_float"), out float busFloat) &&
                        Mathf.Approximately(busFloat, 0.7f),
                    "SendFloat did not publish its value to the FeedbackBus.");
                // Several frames have passed since the send, so the one-frame delay on
                // ReceiveFloat has already elapsed.
                Require(Mathf.Approximately(receiveFloat.LastReceived, 0.7f),
                    "ReceiveFloat did not receive the sent value with one frame delay.");
                // Removing a region leaves the mapper at three rect ports but the generator at two
                // region ports, region_0 and region_2. IDs are not renumbered, so rect_2 keeps its
                // edge from region_2.
                Require(uvMapper.RectPorts.Count == 3,
                    "UVMapper rect port count did not reach 3.");
                Require(uvGenerator.RegionPorts.Count == 2 &&
                        uvGenerator.RegionPorts[1].PortID == "region_2",
                    "UVGenerator middle-delete did not leave sparse port IDs (region_0, region_2).");
                // After the removal, regions[1] is the former third region, Region_2 with rect (0,
                // 0.5, 0.5, 0.5), and that value must have reached rect_2.
                Require(uvMapper.RectPorts[2].Wrapper.Value ==
                            uvGenerator.regions[1].uvRect,
                    "UVGenerator region rect did not flow to the connected UVMapper rect port.");
                // Both sides are queried: Reset and BeatsPerBar each exist as an input and as an
                // output, told apart by the boolean.
                Require(globalTempoNode.GeneratedNode.FindPort("In", false) != null &&
                        globalTempoNode.GeneratedNode.FindPort("Sync", false) != null &&
                        globalTempoNode.GeneratedNode.FindPort("Reset", false) != null &&
                        globalTempoNode.GeneratedNode.FindPort("BeatsPerBar", false) != null,
                    "GlobalTempo input ports were not created with stable IDs.");
                Require(globalTempoNode.GeneratedNode.FindPort("Out", true) != null &&
                        globalTempoNode.GeneratedNode.FindPort("BeatPosition", true) != null &&
                        globalTempoNode.GeneratedNode.FindPort("BeatsPerBar", true) != null &&
                        globalTempoNode.GeneratedNode.FindPort("BeatPhase", true) != null &&
                        globalTempoNode.GeneratedNode.FindPort("BarPhase", true) != null &&
                        globalTempoNode.GeneratedNode.FindPort("BeatTrig", true) != null &&
                        globalTempoNode.GeneratedNode.FindPort("BarTrig", true) != null &&
                        globalTempoNode.GeneratedNode.FindPort("Reset", true) != null,
                    "GlobalTempo transport output ports were not created with stable IDs.");
                Require(globalTempoNode.bpmInput.Port.MaxConnections == 1 &&
                        globalTempoNode.beatsPerBarInput.Port.MaxConnections == 1,
                    "GlobalTempo value inputs must allow one source.");
                // State and wrapper must agree. 123 was written through bpmInput, and currentBpm
                // must have followed.
                Require(Mathf.Approximately(globalTempoNode.currentBpm.Value, 123f) &&
                        Mathf.Approximately(
                            globalTempoNode.bpmInput.Value,
                            123f) &&
                        globalTempoNode.currentBeatsPerBar.Value == 3 &&
                        globalTempoNode.beatsPerBarInput.Value == 3,
                    "GlobalTempo state and input wrappers were not synchronized.");
                // Frames have passed since the last reset, so the running transport is expected
                // past beat 0, with both phases inside [0, 1).
                Require(globalTempoNode.CurrentBeatPosition > 0.0 &&
                        globalTempoNode.CurrentBeatPhase >= 0f &&
                        globalTempoNode.CurrentBeatPhase < 1f &&
                        globalTempoNode.CurrentBarPhase >= 0f &&
                        globalTempoNode.CurrentBarPhase < 1f,
                    "GlobalTempo continuous transport outputs were not updating.");
                Label globalStatusLabel = globalTempoNode.GeneratedNode
                    .Q<Label>("global-tempo-status");
                RequireNotNull(globalStatusLabel,
                    "GlobalTempo status label was not created.");
                // resolvedStyle.width is the laid-out width, so the label must already be laid out
                // at a fixed 180. A width that followed the text would change with each new
                // decimal value.
                Require(Mathf.Approximately(
                        globalStatusLabel.resolvedStyle.width,
                        180f),
                    "GlobalTempo status label width was not fixed against changing decimal values.");
                Require(clock.GeneratedNode.FindPort("BPM", false) != null &&
                        clock.GeneratedNode.FindPort("BeatPosition", false) != null &&
                        clock.GeneratedNode.FindPort("Sync", false) != null &&
                        clock.GeneratedNode.FindPort("Reset", false) != null &&
                        clock.GeneratedNode.FindPort("BeatsPerBar", false) != null,
                    "Clock input ports were not created with stable IDs.");
                Require(clock.GeneratedNode.FindPort("Beat", true) != null &&
                        clock.GeneratedNode.FindPort("Phase", true) != null &&
                        clock.GeneratedNode.FindPort("Count", true) != null,
                    "Clock output port IDs changed.");
                // The three value inputs take one source each. BeatPosition is among them, and its
                // single edge from ReceiveFloat is the one the checks below drive through
                // ActiveConnectionCount.
                Require(clock.bpmInput.Port.MaxConnections == 1 &&
                        clock.beatPositionInput.Port.MaxConnections == 1 &&
                        clock.beatsPerBarInput.Port.MaxConnections == 1,
                    "Clock value inputs must allow one source.");
                // The clock holds 123 BPM and 3 beats per bar, matching what was written and what
                // the GlobalTempo outputs now supply.
                Require(Mathf.Approximately(clock.currentBpm.Value, 123f) &&
                        Mathf.Approximately(clock.bpmInput.Value, 123f) &&
                        clock.currentBeatsPerBar.Value == 3 &&
                        clock.beatsPerBarInput.Value == 3,
                    "Clock persistent state and input wrappers were not synchronized.");
                // With BeatPosition connected, the clock uses 0.7 from ReceiveFloat. At division
                // index 5 the expected phase 0.11666667 is 0.7 / 6, a cycle of six beats or two
                // bars of 3.
                Require(clock.UsingExternalBeat &&
                        Math.Abs(clock.CurrentBeatPosition - 0.7) < 0.0001 &&
                        Mathf.Approximately(clock.CurrentPhase,
                            0.11666667f),
                    "Clock did not use the connected continuous Beat Position as its time source.");
                // External Sync rounds 0.7 to the nearest beat, 1.0, which gives phase 1 / 6 =
                // 0.16666667 in the six-beat cycle.
                clock.syncInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(Math.Abs(clock.CurrentBeatPosition - 1.0) < 0.0001 &&
                        Mathf.Approximately(
                            clock.CurrentPhase,
                            0.16666667f),
                    "Clock external Sync did not align the local beat position.");
                // External Reset makes the current point the local downbeat, so position, phase
                // and Count all read 0 afterwards.
                clock.resetInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(Math.Abs(clock.CurrentBeatPosition) < 0.0001 &&
                        Mathf.Approximately(clock.CurrentPhase, 0f) &&
                        clock.CurrentCount == 0,
                    "Clock external Reset did not establish a local downbeat.");
                // Writing ActiveConnectionCount directly imitates a disconnect without removing
                // the saved edge. RefreshBeatSourceForTest makes the clock pick its source again
                // at once, and the position must carry over as 0 rather than jump.
                clock.beatPositionInput.Port.ActiveConnectionCount.Value = 0;
                clock.RefreshBeatSourceForTest();
                Require(!clock.UsingExternalBeat &&
                        Math.Abs(clock.CurrentBeatPosition) < 0.0001,
                    "Clock did not fall back continuously to its BPM clock when Beat Position disconnected.");
                // 0.4878048780487805 s is 60 / 123, exactly one beat at 123 BPM, so the fallback
                // clock must reach beat 1.0.
                clock.AdvanceInternal(0.4878048780487805);
                Require(Math.Abs(clock.CurrentBeatPosition - 1.0) < 0.0001,
                    "Clock BPM fallback did not advance after Beat Position disconnected.");
                // Setting the count back to 1 puts the clock on the external value again, which
                // still reads 0.7.
                clock.beatPositionInput.Port.ActiveConnectionCount.Value = 1;
                clock.RefreshBeatSourceForTest();
                Require(clock.UsingExternalBeat &&
                        Math.Abs(clock.CurrentBeatPosition - 0.7) < 0.0001,
                    "Clock did not follow Beat Position again after reconnection.");
                // This reset travels through the GlobalTempo Reset output and its edge to the
                // clock's Reset input, not through the clock's own port.
                globalTempoNode.resetInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(Math.Abs(clock.CurrentBeatPosition) < 0.0001 &&
                        clock.CurrentCount == 0,
                    "GlobalTempo Reset output did not reset the connected Clock.");
                Require(!fxApply.currentOn.Value,
                    "FxApply enable input did not update runtime state.");
                // FxApply starts with one slot, fx_0, which must be recreated after load under the
                // same ID.
                Require(fxApply.SlotCount == 1,
                    "FxApply must start with one effect slot.");
                Port fxApplySlot0 =
                    fxApply.GeneratedNode.FindPort("fx_0", false);
                RequireNotNull(fxApplySlot0,
                    "FxApply dynamic slot fx_0 was not found.");
                Require(fxApplySlot0.MaxConnections == 1,
                    "FxApply effect slots must allow one source.");
                Require(fxApply.OutputTexture != null,
                    "FxApply did not create its output buffer.");
                // A non-null FxApply input shows the ReactionDiffusion texture arrived over the
                // edge. The same check is repeated on the loaded module.
                Require(fxApply.input.Value != null,
                    "FxApply did not receive the connected ReactionDiffusion texture.");
                Require(Mathf.Approximately(
                            fieldNoise.currentOffset.Value,
                            ExpectedDistanceWidth),
                    "FieldNoise offset input did not update runtime state.");
                // The format is compared with RenderTextureFormat.RGHalf, the two-channel
                // half-float format. FieldConstant is held to the same format further down.
                Require(fieldNoise.flowOutput.Value != null &&
                        fieldNoise.flowOutput.Value.Texture != null &&
                        fieldNoise.flowOutput.Value.Texture.format ==
                            RenderTextureFormat.RGHalf,
                    "FieldNoise must publish an RGHalf FlowField (encoding contract).");
                // ReferenceEquals requires FieldScale to hold the FieldNoise FlowField object
                // itself, not an equal copy.
                Require(ReferenceEquals(fieldScale.flowInput.Value,
                            fieldNoise.flowOutput.Value),
                    "FieldScale did not replay the connected FlowField reference.");
                Require(fieldScale.flowInput.Port.MaxConnections == 1 &&
                        visualizeFlowInput.MaxConnections == 1 &&
                        smearFlowInput.MaxConnections == 1 &&
                        moshOverrideInput.MaxConnections == 1,
                    "FlowField inputs must allow one source.");
                Require(Mathf.Approximately(fieldScale.currentGain.Value, -2f),
                    "FieldScale gain input did not update runtime state.");
                Require(Mathf.Approximately(
                            fieldBlend.currentMix.Value, 2.5f),
                    "FieldBlend mix input did not update runtime state.");
                // The count of 99 set earlier must have been clamped before this read.
                Require(fieldShapes.currentCount.Value ==
                            WideExtrudeSourceHeight,
                    "FieldShapes count did not self-clamp to the shader loop limit.");
                // The count is set to 5 after the clamp check, so 5 is saved and expected after
                // load.
                fieldShapes.currentCount.Value = 5;
                Require(Mathf.Approximately(
                            fieldShapes.currentStrength.Value, -0.6f),
                    "FieldShapes strength input did not update runtime state.");
                Require(Mathf.Approximately(
                            fieldShapes.currentPhase.Value,
                            ExpectedGridSpacing),
                    "FieldShapes phase input did not update runtime state.");
                Require(fieldShapes.flowOutput.Value != null &&
                        fieldShapes.flowOutput.Value.Texture != null,
                    "FieldShapes did not publish its FlowField.");
                Require(Mathf.Approximately(
                            fieldVisualize.currentGain.Value, 3f),
                    "FieldVisualize gain input did not update runtime state.");
                Require(fieldVisualize.OutputTexture != null,
                    "FieldVisualize did not create its output texture.");
                Require(Mathf.Approximately(
                            flowSmear.currentStrength.Value, 2.5f),
                    "FlowSmear strength input did not update runtime state.");
                Require(Mathf.Approximately(
                            flowSmear.currentPersistence.Value, 0.8f),
                    "FlowSmear persistence input did not update runtime state.");
                Require(flowSmear.flowInput.Value != null,
                    "FlowSmear did not receive the OpticalFlow field.");
                Require(flowSmear.OutputTexture != null,
                    "FlowSmear did not create its output buffer.");
                // The override input received a RenderTexture through the cross-category edge and
                // must expose a FlowField with a texture.
                Require(datamosh.motionOverride.Value != null &&
                        datamosh.motionOverride.Value.Texture != null,
                    "Datamosh MotionOverride did not accept a RenderTexture via tolerant conversion.");
                Require(maskMix.maskInput.Value != null,
                    "MaskMix Mask did not accept a FlowField via tolerant conversion.");
                Require(Mathf.Approximately(
                            fieldConstant.currentAngle.Value,
                            ExpectedMeshRendererRz),
                    "FieldConstant angle input did not update runtime state.");
                Require(Mathf.Approximately(
                            fieldConstant.currentStrength.Value, 0.5f),
                    "FieldConstant strength input did not update runtime state.");
                Require(fieldConstant.flowOutput.Value != null &&
                        fieldConstant.flowOutput.Value.Texture != null &&
                        fieldConstant.flowOutput.Value.Texture.format ==
                            RenderTextureFormat.RGHalf,
                    "FieldConstant must publish an RGHalf FlowField (encoding contract).");
                Require(ReferenceEquals(motionAmount.flowInput.Value,
                            fieldConstant.flowOutput.Value),
                    "MotionAmount did not replay the connected FlowField reference.");
                Require(Mathf.Approximately(motionAmount.currentGain.Value, 4f),
                    "MotionAmount gain did not update runtime state.");
                Require(brightestPoint.inInput.Value != null,
                    "BrightestPoint did not receive the connected ReactionDiffusion texture.");

                // Serializing the same module twice with JsonUtility must give identical text, so
                // an unchanged second save cannot differ from the first.
                string firstJson = JsonUtility.ToJson(tape.GetModuleData());
                string secondJson = JsonUtility.ToJson(tape.GetModuleData());
                Require(firstJson == secondJson,
                    "FrameBuffer second-save JSON was unstable.");

                // Two 8x8 ARGB32 textures serve as write source and read target for the direct
                // FrameBuffer checks. They are released and destroyed once those checks end.
                RenderTexture frameA = new RenderTexture(
                    8, 8, 0, RenderTextureFormat.ARGB32);
                frameA.Create();
                RenderTexture frameB = new RenderTexture(
                    8, 8, 0, RenderTextureFormat.ARGB32);
                frameB.Create();
                // With a fourth argument of 3, the store holds three frames, as the checks below
                // show. Two writes give Count 2 and absolute frames 0 to 1. TryRead(0f),
                // TryReadFrame(1) and TryReadAbsolute(1) must all succeed.
                FrameBuffer store = new FrameBuffer(
                    8, 8, 15, 3, false);
                store.Write(frameA);
                store.Write(frameA);
                Require(store.Count == 2,
                    "FrameBuffer did not count written frames.");
                Require(store.TotalWritten == 2 &&
                        store.OldestAbsoluteFrame == 0 &&
                        store.NewestAbsoluteFrame == 1,
                    "FrameBuffer absolute frame range was incorrect.");
                Require(store.TryRead(0f, frameB) &&
                        store.TryReadFrame(1, frameB),
                    "FrameBuffer read API failed.");
                Require(store.TryReadAbsolute(1, frameB),
                    "FrameBuffer absolute read failed.");
                // Two more writes make four in total. The three-frame ring then holds absolute
                // frames 1 to 3, so the oldest moves from 0 to 1.
                store.Write(frameA);
                store.Write(frameA);
                Require(store.TotalWritten == 4 &&
                        store.Count == 3 &&
                        store.OldestAbsoluteFrame == 1,
                    "FrameBuffer absolute range did not advance with the ring window.");
                // After Clear, Count is 0, and TryRead must return false instead of returning a
                // frame.
                store.Clear();
                Require(store.Count == 0 && !store.TryRead(0f, frameB),
                    "FrameBuffer clear/empty behavior failed.");
                store.Dispose();

                // Five writes into a five-frame store give absolute frames 0 to 4. Assigning
                // player.buffer directly overrides the wired tape buffer for these checks. The
                // tape buffer is assigned back after the loop store.
                FrameBuffer playbackStore = new FrameBuffer(
                    8, 8, 30, 5, false);
                for (int i = 0; i < 5; i++)
                {
                    playbackStore.Write(frameA);
                }
                player.buffer.Value = playbackStore;
                player.play.Value = true;
                player.loop.Value = false;
                player.speed.Value = 1f;
                // AdvancePlayhead takes the store and a frame step. Step 0 starts forward play at
                // the oldest frame, 0. A step of +2 reaches 2, +100 with Loop off clamps to the
                // newest frame 4, and a further +1 holds at 4.
                player.AdvancePlayhead(playbackStore, 0.0);
                Require(player.AbsolutePlayhead ==
                            playbackStore.OldestAbsoluteFrame,
                    "BufferPlayer forward playback did not initialize at the oldest fixed frame.");
                player.AdvancePlayhead(playbackStore, 2.0);
                Require(player.AbsolutePlayhead ==
                            playbackStore.OldestAbsoluteFrame + 2,
                    "BufferPlayer did not advance forward through a fixed buffer.");
                player.AdvancePlayhead(playbackStore, 100.0);
                Require(player.AbsolutePlayhead ==
                            playbackStore.NewestAbsoluteFrame,
                    "BufferPlayer Loop Off did not stop at the newest fixed frame.");
                player.AdvancePlayhead(playbackStore, 1.0);
                Require(player.AbsolutePlayhead ==
                            playbackStore.NewestAbsoluteFrame,
                    "BufferPlayer Loop Off did not hold the forward endpoint.");
                // Reverse: Retrigger with speed -1 jumps to the newest frame, 4. A step of -2
                // reaches 2, -100 clamps to the oldest frame 0, and -1 holds there while Loop is
                // off.
                player.speed.Value = -1f;
                player.retrigger.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(player.AbsolutePlayhead ==
                            playbackStore.NewestAbsoluteFrame,
                    "BufferPlayer reverse retrigger did not select the newest fixed frame.");
                player.AdvancePlayhead(playbackStore, -2.0);
                Require(player.AbsolutePlayhead ==
                            playbackStore.NewestAbsoluteFrame - 2,
                    "BufferPlayer did not advance backward through a fixed buffer.");
                player.AdvancePlayhead(playbackStore, -100.0);
                Require(player.AbsolutePlayhead ==
                            playbackStore.OldestAbsoluteFrame,
                    "BufferPlayer Loop Off did not stop at the oldest fixed frame.");
                player.AdvancePlayhead(playbackStore, -1.0);
                Require(player.AbsolutePlayhead ==
                            playbackStore.OldestAbsoluteFrame,
                    "BufferPlayer Loop Off did not hold the reverse endpoint.");
                // With Loop on, -1 from the oldest frame 0 wraps to the newest, 4. Then -2 gives
                // 2. Switching to speed 1 and stepping +1 must give 3, carrying on from the
                // current frame rather than jumping to an end.
                player.loop.Value = true;
                player.AdvancePlayhead(playbackStore, -1.0);
                Require(player.AbsolutePlayhead ==
                            playbackStore.NewestAbsoluteFrame,
                    "BufferPlayer reverse Loop did not wrap oldest to newest.");
                player.AdvancePlayhead(playbackStore, -2.0);
                long beforeSpeedSignChange = player.AbsolutePlayhead;
                player.speed.Value = 1f;
                player.AdvancePlayhead(playbackStore, 1.0);
                Require(player.AbsolutePlayhead ==
                            beforeSpeedSignChange + 1,
                    "BufferPlayer speed sign change jumped instead of reversing from the current frame.");
                playbackStore.Dispose();

                // The loop store is MinimumStartupFrames long and filled completely, so the loop
                // spans oldest to newest. currentSpeed and currentLoopEnabled are set directly on
                // the state, not through the wrappers.
                FrameBuffer loopStore = new FrameBuffer(
                    8, 8, 30,
                    MinimumStartupFrames, false);
                for (int i = 0;
                     i < MinimumStartupFrames;
                     i++)
                {
                    loopStore.Write(frameA);
                }
                player.buffer.Value = loopStore;
                player.currentSpeed.Value = -1f;
                player.currentLoopEnabled.Value = true;
                player.AdvancePlayhead(loopStore, 0.0);
                Require(player.AbsolutePlayhead ==
                            loopStore.NewestAbsoluteFrame,
                    "BufferPlayer reverse playback did not initialize at the newest frame.");
                Require(player.LoopStartAbsolute ==
                            loopStore.OldestAbsoluteFrame &&
                        player.LoopEndAbsolute ==
                            loopStore.NewestAbsoluteFrame,
                    "BufferPlayer did not derive its loop from the full input buffer.");
                // Each pass writes one frame, which moves the ring window on by one, and steps the
                // playhead back by one. The loop length must always equal Count, and the playhead
                // must stay inside the readable window. Each change of LoopStartAbsolute counts as
                // a relatch, and 180 passes must produce at least two.
                long previousLoopStart = player.LoopStartAbsolute;
                int loopRelatches = 0;
                for (int i = 0; i < 180; i++)
                {
                    loopStore.Write(frameA);
                    player.AdvancePlayhead(loopStore, -1.0);
                    Require(player.LoopEndAbsolute -
                                player.LoopStartAbsolute + 1 ==
                            loopStore.Count,
                        "BufferPlayer loop bounds no longer match the full input buffer.");
                    Require(player.AbsolutePlayhead >=
                                loopStore.OldestAbsoluteFrame &&
                            player.AbsolutePlayhead <=
                                loopStore.NewestAbsoluteFrame,
                        "BufferPlayer reverse playback entered an overwritten frame range.");
                    if (player.LoopStartAbsolute !=
                        previousLoopStart)
                    {
                        loopRelatches++;
                        previousLoopStart = player.LoopStartAbsolute;
                    }
                }
                Require(loopRelatches >= 2,
                    "BufferPlayer did not relatch the full live buffer on reverse wraps.");
                // A reverse Retrigger must restart at the loop end, which is also the newest
                // frame.
                player.retrigger.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(player.AbsolutePlayhead ==
                            loopStore.NewestAbsoluteFrame &&
                        player.AbsolutePlayhead ==
                            player.LoopEndAbsolute,
                    "BufferPlayer reverse retrigger did not restart from the loop end.");
                loopStore.Dispose();

                // The player is pointed back at the tape's buffer, matching its wired input,
                // before the scratch checks start.
                player.buffer.Value = tape.Buffer;
                // Four frames give absolute frames 0 to 3. Setting Speed to -1 starts scratching
                // at once, from the newest frame 3. A step of -2 reaches 1, and Speed 0 holds that
                // frame.
                FrameBuffer scratchStore = new FrameBuffer(
                    8, 8, 30, 4, false);
                for (int i = 0; i < 4; i++)
                {
                    scratchStore.Write(frameA);
                }
                timeScratch.buffer.Value = scratchStore;
                timeScratch.loop.Value = false;
                timeScratch.speed.Value = -1f;
                Require(timeScratch.currentActive.Value &&
                        timeScratch.AbsolutePlayhead ==
                            scratchStore.NewestAbsoluteFrame,
                    "TimeScratch Speed operation did not automatically start from live.");
                timeScratch.AdvanceScratch(scratchStore, -2.0);
                Require(timeScratch.AbsolutePlayhead ==
                            scratchStore.NewestAbsoluteFrame - 2,
                    "TimeScratch did not move backward through buffered history.");
                timeScratch.speed.Value = 0f;
                long heldScratchFrame = timeScratch.AbsolutePlayhead;
                timeScratch.AdvanceScratch(scratchStore, 0.0);
                Require(timeScratch.currentActive.Value &&
                        timeScratch.AbsolutePlayhead == heldScratchFrame,
                    "TimeScratch Speed zero did not hold the scratch frame.");
                // Reset returns to live mode: inactive, Speed 1 on both state and wrapper, and the
                // playhead at the newest frame. One more write then makes the newest frame 4 and
                // the oldest 1, and the inactive scratch must follow it.
                timeScratch.reset.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(!timeScratch.currentActive.Value &&
                        Mathf.Approximately(
                            timeScratch.currentSpeed.Value, 1f) &&
                        Mathf.Approximately(timeScratch.speed.Value, 1f) &&
                        timeScratch.AbsolutePlayhead ==
                            scratchStore.NewestAbsoluteFrame,
                    "TimeScratch Reset did not return to live and reset Speed to 1.");
                scratchStore.Write(frameA);
                timeScratch.AdvanceScratch(scratchStore, 0.0);
                Require(timeScratch.AbsolutePlayhead ==
                            scratchStore.NewestAbsoluteFrame,
                    "Inactive TimeScratch did not continue following the live write head.");
                // A step of -100 with Loop off stops at the oldest frame, 1. Two more writes move
                // the window to frames 3 through 6, yet the playhead must stay at 1, holding its
                // frame instead of following the moving oldest one.
                timeScratch.speed.Value = -1f;
                timeScratch.AdvanceScratch(scratchStore, -100.0);
                long oldestBoundaryFrame = timeScratch.AbsolutePlayhead;
                Require(oldestBoundaryFrame ==
                            scratchStore.OldestAbsoluteFrame,
                    "TimeScratch Loop Off did not reach the oldest readable frame.");
                scratchStore.Write(frameA);
                scratchStore.Write(frameA);
                timeScratch.AdvanceScratch(scratchStore, -1.0);
                Require(timeScratch.AbsolutePlayhead == oldestBoundaryFrame,
                    "TimeScratch Loop Off followed the moving oldest frame instead of holding its boundary image.");
                timeScratch.reset.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                // With Loop on, a -5 step from live must land somewhere inside the readable
                // window. The exact frame is not checked.
                timeScratch.loop.Value = true;
                timeScratch.speed.Value = -1f;
                timeScratch.AdvanceScratch(scratchStore, -5.0);
                Require(timeScratch.AbsolutePlayhead >=
                            scratchStore.OldestAbsoluteFrame &&
                        timeScratch.AbsolutePlayhead <=
                            scratchStore.NewestAbsoluteFrame,
                    "TimeScratch Loop entered an unreadable frame range.");
                // Setting ActiveConnectionCount to 1 makes Speed look connected. A Reset while
                // that Speed is not 1 arms a neutral takeover: -0.5 from the port must not restart
                // scratching, 1 releases the takeover, and then -0.5 must start it again.
                timeScratch.speed.Port.ActiveConnectionCount.Value = 1;
                timeScratch.reset.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(timeScratch.IsAwaitingSpeedNeutral,
                    "TimeScratch Reset did not arm neutral takeover for a connected non-neutral Speed.");
                timeScratch.speed.Port.Value.SetValueAndForceNotify(-0.5f);
                Require(!timeScratch.currentActive.Value &&
                        Mathf.Approximately(
                            timeScratch.currentSpeed.Value, 1f),
                    "TimeScratch restarted before the connected Speed returned to neutral.");
                timeScratch.speed.Port.Value.SetValueAndForceNotify(1f);
                Require(!timeScratch.IsAwaitingSpeedNeutral,
                    "TimeScratch did not release neutral takeover at Speed one.");
                timeScratch.speed.Value = -0.5f;
                Require(timeScratch.currentActive.Value &&
                        Mathf.Approximately(
                            timeScratch.currentSpeed.Value, -0.5f),
                    "TimeScratch did not re-arm after neutral takeover completed.");
                // Back to unconnected, Reset followed by the manual Scratch trigger must start
                // scratching from live at Speed 1. A final Reset leaves the scratch live before
                // the tape buffer is assigned back.
                timeScratch.speed.Port.ActiveConnectionCount.Value = 0;
                timeScratch.reset.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                timeScratch.scratch.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                Require(timeScratch.currentActive.Value &&
                        timeScratch.AbsolutePlayhead ==
                            scratchStore.NewestAbsoluteFrame,
                    "TimeScratch manual Scratch trigger did not start at live with Speed one.");
                timeScratch.reset.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                timeScratch.buffer.Value = tape.Buffer;

                scratchStore.Dispose();
                // Loop on and Speed ExpectedExtrudeSmooth are the scratch settings saved and
                // compared after load.
                timeScratch.loop.Value = true;
                timeScratch.speed.Value = ExpectedExtrudeSmooth;
                // The final argument true selects the texture-array store. After one write, the
                // shader view must report an array, write index 1 and count 0.
                FrameBuffer textureArrayStore = new FrameBuffer(8, 8, 15, 3,
                    true);
                textureArrayStore.Write(frameA);
                Require(textureArrayStore.TryGetTextureArray(
                            out Texture2DArray shaderArray,
                            out int shaderWriteIndex,
                            out int shaderCount) &&
                        shaderArray != null &&
                        shaderWriteIndex == 1 &&
                        shaderCount == 0,
                    "TextureArrayFrameStore did not expose deterministic shader access state.");
                textureArrayStore.Dispose();

                // Both textures are released and then destroyed, because they were created here
                // and are not owned by any module.
                frameA.Release();
                frameB.Release();
                Destroy(frameA);
                Destroy(frameB);

                // The 44 creations above plus the duplicate reader give 45 modules. The expected
                // 29 matches the edges made above once the middle UV region's edge goes with its
                // port, the Layer swaps are counted once, and the duplicate adds none.
                CheckEqual("Record.SourceModuleCount", 45,
                    sourceProject.modules.Count);
                CheckEqual("Record.SourceConnectionCount", 29,
                    sourceProject.connections.Count);
                // The serialized data and the snapshot are both taken before the project is
                // destroyed. The data drives the load, and the snapshot is the reference for both
                // later comparisons.
                NodeProjectInformation sourceData =
                    serializer.SerializeProject(sourceProject);
                ProjectSnapshot sourceSnapshot =
                    ProjectSnapshot.Capture(sourceProject);
                report.AddPass("Record.SourceSerialized",
                    "45 modules and 29 connections serialized.");

                // ClearAllConnections works on the active project, so the source is made active,
                // cleared, and control returned to the original project before deletion.
                // sourceProject is then set to null so the finally block does not delete it again.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "Record source project could not be deleted.");
                sourceProject = null;
                // 77 BPM in 4/4 differs from the saved 123 BPM in 3 beats per bar, so the values
                // checked on the loaded GlobalTempo and Clock can only come from the saved data.
                sharedTempo.RestoreTransportState(0.0, 77f, 4);
                await UniTask.DelayFrame(3);

                // Exercise the destroy -> load path.
                loadedProject = await serializer.LoadProject(sourceData);
                // The loaded project is held in the outer variable right away, so the finally
                // block can delete it if a later check fails.
                RequireNotNull(loadedProject,
                    "Record project load returned null.");
                // Ten frames pass before the loaded project is snapshotted and compared with the
                // source snapshot.
                await UniTask.DelayFrame(10);

                ProjectSnapshot loadedSnapshot =
                    ProjectSnapshot.Capture(loadedProject);
                CompareSnapshots(sourceSnapshot, loadedSnapshot,
                    "Record.AfterLoad");

                // Types present once are fetched with FindModule. LayerSelect and BufferRead are
                // present twice and are gathered with OfType into lists instead.
                FrameBufferModule loadedTape =
                    FindModule<FrameBufferModule>(loadedProject);
                BufferPlayerModule loadedPlayer =
                    FindModule<BufferPlayerModule>(loadedProject);
                TimeScratchModule loadedScratch =
                    FindModule<TimeScratchModule>(loadedProject);
                FileRecorderModule loadedRecorder =
                    FindModule<FileRecorderModule>(loadedProject);
                BufferShuffleModule loadedShuffle =
                    FindModule<BufferShuffleModule>(loadedProject);
                BufferGranularModule loadedGranular =
                    FindModule<BufferGranularModule>(loadedProject);
                DatamoshModule loadedDatamosh =
                    FindModule<DatamoshModule>(loadedProject);
                TimeDisplacementModule loadedDisplacement =
                    FindModule<TimeDisplacementModule>(loadedProject);
                FrameEchoModule loadedEcho =
                    FindModule<FrameEchoModule>(loadedProject);
                GlobalTempoModule loadedGlobalTempo =
                    FindModule<GlobalTempoModule>(loadedProject);
                ClockModule loadedClock = FindModule<ClockModule>(loadedProject);
                AudioFilePlayerModule loadedAudioPlayer = FindModule<AudioFilePlayerModule>(loadedProject);
                ReactionDiffusionModule loadedReactionDiffusion =
                    FindModule<ReactionDiffusionModule>(loadedProject);
                MaskMixModule loadedMaskMix =
                    FindModule<MaskMixModule>(loadedProject);
                MoshLiveModule loadedMoshLive =
                    FindModule<MoshLiveModule>(loadedProject);
                SendRTModule loadedSendRt =
                    FindModule<SendRTModule>(loadedProject);
                ReceiveRTModule loadedReceiveRt =
                    FindModule<ReceiveRTModule>(loadedProject);
                SendFloatModule loadedSendFloat =
                    FindModule<SendFloatModule>(loadedProject);
                ReceiveFloatModule loadedReceiveFloat =
                    FindModule<ReceiveFloatModule>(loadedProject);
                UVGeneratorModule loadedUvGenerator =
                    FindModule<UVGeneratorModule>(loadedProject);
                UVMapperModule loadedUvMapper =
                    FindModule<UVMapperModule>(loadedProject);
                FxApplyModule loadedFxApply =
                    FindModule<FxApplyModule>(loadedProject);
                FieldNoiseModule loadedNoise =
                    FindModule<FieldNoiseModule>(loadedProject);
                FieldShapesModule loadedShapes =
                    FindModule<FieldShapesModule>(loadedProject);
                OpticalFlowModule loadedOpticalFlow =
                    FindModule<OpticalFlowModule>(loadedProject);
                FieldScaleModule loadedScale =
                    FindModule<FieldScaleModule>(loadedProject);
                FieldBlendModule loadedBlend =
                    FindModule<FieldBlendModule>(loadedProject);
                IFFilterModule loadedIF =
                    FindModule<IFFilterModule>(loadedProject);
                FieldVisualizeModule loadedVisualize =
                    FindModule<FieldVisualizeModule>(loadedProject);
                FlowSmearModule loadedSmear =
                    FindModule<FlowSmearModule>(loadedProject);
                FieldConstantModule loadedConstant =
                    FindModule<FieldConstantModule>(loadedProject);
                MotionAmountModule loadedAmount =
                    FindModule<MotionAmountModule>(loadedProject);
                BrightestPointModule loadedBrightest =
                    FindModule<BrightestPointModule>(loadedProject);
                LayerSeekModule loadedSeek =
                    FindModule<LayerSeekModule>(loadedProject);
                LayerVolumeModule loadedLayerVolume =
                    FindModule<LayerVolumeModule>(loadedProject);
                LayerLoopModule loadedLayerLoop =
                    FindModule<LayerLoopModule>(loadedProject);
                LayerHotCueModule loadedLayerHotCue =
                    FindModule<LayerHotCueModule>(loadedProject);
                BeatQuantizeModule loadedBeatQuantize =
                    FindModule<BeatQuantizeModule>(loadedProject);
                LayerWaveformModule loadedLayerWaveform =
                    FindModule<LayerWaveformModule>(loadedProject);
                LayerJogWheelModule loadedJogWheel =
                    FindModule<LayerJogWheelModule>(loadedProject);
                JogWheelModule loadedMidiJogWheel =
                    FindModule<JogWheelModule>(loadedProject);
                List<LayerSelectModule> loadedLayerSelects =
                    loadedProject.modules
                        .OfType<LayerSelectModule>()
                        .ToList();

                // Each loaded module is checked for null before its state is read, so the message
                // names the type that did not come back.
                RequireNotNull(loadedTape,
                    "Loaded Record project has no FrameBufferModule.");
                RequireNotNull(loadedPlayer,
                    "Loaded Record project has no BufferPlayerModule.");
                RequireNotNull(loadedScratch,
                    "Loaded Record project has no TimeScratchModule.");
                RequireNotNull(loadedRecorder,
                    "Loaded Record project has no FileRecorderModule.");
                RequireNotNull(loadedShuffle,
                    "Loaded Record project has no BufferShuffleModule.");
                RequireNotNull(loadedGranular,
                    "Loaded Record project has no BufferGranularModule.");
                RequireNotNull(loadedDatamosh,
                    "Loaded Record project has no DatamoshModule.");
                RequireNotNull(loadedDisplacement,
                    "Loaded Record project has no TimeDisplacementModule.");
                RequireNotNull(loadedEcho,
                    "Loaded Record project has no FrameEchoModule.");
                RequireNotNull(loadedGlobalTempo,
                    "Loaded project has no GlobalTempoModule.");
                RequireNotNull(loadedClock,
                    "Loaded project has no ClockModule.");
                RequireNotNull(loadedAudioPlayer,
                    "Loaded project has no AudioFilePlayerModule.");
                RequireNotNull(loadedReactionDiffusion,
                    "Loaded project has no ReactionDiffusionModule.");
                RequireNotNull(loadedMaskMix,
                    "Loaded project has no MaskMixModule.");
                RequireNotNull(loadedMoshLive,
                    "Loaded project has no MoshLiveModule.");
                RequireNotNull(loadedSendRt,
                    "Loaded project has no SendRTModule.");
                RequireNotNull(loadedReceiveRt,
                    "Loaded project has no ReceiveRTModule.");
                RequireNotNull(loadedSendFloat,
                    "Loaded project has no SendFloatModule.");
                RequireNotNull(loadedReceiveFloat,
                    "Loaded project has no ReceiveFloatModule.");
                RequireNotNull(loadedFxApply,
                    "Loaded project has no FxApplyModule.");
                RequireNotNull(loadedNoise,
                    "Loaded project has no FieldNoiseModule.");
                RequireNotNull(loadedShapes,
                    "Loaded project has no FieldShapesModule.");
                RequireNotNull(loadedOpticalFlow,
                    "Loaded project has no OpticalFlowModule.");
                RequireNotNull(loadedScale,
                    "Loaded project has no FieldScaleModule.");
                RequireNotNull(loadedVisualize,
                    "Loaded project has no FieldVisualizeModule.");
                RequireNotNull(loadedSmear,
                    "Loaded project has no FlowSmearModule.");
                RequireNotNull(loadedConstant,
                    "Loaded project has no FieldConstantModule.");
                RequireNotNull(loadedAmount,
                    "Loaded project has no MotionAmountModule.");
                RequireNotNull(loadedBrightest,
                    "Loaded project has no BrightestPointModule.");
                RequireNotNull(loadedSeek,
                    "Loaded project has no LayerSeekModule.");
                RequireNotNull(loadedLayerVolume,
                    "Loaded project has no LayerVolumeModule.");
                RequireNotNull(loadedLayerLoop,
                    "Loaded project has no LayerLoopModule.");
                RequireNotNull(loadedLayerHotCue,
                    "Loaded project has no LayerHotCueModule.");
                RequireNotNull(loadedBeatQuantize,
                    "Loaded project has no BeatQuantizeModule.");
                RequireNotNull(loadedLayerWaveform,
                    "Loaded project has no LayerWaveformModule.");
                RequireNotNull(loadedJogWheel,
                    "Loaded project has no LayerJogWheelModule.");
                RequireNotNull(loadedMidiJogWheel,
                    "Loaded project has no JogWheelModule.");
                // Both LayerSelects and both BufferReads must come back, and the readers must
                // still carry the label the duplicate copied.
                Require(loadedLayerSelects.Count == 2,
                    $"Loaded project restored {loadedLayerSelects.Count} LayerSelectModule(s) instead of 2.");
                List<BufferReadModule> loadedReaders =
                    loadedProject.modules
                        .OfType<BufferReadModule>()
                        .ToList();
                Require(loadedReaders.Count == 2,
                    "Loaded project did not restore both BufferRead modules from the Ctrl+D fixture.");
                foreach (BufferReadModule loadedReader in loadedReaders)
                {
                    RequireModuleLabel(loadedReader,
                        "RoundTrip Buffer Reader",
                        "Loaded BufferRead");
                }

                // The tape's frames are not saved, so the loaded buffer must be empty while its
                // settings (Shader Access, the record gate and 1 fps) come back.
                Require(loadedTape.Buffer.Count == 0,
                    "FrameBuffer contents must be volatile after load.");
                Require(loadedTape.currentShaderAccess.Value,
                    "FrameBuffer Shader Access was not restored.");
                Require(!loadedTape.currentRecording.Value,
                    "FrameBuffer record gate was not restored.");
                Require(loadedTape.currentStoreFps.Value ==
                            FrameBufferModule.StoreFps.Fps1,
                    "FrameBuffer 1fps state was not restored.");
                Require(Mathf.Approximately(
                            loadedPlayer.currentSpeed.Value, -1f),
                    "BufferPlayer reverse speed was not restored.");
                Require(loadedPlayer.currentPlaying.Value &&
                        loadedPlayer.currentLoopEnabled.Value &&
                        loadedPlayer.loop.Value,
                    "BufferPlayer Play/Loop state was not restored.");
                // The scratch comes back with the Speed and Loop set after the scratch checks, in
                // live mode, connected to the loaded tape's buffer object, and with an output
                // texture.
                Require(Mathf.Approximately(
                            loadedScratch.currentSpeed.Value,
                            ExpectedExtrudeSmooth) &&
                        Mathf.Approximately(
                            loadedScratch.speed.Value,
                            ExpectedExtrudeSmooth) &&
                        loadedScratch.currentLoopEnabled.Value &&
                        loadedScratch.loop.Value,
                    "TimeScratch Speed/Loop state or input wrappers were not restored.");
                Require(!loadedScratch.currentActive.Value,
                    "TimeScratch volatile active state must restore in live mode.");
                Require(ReferenceEquals(
                            loadedScratch.buffer.Value,
                            loadedTape.Buffer),
                    "TimeScratch FrameBuffer connection was not restored.");
                Require(loadedScratch.output.RenderTexture != null,
                    "TimeScratch output texture was not initialized after load.");
                Require(loadedRecorder.currentFps.Value == 24 &&
                        loadedRecorder.currentFileNamePrefix.Value ==
                            "roundtrip_rec",
                    "FileRecorder settings were not restored.");
                Require(Mathf.Approximately(
                            loadedShuffle.currentChaos.Value,
                            ExpectedShaderFxIntensity),
                    "BufferShuffle state was not restored.");
                Require(Mathf.Approximately(
                            loadedGranular.currentPosition.Value,
                            ExpectedDrift),
                    $"BufferGranular state was not restored: {loadedGranular.currentPosition.Value}.");
                Require(Mathf.Approximately(
                            loadedGranular.currentReverseProbability.Value,
                            ExpectedText3DDepth),
                    "BufferGranular reverse chance was not restored.");
                Require(Mathf.Approximately(
                            loadedGranular.currentSpeedJitter.Value,
                            0.5f),
                    "BufferGranular speed jitter was not restored.");
                Require(Mathf.Approximately(
                            loadedDatamosh.currentAmount.Value,
                            ExpectedCopyScale),
                    "Datamosh state was not restored.");
                Require(!loadedDatamosh.currentEnabled.Value,
                    "Datamosh Enable state was not restored.");
                Require(Mathf.Approximately(
                            loadedDisplacement.currentDepth.Value,
                            ExpectedExtrudeSmooth),
                    "TimeDisplacement state was not restored.");
                Require(Mathf.Approximately(loadedEcho.currentDecay.Value,
                            ExpectedNoteOpacity),
                    "FrameEcho state was not restored.");
                // State and input wrapper are both checked for each value, so a load that restores
                // one without the other is caught.
                Require(Mathf.Approximately(
                            loadedGlobalTempo.currentBpm.Value, 123f) &&
                        Mathf.Approximately(
                            loadedGlobalTempo.bpmInput.Value, 123f) &&
                        loadedGlobalTempo.currentBeatsPerBar.Value == 3 &&
                        loadedGlobalTempo.beatsPerBarInput.Value == 3,
                    "GlobalTempo BPM, Beats/Bar, or input wrappers were not restored.");
                // Division index 5 is the value left on the clock after the external-beat checks.
                Require(loadedClock.currentDivisionIndex.Value == 5 &&
                        Mathf.Approximately(
                            loadedClock.currentBpm.Value, 123f) &&
                        Mathf.Approximately(
                            loadedClock.bpmInput.Value, 123f) &&
                        loadedClock.currentBeatsPerBar.Value == 3 &&
                        loadedClock.beatsPerBarInput.Value == 3,
                    "Clock division, BPM, Beats/Bar, or input wrappers were not restored.");
                // All four clock inputs must report one active connection after load. The clock
                // must again use the external beat, reading the same value ReceiveFloat last
                // received.
                Require(loadedClock.bpmInput.Port.ActiveConnectionCount.Value == 1 &&
                        loadedClock.beatsPerBarInput.Port.ActiveConnectionCount.Value == 1 &&
                        loadedClock.resetInput.Port.ActiveConnectionCount.Value == 1 &&
                        loadedClock.beatPositionInput.Port.ActiveConnectionCount.Value == 1 &&
                        loadedClock.UsingExternalBeat &&
                        Mathf.Approximately(
                            loadedClock.beatPositionInput.Value,
                            loadedReceiveFloat.LastReceived),
                    "GlobalTempo-to-Clock or BeatPosition connections were not restored.");
                // Exercise the restored GlobalTempo Reset -> Clock Reset
                // connection deterministically.
                loadedGlobalTempo.resetInput.Port.Value.SetValueAndForceNotify(
                    UniRx.Unit.Default);
                // Position 0 and Count 0 show the reset arrived over the restored GlobalTempo
                // Reset edge.
                Require(Math.Abs(loadedClock.CurrentBeatPosition) < 0.0001 &&
                        loadedClock.CurrentCount == 0,
                    "Restored GlobalTempo Reset connection did not reset Clock.");
                Require(loadedAudioPlayer.currentFilePath.Value ==
                            "/tmp/roundtrip_missing_audio.wav",
                    "AudioFilePlayer path was not restored.");
                Require(!loadedAudioPlayer.currentLoop.Value,
                    "AudioFilePlayer loop state was not restored.");
                Require(Mathf.Approximately(loadedReactionDiffusion.feed.Value,
                            0.041f),
                    "ReactionDiffusion feed was not restored.");
                Require(Mathf.Approximately(loadedReactionDiffusion.kill.Value,
                            0.059f),
                    "ReactionDiffusion kill was not restored.");
                Require(Mathf.Approximately(loadedReactionDiffusion.speed.Value,
                            4f),
                    "ReactionDiffusion speed was not restored.");
                Require(loadedMaskMix.currentInvert.Value,
                    "MaskMix invert was not restored.");
                Require(loadedMoshLive.currentKeyframePass.Value,
                    "MoshLive keyframe gate was not restored.");
                Require(loadedMoshLive.keyframeGate.Value,
                    "MoshLive keyframe gate wrapper was not restored.");
                Require(loadedMoshLive.currentFps.Value == 24,
                    "MoshLive fps was not restored.");
                Require(loadedMoshLive.currentKeyframeInterval.Value == 60,
                    "MoshLive keyframe interval was not restored.");
                Require(loadedMoshLive.currentScale.Value ==
                            MoshLiveModule.ResolutionScale.Quarter,
                    "MoshLive resolution scale was not restored.");
                Require(loadedSendRt.currentChannel.Value == "roundtrip_rt",
                    "SendRT channel name was not restored.");
                Require(loadedSendRt.currentPrecision.Value == SendRTModule.Precision.Half,
                    "SendRT precision was not restored.");
                // Scope was never set before save, and Group is expected as the restored value for
                // all four wireless modules. The bus keys used below are group-scoped as well.
                Require(loadedSendRt.currentScope.Value == ChannelScope.Group,
                    "SendRT scope was not restored.");
                Require(loadedReceiveRt.currentScope.Value == ChannelScope.Group,
                    "ReceiveRT scope was not restored.");
                Require(loadedSendFloat.currentScope.Value == ChannelScope.Group,
                    "SendFloat scope was not restored.");
                Require(loadedReceiveFloat.currentScope.Value == ChannelScope.Group,
                    "ReceiveFloat scope was not restored.");
                // Half precision must yield an ARGBHalf texture on the bus under the loaded
                // sender's key.
                Require(FeedbackBus.GetTexture(GroupScopeKeyFor(loadedSendRt, "roundtrip_rt")).format ==
                            RenderTextureFormat.ARGBHalf,
                    "SendRT precision was not applied to the bus buffers.");
                Require(loadedReceiveRt.currentChannel.Value == "roundtrip_rt",
                    "ReceiveRT channel name was not restored.");
                Require(loadedSendFloat.currentChannel.Value == "roundtrip_float",
                    "SendFloat channel name was not restored.");
                Require(loadedReceiveFloat.currentChannel.Value == "roundtrip_float",
                    "ReceiveFloat channel name was not restored.");
                Require(FeedbackBus.GetTexture(GroupScopeKeyFor(loadedSendRt, "roundtrip_rt")) != null,
                    "SendRT did not re-register its channel after load (wireless re-link failed).");
                Require(loadedReceiveRt.OutputTexture != null,
                    "ReceiveRT output was not recreated after load.");
                RequireNotNull(loadedUvGenerator,
                    "Loaded project has no UVGeneratorModule.");
                RequireNotNull(loadedUvMapper,
                    "Loaded project has no UVMapperModule.");
                // After load, two regions and the sparse IDs region_0 and region_2 come back from
                // the saved list, and the mapper keeps three rects. rect_0 and rect_2 are
                // reconnected. rect_1 stays unconnected but keeps the value (0.5, 0, 0.5, 0.5) it
                // received from Region_1 before that region was removed.
                Require(loadedUvGenerator.regions.Count == 2,
                    "UVGenerator regions were not restored.");
                Require(loadedUvGenerator.regions[1].uvRect ==
                            new Rect(0f, 0.5f, 0.5f, 0.5f),
                    "UVGenerator region rect value was not restored.");
                Require(loadedUvGenerator.RegionPorts.Count == 2 &&
                        loadedUvGenerator.RegionPorts[0].PortID == "region_0" &&
                        loadedUvGenerator.RegionPorts[1].PortID == "region_2",
                    "UVGenerator sparse region port IDs were not restored from the saved ID list.");
                Require(loadedUvMapper.RectPorts.Count == 3,
                    "UVMapper rect port count was not restored.");
                Require(loadedUvMapper.RectPorts[0].IsConnected &&
                        loadedUvMapper.RectPorts[2].IsConnected,
                    "UVGenerator→UVMapper dynamic edges (sparse region_N→rect_N) were not reconnected after load.");
                Require(!loadedUvMapper.RectPorts[1].IsConnected,
                    "UVMapper rect_1 should stay unconnected after load (its region was deleted).");
                Require(loadedUvMapper.RectPorts[1].Wrapper.Value ==
                            new Rect(0.5f, 0f, 0.5f, 0.5f),
                    "UVMapper unconnected rect value was not restored.");
                Require(loadedUvMapper.RectPorts[2].Wrapper.Value ==
                            loadedUvGenerator.regions[1].uvRect,
                    "Connected UVMapper rect value did not restore/flow after load.");
                Require(Mathf.Approximately(loadedSendFloat.input.Value, 0.7f),
                    "SendFloat input value was not restored.");
                // ReceiveFloat on the loaded project must see 0.7 again, which requires the loaded
                // SendFloat to have published on the same channel.
                Require(Mathf.Approximately(
                            loadedReceiveFloat.LastReceived, 0.7f),
                    "ReceiveFloat did not re-link to the restored SendFloat channel after load.");
                Require(!loadedFxApply.currentOn.Value,
                    "FxApply enable state was not restored.");
                Require(!loadedFxApply.enableInput.Value,
                    "FxApply enable wrapper was not restored.");
                Require(loadedFxApply.SlotCount == 1,
                    "FxApply effect slot count was not restored.");
                RequireNotNull(loadedFxApply.GeneratedNode.FindPort("fx_0", false),
                    "FxApply dynamic slot fx_0 was not recreated after load.");
                Require(loadedFxApply.input.Value != null,
                    "FxApply In connection to ReactionDiffusion was not restored.");
                Require(loadedFxApply.OutputTexture != null,
                    "FxApply output buffer was not recreated after load.");
                Require(Mathf.Approximately(loadedNoise.currentScale.Value, 5f),
                    "FieldNoise scale was not restored.");
                Require(Mathf.Approximately(loadedNoise.currentSpeed.Value,
                            1.5f),
                    "FieldNoise speed was not restored.");
                Require(loadedNoise.currentSeed.Value == 4242,
                    "FieldNoise seed was not restored.");
                Require(Mathf.Approximately(
                            loadedNoise.currentOffset.Value,
                            ExpectedDistanceWidth) &&
                        Mathf.Approximately(
                            loadedNoise.offsetInput.Value,
                            ExpectedDistanceWidth),
                    "FieldNoise offset (state or wrapper) was not restored.");
                Require(loadedShapes.currentShape.Value ==
                            FieldShapesModule.ShapeType.Star,
                    "FieldShapes shape was not restored.");
                // The expected count is 5, the value set after the clamp check, not the clamped
                // value.
                Require(loadedShapes.currentCount.Value == 5,
                    "FieldShapes count was not restored.");
                Require(Mathf.Approximately(
                            loadedShapes.currentSize.Value,
                            ExpectedText3DDepth),
                    "FieldShapes size was not restored.");
                Require(Mathf.Approximately(
                            loadedShapes.currentStrength.Value, -0.6f) &&
                        Mathf.Approximately(
                            loadedShapes.strengthInput.Value, -0.6f),
                    "FieldShapes strength (state or wrapper) was not restored.");
                Require(Mathf.Approximately(
                            loadedShapes.currentPhase.Value,
                            ExpectedGridSpacing),
                    "FieldShapes phase was not restored.");
                Require(loadedShapes.currentSeed.Value == 777,
                    "FieldShapes seed was not restored.");
                Require(loadedOpticalFlow.currentBlockSize.Value ==
                            OpticalFlowModule.BlockSize.Large32,
                    "OpticalFlow block size was not restored.");
                Require(Mathf.Approximately(
                            loadedOpticalFlow.currentScale.Value, 2f),
                    "OpticalFlow scale was not restored.");
                Require(Mathf.Approximately(
                            loadedScale.currentGain.Value, -2f) &&
                        Mathf.Approximately(
                            loadedScale.gainInput.Value, -2f),
                    "FieldScale gain (state or wrapper) was not restored.");
                Require(Mathf.Approximately(
                            loadedScale.currentRotate.Value, 90f),
                    "FieldScale rotate was not restored.");
                Require(loadedScale.currentInvert.Value,
                    "FieldScale invert was not restored.");
                Require(Mathf.Approximately(
                            loadedBlend.currentMix.Value, 2.5f) &&
                        Mathf.Approximately(
                            loadedBlend.mixInput.Value, 2.5f),
                    "FieldBlend mix (state or wrapper) was not restored.");
                Require(loadedBlend.currentMode.Value ==
                            FieldBlendModule.BlendMode.Lerp,
                    "FieldBlend mode was not restored.");
                Require(Mathf.Approximately(
                            loadedIF.currentValueA.Value, 0.5f) &&
                        Mathf.Approximately(
                            loadedIF.floatInputA.Value, 0.5f),
                    "IFFilter A (state or wrapper) was not restored.");
                Require(Mathf.Approximately(
                            loadedIF.currentValueB.Value, 0.25f) &&
                        Mathf.Approximately(
                            loadedIF.floatInputB.Value, 0.25f),
                    "IFFilter B (state or wrapper) was not restored.");
                Require(loadedIF.currentCondition.Value ==
                            IFFilterModule.Conditions.LessOrEqual,
                    "IFFilter condition was not restored.");
                Require(Mathf.Approximately(
                            loadedVisualize.currentGain.Value, 3f),
                    "FieldVisualize gain was not restored.");
                Require(Mathf.Approximately(
                            loadedSmear.currentStrength.Value, 2.5f),
                    "FlowSmear strength was not restored.");
                Require(Mathf.Approximately(
                            loadedSmear.currentPersistence.Value, 0.8f),
                    "FlowSmear persistence was not restored.");
                // Non-null inputs show the edges came back and delivered values. Unlike before
                // save, the FlowField objects are not compared by reference here.
                Require(loadedScale.flowInput.Value != null,
                    "FieldScale FlowField connection was not restored.");
                Require(loadedBlend.aInput.Value != null,
                    "FieldBlend A connection was not restored.");
                Require(loadedBlend.bInput.Value != null,
                    "FieldBlend B connection was not restored.");
                Require(loadedVisualize.flowInput.Value != null,
                    "FieldBlend Out connection (to FieldVisualize) was not restored.");
                Require(loadedSmear.flowInput.Value != null,
                    "FlowSmear FlowField connection was not restored.");
                Require(loadedDatamosh.motionOverride.Value != null &&
                        loadedDatamosh.motionOverride.Value.Texture != null,
                    "Datamosh MotionOverride tolerant connection (RT to Field) was not restored.");
                Require(loadedMaskMix.maskInput.Value != null,
                    "MaskMix Mask tolerant connection (Field to RT) was not restored.");
                Require(loadedVisualize.OutputTexture != null,
                    "FieldVisualize output was not recreated after load.");
                Require(loadedSmear.OutputTexture != null,
                    "FlowSmear output was not recreated after load.");
                Require(Mathf.Approximately(
                            loadedConstant.currentAngle.Value,
                            ExpectedMeshRendererRz) &&
                        Mathf.Approximately(
                            loadedConstant.angleInput.Value,
                            ExpectedMeshRendererRz),
                    "FieldConstant angle (state or wrapper) was not restored.");
                Require(Mathf.Approximately(
                            loadedConstant.currentStrength.Value, 0.5f),
                    "FieldConstant strength was not restored.");
                Require(Mathf.Approximately(loadedAmount.currentGain.Value,
                            4f),
                    "MotionAmount gain was not restored.");
                Require(loadedAmount.flowInput.Value != null,
                    "MotionAmount FlowField connection was not restored.");
                Require(loadedBrightest.inInput.Value != null,
                    "BrightestPoint In connection was not restored.");
                // The Continuous toggle in the loaded node UI must reflect the restored state, so
                // the UI is built from state and not only the other way round.
                Require(loadedSeek.continuousSeek.Value,
                    "LayerSeek Continuous state was not restored.");
                SynapseToggle loadedSeekToggle = loadedSeek.GeneratedNode.Q<SynapseToggle>(
                    "continuous-seek-toggle");
                RequireNotNull(loadedSeekToggle,
                    "Loaded LayerSeek Continuous toggle was not created.");
                Require(loadedSeekToggle.Value,
                    "LayerSeek Continuous toggle did not follow restored runtime state.");
                // The two loaded LayerSelects are told apart by the label set before save. The
                // dropdown check below uses the primary one.
                LayerSelectModule loadedLayerSelect =
                    loadedLayerSelects.FirstOrDefault(module =>
                        module.UserLabel == "RoundTrip Layer Select");
                RequireNotNull(loadedLayerSelect,
                    "Loaded primary LayerSelectModule was not found by label.");
                // Each jog wheel value is checked twice: on the restored properties, and on the
                // rebuilt UI fields found by the same element names as before save.
                Require(loadedMidiJogWheel.ticksPerRev.Value == 236 &&
                        Mathf.Approximately(loadedMidiJogWheel.smoothing.Value, 0.12f),
                    "JogWheel parameters were not restored.");
                IntegerField loadedTicksPerRevField = loadedMidiJogWheel
                    .GeneratedNode.Q<IntegerField>("ticks-per-rev-field");
                FloatField loadedJogSmoothingField = loadedMidiJogWheel
                    .GeneratedNode.Q<FloatField>("smoothing-field");
                RequireNotNull(loadedTicksPerRevField,
                    "Loaded JogWheel Ticks/Rev field was not created.");
                RequireNotNull(loadedJogSmoothingField,
                    "Loaded JogWheel Smoothing field was not created.");
                Require(loadedTicksPerRevField.value == 236 &&
                        Mathf.Approximately(loadedJogSmoothingField.value, 0.12f),
                    "Loaded JogWheel UI fields did not follow the restored state.");
                Require(Mathf.Approximately(loadedJogWheel.secondsPerRev.Value, 2.5f) &&
                        Mathf.Approximately(loadedJogWheel.nudgeGain.Value, 0.8f) &&
                        Mathf.Approximately(
                            loadedJogWheel.rampSeconds.Value,
                            ExpectedExtrudeRebakeThreshold),
                    "LayerJogWheel parameters were not restored.");
                FloatField loadedSecondsPerRevField = loadedJogWheel
                    .GeneratedNode.Q<FloatField>("seconds-per-rev-field");
                FloatField loadedNudgeGainField = loadedJogWheel
                    .GeneratedNode.Q<FloatField>("nudge-gain-field");
                FloatField loadedRampSecondsField = loadedJogWheel
                    .GeneratedNode.Q<FloatField>("ramp-seconds-field");
                RequireNotNull(loadedSecondsPerRevField,
                    "Loaded LayerJogWheel Sec/Rev field was not created.");
                RequireNotNull(loadedNudgeGainField,
                    "Loaded LayerJogWheel Nudge field was not created.");
                RequireNotNull(loadedRampSecondsField,
                    "Loaded LayerJogWheel Ramp field was not created.");
                Require(Mathf.Approximately(loadedSecondsPerRevField.value, 2.5f) &&
                        Mathf.Approximately(loadedNudgeGainField.value, 0.8f) &&
                        Mathf.Approximately(
                            loadedRampSecondsField.value,
                            ExpectedExtrudeRebakeThreshold),
                    "Loaded LayerJogWheel UI fields did not follow the restored state.");
                // Only one Layer edge may reach the loaded jog wheel, and its dropdown must again
                // be disabled while that edge exists.
                Require(loadedJogWheel.layerInput.Port.Connections.Count == 1,
                    "LayerSelect -> LayerJogWheel Layer connection was not restored.");
                Require(loadedSeek.layerInput.Port.Connections.Count == 1,
                    "LayerSelect -> LayerSeek Layer connection was not restored.");
                DropdownField loadedSelectedLayerDropdown =
                    loadedJogWheel.GeneratedNode.Q<DropdownField>(
                        "layer-dropdown");
                RequireNotNull(loadedSelectedLayerDropdown,
                    "Loaded LayerJogWheel layer dropdown was not created.");
                Require(!loadedSelectedLayerDropdown.enabledSelf,
                    "Loaded LayerJogWheel layer dropdown stayed enabled while the Layer port was connected.");
                DropdownField loadedLayerDropdown =
                    loadedLayerSelect.GeneratedNode.Q<DropdownField>(
                        "layer-dropdown");
                RequireNotNull(loadedLayerDropdown,
                    "Loaded LayerSelect layer dropdown was not created.");
                // The loaded dropdown may read None. Any other text is accepted only while a layer
                // index of 0 or more is selected.
                Require(loadedLayerDropdown.value == "None" ||
                        loadedLayerSelect.selectedLayerIndex.Value >= 0,
                    "Loaded LayerSelect dropdown showed an unexpected value: '" +
                    loadedLayerDropdown.value + "'.");
                Require(Mathf.Approximately(
                            loadedLayerVolume.currentVolume.Value,
                            ExpectedDrift),
                    "LayerVolume volume was not restored.");
                Require(!loadedLayerVolume.currentMuted.Value,
                    "LayerVolume mute state was not restored.");
                Require(Mathf.Approximately(
                            loadedLayerVolume.volumeInput.Value,
                            ExpectedDrift) &&
                        !loadedLayerVolume.muteInput.Value,
                    "LayerVolume port wrappers did not follow the restored state.");
                // BeatQuantize restores OneBar with its dropdown label, and with no trigger
                // pending, although triggers were held during the boundary cases.
                Require(loadedBeatQuantize.resolution.Value ==
                            BeatQuantizeModule.QuantizeResolution.OneBar,
                    "BeatQuantize resolution was not restored.");
                DropdownField loadedQuantizeDropdown =
                    loadedBeatQuantize.GeneratedNode.Q<DropdownField>();
                RequireNotNull(loadedQuantizeDropdown,
                    "Loaded BeatQuantize dropdown was not created.");
                string expectedLoadedQuantizeLabel =
                    BeatQuantizeModule.QuantizeResolution.OneBar.ToString();
                Require(loadedQuantizeDropdown.value ==
                            expectedLoadedQuantizeLabel,
                    "BeatQuantize dropdown did not follow restored runtime state.");
                Require(!loadedBeatQuantize.IsPending.Value,
                    "BeatQuantize restored with a pending trigger.");
                // Port counts captured before save are compared here. A loop range with x below 0
                // stands for no active loop.
                Require(loadedLayerLoop.GeneratedNode.GetInputPorts().Count ==
                            layerLoopInputPortCount,
                    "LayerLoop input port count changed across the round trip.");
                Require(loadedLayerLoop.loopRange.Value.x < 0,
                    "LayerLoop restored with an active loop range (loop state must not persist).");
                Require(loadedLayerHotCue.GeneratedNode.GetInputPorts().Count ==
                            layerHotCueInputPortCount,
                    "LayerHotCue input port count changed across the round trip.");
                Port loadedHotCueAPort =
                    loadedLayerHotCue.GeneratedNode.FindPort("Cue A", false);
                RequireNotNull(loadedHotCueAPort,
                    "Loaded LayerHotCue Cue A port was not found.");
                // A ConnectionCount above 0 on Cue A shows the BeatQuantize edge was restored.
                Require(loadedHotCueAPort.ConnectionCount.Value > 0,
                    "BeatQuantize -> LayerHotCue Cue A connection was not restored.");
                Vector2 loopRangeBeforeReactivation =
                    loadedLayerLoop.loopRange.Value;
                Require(!loopRangeBeforeReactivation.Equals(Vector2.zero) ||
                        loadedLayerLoop.loopRange.Value.x < 0,
                    "LayerLoop restored with an unexpected loop range.");
                Port loadedLoopActivePort =
                    loadedLayerLoop.GeneratedNode.FindPort("Active", true);
                Port loadedLoopLengthPort =
                    loadedLayerLoop.GeneratedNode.FindPort("Length", true);
                RequireNotNull(loadedLoopActivePort,
                    "Loaded LayerLoop Active port was not found.");
                RequireNotNull(loadedLoopLengthPort,
                    "Loaded LayerLoop Length port was not found.");
                // The Active and Length outputs are read through pattern matching, which fails as
                // well if the port holds no value or a value of another type.
                Require(loadedLoopActivePort.Value.Value is bool activeValue &&
                        !activeValue,
                    "LayerLoop Active output was not initialized to false.");
                Require(loadedLoopLengthPort.Value.Value is float lengthValue &&
                        Mathf.Approximately(lengthValue, 0f),
                    "LayerLoop Length output was not initialized to 0.");
                // Mid stays off and Low and High on, as saved.
                Require(!loadedLayerWaveform.showMid.Value,
                    "LayerWaveform Mid band state was not restored.");
                Require(loadedLayerWaveform.showLow.Value &&
                        loadedLayerWaveform.showHigh.Value,
                    "LayerWaveform untouched band states were not restored.");
                RequireNotNull(loadedLayerWaveform.GeneratedNode,
                    "Loaded LayerWaveform node UI was not created.");
                VisualElement loadedWaveformHost =
                    EdgeManager.instance.NodeEditorContentArea;
                RequireNotNull(loadedWaveformHost,
                    "Node editor content area was not available after load.");
                // The loaded control view goes into the content area, and the outer variable lets
                // the finally block remove it. Its band buttons are found by their text: M, L and
                // H.
                loadedWaveformControlView =
                    loadedLayerWaveform.CreateControlUI();
                RequireNotNull(loadedWaveformControlView,
                    "Loaded LayerWaveform CreateControlUI returned null.");
                loadedWaveformHost.Add(loadedWaveformControlView);
                await UniTask.DelayFrame(2);
                Require(loadedWaveformControlView.panel != null,
                    "Loaded LayerWaveform ControlUI was not attached to a panel.");
                List<Button> loadedWaveformButtons = loadedWaveformControlView
                    .Query<Button>()
                    .ToList();
                Button loadedMidToggle = loadedWaveformButtons.Find(button =>
                    button.text == "M");
                Button loadedLowToggle = loadedWaveformButtons.Find(button =>
                    button.text == "L");
                Button loadedHighToggle = loadedWaveformButtons.Find(button =>
                    button.text == "H");
                RequireNotNull(loadedMidToggle,
                    "Loaded LayerWaveform ControlUI has no Mid band toggle.");
                RequireNotNull(loadedLowToggle,
                    "Loaded LayerWaveform ControlUI has no Low band toggle.");
                RequireNotNull(loadedHighToggle,
                    "Loaded LayerWaveform ControlUI has no High band toggle.");
                // Mid is off and Low on, so their backgrounds must differ if the view reflects the
                // restored state.
                Require(loadedMidToggle.style.backgroundColor !=
                            loadedLowToggle.style.backgroundColor,
                    "LayerWaveform ControlUI did not reflect the restored Mid band state.");
                // Detaching and re-attaching the view, then switching High off, shows the view
                // re-subscribes on attach, since its High background must change. High is then set
                // back on so the second save matches the first.
                loadedWaveformControlView.RemoveFromHierarchy();
                await UniTask.DelayFrame(2);
                Require(loadedWaveformControlView.panel == null,
                    "Loaded LayerWaveform ControlUI was still attached after removal.");
                loadedWaveformHost.Add(loadedWaveformControlView);
                await UniTask.DelayFrame(2);
                Require(loadedWaveformControlView.panel != null,
                    "Loaded LayerWaveform ControlUI did not re-attach.");
                StyleColor highColorBeforeToggle =
                    loadedHighToggle.style.backgroundColor;
                loadedLayerWaveform.showHigh.Value = false;
                await UniTask.DelayFrame(2);
                Require(loadedHighToggle.style.backgroundColor != highColorBeforeToggle,
                    "LayerWaveform ControlUI did not re-subscribe after detach/attach.");
                loadedLayerWaveform.showHigh.Value = true;
                await UniTask.DelayFrame(2);
                Require(loadedLayerWaveform.showHigh.Value,
                    "LayerWaveform High band state was not restored before the second save.");
                // No layer is selected in the loaded project, so LayerVolume must not report audio
                // as available.
                Require(!loadedLayerVolume.AudioAvailable.Value,
                    "LayerVolume reported audio available without a selected layer.");

                // The loaded project is saved again and compared against the source data and
                // snapshot. Every value changed since load has been set back by this point, so any
                // difference comes from the round trip.
                NodeProjectInformation loadedSerialized =
                    serializer.SerializeProject(loadedProject);
                ProjectSnapshot loadedResaveSnapshot =
                    ProjectSnapshot.Capture(loadedProject);
                CompareSerializedProjects(sourceData, loadedSerialized,
                    "Record.SecondSave");
                CompareSnapshots(sourceSnapshot, loadedResaveSnapshot,
                    "Record.SecondSave");
                report.AddPass("Record.RoundTrip",
                    "Record nodes passed save, destroy, load, connection restore, volatility, and second-save checks.");
            }
            finally
            {
                // Cleanup mirrors the deletion before load. The control views are detached first.
                // Then each project still listed is made active, its connections cleared, control
                // returned to the original project, and the project deleted. Projects.Contains
                // skips a project already deleted or never created.
                loadedWaveformControlView?.RemoveFromHierarchy();
                waveformControlView?.RemoveFromHierarchy();
                if (loadedProject != null &&
                    projectManager.Projects.Contains(loadedProject))
                {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                if (sourceProject != null &&
                    projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // The original project is made active again only if it is still listed.
                if (originalProject != null &&
                    projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }
                // The transport returns to the position, BPM and meter captured at entry, undoing
                // every RestoreTransportState call and reset made above.
                if (sharedTempo != null)
                {
                    sharedTempo.RestoreTransportState(
                        originalGlobalBeatPosition,
                        originalGlobalBpm,
                        originalGlobalBeatsPerBar);
                }
                // Two frames are awaited after cleanup before the method completes, also when it
                // is leaving because a check failed.
                await UniTask.DelayFrame(2);
            }
        }
    }
}
