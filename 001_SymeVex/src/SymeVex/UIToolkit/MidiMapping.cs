using System;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    [Serializable]
    public class MidiMapping
    {
        /// <summary>
        /// One binding from a MIDI, keyboard or OSC input to a control; only the fields for the
        /// resolved source are read.
        /// </summary>
        public string controlName;

        // Source of the signal: MIDI, Keyboard or OSC.
        public SignalSourceType sourceType;

        // ── MIDI fields (used when the source resolves to MIDI) ──────────
        public MidiMessageType messageType;
        /// <summary>
        /// Zero-based; the inspector shows it plus one.
        /// </summary>
        public int channel;
        public int number;

        // ── Keyboard field (used when the source resolves to Keyboard) ──
        public KeyCode keyCode;

        // ── OSC fields (used when the source resolves to OSC) ───────────
        public string oscAddress;
        /// <summary>
        /// Selects which argument of the OSC message carries the value, counted from zero.
        /// </summary>
        public int oscArgIndex;
        public OscArgType oscArgType;

        // ── Common fields ────────────────────────────────────────────────
        public float minValue;
        /// <summary>
        /// Defaults give a 0 to 1 range with the midpoint as threshold.
        /// </summary>
        public float threshold = 0.5f;
        public float maxValue = 1.0f;
    }
}
