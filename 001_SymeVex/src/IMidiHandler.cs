/*
 * Three MIDI callbacks, each given a channel and a number: note-on with velocity, note-off, and
 * knob with a value.
 */
using UnityEngine;

public interface IMidiHandler
{
    void CallbackUIFromMidiNoteOn(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity);
    void CallbackUIFromMidiNoteOff(MidiInputManager.MidiChannel midiChannel, int noteNum);
    void CallbackUIFromMidiKnob(MidiInputManager.MidiChannel midiChannel, int knobNum, float knovValue);
    
}
