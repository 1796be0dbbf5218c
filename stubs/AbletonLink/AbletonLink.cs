// Stand-in for the Ableton Link plug-in (global AbletonLink): a Link session with no peers on this machine. The
// session timeline runs for real on the local clock: beats advance at the tempo, a tempo change keeps the current
// beat, and a requested beat takes effect at once (as it does for a session alone).
using System;
using System.Diagnostics;

public partial class AbletonLink
{
    static AbletonLink _instance;
    public static AbletonLink Instance => _instance ??= new AbletonLink();

    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _tempo = 120;
    double _quantum = 4;
    double _originBeat;
    double _originSeconds;

    double Now => _clock.Elapsed.TotalSeconds;
    double BeatAt(double seconds) => _originBeat + (seconds - _originSeconds) * _tempo / 60.0;

    void Rebase(double beat)
    {
        _originSeconds = Now;
        _originBeat = beat;
    }

    // Joining the network finds no peers, so the session stays local either way.
    public void enable(bool enabled) { }

    public void setTempo(double bpm)
    {
        if (bpm <= 0) return;
        Rebase(BeatAt(Now));
        _tempo = bpm;
    }

    public void setQuantum(double quantum)
    {
        if (quantum > 0) _quantum = quantum;
    }

    public void requestBeatAtTime(double beat) => Rebase(beat);

    public void update(out double beat, out double phase, out double tempo, out double quantum, out int numPeers)
    {
        beat = BeatAt(Now);
        phase = ((beat % _quantum) + _quantum) % _quantum;
        tempo = _tempo;
        quantum = _quantum;
        numPeers = 0;
    }
}
