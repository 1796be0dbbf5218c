// Stand-in for jp.keijiro.rtmidi (RtMidi): this machine has no MIDI ports, so both port counts are 0.
// Stand-in hooks (not RtMidi API), for device injection: MidiIn.Ports / MidiOut.Ports name the ports a test plugs
// in; MidiIn.Receive(port, bytes) delivers a message from a device to every input opened on that port, as RtMidi's
// callback thread would; MidiOut.Sent records every message sent through an opened output, with its port name.
using System;
using System.Collections.Generic;

namespace RtMidi
{
    public delegate void MessageReceivedHandler(double time, ReadOnlySpan<byte> message);

    public partial class MidiIn : IDisposable
    {
        public static readonly List<string> Ports = new List<string>();
        static readonly List<MidiIn> Opened = new List<MidiIn>();

        string _port;

        public static MidiIn Create() => new MidiIn();

        public MessageReceivedHandler MessageReceived { get; set; }
        public int PortCount => Ports.Count;
        public string GetPortName(int portNumber) => portNumber >= 0 && portNumber < Ports.Count ? Ports[portNumber] : "";

        public void OpenPort(int portNumber, string portName)
        {
            if (portNumber < 0 || portNumber >= Ports.Count) throw new InvalidOperationException($"MIDI input port {portNumber} is invalid");
            _port = Ports[portNumber];
            lock (Opened) Opened.Add(this);
        }

        public void ClosePort()
        {
            lock (Opened) Opened.Remove(this);
            _port = null;
        }

        public void Dispose() => ClosePort();

        public static void Receive(string port, params byte[] message)
        {
            MidiIn[] targets;
            lock (Opened) targets = Opened.FindAll(m => m._port == port).ToArray();
            foreach (var input in targets) input.MessageReceived?.Invoke(0, message);
        }
    }

    public partial class MidiOut : IDisposable
    {
        public static readonly List<string> Ports = new List<string>();
        public static readonly List<(string Port, byte[] Bytes)> Sent = new List<(string, byte[])>();

        string _port;

        public static MidiOut Create() => new MidiOut();

        public int PortCount => Ports.Count;
        public string GetPortName(int portNumber) => portNumber >= 0 && portNumber < Ports.Count ? Ports[portNumber] : "";

        public void OpenPort(int portNumber, string portName)
        {
            if (portNumber < 0 || portNumber >= Ports.Count) throw new InvalidOperationException($"MIDI output port {portNumber} is invalid");
            _port = Ports[portNumber];
        }

        public void ClosePort() => _port = null;

        public void SendMessage(ReadOnlySpan<byte> message)
        {
            if (_port == null) throw new InvalidOperationException("MIDI output port is not open");
            lock (Sent) Sent.Add((_port, message.ToArray()));
        }

        public void Dispose() => ClosePort();
    }
}
