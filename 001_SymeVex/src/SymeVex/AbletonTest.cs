/*
 * Each frame, polls the shared AbletonLink instance for the current beat, phase, tempo and
 * quantum, and logs the beat, phase and tempo to the console.
 */
using UnityEngine;

namespace SymeVex
{
    public class AbletonTest : MonoBehaviour
    {
        // Update is called once per frame
        void Update()
        {
            double beat, phase, tempo, quantum;
            int flag;
            AbletonLink.Instance.update(out beat, out phase, out tempo, out quantum, out flag); 
            Debug.Log("beat: " + beat.ToString() + " phase:" + phase.ToString() + " tempo:" + tempo.ToString());
        }
    }
}
