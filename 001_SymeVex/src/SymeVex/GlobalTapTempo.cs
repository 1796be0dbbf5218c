using System.Collections.Generic;
using UnityEngine;

namespace SymeVex {

/// <summary>
/// Tap tempo for the shared tempo: the mean interval of the recent taps sets GlobalTempo.bpm.
/// A pause longer than ResetSeconds starts a new measurement.
/// </summary>
public class GlobalTapTempo : MonoBehaviour
{
    const float ResetSeconds = 1.8f;
    const int MaxIntervals = 15;

    [SerializeField]
    GlobalTempo globalTempo;

    readonly Queue<float> intervals = new Queue<float>();
    float lastTapTime = -1f;

    public void Tap()
    {
        if (globalTempo == null) globalTempo = GetComponent<GlobalTempo>();
        float now = Time.realtimeSinceStartup;
        float interval = now - lastTapTime;
        bool first = lastTapTime < 0f;
        lastTapTime = now;
        if (first || interval > ResetSeconds || interval <= 0f)
        {
            // 最初のタップ（または間が空いた後）は計測開始のみ
            intervals.Clear();
            return;
        }

        intervals.Enqueue(interval);
        if (intervals.Count > MaxIntervals) intervals.Dequeue();

        float sum = 0f;
        foreach (float i in intervals) sum += i;
        if (globalTempo != null) globalTempo.bpm.Value = Mathf.Clamp(60f * intervals.Count / sum, 1f, 500f);
    }
}
}
