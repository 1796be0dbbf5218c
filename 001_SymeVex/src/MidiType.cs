/*
 * Enum of two MIDI input kinds, Note and Knob, valued 0 and 1.
 */
using UnityEngine;

public enum MidiType
{
    Note,
    Knob,
}
