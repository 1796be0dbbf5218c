/*
 * Serializable snapshot of tempo settings, window layout and MIDI mappings, saved and restored by
 * GlobalTempo.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
namespace SymeVex {

[Serializable]
public class GlobalTempoWindowInfomation {
    public float bpm;
    public int beatsPerBar;
    public Window.WindowData windowData;
    public List<MidiMapping> midiMappings = new List<MidiMapping>();
}
}
