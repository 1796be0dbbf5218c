/*
 * Turns relative MIDI CC messages from a jog wheel's platter and outer ring, plus a touch note,
 * into delta, rate, position and touch outputs. Knob callbacks decode each message through the
 * matching learned slot and add the ticks to a per-surface frame counter. Update then turns that
 * frame's ticks into revolutions, emits the deltas, adds them to position, smooths a rate, drives
 * the wheel view, and clears the counters. Learn temporarily attaches extra handlers that capture
 * one control, pick its encoding and direction, and write them into the serialized slots that the
 * Surface objects reference.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "Jog Wheel", "DJ controller jog wheel to delta / rate / position (with Learn)", 5, "midi_jog_wheel")]
    public class JogWheelModule : Module
    {
        /// <summary>
        /// Measured from the first captured Learn message, not from the button press, so the user
        /// can wait before turning.
        /// </summary>
        const float LearnWindowSeconds = 0.8f;
        /// <summary>1 周 1.8 秒 (33 1/3 rpm) を転回数/秒に換算する係数。Rate=1 がターンテーブルの等速に対応する</summary>
        const double VinylRevPerSecond = 1.0 / 1.8;
        /// <summary>Rate の Position 積分用サンプルが無い時に直前の Rate を保持する秒数。強く押したターン内でバーストの合間の短い無入力を吸収する</summary>
        const float RateHoldSeconds = 0.1f;

        #region Serialized Data

        /// <summary>
        /// The int values are stored in JogSlot.encoding, so they must not be renumbered.
        /// </summary>
        public enum JogEncoding
        {
            BinOffset = 0,
            TwosComplement = 1,
        }

        /// <summary>1 面のデコード設定。エンコーダ方式と正方向は Learn が検出して確定する</summary>
        [Serializable]
        public class JogSlot
        {
            /// <summary>
            /// While false, SlotMatches rejects every message for this slot.
            /// </summary>
            public bool assigned;
            public int channel;
            public int number;
            /// <summary>
            /// Holds a JogEncoding cast to int.
            /// </summary>
            public int encoding;
            /// <summary>
            /// The median raw value seen during Learn. Only the sign of its decoded value is used,
            /// to set direction. The default 64 decodes to 0 under BinOffset.
            /// </summary>
            public int sample = 64;
            /// <summary>
            /// An empty string matches messages from any device.
            /// </summary>
            public string device = "";
        }

        [Serializable]
        public class JogWheelModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Either or both direction slots may be learned. When both match the same CC,
            /// TryDecodeSurface uses the cw slot.
            /// </summary>
            public JogSlot platterCw = new JogSlot();
            public JogSlot platterCcw = new JogSlot();
            public JogSlot ringCw = new JogSlot();
            public JogSlot ringCcw = new JogSlot();
            public JogSlot touch = new JogSlot();
            /// <summary>
            /// Mirrors the ticksPerRev reactive property. It is written on save and clamped to at
            /// least 1 on load.
            /// </summary>
            public int ticksPerRev = 720;
            public float smoothing = 0.05f;
        }

        [SerializeField] JogWheelModuleData jogData;
        #endregion

        /// <summary>
        /// Runtime view of one physical surface. cw and ccw are references to slot objects inside
        /// jogData, so a finished Learn changes decoding with no rebind. frameTicks collects every
        /// matching message since the last Update.
        /// </summary>
        class Surface
        {
            public JogSlot cw;
            public JogSlot ccw;
            public int frameTicks;
            public bool wasMoving;
        }

        /// <summary>
        /// Revolutions turned during the frame: 36 ticks at 720 ticks per revolution give 0.05.
        /// </summary>
        [OutputPort("Delta", "Delta", 0)]
        public FloatOutput deltaOutput = new FloatOutput();
        [OutputPort("Ring Delta", "RingDelta", 1)]
        public FloatOutput ringDeltaOutput = new FloatOutput();
        [OutputPort("Rate", "Rate", 2)]
        public FloatOutput rateOutput = new FloatOutput();
        [OutputPort("Position", "Position", 3)]
        public FloatOutput positionOutput = new FloatOutput();
        [OutputPort("Touch", "Touch", 4)]
        public BoolOutput touchOutput = new BoolOutput();

        /// <summary>
        /// Clamped to at least 1 when loaded and when edited, and clamped again in Update before
        /// dividing.
        /// </summary>
        public ReactiveProperty<int> ticksPerRev = new ReactiveProperty<int>(720);
        public ReactiveProperty<float> smoothing = new ReactiveProperty<float>(0.05f);

        readonly Surface platter = new Surface();
        readonly Surface ring = new Surface();

        Action<string, MidiInputManager.MidiChannel, int, float> knobHandler;
        Action<string, MidiInputManager.MidiChannel, int, float> noteOnHandler;
        Action<string, MidiInputManager.MidiChannel, int> noteOffHandler;
        Action<string> portClosedHandler;

        enum SlotKind { PlatterCw, PlatterCcw, RingCw, RingCcw, Touch }
        Action<string, MidiInputManager.MidiChannel, int, float> learnKnobHandler;
        Action<string, MidiInputManager.MidiChannel, int, float> learnNoteHandler;
        /// <summary>
        /// Null when no Learn is running.
        /// </summary>
        SlotKind? learningSlot;
        /// <summary>
        /// -1 means Learn has not yet captured its first knob message.
        /// </summary>
        float learnFirstMessageTime = -1f;
        readonly List<int> learnSamples = new List<int>();
        string learnDevice = "";
        int learnChannel;
        int learnNumber;

        /// <summary>
        /// Accumulated without bound in double, then emitted as float.
        /// </summary>
        double positionRevs;
        float lastEmittedPosition;
        float rate;
        float lastEmittedRate;
        float lastRawRate;
        /// <summary>
        /// Stays -1 until the first platter tick, which makes Update use the frame time as the
        /// elapsed time.
        /// </summary>
        float lastPlatterTickTime = -1f;
        bool touching;
        /// <summary>
        /// The device that started the current touch. Note Off and port-closed events from other
        /// devices are ignored.
        /// </summary>
        string touchDevice = "";

        JogWheelElement wheelView;
        Label statusLabel;
        readonly Dictionary<SlotKind, Button> slotButtons = new Dictionary<SlotKind, Button>();
        Action refreshSlotLabels;
        Button activeLearnButton;
        string activeLearnButtonLabel;

        /// <summary>
        /// Surface slot references start out null, so BindSurfaces must run here before any MIDI
        /// message is decoded.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            jogData = new JogWheelModuleData();
            jogData.moduleType = ModuleType.Normal;
            jogData.moduleID = id;
            BindSurfaces();
            return jogData;
        }

        /// <summary>
        /// Clamps the loaded settings into the reactive properties and rebinds the surfaces so they
        /// read the loaded slot objects.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<JogWheelModuleData>(baseData, rawJson, out var data))
            {
                jogData = data;
                ticksPerRev.Value = Mathf.Max(1, data.ticksPerRev);
                smoothing.Value = Mathf.Max(0f, data.smoothing);
                BindSurfaces();
                moduleData = jogData;
                return true;
            }
            return false;
        }

        void BindSurfaces()
        {
            platter.cw = jogData.platterCw;
            platter.ccw = jogData.platterCcw;
            ring.cw = jogData.ringCw;
            ring.ccw = jogData.ringCcw;
        }

        #region Pure decode (tested directly)

        /// <summary>複数サンプルから機種に合う方式を選ぶ。デコード値が 0 に近くなる方を採る</summary>
        public static JogEncoding ClassifyEncoding(List<int> samples)
        {
            // Each variable keeps the smallest absolute decoded value across the samples. Raw 65
            // decodes to 1 under BinOffset and to -63 under two's complement, so BinOffset wins.
            // On a tie, or on an empty list, BinOffset is returned.
            int worstOffset = int.MaxValue;
            int worstTwos = int.MaxValue;
            foreach (int raw in samples)
            {
                worstOffset = Mathf.Min(worstOffset, Mathf.Abs(DecodeTicks(JogEncoding.BinOffset, raw)));
                worstTwos = Mathf.Min(worstTwos, Mathf.Abs(DecodeTicks(JogEncoding.TwosComplement, raw)));
            }
            return worstOffset <= worstTwos ? JogEncoding.BinOffset : JogEncoding.TwosComplement;
        }

        /// <summary>生値をメッセージ本来の ± でデコードする</summary>
        public static int DecodeTicks(JogEncoding encoding, int raw)
        {
            // BinOffset centres on 64: 65 gives +1 and 63 gives -1. TwosComplement keeps 0–63 as
            // they are and maps 64–127 to -64..-1, so 127 gives -1.
            return encoding == JogEncoding.BinOffset
                ? raw - 64
                : (raw < 64 ? raw : raw - 128);
        }

        /// <summary>登録面かどうか。device は旧保存データ（空文字）では未検証</summary>
        static bool SlotMatches(JogSlot slot, string deviceName, int channel, int number)
        {
            // A null deviceName is compared as an empty string. Slots with no stored device accept
            // any device.
            if (!slot.assigned || slot.channel != channel || slot.number != number) return false;
            if (!string.IsNullOrEmpty(slot.device)) return slot.device == (deviceName ?? "");
            return true;
        }

        /// <summary>CC をデコード。CW 面は Learn 時の向きを正、CCW 面は負にそろえる</summary>
        static bool TryDecodeSurface(Surface surface, string deviceName, int channel, int number, int raw, out int ticks)
        {
            // ticks stays 0 when neither slot matches.
            ticks = 0;
            bool cwAssigned = SlotMatches(surface.cw, deviceName, channel, number);
            bool ccwAssigned = SlotMatches(surface.ccw, deviceName, channel, number);
            if (!cwAssigned && !ccwAssigned) return false;

            JogEncoding encoding;
            bool invert;
            // A cw slot whose learned sample decodes negative is inverted. For example, sample 63
            // under BinOffset decodes to -1, so a later raw 62 decodes to -2 and becomes +2. A ccw
            // slot is inverted when its sample decodes positive, which keeps that turn negative.
            if (cwAssigned)
            {
                encoding = (JogEncoding)surface.cw.encoding;
                invert = DecodeTicks(encoding, surface.cw.sample) < 0;
            }
            else
            {
                encoding = (JogEncoding)surface.ccw.encoding;
                invert = DecodeTicks(encoding, surface.ccw.sample) > 0;
            }
            ticks = DecodeTicks(encoding, raw);
            if (invert) ticks = -ticks;
            return true;
        }

        /// <summary>value 0-1 を 0-127 に丸める</summary>
        static int RawFromNormalized(float value01)
        {
            // 1.0 maps to 127, and 0 maps to 0.
            return Mathf.RoundToInt(value01 * 127f);
        }
        #endregion

        #region Event handlers

        protected override void SetupEvent()
        {
            // One message can feed both surfaces if they share a CC. Summing lets several messages
            // within one frame add up.
            knobHandler = (deviceName, channel, number, value) =>
            {
                int raw = RawFromNormalized(value);
                int chNum = (int)channel;
                if (TryDecodeSurface(platter, deviceName, chNum, number, raw, out int t)) platter.frameTicks += t;
                if (TryDecodeSurface(ring, deviceName, chNum, number, raw, out int r)) ring.frameTicks += r;
            };

            noteOnHandler = (deviceName, channel, number, velocity) =>
            {
                if (!IsTouchNote(deviceName, channel, number)) return;
                // 押下中に重ねて Note On を受けても True は 1 回だけ送る
                if (touching) return;
                touching = true;
                touchDevice = deviceName ?? "";
                touchOutput.OnNext(true);
            };

            noteOffHandler = (deviceName, channel, number) =>
            {
                if (!IsTouchNote(deviceName, channel, number)) return;
                if (!touching || (deviceName ?? "") != touchDevice) return;
                touching = false;
                touchOutput.OnNext(false);
            };

            // タッチ未解除で物理切断すると Off が来ず Touch が止まらない。Note Off を待たずに解除する
            portClosedHandler = (deviceName) =>
            {
                if (touching && (deviceName ?? "") == touchDevice) ReleaseTouch();
            };

            // These are static delegates, so OnModuleDestroy must remove each handler added here.
            RtMidiMultiDevice.knobDelegate += knobHandler;
            RtMidiMultiDevice.noteOnDelegate += noteOnHandler;
            RtMidiMultiDevice.noteOffDelegate += noteOffHandler;
            RtMidiMultiDevice.inputPortClosedDelegate += portClosedHandler;
        }

        /// <summary>
        /// Calling this when not touching does nothing, so repeated calls emit False only once.
        /// </summary>
        void ReleaseTouch()
        {
            if (!touching) return;
            touching = false;
            touchOutput.OnNext(false);
        }

        bool IsTouchNote(string deviceName, MidiInputManager.MidiChannel channel, int number)
        {
            return SlotMatches(jogData.touch, deviceName, (int)channel, number);
        }

        /// <summary>
        /// Runs once per frame. Every branch reads the same frameTicks, which are cleared only at
        /// the end.
        /// </summary>
        void Update()
        {
            FinishLearnIfWindowElapsed();

            float dt = Time.deltaTime;
            // The clamp keeps the division from hitting zero even if the property holds 0.
            int tpr = Mathf.Max(1, ticksPerRev.Value);
            float platterRevs = (float)platter.frameTicks / tpr;
            float ringRevs = (float)ring.frameTicks / tpr;

            EmitSurfaceDelta(platter, platterRevs, deltaOutput);
            EmitSurfaceDelta(ring, ringRevs, ringDeltaOutput);

            // Position is emitted only on frames with platter movement, and only when the float
            // value actually changes.
            if (platter.frameTicks != 0)
            {
                positionRevs += platterRevs;
                float pos = (float)positionRevs;
                if (pos != lastEmittedPosition)
                {
                    lastEmittedPosition = pos;
                    positionOutput.OnNext(pos);
                }
            }

            if (dt > 0)
            {
                // Rate は生の回転速度を指数平滑する
                float raw;
                if (platter.frameTicks != 0)
                {
                    // The rate uses the time since the previous platter tick rather than the frame
                    // time, so a burst arriving after a gap is spread over that gap. With 8 ticks
                    // at 720, 0.0111 rev over 0.02 s is 0.556 rev/s, and dividing by 1/1.8 gives
                    // rate 1.0.
                    float elapsed = lastPlatterTickTime >= 0f ? Time.time - lastPlatterTickTime : dt;
                    // Guards against zero when two ticks share the same Time.time.
                    if (elapsed <= 0f) elapsed = dt;
                    raw = (float)(platterRevs / elapsed / VinylRevPerSecond);
                    lastPlatterTickTime = Time.time;
                    lastRawRate = raw;
                }
                else if (lastPlatterTickTime >= 0f && Time.time - lastPlatterTickTime < RateHoldSeconds)
                {
                    raw = lastRawRate; // 短いバーストの合間の無入力で 1 フレーム 0 に落ちない
                }
                else
                {
                    // Once the hold time has passed with no ticks, the raw rate drops to 0, and so
                    // does the held value.
                    raw = 0f;
                    lastRawRate = 0f;
                }

                float tau = smoothing.Value;
                // This is exponential smoothing with time constant tau. At dt 1/60 and tau 0.05,
                // alpha ≈ 1 - e^-0.333 ≈ 0.28. A tau of 0 gives alpha 1, which means no smoothing.
                float alpha = tau > 0f ? 1f - Mathf.Exp(-dt / tau) : 1f;
                rate += (raw - rate) * alpha;
                if (Mathf.Abs(rate) < 0.0001f) rate = 0f; // 静止時に浮動小数の微小値が永続しないよう 0 へスナップ
                // Emitting only on change means the value stops being sent once rate has snapped
                // to 0.
                if (rate != lastEmittedRate)
                {
                    lastEmittedRate = rate;
                    rateOutput.OnNext(rate);
                }
            }

            // wheelView stays null until InitCustomUI runs.
            if (wheelView != null)
            {
                wheelView.Turn(platterRevs, ringRevs);
                wheelView.Tick(dt, touching);
            }

            // Cleared after every consumer above has read the ticks, so the next frame starts from
            // 0.
            platter.frameTicks = 0;
            ring.frameTicks = 0;
        }

        /// <summary>
        /// Sends revolutions on every moving frame and a single 0 on the first idle frame. After
        /// that it stays silent until movement resumes.
        /// </summary>
        static void EmitSurfaceDelta(Surface surface, float revs, FloatOutput output)
        {
            if (surface.frameTicks != 0)
            {
                output.OnNext(revs);
                surface.wasMoving = true;
            }
            else if (surface.wasMoving)
            {
                // 止まったらデルタ 0 を一度送る
                output.OnNext(0f);
                surface.wasMoving = false;
            }
        }
        #endregion

        #region Learn

        /// <summary>
        /// Any kind not listed here maps to the touch slot.
        /// </summary>
        JogSlot SlotOf(SlotKind kind)
        {
            switch (kind)
            {
                case SlotKind.PlatterCw: return jogData.platterCw;
                case SlotKind.PlatterCcw: return jogData.platterCcw;
                case SlotKind.RingCw: return jogData.ringCw;
                case SlotKind.RingCcw: return jogData.ringCcw;
                default: return jogData.touch;
            }
        }

        /// <summary>
        /// Starting a new Learn first cancels any running Learn, which restores that button. The
        /// button's label is saved so it can be put back.
        /// </summary>
        void BeginLearn(SlotKind kind, Button button)
        {
            if (learningSlot.HasValue) CancelLearn();
            learningSlot = kind;
            learnFirstMessageTime = -1f;
            learnSamples.Clear();
            activeLearnButton = button;
            activeLearnButtonLabel = button.text;
            button.text = "...";
            button.style.backgroundColor = new Color(0.8f, 0.2f, 0.2f);

            // Touch finishes on the first Note On from any device, channel or note. The stored
            // sample of 127 is not used for direction.
            if (kind == SlotKind.Touch)
            {
                // Touch は最初の Note On で確定する
                learnNoteHandler = (deviceName, channel, number, velocity) =>
                {
                    var slot = jogData.touch;
                    slot.assigned = true;
                    slot.device = deviceName ?? "";
                    slot.channel = (int)channel;
                    slot.number = number;
                    slot.sample = RawFromNormalized(1f);
                    FinishLearn();
                };
                RtMidiMultiDevice.noteOnDelegate += learnNoteHandler;
                return;
            }

            // The first message fixes device, channel and number. Later messages from other
            // controls are dropped, and every matching raw value is kept as a sample.
            learnKnobHandler = (deviceName, channel, number, value) =>
            {
                int chNum = (int)channel;
                if (learnFirstMessageTime < 0f)
                {
                    learnDevice = deviceName ?? "";
                    learnChannel = chNum;
                    learnNumber = number;
                    learnFirstMessageTime = Time.time;
                }
                else if (learnDevice != (deviceName ?? "") || learnChannel != chNum || learnNumber != number)
                {
                    return;
                }
                learnSamples.Add(RawFromNormalized(value));
            };
            RtMidiMultiDevice.knobDelegate += learnKnobHandler;
        }

        /// <summary>
        /// Called from Update. Touch is skipped because its handler finishes Learn itself. Knob
        /// Learn completes here once the window after the first message has passed.
        /// </summary>
        void FinishLearnIfWindowElapsed()
        {
            if (!learningSlot.HasValue || learningSlot.Value == SlotKind.Touch) return;
            if (learnFirstMessageTime < 0f) return;
            if (Time.time - learnFirstMessageTime < LearnWindowSeconds) return;

            if (learnSamples.Count == 0)
            {
                Debug.LogWarning($"[JogWheel:{moduleData.guidStr}] Learn {learningSlot.Value}: サンプルが無いため確定せずキャンセル");
                CancelLearn();
                return;
            }

            var slot = SlotOf(learningSlot.Value);
            slot.device = learnDevice;
            slot.channel = learnChannel;
            slot.number = learnNumber;
            // The encoding is chosen from all samples. Direction comes from the median, so a few
            // backlash values in the other direction do not flip it. For example, [62,63,63,63,65]
            // gives 63.
            slot.encoding = (int)ClassifyEncoding(learnSamples);
            slot.sample = Median(learnSamples);
            slot.assigned = true;
            Debug.Log($"[JogWheel:{moduleData.guidStr}] Learn {learningSlot.Value}: ch{slot.channel} cc{slot.number} " +
                $"sample={slot.sample} ({(JogEncoding)slot.encoding}) samples={learnSamples.Count}");
            FinishLearn();
        }

        /// <summary>
        /// Sorts a copy, so the caller's list keeps its order. For even counts it returns the upper
        /// middle value. It must not be given an empty list.
        /// </summary>
        static int Median(List<int> values)
        {
            var sorted = new List<int>(values);
            sorted.Sort();
            return sorted[sorted.Count / 2];
        }

        /// <summary>
        /// Unlike CancelLearn, this also refreshes the slot borders and status text to show the new
        /// assignment.
        /// </summary>
        void FinishLearn()
        {
            DetachLearnHandlers();
            learningSlot = null;
            ResetLearnButton();
            refreshSlotLabels?.Invoke();
        }

        void CancelLearn()
        {
            DetachLearnHandlers();
            learningSlot = null;
            ResetLearnButton();
        }

        /// <summary>
        /// The references are nulled, so calling this again, for example from OnModuleDestroy,
        /// removes nothing twice.
        /// </summary>
        void DetachLearnHandlers()
        {
            if (learnKnobHandler != null) RtMidiMultiDevice.knobDelegate -= learnKnobHandler;
            if (learnNoteHandler != null) RtMidiMultiDevice.noteOnDelegate -= learnNoteHandler;
            learnKnobHandler = null;
            learnNoteHandler = null;
        }

        void ResetLearnButton()
        {
            if (activeLearnButton == null) return;
            activeLearnButton.text = activeLearnButtonLabel;
            activeLearnButton.style.backgroundColor = StyleKeyword.Null;
            activeLearnButton = null;
        }
        #endregion

        /// <summary>
        /// Removes every static MIDI subscription so a destroyed module stops receiving callbacks.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            ReleaseTouch(); // Off を待たずに Touch の下流を止める
            RtMidiMultiDevice.knobDelegate -= knobHandler;
            RtMidiMultiDevice.noteOnDelegate -= noteOnHandler;
            RtMidiMultiDevice.noteOffDelegate -= noteOffHandler;
            RtMidiMultiDevice.inputPortClosedDelegate -= portClosedHandler;
            DetachLearnHandlers();
        }

        /// <summary>
        /// Builds the wheel view with absolutely positioned labels and Learn buttons over it (left,
        /// top, width in pixels), a status line, and two settings fields.
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            wheelView = new JogWheelElement();
            container.Add(wheelView);

            wheelView.Add(CreateOverlayLabel("RING", 2));
            wheelView.Add(CreateOverlayLabel("PLATTER", 36));
            wheelView.Add(CreateSlotButton(SlotKind.RingCcw, "←", 4, 79, 26));
            wheelView.Add(CreateSlotButton(SlotKind.RingCw, "→", 150, 79, 26));
            wheelView.Add(CreateSlotButton(SlotKind.PlatterCcw, "←", 40, 79, 26));
            wheelView.Add(CreateSlotButton(SlotKind.PlatterCw, "→", 114, 79, 26));
            wheelView.Add(CreateSlotButton(SlotKind.Touch, "Touch", 66, 110, 48));

            statusLabel = new Label();
            statusLabel.style.fontSize = 10;
            statusLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            statusLabel.style.alignSelf = Align.Center;
            statusLabel.style.marginTop = 2;
            container.Add(statusLabel);

            // Assigned slots get a blue border and unassigned ones grey. The status line shows the
            // platter, ring and touch note.
            refreshSlotLabels = () =>
            {
                foreach (var kv in slotButtons)
                {
                    bool assigned = SlotOf(kv.Key).assigned;
                    var c = assigned ? new Color(0.4f, 0.68f, 1.0f) : new Color(0.35f, 0.35f, 0.4f);
                    kv.Value.style.borderTopColor = c;
                    kv.Value.style.borderBottomColor = c;
                    kv.Value.style.borderLeftColor = c;
                    kv.Value.style.borderRightColor = c;
                }
                statusLabel.text = $"P {DescribeSurface(jogData.platterCw, jogData.platterCcw)}   R {DescribeSurface(jogData.ringCw, jogData.ringCcw)}" +
                    $"   T {(jogData.touch.assigned ? $"n{jogData.touch.number}" : "-")}";
            };
            refreshSlotLabels();

            var tprField = new IntegerField("Ticks/Rev");
            tprField.name = "ticks-per-rev-field";
            tprField.value = ticksPerRev.Value;
            // Edits are clamped to at least 1. The subscription writes back without notifying, so
            // a clamped value shows in the field without looping, and AddTo ties the subscription
            // to this component's lifetime.
            tprField.RegisterValueChangedCallback(evt => ticksPerRev.Value = Mathf.Max(1, evt.newValue));
            ticksPerRev.Subscribe(v => tprField.SetValueWithoutNotify(v)).AddTo(this);
            tprField.style.marginTop = 4;
            container.Add(tprField);

            var smoothingField = new FloatField("Smoothing");
            smoothingField.name = "smoothing-field";
            smoothingField.value = smoothing.Value;
            smoothingField.RegisterValueChangedCallback(evt => smoothing.Value = Mathf.Max(0f, evt.newValue));
            smoothing.Subscribe(v => smoothingField.SetValueWithoutNotify(v)).AddTo(this);
            container.Add(smoothingField);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Channels are stored from 0 and shown from 1, so channel 0 CC 33 displays as "ch1 cc33".
        /// Two learned slots on different CCs display as "cc33/34".
        /// </summary>
        static string DescribeSurface(JogSlot cw, JogSlot ccw)
        {
            if (!cw.assigned && !ccw.assigned) return "-";
            // Learn 済みの面が両方そろっていて別 CC でも表示は片方に丸めない
            if (cw.assigned && ccw.assigned && (cw.channel != ccw.channel || cw.number != ccw.number))
                return $"cc{cw.number}/{ccw.number}";
            var slot = cw.assigned ? cw : ccw;
            return $"ch{slot.channel + 1} cc{slot.number}";
        }

        /// <summary>
        /// PickingMode.Ignore lets pointer events pass through the label to the buttons and wheel
        /// underneath.
        /// </summary>
        static Label CreateOverlayLabel(string text, float top)
        {
            return new Label(text)
            {
                style =
                {
                    position = Position.Absolute,
                    top = top,
                    left = 0,
                    width = 180,
                    unityTextAlign = TextAnchor.MiddleCenter,
                    fontSize = 9,
                    color = new Color(0.55f, 0.55f, 0.6f),
                },
                pickingMode = PickingMode.Ignore
            };
        }

        /// <summary>円座標上の 1 個のオーバーレイボタン。ボタンごとに幅を変える</summary>
        Button CreateSlotButton(SlotKind kind, string text, float left, float top, float width = 26)
        {
            var button = new Button();
            button.text = text;
            button.style.position = Position.Absolute;
            button.style.left = left;
            button.style.top = top;
            button.style.width = width;
            button.style.height = 22;
            button.style.fontSize = 11;
            button.style.paddingLeft = 0;
            button.style.paddingRight = 0;
            button.style.marginLeft = 0;
            button.style.marginRight = 0;
            button.style.borderTopWidth = 1;
            button.style.borderBottomWidth = 1;
            button.style.borderLeftWidth = 1;
            button.style.borderRightWidth = 1;
            // Clicking the button of the slot being learned cancels that Learn. Clicking any other
            // slot's button switches Learn to that slot.
            var capturedKind = kind;
            button.clicked += () =>
            {
                if (learningSlot.HasValue && learningSlot.Value == capturedKind)
                    CancelLearn();
                else
                    BeginLearn(capturedKind, button);
            };
            // Registers the button so refreshSlotLabels can colour it by assignment.
            slotButtons[kind] = button;
            return button;
        }

        public override void RefreshFromData()
        {
            refreshSlotLabels?.Invoke();
        }

        /// <summary>
        /// Copies the current reactive settings into the data object before it is returned for
        /// saving.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            jogData = (JogWheelModuleData)md;
            jogData.ticksPerRev = ticksPerRev.Value;
            jogData.smoothing = smoothing.Value;
            return jogData;
        }
    }
}
