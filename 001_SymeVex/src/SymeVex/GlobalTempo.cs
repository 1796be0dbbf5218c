/*
 * Runs a beat clock and publishes its beats, bars and beat-in-bar index as observables. Each frame
 * Update clamps bpm and beatsPerBar, then AdvanceTransport moves a fractional beat position
 * forward by deltaTime × bpm / 60, and PublishCrossedBeats emits events for every whole beat it
 * crossed. Start fills in defaults, adds clamping subscriptions, resyncs, then hooks MIDI mapping
 * events and registers six button controls. All of their targetIds start with
 * "tempo:global-tempo:", and the created/deleted handlers use that prefix to filter.
 * GetGlobalTempoWindowInfo and SetupGlobalTempoWindowInfo save and restore bpm, bar length, window
 * layout and mappings.
 */
using System;
using UnityEngine;
using UniRx;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using SymeVex.Wrapper;

namespace SymeVex {

public class GlobalTempo : MonoBehaviour
{
    /// <summary>
    /// Bounds enforced in the subscriptions, in Update, in AdvanceTransport and in
    /// RestoreTransportState.
    /// </summary>
    const float MinBpm = 1f;
    const float MaxBpm = 500f;
    const int MinBeatsPerBar = 1;
    const int MaxBeatsPerBar = 32;
    [SerializeField]
    GlobalTapTempo globalTapTempo;
    /// <summary>
    /// Beats elapsed since the last resync; the integer part counts whole beats and the fraction is
    /// the phase within a beat.
    /// </summary>
    double beatPosition;
    
    [SerializeField]
    public ReactiveProperty<float> bpm = new ReactiveProperty<float>(128f);
    [SerializeField]
    public ReactiveProperty<int> beatsPerBar = new ReactiveProperty<int>(4);
    [Header("Window")]
    [SerializeField]
    public UIToolkit.Window window;
    [SerializeField]
    ReactiveProperty<int> beatCount = new ReactiveProperty<int>();
    readonly Subject<Unit> beatSubject = new Subject<Unit>();
    readonly Subject<Unit> barSubject = new Subject<Unit>();
    readonly Subject<Unit> resyncSubject = new Subject<Unit>();
    public IObservable<int> OnBeatCountChanged => beatCount;
    public IObservable<Unit> OnBeat => beatSubject;
    public IObservable<Unit> OnBar => barSubject;
    public IObservable<Unit> OnResync => resyncSubject;
    public double BeatPosition => beatPosition;
    public float BeatPhase => Repeat01(beatPosition);
    /// <summary>
    /// Example: position 6.5 with 4 beats per bar gives 1.625, so the phase is 0.625. Max(1, …)
    /// keeps the divisor nonzero.
    /// </summary>
    public float BarPhase => Repeat01(beatPosition / Mathf.Max(1, beatsPerBar.Value));
    
    [Header("MIDI")]
    public List<MidiMapping> midiMappings = new List<MidiMapping>();
    /// <summary>
    /// Set in Start; RegisterMidiControl, the mapping handlers and SetupGlobalTempoWindowInfo all
    /// build ids from it, so they rely on Start having run.
    /// </summary>
    private string guid;
    
    // === TempoView参照 ===
    [SerializeField]
    private GlobalTempoViewUIToolkit tempoView;
    
    void Start()
    {
        guid = "global-tempo";
        if (bpm.Value <= 0f)
        {
            bpm.Value = 128f;
        }

        if (beatsPerBar.Value <= 0)
        {
            beatsPerBar.Value = 4;
        }

        // Writing the clamped value back re-enters this subscription once with an in-range value,
        // which then passes unchanged. For example, 1000 becomes 500, and doubling 400 also ends
        // at 500.
        bpm.Subscribe(value =>
        {
            var clampedValue = Mathf.Clamp(value, MinBpm, MaxBpm);
            if (!Mathf.Approximately(value, clampedValue))
            {
                bpm.Value = clampedValue;
            }
        }).AddTo(this);

        beatsPerBar.Subscribe(value =>
        {
            var clampedValue = Mathf.Clamp(value, MinBeatsPerBar, MaxBeatsPerBar);
            if (value != clampedValue)
            {
                beatsPerBar.Value = clampedValue;
            }
        }).AddTo(this);

        syncBPM();
        
        // === MIDIマッピングイベント購読 ===
        SetupMidiEvents();
        
        // === MIDI登録 ===
        RegisterMidiControls();
    }
    
    private void SetupMidiEvents()
    {
        if (MidiMappingManager.instance != null)
        {
            MidiMappingManager.instance.OnMappingCreated += OnMidiMappingCreated;
            MidiMappingManager.instance.OnMappingDeleted += OnMidiMappingDeleted;
        }
    }
    
    private void OnMidiMappingCreated(string targetId, MidiMapping mapping)
    {
        // Ignores mappings whose targetId belongs to other components.
        if (!targetId.StartsWith($"tempo:{guid}:")) return;
        
        string signalKey = MidiMappingManager.GetSignalKey(mapping);
        // Deduplicates on control name plus signal key, so repeated create events add no second
        // copy.
        if (midiMappings.Find(m => m.controlName == mapping.controlName && MidiMappingManager.GetSignalKey(m) == signalKey) == null)
        {
            midiMappings.Add(mapping);
        }
    }
    
    private void OnMidiMappingDeleted(string targetId, MidiMapping mapping)
    {
        if (!targetId.StartsWith($"tempo:{guid}:")) return;
        
        string signalKey = MidiMappingManager.GetSignalKey(mapping);
        var existingMapping = midiMappings.Find(m => m.controlName == mapping.controlName && MidiMappingManager.GetSignalKey(m) == signalKey);
        if (existingMapping != null)
        {
            midiMappings.Remove(existingMapping);
        }
    }
    
    private void RegisterMidiControl(string controlName, Action<float> callback, UnityEngine.UIElements.VisualElement targetElement)
    {
        string targetId = $"tempo:{guid}:{controlName}";
        // The lambda reads the midiMappings field on each call, so it sees the list that
        // SetupGlobalTempoWindowInfo swaps in later.
        Func<List<MidiMapping>> getMappings = () => 
            midiMappings?.FindAll(m => m.controlName == controlName) ?? new List<MidiMapping>();
        
        // VisualElementをターゲットとして登録
        MidiMappingManager.instance?.Register(targetId, callback, targetElement, getMappings);
        
        // Pushes the mappings already stored for this control into the manager right after
        // registration.
        foreach (var mapping in midiMappings ?? new List<MidiMapping>())
        {
            if (mapping.controlName == controlName)
            {
                MidiMappingManager.instance?.AddMapping(targetId, mapping);
            }
        }
    }
    
    private void UnregisterAllMidiControls()
    {
        MidiMappingManager.instance?.UnregisterByGuid(guid);
    }

    private void RegisterMidiControls()
    {
        // VisualElement方式: MidiMappingManager登録
        RegisterMidiControl("tap", (v) => { if (v > 0.5f) globalTapTempo.Tap(); }, tempoView.TapTempoButtonElement);
        // MIDI values above 0.5 count as a press, so each control acts like a button. Bpm steps go
        // through the clamp subscription.
        RegisterMidiControl("minus", (v) => { if (v > 0.5f) bpm.Value -= 1f; }, tempoView.MinusButtonElement);
        RegisterMidiControl("plus", (v) => { if (v > 0.5f) bpm.Value += 1f; }, tempoView.PlusButtonElement);
        RegisterMidiControl("divide", (v) => { if (v > 0.5f) bpm.Value /= 2f; }, tempoView.DivideButtonElement);
        RegisterMidiControl("multiply", (v) => { if (v > 0.5f) bpm.Value *= 2f; }, tempoView.MultiplyButtonElement);
        RegisterMidiControl("reset", (v) => { if (v > 0.5f) Resync(); }, tempoView.ResetButtonElement);
    }

    /// <summary>
    /// Unhooks the manager events and registrations before disposing the subjects, so no callback
    /// reaches a disposed subject.
    /// </summary>
    void OnDestroy()
    {
        // 登録を解除
        UnregisterAllMidiControls();
        
        // イベント購読を解除
        if (MidiMappingManager.instance != null)
        {
            MidiMappingManager.instance.OnMappingCreated -= OnMidiMappingCreated;
            MidiMappingManager.instance.OnMappingDeleted -= OnMidiMappingDeleted;
        }
        
        beatSubject.Dispose();
        barSubject.Dispose();
        resyncSubject.Dispose();
    }

    public void Resync()
    {
        beatPosition = 0d;
        // Forcing the notification resets listeners to beat 0 even when the count is already 0.
        beatCount.SetValueAndForceNotify(0);
        resyncSubject.OnNext(Unit.Default);
    }

    public void SyncToNearestBeat()
    {
        // Math.Round uses banker's rounding by default, so 2.5 goes to 2. For example, 6.6 becomes
        // 7, and the count becomes 7 mod 4 = 3.
        beatPosition = Math.Round(beatPosition);
        beatCount.SetValueAndForceNotify(PositiveModulo((long)Math.Floor(beatPosition), Mathf.Max(1, beatsPerBar.Value)));
    }

    void Update()
    {
        // Repeats the clamp each frame for values set without notification. ReactiveProperty does
        // not notify when the assigned value is unchanged.
        bpm.Value = Mathf.Clamp(bpm.Value, MinBpm, MaxBpm);
        beatsPerBar.Value = Mathf.Clamp(beatsPerBar.Value, MinBeatsPerBar, MaxBeatsPerBar);
        AdvanceTransport(Time.deltaTime);
    }

    internal void AdvanceTransport(double deltaSeconds)
    {
        // A zero delta, such as when Time.timeScale is 0, leaves the position unchanged and raises
        // no events.
        if (deltaSeconds <= 0d)
        {
            return;
        }

        double previous = beatPosition;
        // Example: at 120 bpm, 0.5 s adds 120 / 60 × 0.5 = 1 beat.
        beatPosition += deltaSeconds * Mathf.Clamp(bpm.Value, MinBpm, MaxBpm) / 60d;
        PublishCrossedBeats(previous, beatPosition);
    }

    internal void RestoreTransportState(double position, float bpmValue, int beatsPerBarValue)
    {
        bpm.Value = Mathf.Clamp(bpmValue, MinBpm, MaxBpm);
        beatsPerBar.Value = Mathf.Clamp(beatsPerBarValue, MinBeatsPerBar, MaxBeatsPerBar);
        beatPosition = position;
        // Sets the beat index without emitting OnBeat or OnBar.
        beatCount.SetValueAndForceNotify(PositiveModulo((long)Math.Floor(beatPosition), beatsPerBar.Value));
    }

    void PublishCrossedBeats(double previous, double current)
    {
        long previousBeat = (long)Math.Floor(previous);
        long currentBeat = (long)Math.Floor(current);
        if (currentBeat <= previousBeat)
        {
            return;
        }

        // The cap bounds the loop after a long frame; only the last 1024 crossed beats are
        // emitted. For example, moving from 3.9 to 5.1 with 4 beats per bar publishes beat 4
        // (index 0, which also fires OnBar) and beat 5 (index 1).
        long beatsToPublish = Math.Min(currentBeat - previousBeat, 1024L);
        int beatsPerBarValue = Mathf.Max(1, beatsPerBar.Value);
        for (long beat = currentBeat - beatsToPublish + 1; beat <= currentBeat; beat++)
        {
            int beatIndex = PositiveModulo(beat, beatsPerBarValue);
            beatCount.SetValueAndForceNotify(beatIndex);
            beatSubject.OnNext(Unit.Default);

            if (beatIndex == 0)
            {
                barSubject.OnNext(Unit.Default);
            }
        }
    }

    static int PositiveModulo(long value, int modulus)
    {
        // C#'s % keeps the sign of the dividend, so −1 % 4 is −1, and adding the modulus gives 3.
        long mod = value % modulus;
        return (int)(mod < 0 ? mod + modulus : mod);
    }

    static float Repeat01(double value)
    {
        // Example: −0.25 − Floor(−0.25) = −0.25 + 1 = 0.75, always in [0, 1).
        return (float)(value - Math.Floor(value));
    }

    public void syncBPM()
    {
        Resync();
    }
    
    public GlobalTempoWindowInfomation GetGlobalTempoWindowInfo()
    {
        return new GlobalTempoWindowInfomation
        {
            bpm = bpm.Value,
            beatsPerBar = beatsPerBar.Value,
            windowData = window.GetWindowData(),
            midiMappings = midiMappings
        };
    }
    
    public void SetupGlobalTempoWindowInfo(GlobalTempoWindowInfomation info)
    {
        if (info.bpm <= 0f)
        {
            info.bpm = 128f;
        }

        bpm.Value = info.bpm;
        // A missing or non-positive bar length falls back to 4; bpm fell back to 128 above. Both
        // then pass through the clamp subscriptions.
        beatsPerBar.Value = info.beatsPerBar > 0 ? info.beatsPerBar : 4;
        
        if (info.windowData == null) {
            // A layout with no saved window data gets a default origin position, a 165×138 size
            // and unit scale.
            info.windowData = new Window.WindowData
            {
                position = Vector3.zero,
                size = new Vector2(165,138),
                scale = Vector3.one,
                isMinimize = false
            };
        }
        window.SetWindowData(info.windowData);
        
        // Replaces the list wholesale; a null list becomes empty so the loop and the getMappings
        // lambdas stay valid.
        midiMappings = info.midiMappings ?? new List<MidiMapping>();
        
        // 復元後にマッピングを再登録
        foreach (var mapping in midiMappings)
        {
            // Re-adds each restored mapping under the same targetId format that
            // RegisterMidiControl uses.
            string controlName = mapping.controlName;
            string targetId = $"tempo:{guid}:{controlName}";
            MidiMappingManager.instance?.AddMapping(targetId, mapping);
        }
    }
}

}
