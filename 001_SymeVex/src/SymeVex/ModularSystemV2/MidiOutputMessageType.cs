namespace SymeVex.ModularSystemV2
{
    /// <summary>Message a MIDI Output node sends (saved as an int; the type dropdown lists these names).</summary>
    public enum MidiOutputMessageType
    {
        NoteOn,
        NoteOff,
        ControlChange,
        ProgramChange,
        PitchBend,
        ChannelPressure,
        PolyPressure
    }
}
