using System.Collections.Generic;
using UnityEngine;

namespace SymeVex {

/// <summary>
/// Tap button of the global tempo. The average interval of the recent taps sets GlobalTempo's BPM
/// (GlobalTempo clamps it); a pause longer than ResetSeconds starts a new measurement.
/// </summary>
public class GlobalTapTempo : MonoBehaviour
{
    const float ResetSeconds = 2f;
    const int MaxTaps = 8;

    [SerializeField]
    GlobalTempo globalTempo;

    readonly List<float> tapTimes = new List<float>();

    public void Tap()
    {
        float now = Time.unscaledTime;
        if (tapTimes.Count > 0 && now - tapTimes[tapTimes.Count - 1] > ResetSeconds) tapTimes.Clear();
        tapTimes.Add(now);
        if (tapTimes.Count > MaxTaps) tapTimes.RemoveAt(0);
        if (tapTimes.Count < 2 || globalTempo == null) return;
        float interval = (tapTimes[tapTimes.Count - 1] - tapTimes[0]) / (tapTimes.Count - 1);
        if (interval > 0f) globalTempo.bpm.Value = 60f / interval;
    }
}

}
