using SymeVex.UIToolkit;

namespace SymeVex.Startup
{
    public static partial class MainScene
    {
        /// <summary>MIDI/keyboard/OSC learn and mapping: the mapping manager that node, layer and widget controls
        /// register with, and the keyboard and OSC inputs that feed it (the MIDI input path hands it its messages).</summary>
        static partial void BuildMapping()
        {
            var mapping = Inactive("MidiMapping");
            mapping.AddComponent<MidiMappingManager>();
            mapping.AddComponent<KeyboardInputManager>();
            mapping.AddComponent<OscInputManager>();
            mapping.SetActive(true);
        }
    }
}
