/*
 * Turns live audio input into a tempo estimate, a beat trigger and a confidence value for a node
 * patch. Selecting a device through currentDeviceID rebuilds a child GameObject carrying a Lasp
 * SpectrumAnalyzer and clears the analysis buffers. Each Update turns the analyzer's spectrum into
 * positive spectral flux and spreads it into 10 ms bins of a 600-bin ring. Every 0.25 s, Analyze
 * autocorrelates that ring, scores 60–180 BPM periods with a comb, votes the result through a
 * 16-entry history and aligns the beat phase. EmitBeat then fires the trigger on any frame where
 * the locked beat time has passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Lasp;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// オーディオ入力から BPM とビートトリガーを出すモジュール。
    ///
    /// デバイス取得・アナライザ用 GameObject の生成/破棄は Lasp.AudioSystem.InputDevices /
    /// SpectrumAnalyzer を使う。解析は時間方向のスペクトルフラックス（スペクトルの"変化量"）
    /// ≒オンセット曲線を 10ms ビンのリングバッファに蓄え、
    ///   (1) 自己相関とリズムコム(基本周期×1…4倍、k 倍は 1/k で重み付け)の和から
    ///       60〜180 BPM の周期スコア最大を取り、放物線補間でサブビン精度のラグにし、
    ///   (2) 直近の周期候補をクラスタリングして安定した周期だけを採用し、
    ///   (3) 周期で畳み込んだ包絡の最大位置からビート位相を推定して beat を出す。
    ///
    /// リング時刻と beat 時刻はどちらも Time.timeAsDouble を物差しにする。
    /// </summary>
    [NodeCategory("Audio", "BPM Detect", "Audio \u2192 BPM + beat trigger + confidence", 5, "BPMDetect")]
    public class BPMDetectModule : Module
    {
        /// <summary>
        /// Serialized per-module data; GetDerivedModuleData writes the live device selection into
        /// it, and TryLoadModuleData reads it back.
        /// </summary>
        [Serializable]
        public class BPMDetectModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Saved input device ID. An empty value leaves device choice to InitializeDevice,
            /// which picks the first enumerated device.
            /// </summary>
            public string deviceID;
        }

        // --- Ports ----------------------------------------------------------
        [OutputPort("BPM", "BPM", 0)]
        public FloatOutput bpmOutput = new FloatOutput();

        /// <summary>
        /// Fires once per detected beat from EmitBeat, but only while phase is locked and
        /// confidence is at least BeatConfidenceFloor.
        /// </summary>
        [OutputPort("Beat", "Beat", 1)]
        public TriggerOutput beatOutput = new TriggerOutput();

        /// <summary>
        /// Sent after every analysis pass, and sent as 0 when the device changes.
        /// </summary>
        [OutputPort("Conf", "Confidence", 2)]
        public FloatOutput confidenceOutput = new FloatOutput();

        // --- Runtime values -------------------------------------------------
        [Endpoint("device", "Device", 0, Options = nameof(DeviceOptions))]
        public readonly ReactiveProperty<string> currentDeviceID = new ReactiveProperty<string>("");

        /// <summary>
        /// Parallel lists filled together by RefreshDeviceList, so the same index refers to the
        /// same device in both; the dropdown maps names to IDs through this.
        /// </summary>
        private readonly List<string> deviceIDs = new List<string>();
        private readonly List<string> deviceNames = new List<string>();

        /// <summary>
        /// Holds the same object as moduleData after a successful load.
        /// </summary>
        [SerializeField] private BPMDetectModuleData bpmData;

        /// <summary>
        /// Null until a device is set up and immediately after teardown; Update does nothing while
        /// it is null.
        /// </summary>
        private SpectrumAnalyzer analyzer;
        private GameObject laspGameObject;

        // --- Analysis state -------------------------------------------------
        private const int SpectrumResolution = 256;  // Lasp の実バンド数
        /// <summary>
        /// With 10 ms bins, a lag of L bins is a period of L/100 s, so MinLag 33 is about 182 BPM
        /// and MaxLag 100 is 60 BPM.
        /// </summary>
        private const float BinPeriod = 0.010f;      // 10ms ビン周期（100Hz）
        private const int EnvelopeBins = 600;        // 自己相関の窓 = 6秒
        private const float MaxCatchUpSeconds = 0.25f; // これより長いフレーム落ちは包絡を捨てる
        private const int MinLag = 33;               // 周期 0.33s ≈ 180 BPM
        private const int MaxLag = 100;              // 周期 1.00s = 60 BPM
        private const int CombHarmonics = 4;         // リズムコムの倍周期本数
        private const int AcfLags = 400;             // 自己相関の最大ラグ

        /// <summary>
        /// 420 bins is 4.2 s of signal, which must accumulate after any discard before analysis
        /// runs.
        /// </summary>
        private const int MinAnalysisBins = 420;     // 6秒の70%
        private const float AnalysisIntervalSeconds = 0.25f;
        private const float SilenceFloor = 0.0001f;
        private const float BeatConfidenceFloor = 0.2f; // beat 打ちに必要な最低 confidence
        private const float BpmUpdateConfidence = 0.15f; // BPM の報告に要る最低 confidence
        private const double PhaseNudge = 0.25;      // 位相誤差への追従ゲイン

        // --- Period intervals (周期候補の履歴とクラスタリング) ---
        private const int IntervalHistory = 16;
        private const int ClusterWidthBins = 3;
        /// <summary>
        /// Equals ClusterWidthBins times BinPeriod, so candidates within 30 ms of each other fall
        /// into the same cluster.
        /// </summary>
        private const float ClusterWidthSeconds = 3f / 100f;

        // 確定済み周期の近くに十分なスコアがあれば、倍/半周期への跳びを抑える比
        private const float PlausibleRivalRatio = 0.4f;

        // 周期の合意がこの秒数得られなければ confidence を落とす
        private const float StaleSeconds = 5f;

        // これより小さい入力レベルは無音として包絡を捨てる
        private const float SilenceLevelDbfs = -60f;

        // 確定済み周期と比べる倍率（倍・半・4倍・1/4・3/4・3/2・1/3 周期）
        private static readonly float[] OctaveFractions = new float[] { 2f, 0.5f, 0.25f, 4f, 4f / 3f, 2f / 3f, 3f };

        /// <summary>
        /// Last BPM actually sent on bpmOutput; a new value is sent only when it moves by more than
        /// 0.05.
        /// </summary>
        private float reportedBpm;
        /// <summary>
        /// Recomputed on each analysis pass; DiscardEnvelope and the early exits in Analyze reset
        /// it to 0, which also stops beats in EmitBeat.
        /// </summary>
        private float confidence;

        // --- Onset envelope ring buffer ---
        private readonly float[] prevSpectrum = new float[SpectrumResolution];
        /// <summary>
        /// Ring of onset-strength bins written at envelopeHead; once full, each new bin overwrites
        /// the oldest.
        /// </summary>
        private readonly float[] envelope = new float[EnvelopeBins];
        /// <summary>
        /// Scratch copy of the ring in time order with the mean removed. LockPhase reads it after
        /// Analyze fills it, so the two must run in that order within one pass.
        /// </summary>
        private readonly float[] work = new float[EnvelopeBins];
        /// <summary>
        /// Indexed by lag 1..AcfLags; index 0 is never written.
        /// </summary>
        private readonly float[] acf = new float[AcfLags + 1];
        /// <summary>
        /// Comb score per lag, valid only for MinLag..MaxLag; RefineLag and PeakNear read it after
        /// Analyze fills it.
        /// </summary>
        private readonly float[] combScore = new float[MaxLag + 2];
        private int envelopeHead = 0;   // 次に書く位置
        private int envelopeFilled = 0; // 充填済みビン数（上限 EnvelopeBins）

        /// <summary>
        /// Flux accumulated into the current, partially filled 10 ms bin, together with how many
        /// seconds of that bin are filled.
        /// </summary>
        private float binAccum = 0f;
        private float binElapsed = 0f;
        /// <summary>
        /// Time.timeAsDouble at the end of the newest pushed bin; LockPhase measures beat offsets
        /// back from this.
        /// </summary>
        private double envelopeLatestTime = 0.0;

        private float analysisTimer = 0f;

        /// <summary>
        /// Circular history of the last 16 period candidates in seconds. clusterInterval and
        /// clusterCount are scratch space rebuilt from it on every call to ResolveStablePeriod.
        /// </summary>
        private readonly float[] intervalHistory = new float[IntervalHistory];
        private readonly float[] clusterInterval = new float[IntervalHistory];
        private readonly int[] clusterCount = new int[IntervalHistory];
        private int intervalHistoryHead = 0;
        private int intervalHistoryFilled = 0;

        /// <summary>
        /// Last period that won the vote. It anchors octave-jump suppression and is cleared to 0 by
        /// DiscardEnvelope.
        /// </summary>
        private double winningPeriodSeconds;
        /// <summary>
        /// Grows by 0.25 s for each pass without consensus; after more than 5 s (over 20 such
        /// passes) confidence is forced to 0.
        /// </summary>
        private float secondsSinceConsensus;

        // --- Beat / phase tracking state ---
        private double periodSeconds;  // beat 打ち間隔（秒）
        /// <summary>
        /// Absolute Time.timeAsDouble of the next beat to emit; only meaningful while beatLocked is
        /// true.
        /// </summary>
        private double nextBeatTime;
        private bool beatLocked;
        /// <summary>
        /// Running total of emitted beats, shown in the status label.
        /// </summary>
        private int beatCount;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // Creates fresh data for a new module, with no device ID yet.
            bpmData = new BPMDetectModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return bpmData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On success, both bpmData and the base moduleData refer to the loaded object, and the
            // saved device is pushed into currentDeviceID.
            if (PolymorphicModuleData.TryCast<BPMDetectModuleData>(baseData, rawJson, out var typed))
            {
                bpmData = typed;
                moduleData = bpmData;
                ApplyDataToWrappers();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            // Every non-empty device ID assigned to currentDeviceID, whether from loaded data, the
            // dropdown or InitializeDevice, rebuilds the analyzer.
            currentDeviceID
                .Subscribe((deviceID) =>
                {
                    if (!string.IsNullOrEmpty(deviceID))
                    {
                        SetupAudioDevice(deviceID);
                    }
                })
                .AddTo(this);

            // Runs after the subscription exists, so a saved device ID set here triggers
            // SetupAudioDevice.
            ApplyDataToWrappers();

            // Falls back to the first available device only if no saved ID was applied.
            InitializeDevice();
        }

        private void ApplyDataToWrappers()
        {
            if (bpmData == null) return;

            if (!string.IsNullOrEmpty(bpmData.deviceID))
            {
                currentDeviceID.Value = bpmData.deviceID;
            }
        }

        private void InitializeDevice()
        {
            RefreshDeviceList();

            if (string.IsNullOrEmpty(currentDeviceID.Value) && deviceIDs.Count > 0)
            {
                currentDeviceID.Value = deviceIDs[0];
            }
        }

        private void RefreshDeviceList()
        {
            deviceIDs.Clear();
            deviceNames.Clear();

            // Re-enumerates Lasp input devices on each call, so the lists reflect devices present
            // right now.
            foreach (var d in AudioSystem.InputDevices)
            {
                deviceIDs.Add(d.ID);
                deviceNames.Add(d.Name);
            }
        }

        private List<ControlOption> DeviceOptions()
        {
            // Refreshed on every options request, so the endpoint offers the current device set.
            RefreshDeviceList();
            var options = new List<ControlOption>();
            for (int i = 0; i < deviceIDs.Count; i++) options.Add(new ControlOption(deviceIDs[i], deviceNames[i]));
            return options;
        }

        private void SetupAudioDevice(string deviceID)
        {
            // 既存の GameObject とアナライザを破棄
            if (laspGameObject != null)
            {
                // The analyzer is nulled immediately, so Update stops reading it in the same frame
                // the object is scheduled for destruction.
                UnityEngine.Object.Destroy(laspGameObject);
                analyzer = null;
            }

            // デバイスを切り替えると以前のバッファは無意味になるので破棄して表示も戻す。
            ResetAnalysisState();
            // Clears any displayed confidence right away instead of waiting for the next analysis
            // pass.
            confidenceOutput.OnNext(0f);

            RefreshDeviceList();

            // The substitution changes only the local deviceID; currentDeviceID keeps the
            // requested value.
            if (!deviceIDs.Contains(deviceID))
            {
                if (deviceIDs.Count == 0)
                {
                    Debug.LogWarning("[BPMDetect] 入力デバイスが1つも無い");
                    return;
                }

                // 古いデバイスIDのまま SpectrumAnalyzer を作ると何もリッスンしないので、
                // 先頭のデバイスにフォールバックする。
                Debug.LogWarning($"[BPMDetect] 保存デバイス '{deviceID}' が見つからない → '{deviceNames[0]}' にフォールバック");
                deviceID = deviceIDs[0];
            }

            // The analyzer lives on a child object so that destroying it removes the analyzer
            // without touching the module.
            laspGameObject = new GameObject("BPMDetectAnalyzer");
            laspGameObject.transform.SetParent(transform);

            analyzer = laspGameObject.AddComponent<SpectrumAnalyzer>();
            analyzer.deviceID = deviceID;
            // Analyzer settings: 256 bands matching prevSpectrum's length, automatic gain, and a
            // 40 dB dynamic range.
            analyzer.resolution = SpectrumResolution;
            analyzer.autoGain = true;
            analyzer.dynamicRange = 40f;

            Debug.Log($"[BPMDetect] デバイス設定: {deviceID}");
        }

        /// <summary>
        /// バッファと位相を空にする。デバイス切替時に通す。
        /// </summary>
        private void ResetAnalysisState()
        {
            // Clearing the previous spectrum makes the first flux after a switch equal to the sum
            // of the new spectrum's bands.
            System.Array.Clear(prevSpectrum, 0, prevSpectrum.Length);
            analysisTimer = 0f;
            DiscardEnvelope();
        }

        /// <summary>
        /// オンセット包絡と周期・位相の追跡状態を捨てて待ち状態に戻す（Lasp 参照は保つ）。
        /// </summary>
        private void DiscardEnvelope()
        {
            // Keeps reportedBpm, periodSeconds and nextBeatTime, but clearing beatLocked and
            // confidence stops EmitBeat until a new lock is found.
            System.Array.Clear(envelope, 0, envelope.Length);
            envelopeHead = 0;
            envelopeFilled = 0;
            binAccum = 0f;
            binElapsed = 0f;
            intervalHistoryHead = 0;
            intervalHistoryFilled = 0;
            winningPeriodSeconds = 0d;
            secondsSinceConsensus = 0f;
            beatLocked = false;
            confidence = 0f;
        }

        private void Update()
        {
            // Also skips frames while the analyzer's object is disabled or being set up.
            if (analyzer == null || !analyzer.isActiveAndEnabled) return;

            AccumulateOnsetEnvelope(analyzer.spectrumSpan);

            // Runs Analyze about every 0.25 s of frame time; any overshoot past 0.25 is dropped
            // when the timer resets to 0.
            analysisTimer += Time.deltaTime;
            if (analysisTimer >= AnalysisIntervalSeconds)
            {
                analysisTimer = 0f;
                Analyze();
                confidenceOutput.OnNext(confidence);
            }

            // Checked every frame, independent of analysis timing, so beats fire at frame
            // resolution.
            EmitBeat();
        }

        /// <summary>
        /// スペクトルフラックス: 当フレームで"新しく立ち上がった"正成分のみを合計し、
        /// フレーム時間に比例配分して 10ms ビンに積む。
        /// </summary>
        private void AccumulateOnsetEnvelope(ReadOnlySpan<float> span)
        {
            // Skips frames with no spectrum data at all, without changing the binning state.
            if (span.Length == 0) return;

            float flux = 0f;

            // Compares at most 256 bands, so a longer span cannot overrun prevSpectrum.
            int n = Mathf.Min(span.Length, prevSpectrum.Length);
            for (int i = 0; i < n; i++)
            {
                float diff = span[i] - prevSpectrum[i];
                if (diff > 0f) flux += diff;
                // The previous spectrum is stored before the silence and dropout checks, so the
                // next frame's flux is always measured against this frame.
                prevSpectrum[i] = span[i];
            }

            // 無音（自動ゲインが下限に張り付いている）なら包絡を捨てる。
            if (-analyzer.currentGain < SilenceLevelDbfs)
            {
                DiscardEnvelope();
                return;
            }

            // The floor of 0.0001 s keeps onsetRate finite when deltaTime is 0.
            float frameSeconds = Mathf.Max(Time.deltaTime, SilenceFloor);
            if (frameSeconds > MaxCatchUpSeconds)
            {
                // 長いフレーム落ちは時間軸が途切れるので捨て直す。
                DiscardEnvelope();
                return;
            }

            // Spreads the frame's flux evenly over its duration, so each bin receives flux in
            // proportion to its overlap with the frame. For example, a 16.7 ms frame starting on
            // an empty bin fills one 10 ms bin with 10/16.7 of the flux and leaves 6.7 ms in a
            // partial bin.
            float onsetRate = flux / frameSeconds;
            float remainingSeconds = frameSeconds;
            double frameEndTime = Time.timeAsDouble;
            while (remainingSeconds > 1e-7f)
            {
                float portionSeconds = Mathf.Min(remainingSeconds, BinPeriod - binElapsed);
                binAccum += onsetRate * portionSeconds;
                binElapsed += portionSeconds;
                remainingSeconds -= portionSeconds;

                // A partial bin stops the loop. The threshold sits just under 0.01 so float
                // rounding cannot leave a full bin unflushed.
                if (binElapsed < 0.009999f) break;
                // The bin's end time is the frame end minus the time still unassigned, so in the
                // example above the bin closes 6.7 ms before the frame ends.
                PushBin(binAccum, frameEndTime - remainingSeconds);
                binAccum = 0f;
                binElapsed = 0f;
            }
        }

        private void PushBin(float value, double binEndTime)
        {
            envelope[envelopeHead] = value;
            envelopeHead = (envelopeHead + 1) % EnvelopeBins;
            if (envelopeFilled < EnvelopeBins) envelopeFilled++;
            envelopeLatestTime = binEndTime;
        }

        /// <summary>
        /// 自己相関 + リズムコム → 周期スコア最大（60〜180 BPM）→ 周期の安定化 → 位相。
        /// </summary>
        private void Analyze()
        {
            // Uses the whole ring once it is full, otherwise only the bins filled since the last
            // discard.
            int n = Mathf.Min(envelopeFilled, EnvelopeBins);

            if (n < MinAnalysisBins) { confidence = 0f; return; }

            CopyEnvelopeInOrder(n);
            float mean = 0f;
            for (int i = 0; i < n; i++) mean += work[i];
            mean /= n;
            if (mean < SilenceFloor) { confidence = 0f; beatLocked = false; return; }
            // Subtracting the mean and keeping only the positive excess means only above-average
            // onsets contribute to the correlation.
            for (int i = 0; i < n; i++) work[i] = work[i] > mean ? work[i] - mean : 0f;

            // The comb needs lags up to MaxLag × CombHarmonics, which is 400, exactly AcfLags.
            int maxUsableLags = Mathf.Min(AcfLags, n - 2);
            if (maxUsableLags < MaxLag) { confidence = 0f; return; }

            for (int lag = 1; lag <= maxUsableLags; lag++)
            {
                double sum = 0.0;
                for (int t = lag; t < n; t++) sum += (double)work[t] * work[t - lag];
                // Dividing by the number of overlapping terms keeps long lags from being penalised
                // just for having fewer products.
                acf[lag] = (float)(sum / (n - lag));
            }

            // リズムコム: 基本周期とその倍周期の自己相関を 1/k で重み付けして足す。
            float bestScore = 0f;
            int bestLag = MinLag;
            float totalSum = 0f;

            for (int lag = MinLag; lag <= MaxLag; lag++)
            {
                float score = 0f;
                for (int k = 1; k <= CombHarmonics; k++)
                {
                    int harmonicLag = lag * k;
                    if (harmonicLag > maxUsableLags) break;
                    score += acf[harmonicLag] / k;
                }
                combScore[lag] = score;
                totalSum += score;
                if (score > bestScore) { bestScore = score; bestLag = lag; }
            }

            // With no positive score there is no periodicity, so confidence is cleared and the
            // beat unlocks.
            if (bestScore <= 0f) { confidence = 0f; beatLocked = false; return; }

            float refinedLag = RefineLag(bestLag);

            // confidence: 平均スコアに対する突出度と、倍/半周期の対抗候補との差。
            float meanScore = totalSum / (MaxLag - MinLag + 1);
            // Peakiness reaches 1 when the best score is 2.5 times the mean score. Distinctness
            // compares against half and double the lag; a half lag below 33 lies outside the
            // scored range and counts as 0. Example: a ratio of 1.75 gives 0.5, a rival at half
            // the best gives 0.5, and confidence is 0.5 × 0.7 = 0.35.
            float peakiness = meanScore > 1e-9f ? Mathf.Clamp01((bestScore / meanScore - 1f) / 1.5f) : 0f;
            float rivalScore = Mathf.Max(PeakNear(bestLag / 2, 1), PeakNear(bestLag * 2, 1));
            float distinctness = Mathf.Clamp01(1f - rivalScore / bestScore);
            confidence = peakiness * (0.4f + 0.6f * distinctness);

            double stablePeriod = ResolveStablePeriod(refinedLag * BinPeriod, bestScore);
            // No stable period yet: the previous phase and period keep running while staleness
            // accumulates.
            if (stablePeriod <= 0d)
            {
                secondsSinceConsensus += AnalysisIntervalSeconds;
                if (secondsSinceConsensus > StaleSeconds) confidence = 0f;
                return;
            }

            secondsSinceConsensus = 0f;
            winningPeriodSeconds = stablePeriod;
            periodSeconds = stablePeriod;
            // Runs only after a period wins the vote, so phase is always aligned to the agreed
            // period rather than the raw candidate.
            LockPhase(n);

            float bpm = (float)(60d / periodSeconds);
            // Below 0.15 confidence, the period and phase still update, but the BPM output holds
            // its last value.
            if (confidence >= BpmUpdateConfidence && Mathf.Abs(bpm - reportedBpm) > 0.05f)
            {
                reportedBpm = bpm;
                bpmOutput.OnNext(reportedBpm);
            }
        }

        /// <summary>
        /// 周期候補を履歴に積み、最多クラスタが履歴の 3/4 を超えたときだけその周期を返す。
        /// 確定済み周期の倍/半周期に当たる候補は、確定済み周期に十分なスコアがあれば据え置く。
        /// </summary>
        private double ResolveStablePeriod(double candidateSeconds, float bestScore)
        {
            double candidate = candidateSeconds;
            // Suppression applies only when a winner exists and the candidate lies more than 30 ms
            // from it. Example: winner 0.5 s, candidate 1.0 s; fraction 0.5 maps it to 0.5 s, so
            // if the comb score near lag 50 is at least 0.4 of the best score, 0.5 s is recorded
            // instead.
            if (winningPeriodSeconds > 0d && System.Math.Abs(candidate - winningPeriodSeconds) > ClusterWidthSeconds)
            {
                int winningLag = Mathf.RoundToInt((float)(winningPeriodSeconds / BinPeriod));
                foreach (float fraction in OctaveFractions)
                {
                    if (System.Math.Abs(fraction * candidate - winningPeriodSeconds) < 0.06f
                        && PeakNear(winningLag, ClusterWidthBins) >= PlausibleRivalRatio * bestScore)
                    {
                        candidate = winningPeriodSeconds;
                        break;
                    }
                }
            }

            intervalHistory[intervalHistoryHead] = (float)candidate;
            intervalHistoryHead = (intervalHistoryHead + 1) % IntervalHistory;
            if (intervalHistoryFilled < IntervalHistory) intervalHistoryFilled++;

            int clusters = 0;
            // Greedy single pass in array order: each entry joins the nearest cluster centre
            // within 30 ms, or else opens a new cluster. Centres are running means of their
            // members.
            for (int i = 0; i < intervalHistoryFilled; i++)
            {
                float interval = intervalHistory[i];
                int nearest = -1;
                float nearestDistance = float.MaxValue;
                for (int c = 0; c < clusters; c++)
                {
                    float distance = Mathf.Abs(clusterInterval[c] - interval);
                    if (distance < ClusterWidthSeconds && distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = c;
                    }
                }

                if (nearest >= 0)
                {
                    clusterInterval[nearest] = (clusterInterval[nearest] * clusterCount[nearest] + interval) / (clusterCount[nearest] + 1);
                    clusterCount[nearest]++;
                }
                else
                {
                    clusterInterval[clusters] = interval;
                    clusterCount[clusters] = 1;
                    clusters++;
                }
            }

            if (clusters == 0) return 0d;

            int dominant = 0;
            for (int c = 1; c < clusters; c++)
            {
                if (clusterCount[c] > clusterCount[dominant]) dominant = c;
            }

            // The dominant cluster needs more than 12 of 16 votes (at least 13). An unfilled
            // history can therefore only win after 13 candidates, about 3.25 s of passes.
            if (clusterCount[dominant] * 4 <= IntervalHistory * 3) return 0d;
            return clusterInterval[dominant];
        }

        /// <summary>コムスコアの放物線補間でサブビン精度のラグを返す。</summary>
        private float RefineLag(int bestLag)
        {
            // At the ends of the lag range one neighbour has no score, so the integer lag is
            // returned.
            if (bestLag <= MinLag || bestLag >= MaxLag) return bestLag;

            float left = combScore[bestLag - 1];
            float center = combScore[bestLag];
            float right = combScore[bestLag + 1];
            float denominator = left - 2f * center + right;
            if (Mathf.Abs(denominator) < 1e-9f) return bestLag;

            // Vertex of the parabola through the three scores. Example: left 0.8, centre 1.0,
            // right 0.9 give denominator −0.3 and offset +0.167, leaning toward the larger
            // neighbour; the result is clamped to half a bin.
            float offset = Mathf.Clamp(0.5f * (left - right) / denominator, -0.5f, 0.5f);
            return bestLag + offset;
        }

        /// <summary>lag ± tolerance の範囲（MinLag〜MaxLag 内）でのコムスコア最大。</summary>
        private float PeakNear(int lag, int tolerance)
        {
            float peak = 0f;
            // Lags outside MinLag..MaxLag are ignored, so a window that falls entirely outside the
            // range yields 0.
            for (int l = lag - tolerance; l <= lag + tolerance; l++)
            {
                if (l >= MinLag && l <= MaxLag && combScore[l] > peak) peak = combScore[l];
            }
            return peak;
        }

        /// <summary>
        /// 包絡を周期で畳み込み、最大となるオフセットから次のビート時刻を推定する。
        /// ロック中は位相誤差の一部だけ追従し、大きくずれたときは一気に合わせる。
        /// </summary>
        private void LockPhase(int n)
        {
            // The period is rounded to whole bins, with a minimum of 1 so the fold loop always
            // runs.
            int periodBins = Mathf.Max(1, Mathf.RoundToInt((float)(periodSeconds / BinPeriod)));
            float bestSum = -1f;
            int bestOffset = 0;
            for (int offset = 0; offset < periodBins; offset++)
            {
                float sum = 0f;
                // Folds the ordered envelope backward from its newest bin in steps of one period;
                // the offset with the largest sum is how many bins ago the beats most strongly
                // land.
                for (int i = n - 1 - offset; i >= 0; i -= periodBins) sum += work[i];
                if (sum > bestSum)
                {
                    bestSum = sum;
                    bestOffset = offset;
                }
            }

            // Example: a 0.5 s period with best offset 10 puts the last beat 0.1 s before the
            // newest bin, so the next beat is 0.4 s after it. The loop then steps forward whole
            // periods until the candidate is not in the past.
            double candidate = envelopeLatestTime - bestOffset * BinPeriod + periodSeconds;
            double now = Time.timeAsDouble;
            while (candidate < now) candidate += periodSeconds;

            if (!beatLocked)
            {
                nextBeatTime = candidate;
                beatLocked = true;
                return;
            }

            double phaseError = candidate - nextBeatTime;
            // Wraps the error into roughly ±half a period, so being one whole beat apart counts as
            // no error.
            phaseError -= System.Math.Round(phaseError / periodSeconds) * periodSeconds;
            // Small errors (under a quarter period) are corrected by a quarter; larger ones snap
            // at once. With a 0.5 s period, an 80 ms error moves the beat 20 ms, while a 200 ms
            // error jumps the full amount.
            nextBeatTime += System.Math.Abs(phaseError) < periodSeconds * PhaseNudge ? phaseError * PhaseNudge : phaseError;
        }

        private void EmitBeat()
        {
            // Requires a locked phase, confidence of at least 0.2 and a positive period.
            if (!beatLocked || confidence < BeatConfidenceFloor || periodSeconds <= 0d) return;

            double now = Time.timeAsDouble;
            if (now < nextBeatTime) return;

            beatCount++;
            beatOutput.OnNext();
            nextBeatTime += periodSeconds;
            // After a stall longer than a period, the next beat is rescheduled one period from now
            // rather than firing a burst to catch up.
            if (nextBeatTime < now) nextBeatTime = now + periodSeconds;
        }

        /// <summary>リングバッファの直近 n ビンを古い順に work へ並べる。</summary>
        private void CopyEnvelopeInOrder(int n)
        {
            // Adding 2 × EnvelopeBins keeps the modulus non-negative. Example: head 5 and n 420
            // give start 185, which reads 185..599 and then 0..4, oldest first.
            int start = (envelopeHead - n + EnvelopeBins * 2) % EnvelopeBins;
            for (int i = 0; i < n; i++)
                work[i] = envelope[(start + i) % EnvelopeBins];
        }

        public override void InitCustomUI()
        {
            if (deviceNames.Count == 0) RefreshDeviceList();

            var container = new VisualElement();

            // With no devices, a placeholder choice is shown that matches no ID, so selecting it
            // changes nothing.
            List<string> choices = deviceNames.Count > 0 ? deviceNames : new List<string> {"No Device"};
            var deviceDropdown = new DropdownField(choices, 0);
            deviceDropdown.AddToClassList("non-draggable-node-ui");

            if (!string.IsNullOrEmpty(currentDeviceID.Value))
            {
                int idx = deviceIDs.IndexOf(currentDeviceID.Value);
                if (idx >= 0) deviceDropdown.SetValueWithoutNotify(deviceNames[idx]);
            }

            deviceDropdown.RegisterValueChangedCallback((evt) =>
            {
                // Maps the chosen display name back to its ID through the shared index; the
                // currentDeviceID subscription then rebuilds the analyzer.
                int idx = deviceNames.IndexOf(evt.newValue);
                if (idx >= 0) currentDeviceID.Value = deviceIDs[idx];
            });

            // 外部変更（OSC/state復元）もUIへ反映
            currentDeviceID.Subscribe((id) =>
            {
                int idx = deviceIDs.IndexOf(id);
                if (idx >= 0) deviceDropdown.SetValueWithoutNotify(deviceNames[idx]);
            }).AddTo(this);

            container.Add(deviceDropdown);
            ControlEndpointAnchors.Register(this, "device", deviceDropdown);

            // Status surface: live confidence/BPM and the beat count, so the
            // detection behaviour is observable in the patch without debug logs.
            container.Add(new TriggerStatusLabel(
                () => beatLocked
                    ? $"{reportedBpm:F1} BPM  conf {confidence:F2}"
                    : "listening...",
                () => beatCount));

            // The label callbacks read beatLocked, reportedBpm, confidence and beatCount directly.
            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            // Reapplies the stored device ID to the live property.
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            bpmData = (BPMDetectModuleData)md;
            // Stores the device currently selected, which may differ from the analyzer's fallback
            // device.
            bpmData.deviceID = currentDeviceID.Value;
            return bpmData;
        }

        protected override void OnModuleDestroy()
        {
            if (laspGameObject != null)
            {
                // Tears down the analyzer object along with the module.
                UnityEngine.Object.Destroy(laspGameObject);
            }
        }
    }
}
