/*
 * Turns wheel rotation into control of one selected layer's playback, and emits the layer's
 * normalized playback position. Rotation comes from the Delta and RingDelta inputs and from
 * on-screen wheel drags. Each Update consumes the rotation gathered since the previous frame and
 * runs a three-phase state machine. Untouched rotation becomes a smoothed offset on the layer's
 * base speed; a touch pauses playback and seeks by the rotation; a release starts a coast that
 * ramps toward the earlier speed or zero before playback resumes. Every selection change goes
 * through selectedLayerIndex, whose subscriber swaps the target layer and resets the speed and
 * phase state. Settings persist through jogData.
 */
using System;
using System.Collections.Generic;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// ジョグホイールモジュール。
    /// ・外部入力（MIDI 等）と JogWheelElement のドラッグで回転量を受け取り、
    ///   レイヤーの再生位置をスクラブする。
    ///   触れていない間の回転はレイヤー速度（Speed）に一時的に加算し、止まると元の速度に戻る（Nudge）。
    /// ・通常速度まで戻る短いランプ（Ramp）付きで滑らかに追従する。
    /// ・Touch（押下状態）に応じて Nudge と Scratch を排他的に切り替える。
    ///   押している間は再生を止めて指の動きに位置だけを追従（再生ヘッドと ContentPlayer の
    ///   Speed の競合を回避）、離すと慣性付きで減速してから再生を再開する。
    /// </summary>
    [NodeCategory("Layer", "LayerJogWheel", "Scratch / nudge a layer with a jog wheel (MIDI or drag)", 0, "LayerJogWheel")]
    public class LayerJogWheelModule : Module
    {
        /// <summary>
        /// Saved form of the module. ApplyPersistentState clamps these values into the reactive
        /// settings, and GetDerivedModuleData writes them back.
        /// </summary>
        [Serializable]
        public class LayerJogWheelModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// GUID of the chosen layer; an empty string means no layer is chosen.
            /// </summary>
            public string layerGUID;
            /// <summary>
            /// Seconds of content per full revolution. For example, 0.25 rev at 1.8 seeks 0.45 s
            /// while in Scratch.
            /// </summary>
            public float secondsPerRev = 1.8f;
            public float nudgeGain = 0.5f;
            /// <summary>
            /// Time constant of the coast ramp; 0 makes Smooth jump straight to the target rate.
            /// </summary>
            public float rampSeconds = 0.3f;
        }

        /// <summary>
        /// ジョグ制御のフェーズ。
        /// Idle: 触れていない。入力が回転していれば Nudge として速度に加算する。
        /// Scratch: 触れている間。再生を止め、レイヤー再生位置を指の動きで直接ドライブする。
        /// Coast: 指を離した直後の慣性減速。scratchRate を目標レートへ ramp しながら位置を積分し、
        ///        目標レートに充分近づいたら再生を再開する。
        /// </summary>
        private enum Phase
        {
            Idle,
            Scratch,
            Coast,
        }

        [InputPort("Layer", "Layer", -1)]
        public LayerInput layerInput = new LayerInput();

        /// <summary>
        /// Each notification adds its value in revolutions to frameDeltaRevs, so several
        /// notifications within one frame add up.
        /// </summary>
        [InputPort("Delta", "Delta", 0)]
        public FloatInput deltaInput = new FloatInput(false);

        /// <summary>
        /// Accumulated apart from Delta so wheel views can draw the two separately; Update adds
        /// both into one frame rotation.
        /// </summary>
        [InputPort("Ring", "RingDelta", 1)]
        public FloatInput ringInput = new FloatInput(false);

        [InputPort("Touch", "Touch", 2)]
        public BoolInput touchInput = new BoolInput(false);

        [OutputPort("Position", "Position", 0)]
        public FloatOutput positionOutput = new FloatOutput();

        // ----- モジュール設定値（ReactiveProperty） -----

        /// <summary>ダイヤル 1 周で進める再生位置（秒）。</summary>
        public ReactiveProperty<float> secondsPerRev = new ReactiveProperty<float>(1.8f);

        /// <summary>Nudge 時に加算する速度のゲイン。</summary>
        public ReactiveProperty<float> nudgeGain = new ReactiveProperty<float>(0.5f);

        /// <summary>再生速度への復帰ランプ時間（秒）。</summary>
        public ReactiveProperty<float> rampSeconds = new ReactiveProperty<float>(0.3f);

        /// <summary>選択中のレイヤー（アプリ連携対象外）。</summary>
        [NotAppSettable]
        public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);

        /// <summary>ジョグ状態の保存・復元データ。</summary>
        [SerializeField]
        private LayerJogWheelModuleData jogData;

        /// <summary>
        /// Indices in selectedLayerIndex refer to this list, while dropdown choices are shifted by
        /// one because "None" comes first.
        /// </summary>
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();

        /// <summary>選択中のレイヤー API。</summary>
        private ILayerAPI targetLayerAPI;

        /// <summary>選択中のランタイム Layer コンポーネント。</summary>
        private Layer.Layer currentLayer;

        /// <summary>
        /// Stays null until InitCustomUI builds it; UpdateDropdownOptions returns early while it is
        /// null.
        /// </summary>
        private DropdownField layerDropdown;

        /// <summary>直近 Tick で受け取った回転量。</summary>
        private float frameDeltaRevs;
        /// <summary>
        /// Ring rotation since the last Update; it is reset to zero at the end of every Update.
        /// </summary>
        private float frameRingRevs;

        /// <summary>MIDI 入力経由の押下状態。</summary>
        private bool midiTouch;
        /// <summary>ホイール上のドラッグ操作中フラグ。</summary>
        private bool dragTouch;

        /// <summary>瞬間的なノートオン/オフ（hold=false）を拾う押下状態。</summary>
        private bool touchLatched;

        /// <summary>直前に BoolInput が接続済みであったか。切断エッジでの解放検出に使う。</summary>
        private bool touchWasConnected;

        // ジョグ状態機械

        private Phase phase = Phase.Idle;

        /// <summary>スクラッチ開始時に再生中だったか（復帰時に Play するか判定）。</summary>
        private bool wasPlayingBeforeScratch;

        /// <summary>スクラッチ中の再生位置（0..1 正規化）。</summary>
        private double scratchPos;

        /// <summary>スクラッチ位置の滑らかな時間微分（秒/秒）。</summary>
        private float scratchRate;

        /// <summary>Coast 中に目標とするレート（再生中だったなら基準速度、停止中なら 0）。</summary>
        private float coastTargetRate;

        /// <summary>レイヤー速度を直接書き換えているか（復元判定）。</summary>
        private bool writingSpeed;

        /// <summary>直近に書き込んだレイヤー速度（外部変更との衝突検出）。</summary>
        private float lastWrittenSpeed;

        // Nudge 用

        /// <summary>Nudge 時に基準速度へ加算する滑らかに追従するオフセット。</summary>
        private float nudgeOffset;

        /// <summary>Coast 終了後の再生再開時に位置合わせの seek が必要か。</summary>
        private bool resyncSeekPending;

        /// <summary>直近に計算した Nudge の生オフセット。入力が途切れた直後の保持用。</summary>
        private float lastNudgeRawOffset;

        private int oldIndex = -1;

        /// <summary>現在のレイヤーの ContentPlayer の読み込み完了購読。</summary>
        private IDisposable contentSubscription;
        /// <summary>
        /// Time.time of the last frame with non-zero rotation, or -1 when there has been none since
        /// the layer was released. Both uiDt and uiFresh are derived from it.
        /// </summary>
        private float lastTickTime = -1f;

        /// <summary>Nudge 開始前の基準速度。</summary>
        private float baseSpeed = 1f;

        /// <summary>直近の再生位置（0..1 正規化）。</summary>
        private float lastPlaybackPos;

        /// <summary>最後に positionOutput に通知した値。</summary>
        private float lastEmittedPos = -1f;

        /// <summary>タブ復元前に受け取ったレイヤー GUID（まだ API リストに無い場合の保留先）。</summary>
        private string pendingLayerGuid = "";

        /// <summary>表示中のジョグホイール一覧。</summary>
        private readonly List<JogWheelElement> wheelViews = new List<JogWheelElement>();

        // Smoothing time constants
        private const float NudgeSmoothingSeconds = 0.08f;
        /// <summary>
        /// The scratch rate follows the measured input rate with a 0.05 s time constant, which
        /// damps jitter from uneven input spacing.
        /// </summary>
        private const float ScratchRateSmoothingSeconds = 0.05f;

        /// <summary>最後の回転入力からこの時間内なら、入力が継続中とみなす。</summary>
        private const float CoastIdleSeconds = 0.08f;

        /// <summary>指を離したときのレートがこれ未満なら Coast を行わない。</summary>
        private const float CoastMinRate = 0.15f;
        /// <summary>
        /// Coast ends once scratchRate is within this many seconds-per-second of coastTargetRate.
        /// </summary>
        private const float CoastExitEpsilon = 0.02f;

        /// <summary>
        /// モジュールデータの初期化。永続値を内部状態へ反映する。
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // Fresh data starts with no layer; the other fields keep the class defaults of 1.8,
            // 0.5 and 0.3.
            jogData = new LayerJogWheelModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                layerGUID = ""
            };
            // Pushes the new data into the reactive settings before the data is returned.
            ApplyPersistentState();
            return jogData;
        }

        /// <summary>
        /// 保存データから状態を復元。
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // When the cast fails, false is returned and the current state is left as it was.
            if (PolymorphicModuleData.TryCast<LayerJogWheelModuleData>(baseData, rawJson, out var data))
            {
                jogData = data;
                // Points the base class's moduleData at the same object, so both sides read and
                // write one instance.
                moduleData = jogData;
                ApplyPersistentState();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 永続化対象の設定値を内部状態へ反映する。初期化・読み込み・RefreshFromData から呼ぶ。
        /// </summary>
        private void ApplyPersistentState()
        {
            if (jogData == null) return;
            // Each value is clamped before use. secondsPerRev has a floor of 0.01 because Update
            // divides by it, so a saved 0 becomes 0.01.
            secondsPerRev.Value = Mathf.Max(0.01f, jogData.secondsPerRev);
            nudgeGain.Value = Mathf.Max(0f, jogData.nudgeGain);
            rampSeconds.Value = Mathf.Max(0f, jogData.rampSeconds);
        }

        public override void RefreshFromData()
        {
            ApplyPersistentState();
            UpdateLayerAPIs();
            // Looks up the saved GUID in the refreshed list.
            int index = LayerTargetPort.IndexOf(layerApis, jogData?.layerGUID);
            // A non-empty GUID that is not yet listed is kept as pending, and Update retries it
            // every frame.
            pendingLayerGuid = index >= 0 || string.IsNullOrEmpty(jogData?.layerGUID) ? "" : jogData.layerGUID;
            // Forcing the notification runs OnDropdownChange even when the index is unchanged.
            selectedLayerIndex.SetValueAndForceNotify(index);
        }

        /// <summary>
        /// イベント設定。
        /// </summary>
        protected override void SetupEvent()
        {
            // Binds layerInput to the selection. The list lambda refreshes the provider list
            // before each use, and the binding is disposed along with the module.
            LayerTargetPort.Bind(
                layerInput,
                () =>
                {
                    UpdateLayerAPIs();
                    return layerApis;
                },
                SelectByGuidFromOperation,
                () => layerDropdown
            ).AddTo(this);

            UpdateLayerAPIs();

            // 回転量はフレームごとに累積し、Update で消費する。
            deltaInput.OnFloatChanged.Subscribe(revs => frameDeltaRevs += revs).AddTo(this);
            ringInput.OnFloatChanged.Subscribe(revs => frameRingRevs += revs).AddTo(this);

            // MIDI の Touch 入力
            touchInput.OnBoolChanged.Subscribe(value =>
            {
                // midiTouch follows the level, but touchLatched is only ever set. A press and
                // release that both arrive between two frames therefore still count as one touched
                // frame.
                midiTouch = value;
                if (value) touchLatched = true;
            }).AddTo(this);

            // Every selection change, whether from a port, the dropdown or code, reaches
            // OnDropdownChange through this subscription.
            selectedLayerIndex.Subscribe(OnDropdownChange).AddTo(this);

            // タブ復元時：保存された GUID へ復元
            if (!string.IsNullOrEmpty(jogData.layerGUID))
            {
                // Returns -1 when the layer is not yet listed, which clears the selection.
                int index = GetIndexByGUID(jogData.layerGUID);
                selectedLayerIndex.SetValueAndForceNotify(index);
            }
        }

        /// <summary>
        /// フレーム毎の処理。
        /// </summary>
        private void Update()
        {
            // 保留GUIDの解決（=LayerAPIリストに追加されたタイミングで解決する）
            if (!string.IsNullOrEmpty(pendingLayerGuid))
            {
                // Retries the pending GUID each frame; once it is found, OnDropdownChange clears
                // pendingLayerGuid.
                UpdateLayerAPIs();
                int index = LayerTargetPort.IndexOf(layerApis, pendingLayerGuid);
                if (index >= 0)
                {
                    selectedLayerIndex.SetValueAndForceNotify(index);
                }
            }

            if (targetLayerAPI != null)
            {
                layerApis = LayerAPIProvider.Instance.LayerAPIList;
                // Clears the selection when the Layer component is gone or its GUID has left the
                // provider list, which releases speed and phase state.
                if (currentLayer == null || LayerTargetPort.IndexOf(layerApis, targetLayerAPI.GetGUID()) < 0)
                {
                    selectedLayerIndex.SetValueAndForceNotify(-1);
                }
            }

            float dt = Time.deltaTime;

            bool touchConnected = touchInput.Port != null && touchInput.Port.ActiveConnectionCount.Value > 0;
            // When the touch port loses its last connection while held, no release event can
            // arrive, so the touch is cleared here to avoid staying in Scratch.
            if (touchWasConnected && !touchConnected && midiTouch)
            {
                touchInput.Value = false;
                midiTouch = false;
            }
            touchWasConnected = touchConnected;

            // The latch is read once and then cleared, so a momentary press lasts exactly one
            // frame.
            bool physicalTouch = midiTouch || dragTouch || touchLatched;
            touchLatched = false;

            ContentPlayer contentPlayer = currentLayer != null ? currentLayer.ContentPlayer : null;

            // このフレームの回転量（ドラッグ・MIDI 共通）
            float frameRevs = frameDeltaRevs + frameRingRevs;
            // uiDt is the time since the previous frame that had rotation, not the frame time. For
            // example, 0.02 rev arriving every 0.05 s at 60 fps gives uiDt 0.05 and a rate of 0.02
            // × 1.8 / 0.05 = 0.72 s/s.
            float prevTick = lastTickTime;
            if (frameRevs != 0f) lastTickTime = Time.time;
            // With no earlier tick the frame time is used instead.
            float uiDt = prevTick >= 0f ? (Time.time - prevTick) : dt;
            // Guards the divisions below against a zero interval.
            if (uiDt <= 0f) uiDt = dt;

            // Rotation within the last 0.08 s counts as ongoing, so short gaps between sparse
            // input messages do not read as the wheel stopping.
            bool uiFresh = lastTickTime >= 0f && (Time.time - lastTickTime) < CoastIdleSeconds;

            // Without a player, the wheels still animate and the rotation is discarded.
            if (contentPlayer == null)
            {
                // レイヤー未選択 → 表示は回すがスクラブはしない
                foreach (var v in wheelViews)
                {
                    v.Turn(frameDeltaRevs, frameRingRevs);
                    v.Tick(dt, physicalTouch);
                }
                frameDeltaRevs = 0f;
                frameRingRevs = 0f;
                return;
            }

            // Duration is in seconds; when it is 0, seeking and wheel following are both skipped.
            float duration = contentPlayer.GetDuration();

            // Idle → Scratch: 触れ始めなら再生を止めてスクラッチ開始（Nudge より優先）
            switch (phase)
            {
                // A touch in Idle starts Scratch, which takes priority over nudging.
                case Phase.Idle:
                    if (physicalTouch) BeginScratch(contentPlayer);
                    break;
                // Returning from Coast to Scratch skips BeginScratch, so scratchPos and
                // wasPlayingBeforeScratch are kept.
                case Phase.Coast:
                    if (physicalTouch) phase = Phase.Scratch;
                    break;
            }

            if (phase == Phase.Scratch || phase == Phase.Coast)
            {
                // 接触中または Coast 中は再生位置を直接ドライブする。
                //   回転入力あり → 回転量ぶん位置を進め、レートを更新。
                //   入力が途切れた直後 → レートを保持し、位置は動かさない。
                //   Scratch で入力なし → レートを 0 へ減衰。
                //   Coast で入力なし → 目標レートへ ramp しながら位置を積分。
                float deltaSeconds;
                if (frameRevs != 0f)
                {
                    // The rotation becomes seconds of content, and the rate is smoothed toward
                    // that amount divided by the time since the last input.
                    deltaSeconds = frameRevs * secondsPerRev.Value;
                    scratchRate = Smooth(scratchRate, deltaSeconds / uiDt, dt, ScratchRateSmoothingSeconds);
                }
                else if (uiFresh)
                {
                    // Between sparse ticks the rate is held and the position stays put.
                    deltaSeconds = 0f;
                }
                else if (phase == Phase.Scratch)
                {
                    deltaSeconds = 0f;
                    scratchRate = Smooth(scratchRate, 0f, dt, ScratchRateSmoothingSeconds);
                }
                else
                {
                    // Coast 中で新規の入力がない → 慣性で目標レートへ収束
                    scratchRate = Smooth(scratchRate, coastTargetRate, dt, rampSeconds.Value);
                    // The position is integrated from the ramped rate. For example, releasing at 3
                    // s/s with target 1 and ramp 0.3 gives, in a 1/60 s frame, t ≈ 0.054, a rate
                    // of about 2.89 and a move of about 0.048 s.
                    deltaSeconds = scratchRate * dt;
                }

                // 再生位置を進める
                if (duration > 0f && deltaSeconds != 0f)
                {
                    // The step is normalized by duration and wrapped into [0,1) with Floor. For
                    // example, 0.98 + 0.05 gives 0.03, and 0.01 − 0.03 gives 0.98.
                    scratchPos += deltaSeconds / duration;
                    scratchPos -= System.Math.Floor(scratchPos);
                    contentPlayer.SeekTo((float)scratchPos);
                }

                // The scratch position is reported even in frames that did not seek.
                lastPlaybackPos = (float)scratchPos;

                // Coast 終了条件
                if (phase == Phase.Coast && !uiFresh && Mathf.Abs(scratchRate - coastTargetRate) < CoastExitEpsilon)
                {
                    // Coast only ends after the input has gone stale and the rate has settled near
                    // its target.
                    FinishCoast(contentPlayer);
                }
            }
            else
            {
                // Runs once, on the first Idle frame after FinishCoast resumed playback, and seeks
                // to the final coast position.
                if (resyncSeekPending)
                {
                    resyncSeekPending = false;
                    contentPlayer.SeekTo((float)scratchPos);
                }

                float rawOffset;
                if (frameRevs != 0f)
                {
                    // Converts revolutions per second into a speed offset. For example, 0.05 rev
                    // in 0.05 s at 1.8 s/rev and gain 0.5 adds 0.9 to the base speed.
                    rawOffset = frameRevs * secondsPerRev.Value / uiDt * nudgeGain.Value;
                    lastNudgeRawOffset = rawOffset;
                }
                else if (uiFresh)
                {
                    // Keeps the last offset between sparse ticks so the speed does not dip.
                    rawOffset = lastNudgeRawOffset;
                }
                else
                {
                    // Once the input is stale, the target drops to zero and smoothing brings the
                    // speed back to base.
                    rawOffset = 0f;
                    lastNudgeRawOffset = 0f;
                }

                nudgeOffset = Smooth(nudgeOffset, rawOffset, dt, NudgeSmoothingSeconds);
                // Snapping tiny offsets to zero lets ApplySpeedOffset restore the base speed and
                // stop writing.
                if (Mathf.Abs(nudgeOffset) < 0.001f) nudgeOffset = 0f;
                ApplySpeedOffset(nudgeOffset);

                // 再生位置の変化をホイール表示に反映（ループ時の大きなジャンプは無視）
                float position = contentPlayer.GetPlaybackPosition();
                // The change is normalized. Steps of half the clip or more come from looping; for
                // example, 0.99 to 0.01 gives −0.98 and is skipped.
                float changedPosition = position - lastPlaybackPos;

                // Playback drives the wheel drawing. For example, a change of 0.01 in a 90 s clip
                // at 1.8 s/rev turns the wheel 0.5 rev.
                if (duration > 0f && Mathf.Abs(changedPosition) < 0.5f)
                {
                    // 再生位置の変化量（秒）を回転量に換算する
                    float revsForPlayback = changedPosition * duration / secondsPerRev.Value;
                    foreach (var v in wheelViews)
                    {
                        v.Rotate(revsForPlayback);
                    }
                }

                // Tracks the player's own position while not scratching.
                lastPlaybackPos = position;
            }

            // Scratch → Coast
            if (phase == Phase.Scratch && !physicalTouch)
            {
                // A release switches to Coast in the same frame, aiming at the pre-scratch base
                // speed or at zero.
                phase = Phase.Coast;
                // 再生中だったなら基準速度へ、停止中なら 0 へ減速する
                coastTargetRate = wasPlayingBeforeScratch ? CurrentBaseSpeed() : 0f;
                // A slow release skips the coast and ends immediately.
                if (Mathf.Abs(scratchRate) < CoastMinRate)
                {
                    // Coast を行わない
                    FinishCoast(contentPlayer);
                }
            }

            // 再生位置を通知
            if (lastPlaybackPos != lastEmittedPos)
            {
                // Emits only when the position has changed.
                lastEmittedPos = lastPlaybackPos;
                positionOutput.OnNext(lastPlaybackPos);
            }

            // Every attached wheel receives the raw rotation and the touch state.
            foreach (var v in wheelViews)
            {
                v.Turn(frameDeltaRevs, frameRingRevs);
                v.Tick(dt, physicalTouch);
            }

            // Clears the accumulators so the next frame starts from zero.
            frameDeltaRevs = 0f;
            frameRingRevs = 0f;
        }

        /// <summary>Idle → Scratch: 再生を止め、現在位置からスクラッチを開始する。</summary>
        private void BeginScratch(ContentPlayer contentPlayer)
        {
            // Whether the layer was playing is recorded before Pause, since after it IsPlaying
            // would no longer reflect that.
            phase = Phase.Scratch;
            wasPlayingBeforeScratch = contentPlayer.IsPlaying();
            contentPlayer.Pause();

            // Scratch starts from the current position, with no rate and no leftover nudge.
            scratchPos = contentPlayer.GetPlaybackPosition();
            scratchRate = 0f;
            nudgeOffset = 0f;
            lastNudgeRawOffset = 0f;

            // Nudge による速度変更を元に戻す
            ApplySpeedOffset(0f);
        }

        /// <summary>Coast 終了処理: 再生を再開し、位置合わせ用の resync フラグを設定する。</summary>
        private void FinishCoast(ContentPlayer contentPlayer)
        {
            // A layer that was stopped stays paused and needs no resync.
            phase = Phase.Idle;

            if (!wasPlayingBeforeScratch) return;

            contentPlayer.Play();
            // The seek after resuming happens in the next Idle frame.
            resyncSeekPending = true;
        }

        private void SelectByGuidFromOperation(string guid)
        {
            // An explicit choice overrides any saved GUID still waiting to appear.
            pendingLayerGuid = "";
            LayerTargetPort.SelectByGuid(selectedLayerIndex, () =>
            {
                UpdateLayerAPIs();
                return layerApis;
            })(guid);
        }

        /// <summary>Nudge の基準速度。</summary>
        private float CurrentBaseSpeed()
        {
            if (currentLayer == null) return 1f;
            // While the nudge is writing, the layer speed includes the offset, so the captured
            // baseSpeed is returned instead.
            if (!writingSpeed) return currentLayer.GetSpeed().Value;
            return baseSpeed;
        }

        private void ApplySpeedOffset(float offset)
        {
            if (currentLayer == null) return;
            // A zero offset while not writing does nothing, so idle frames leave the speed alone.
            if (offset == 0f && !writingSpeed) return;

            float current = currentLayer.GetSpeed().Value;
            if (!writingSpeed)
            {
                // The first non-zero offset captures the current speed as the base.
                baseSpeed = current;
                writingSpeed = true;
            }
            else if (!Mathf.Approximately(current, lastWrittenSpeed))
            {
                // If the layer speed differs from the last value written here, something else
                // changed it, and that value becomes the new base.
                baseSpeed = current;
            }

            if (offset == 0f)
            {
                currentLayer.SetSpeed(baseSpeed);
                writingSpeed = false;
                return;
            }

            // The result is floored at 0; for example, base 1 with offset −1.4 writes 0.
            lastWrittenSpeed = Mathf.Max(0f, baseSpeed + offset);
            currentLayer.SetSpeed(lastWrittenSpeed);
        }

        /// <summary>指数平滑。tau 秒の時定数で目標へ追従し、tau が 0 以下なら即座に目標値。</summary>
        private static float Smooth(float current, float target, float dt, float tau)
        {
            // Returns the current value unchanged when no time passed.
            if (dt <= 0f) return current;
            // The factor is frame-rate independent. For example, dt 1/60 with tau 0.08 gives t ≈
            // 0.188.
            float t = tau > 0f ? 1f - Mathf.Exp(-dt / tau) : 1f;
            return current + (target - current) * t;
        }

        /// <summary>
        /// レイヤーAPIリストを最新化しドロップダウン候補を更新。
        /// </summary>
        private void UpdateLayerAPIs()
        {
            // Replaces the snapshot with the provider's current list and refreshes the dropdown
            // choices.
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        /// <summary>
        /// ドロップダウンの選択肢を更新。
        /// </summary>
        private void UpdateDropdownOptions()
        {
            if (layerDropdown == null) return;
            layerDropdown.choices = BuildDropdownChoices();
            // Shifts the layer index by one past "None"; when no layer is found, "None" is shown.
            int index = targetLayerAPI != null ? GetIndexByGUID(targetLayerAPI.GetGUID()) : -1;
            layerDropdown.SetValueWithoutNotify(layerDropdown.choices[index >= 0 ? index + 1 : 0]);
        }

        /// <summary>
        /// ドロップダウン候補一覧を構築。Layer名が重複する場合は末尾にレイヤー番号を付与。
        /// </summary>
        private List<string> BuildDropdownChoices()
        {
            // "None" sits at choice 0, which is why the choice indices are offset from the layer
            // indices.
            List<string> choices = new List<string> { "None" };
            choices.AddRange(LayerTargetPort.UniqueLayerNames(layerApis));
            return choices;
        }

        /// <summary>
        /// GUIDからlayerApisのインデックスを取得。無ければ-1。
        /// </summary>
        private int GetIndexByGUID(string guid)
        {
            // Returns the first layer whose GUID matches.
            for (int i = 0; i < layerApis.Count; i++)
            {
                if (layerApis[i].GetGUID() == guid)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// ドロップダウン変更時の処理。
        /// </summary>
        private void OnDropdownChange(int value)
        {
            // レイヤーグループは対象外
            if (value >= 0 && value < layerApis.Count && layerApis[value].GetIsLayerGroup())
            {
                // Re-entering with -1 takes the clearing branch.
                selectedLayerIndex.SetValueAndForceNotify(-1);
                return;
            }

            if (value < 0 || value >= layerApis.Count)
            {
                // 選択解除
                ReleaseLayer();
                // The saved GUID is kept while it is pending, so a layer that is not listed yet is
                // not forgotten.
                targetLayerAPI = null;
                currentLayer = null;
                if (string.IsNullOrEmpty(pendingLayerGuid)) jogData.layerGUID = "";
                oldIndex = -1;
                lastPlaybackPos = 0f;
                lastEmittedPos = 0f;
                // Announces position 0 for the empty selection.
                positionOutput.OnNext(0f);
                return;
            }

            var newLayerApi = layerApis[value];
            // When the same API is chosen and its component still exists, there is nothing to
            // rebind.
            if (newLayerApi == targetLayerAPI
                && currentLayer != null)
            {
                oldIndex = value;
                return;
            }

            // Releasing first restores the previous layer's speed and playback before the switch.
            ReleaseLayer();
            pendingLayerGuid = "";
            var previousApi = targetLayerAPI;
            targetLayerAPI = newLayerApi;
            // When the object has no Layer component, Update clears the selection on the next
            // frame.
            currentLayer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
            // 再生位置の追跡を再開
            lastPlaybackPos = currentLayer?.ContentPlayer != null
                ? currentLayer.ContentPlayer.GetPlaybackPosition()
                : 0f;

            // コンテンツ読み込み完了時、スクラッチ中なら再生を止めて位置を取り直す
            contentSubscription?.Dispose();
            contentSubscription = null;
            if (currentLayer?.ContentPlayer != null)
            {
                var player = currentLayer.ContentPlayer;
                // If content finishes loading mid-scratch or mid-coast, the player is paused again
                // and the position re-read. The flag is set so that a release resumes playback.
                contentSubscription = player.OnContentLoadCompleted.Subscribe(_ =>
                {
                    if (phase != Phase.Idle)
                    {
                        player.Pause();
                        wasPlayingBeforeScratch = true;
                        scratchPos = player.GetPlaybackPosition();
                        lastPlaybackPos = (float)scratchPos;
                        return;
                    }
                });
            }

            // 対象レイヤーが変わったら Touch ポートを再接続し、位置を通知する
            if (previousApi != targetLayerAPI)
            {
                // On a real change of target, the touch port is reconnected and the new position
                // is announced.
                touchInput.Port?.ReconnectFromIn();
                lastEmittedPos = lastPlaybackPos;
                positionOutput.OnNext(lastPlaybackPos);
            }

            oldIndex = value;
        }

        /// <summary>
        /// 現在保持しているレイヤーを解放（Nudge と Scratch の状態もリセット）。
        /// </summary>
        private void ReleaseLayer()
        {
            // Drops the load subscription of the old player.
            contentSubscription?.Dispose();
            contentSubscription = null;
            resyncSeekPending = false;
            bool hasLayer = currentLayer != null;
            if (hasLayer)
            {
                // Restores the base speed while currentLayer is still set, because
                // ApplySpeedOffset needs it.
                ApplySpeedOffset(0f);
            }
            writingSpeed = false;
            nudgeOffset = 0f;
            lastNudgeRawOffset = 0f;
            // Resetting the tick time makes the next uiDt fall back to the frame time.
            lastTickTime = -1f;
            scratchRate = 0f;
            if (phase != Phase.Idle)
            {
                phase = Phase.Idle;
                // Because BeginScratch paused the layer, playback is resumed here when it had been
                // playing.
                if (hasLayer && wasPlayingBeforeScratch && currentLayer.ContentPlayer != null)
                {
                    currentLayer.ContentPlayer.Play();
                }
            }
        }

        /// <summary>
        /// カスタムUIの初期化。
        /// </summary>
        public override void InitCustomUI()
        {
            if (layerApis == null)
            {
                layerApis = new List<ILayerAPI>();
            }
            UpdateLayerAPIs();

            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Column;
            row.AddToClassList("non-draggable-node-ui");

            // The dropdown starts on "None" until a saved selection is applied.
            layerDropdown = new DropdownField("Layer", BuildDropdownChoices(), 0);
            layerDropdown.name = "layer-dropdown";
            // Selects the saved layer when it is listed, otherwise keeps it pending for Update.
            if (jogData != null && !string.IsNullOrEmpty(jogData.layerGUID))
            {
                int guidIndex = GetIndexByGUID(jogData.layerGUID);
                if (guidIndex >= 0)
                {
                    selectedLayerIndex.SetValueAndForceNotify(guidIndex);
                }
                else
                {
                    pendingLayerGuid = jogData.layerGUID;
                }
            }
            UpdateDropdownOptions();

            // Keeps the shown choice in step with every selection change.
            selectedLayerIndex.Subscribe(_ => UpdateDropdownOptions()).AddTo(this);

            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                int index = layerDropdown.choices.IndexOf(evt.newValue);
                if (index < 0) return;
                pendingLayerGuid = "";
                // Subtracts one for "None", so choosing "None" selects −1.
                selectedLayerIndex.SetValueAndForceNotify(index - 1);
            });

            // Refreshes on hover so newly added layers appear in the list.
            layerDropdown.RegisterCallback<PointerEnterEvent>(_ => UpdateLayerAPIs());

            row.Add(layerDropdown);
            ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            row.Add(CreateWheel());
            row.Add(CreateFloatRow("Sec/Rev", secondsPerRev, 0.01f, "seconds-per-rev-field"));
            row.Add(CreateFloatRow("Nudge", nudgeGain, 0f, "nudge-gain-field"));
            row.Add(CreateFloatRow("Ramp", rampSeconds, 0f, "ramp-seconds-field"));

            GeneratedNode.AddContent(row);
        }

        /// <summary>JogWheelElement 生成（DragEnabled・ドラッグハンドラー・subtreeライフサイクル）。</summary>
        private JogWheelElement CreateWheel()
        {
            var wheel = new JogWheelElement();
            wheel.DragEnabled = true;
            // Drag rotation feeds the same accumulator as the Delta input.
            wheel.DragTurned = revs => frameDeltaRevs += revs;
            wheel.DragTouched = pressed => dragTouch = pressed;
            // wheelViews holds only attached wheels; detaching during a drag clears dragTouch so
            // the touch is not left held.
            wheel.RegisterCallback<AttachToPanelEvent>(_ => { if (!wheelViews.Contains(wheel)) wheelViews.Add(wheel); });
            wheel.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                wheelViews.Remove(wheel);
                if (dragTouch) dragTouch = false;
            });
            return wheel;
        }

        /// <summary>
        /// コントロール用の UI（ジョグホイール）を生成。
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Column;
            // This wheel shares all jog state with the node's wheel.
            row.Add(CreateWheel());
            return row;
        }

        /// <summary>
        /// 数値入力付きの FloatField 行を生成。
        /// </summary>
        private FloatField CreateFloatRow(string label, ReactiveProperty<float> property, float min, string elementName)
        {
            var field = new FloatField(label) { name = elementName };
            field.value = property.Value;
            field.style.marginTop = 2;
            field.RegisterValueChangedCallback(evt =>
            {
                // Clamps the typed value to the field's minimum.
                property.Value = Mathf.Max(min, evt.newValue);
            });
            // Updating the field without notifying keeps the field and the property from calling
            // each other in a loop.
            property.Subscribe(v => field.SetValueWithoutNotify(v)).AddTo(this);
            return field;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            jogData = (LayerJogWheelModuleData)md;
            if (targetLayerAPI != null)
            {
                // The GUID is only overwritten while a layer is selected, so a pending GUID
                // survives saving.
                jogData.layerGUID = targetLayerAPI.GetGUID();
            }
            jogData.secondsPerRev = secondsPerRev.Value;
            jogData.nudgeGain = nudgeGain.Value;
            jogData.rampSeconds = rampSeconds.Value;
            return jogData;
        }

        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var endpoint in base.GetControlEndpoints())
            {
                // 回転量ポート Delta／RingDelta は UI に表示しない
                if (endpoint.Id == "Delta")
                {
                    // Forcing the notification makes repeated equal values still count as
                    // rotation, since every notification is added to the accumulator.
                    yield return new FloatEndpoint(endpoint.Id, endpoint.DisplayName,
                        () => deltaInput.Value,
                        v => deltaInput.SetAndForceNotify(v),
                        deltaInput.OnFloatChanged, showInUI: false, order: endpoint.Order);
                }
                else if (endpoint.Id == "RingDelta")
                {
                    yield return new FloatEndpoint(endpoint.Id, endpoint.DisplayName,
                        () => ringInput.Value,
                        v => ringInput.SetAndForceNotify(v),
                        ringInput.OnFloatChanged, showInUI: false, order: endpoint.Order);
                }
                else
                {
                    yield return endpoint;
                }
            }
            // Appends a layer-selection endpoint that uses the same selection path as the layer
            // port.
            yield return LayerSelectionEndpoint.Create(layerInput, () => targetLayerAPI,
                SelectByGuidFromOperation, selectedLayerIndex,
                () => { UpdateLayerAPIs(); return layerApis; });
        }

        /// <summary>
        /// モジュール破棄時の処理。Nudge とスクラッチ状態を解放する。
        /// </summary>
        protected override void OnModuleDestroy()
        {
            // Restores the speed and playback of the selected layer before the module goes away.
            ReleaseLayer();
        }
    }
}
