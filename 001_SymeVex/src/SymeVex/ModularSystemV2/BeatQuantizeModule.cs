/*
 * Delays incoming triggers so that Out fires on a beat grid taken from the shared GlobalTempo. A
 * trigger passes straight through when bypass is on, when there is no tempo, or when it lands just
 * past a grid line. Otherwise it sets pendingTarget to the next grid beat, and a per-frame check
 * fires Out once the tempo's beat position reaches it. While a trigger is held, pendingTarget is
 * the one piece of state every handler reads. A change to resolution or beats per bar moves it,
 * and a tempo resync or bypass turning on fires it at once. The resolution is persisted through
 * BeatQuantizeModuleData and mirrored into a dropdown and a pending lamp.
 */
using System;
using System.Collections.Generic;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;
using SymeVex.Wrapper;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Trigger を次の拍 / 小節頭まで保持してから Out へ通す quantizer。
    /// 保留中に届いた追加の Trigger は無視され、最初の保留が維持される。
    /// pending は Out をトリガーする直前にクリアされる。
    /// Bypass ON または GlobalTempo が無いときは即時パススルーする。
    /// </summary>
    [NodeCategory("Tempo", "Beat Quantize",
        "Hold a trigger until the next beat / bar",
        order: 0, menuID: "BeatQuantize")]
    public class BeatQuantizeModule : Module
    {
        /// <summary>
        /// Marker for "nothing held". Every check treats a pendingTarget above this value as a held
        /// trigger, and Release writes this value back.
        /// </summary>
        private const double NoPending = -1.0;

        // 境界の許容幅を 1 フレーム分の拍進行の何倍にするか
        private const double ToleranceFrameMargin = 1.5;
        /// <summary>
        /// Floor, in beats, for the boundary tolerance when frames are very short.
        /// </summary>
        internal const double MinBoundaryTolerance = 0.001;

        // ±許容幅がグリッド間隔を超えないようにする安全値
        private const double MaxToleranceRatioOfStep = 0.25;

        /// <summary>永続化用の ModuleData</summary>
        [Serializable]
        public class BeatQuantizeModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as the enum's integer value; the default matches the initial OneBeat of the
            /// ReactiveProperty.
            /// </summary>
            public int resolution = (int)QuantizeResolution.OneBeat;
        }

        /// <summary>
        /// Declaration order matters: the dropdown lists Enum.GetNames in this order and uses the
        /// int value as the starting index, and saved data holds the integer.
        /// </summary>
        public enum QuantizeResolution
        {
            QuarterBeat,
            HalfBeat,
            OneBeat,
            TwoBeats,
            OneBar,
            TwoBars,
            FourBars,
        }

        [InputPort("In", "In", order: 0)]
        public TriggerInput triggerInput = new TriggerInput(true);

        [InputPort("Bypass", "Bypass", order: 1)]
        public BoolInput bypassInput = new BoolInput(true);

        [OutputPort("Out", "Out", order: 0)]
        public TriggerOutput triggerOutput = new TriggerOutput();

        /// <summary>
        /// Changing this while a trigger is held moves the hold to the new grid through
        /// RearmPendingBoundaryForGridChange.
        /// </summary>
        [Endpoint("resolution", "Resolution", order: 0)]
        public ReactiveProperty<QuantizeResolution> resolution
            = new ReactiveProperty<QuantizeResolution>(QuantizeResolution.OneBeat);

        /// <summary>
        /// Drives the lamp UI and IsPending, and is written only in ArmPendingBoundary and Release.
        /// </summary>
        [NotAppSettable]
        private readonly ReactiveProperty<bool> isPending = new ReactiveProperty<bool>(false);

        /// <summary>保留中のときだけ有効。発火する拍の絶対位置</summary>
        private double pendingTarget = NoPending;

        public IReadOnlyReactiveProperty<bool> IsPending => isPending;

        [SerializeField] private BeatQuantizeModuleData beatQuantizeModuleData;

        // 保留ランプの色
        private static readonly Color LampIdleColor = new Color(0.22f, 0.22f, 0.25f);
        private static readonly Color LampPendingColor = new Color(0.95f, 0.75f, 0.2f);

        #region Module Data Management

        /// <summary>
        /// Builds fresh data for a new module and pushes the default OneBeat through
        /// ApplyPersistentState so that listeners see it.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            beatQuantizeModuleData = new BeatQuantizeModuleData();
            beatQuantizeModuleData.moduleType = ModuleType.Normal;
            beatQuantizeModuleData.moduleID = id;
            beatQuantizeModuleData.resolution = (int)QuantizeResolution.OneBeat;

            ApplyPersistentState();
            return beatQuantizeModuleData;
        }

        /// <summary>
        /// Accepts only data that casts to BeatQuantizeModuleData. On success that data also
        /// becomes the base moduleData and its resolution is applied; otherwise the method returns
        /// false and leaves state untouched.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out BeatQuantizeModuleData data))
            {
                beatQuantizeModuleData = data;
                moduleData = beatQuantizeModuleData;
                ApplyPersistentState();
                return true;
            }
            return false;
        }

        /// <summary>永続データ（resolution）を Reactive プロパティへ反映する</summary>
        private void ApplyPersistentState()
        {
            if (beatQuantizeModuleData == null)
            {
                return;
            }
            // ForceNotify makes the subscribers (dropdown, re-arm) run even when the loaded value
            // equals the current one.
            resolution.SetValueAndForceNotify((QuantizeResolution)beatQuantizeModuleData.resolution);
        }

        public override void RefreshFromData()
        {
            ApplyPersistentState();
        }

        #endregion

        protected override void SetupEvent()
        {
            // Every trigger goes through OnTriggerReceived, which decides whether to pass it
            // through, hold it or ignore it.
            triggerInput.OnTriggerChanged
                .Subscribe(_ => OnTriggerReceived())
                .AddTo(this);

            // Turning bypass on while a trigger is held fires that trigger at once instead of
            // dropping it. Turning bypass off, or turning it on with nothing held, does nothing.
            bypassInput.OnBoolChanged
                .Where(bypass => bypass && pendingTarget > NoPending)
                .Subscribe(_ => Release())
                .AddTo(this);

            // ReactiveProperty emits its current value on subscribe, so this runs once now and
            // returns at once because nothing is held.
            resolution.Subscribe(_ => RearmPendingBoundaryForGridChange()).AddTo(this);

            // Polls only while a trigger is held, comparing the tempo's beat position with
            // pendingTarget each frame.
            Observable.EveryUpdate()
                .Where(_ => pendingTarget > NoPending)
                .Subscribe(_ => CheckBoundaryReached())
                .AddTo(this);

            // Tempo events are hooked only if a GlobalTempo exists at setup time. Without one,
            // resyncs and time-signature changes are not followed here.
            GlobalTempo tempo = GetTempo();
            if (tempo != null)
            {
                // Resync 時、保留中なら即座に解放する
                tempo.OnResync
                    .Subscribe(_ =>
                    {
                        if (pendingTarget <= NoPending)
                        {
                            return;
                        }
                        Release();
                    })
                    .AddTo(this);

                // 拍子変更に追従して保留中の境界も組み直す
                tempo.beatsPerBar
                    .Subscribe(_ => RearmPendingBoundaryForGridChange())
                    .AddTo(this);
            }
        }

        /// <summary>
        /// 保留中に解像度または拍子が変わったら、新しいグリッドの次の境界へ組み直す。
        /// </summary>
        private void RearmPendingBoundaryForGridChange()
        {
            if (pendingTarget <= NoPending)
            {
                return;
            }

            GlobalTempo tempo = GetTempo();
            // With no tempo there is no grid to move the hold to, so the held trigger is released
            // immediately.
            if (tempo == null)
            {
                Release();
                return;
            }

            // Example: switching to OneBar at beat 8.01 in 4/4 targets beat 12 instead of firing
            // for the bar line at 8.
            ArmPendingBoundary(tempo, allowBackwardTolerance: false);
        }

        /// <summary>
        /// Returns null when the wrapper singleton is absent, and every caller treats null as "no
        /// grid" and releases.
        /// </summary>
        private static GlobalTempo GetTempo()
        {
            return GlobalTempoWrapper.Instance != null
                ? GlobalTempoWrapper.Instance.globalTempo
                : null;
        }

        /// <summary>1 ステップが何拍分か（拍子に追従する）</summary>
        private double StepInBeats(GlobalTempo tempo)
        {
            // A beats-per-bar of zero or less counts as 1, so bar-based steps stay positive. In
            // 4/4, OneBar is 4 beats, TwoBars 8 and FourBars 16.
            int beatsPerBar = Mathf.Max(1, tempo.beatsPerBar.Value);
            switch (resolution.Value)
            {
                case QuantizeResolution.QuarterBeat: return 0.25;
                case QuantizeResolution.HalfBeat: return 0.5;
                case QuantizeResolution.OneBeat: return 1;
                case QuantizeResolution.TwoBeats: return 2;
                case QuantizeResolution.OneBar: return beatsPerBar;
                case QuantizeResolution.TwoBars: return beatsPerBar * 2.0;
                case QuantizeResolution.FourBars: return beatsPerBar * 4.0;
                default: return 1;
            }
        }

        /// <summary>
        /// Window, in beats, within which the beat position counts as sitting on a grid line. It is
        /// 1.5 frames of beat travel, at least MinBoundaryTolerance, and at most a quarter of the
        /// step. At 120 BPM and 60 fps: 2 beats/s × 0.0167 s × 1.5 ≈ 0.05 beats. With QuarterBeat
        /// the cap is 0.0625, so 0.05 is used.
        /// </summary>
        private static double BoundaryTolerance(GlobalTempo tempo, double step)
        {
            // A BPM below 1 is raised to 1 so the beat rate stays positive.
            double beatsPerSecond = Mathf.Max(tempo.bpm.Value, 1f) / 60.0;
            return Math.Min(
                Math.Max(Time.deltaTime * beatsPerSecond * ToleranceFrameMargin, MinBoundaryTolerance),
                step * MaxToleranceRatioOfStep);
        }

        private void OnTriggerReceived()
        {
            // With bypass on, the trigger goes straight to Out and no hold is set.
            if (bypassInput.Value)
            {
                Release();
                return;
            }

            // 保留中の追加 Trigger は最初の保留を維持する
            if (pendingTarget > NoPending)
            {
                return;
            }

            GlobalTempo tempo = GetTempo();
            if (tempo == null)
            {
                Release();
                return;
            }

            // Backward tolerance is on for live triggers, so a hit that lands a frame late still
            // counts as on the beat.
            ArmPendingBoundary(tempo, allowBackwardTolerance: true);
        }

        /// <summary>
        /// 現在拍から見た保留目標を作る。allowBackwardTolerance は通常操作専用で、
        /// 直前のグリッドをわずかに過ぎただけならその場で即時に通す。
        /// 解像度や拍子の変更再計算では常に無効にし、直前の境界の再発火を防ぐ。
        /// </summary>
        private void ArmPendingBoundary(GlobalTempo tempo, bool allowBackwardTolerance)
        {
            double step = StepInBeats(tempo);
            double currentBeat = tempo.BeatPosition;
            double boundaryTolerance = BoundaryTolerance(tempo, step);
            // Grid line at or below the current beat; step 1 and beat 4.03 give 4.
            double previousBoundary = Math.Floor(currentBeat / step) * step;
            if (allowBackwardTolerance && currentBeat - previousBoundary <= boundaryTolerance)
            {
                Release();
                return;
            }

            // Next grid line at or above the current beat; beat 4.3 with step 1 gives 5.
            double next = Math.Ceiling(currentBeat / step) * step;
            // When the beat sits exactly on a line, Ceiling returns that same line, which the next
            // frame's check would treat as already reached. Adding one step keeps the target
            // ahead, so beat 8.0 targets 9.0.
            if (next <= currentBeat)
            {
                next += step;
            }
            pendingTarget = next;
            isPending.Value = true;
        }

        private void CheckBoundaryReached()
        {
            GlobalTempo tempo = GetTempo();
            // Losing the tempo while holding releases the trigger, so the hold does not outlast
            // the grid.
            if (tempo == null)
            {
                Release();
                return;
            }

            // Fires on the first frame whose beat position is at or past the target, so Out can
            // trail the exact beat by up to one frame.
            if (tempo.BeatPosition < pendingTarget)
            {
                return;
            }
            Release();
        }

        private void Release()
        {
            // State is cleared before Out fires. Anything reacting to Out synchronously, including
            // a trigger fed back into In, therefore sees no hold and can start a new one.
            pendingTarget = NoPending;
            isPending.Value = false;
            triggerOutput.OnNext();
        }

        #region CustomUI / Serialization

        /// <summary>
        /// Subscriptions for the node's embedded UI last as long as the module, through
        /// AddTo(this).
        /// </summary>
        public override void InitCustomUI()
        {
            VisualElement container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            CompositeDisposable disposables = new CompositeDisposable().AddTo(this);
            container.Add(CreateResolutionDropdown(disposables));
            container.Add(CreatePendingLamp(disposables));

            GeneratedNode.AddContent(container);
        }

        /// <summary>Subscribe の結果は disposables に登録する</summary>
        private VisualElement CreateResolutionDropdown(CompositeDisposable disposables)
        {
            List<string> options = new List<string>(Enum.GetNames(typeof(QuantizeResolution)));
            DropdownField dropdown = new DropdownField("Grid", options, (int)resolution.Value);

            dropdown.RegisterValueChangedCallback(evt =>
            {
                if (Enum.TryParse(evt.newValue, out QuantizeResolution result))
                {
                    resolution.Value = result;
                }
            });

            // SetValueWithoutNotify keeps outside changes, such as loads and endpoint writes, from
            // re-entering the change callback above.
            resolution
                .Subscribe(value => dropdown.SetValueWithoutNotify(value.ToString()))
                .AddTo(disposables);

            ControlEndpointAnchors.Register(this, "resolution", dropdown);
            return dropdown;
        }

        private VisualElement CreatePendingLamp(CompositeDisposable disposables)
        {
            VisualElement row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginTop = 4f
                }
            };

            VisualElement lamp = new VisualElement();
            lamp.style.width = 10f;
            lamp.style.height = 10f;
            lamp.style.borderTopLeftRadius = 5f;
            lamp.style.borderTopRightRadius = 5f;
            lamp.style.borderBottomLeftRadius = 5f;
            lamp.style.borderBottomRightRadius = 5f;
            lamp.style.backgroundColor = LampIdleColor;
            lamp.style.marginRight = 6f;
            row.Add(lamp);

            Label label = new Label("waiting");
            label.style.fontSize = 9f;
            label.style.color = LampIdleColor;
            row.Add(label);

            // Lamp and label both switch between the idle and pending colors; the label text stays
            // "waiting".
            isPending
                .Subscribe(pending =>
                {
                    lamp.style.backgroundColor = pending ? LampPendingColor : LampIdleColor;
                    label.style.color = pending ? LampPendingColor : LampIdleColor;
                })
                .AddTo(disposables);

            return row;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Writes the live resolution into the persisted data before serialization. md must be
            // a BeatQuantizeModuleData, or the cast throws.
            beatQuantizeModuleData = (BeatQuantizeModuleData)md;
            beatQuantizeModuleData.resolution = (int)resolution.Value;
            md = beatQuantizeModuleData;
            return md;
        }

        /// <summary>
        /// Builds a standalone control panel whose content is rebuilt on every attach and whose
        /// subscriptions are dropped on detach, so reopening the panel does not stack
        /// subscriptions.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            VisualElement container = new VisualElement();
            CompositeDisposable disposables = new CompositeDisposable();

            container.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // Clearing first disposes the previous dropdown and lamp subscriptions before new
                // ones are added.
                disposables.Clear();
                container.Clear();
                container.Add(CreateResolutionDropdown(disposables));
                container.Add(CreatePendingLamp(disposables));
            });

            container.RegisterCallback<DetachFromPanelEvent>(_ => disposables.Clear());
            return container;
        }

        #endregion
    }
}
