namespace SymeVex.UIToolkit
{
    /// <summary>Source of a mapped signal. Midi is 0, the value older records without the field decode to.</summary>
    public enum SignalSourceType
    {
        Midi,
        Keyboard,
        Osc
    }

    /// <summary>MIDI message a mapping listens to; every type but ControlChange shares the note key.</summary>
    public enum MidiMessageType
    {
        ControlChange,
        NoteOn,
        NoteOff
    }

    /// <summary>OSC argument types OscInputManager turns into a float.</summary>
    public enum OscArgType
    {
        Float,
        Int,
        Bool
    }
}
