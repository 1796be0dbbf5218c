/*
 * Keeps RtMidi input and output ports open for each MIDI device the system reports, and routes
 * incoming messages to static delegates. Start loads the disabled input names from saved settings
 * and syncs both directions. After that, Update drains the event queue each frame and
 * re-enumerates ports every two unscaled seconds. Ports are identified by display name, and
 * repeated device names are numbered. Per-name generation counters let stale queued events from a
 * closed port instance be dropped. Output messages are sent by display name, and a send that
 * throws closes that port until the next rescan reopens it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RtMidi;

namespace SymeVex
{
    public class RtMidiMultiDevice : MonoBehaviour
    {
        /// <summary>
        /// The first copy to run Awake claims this; any later copy destroys its own GameObject.
        /// </summary>
        public static RtMidiMultiDevice instance;

        /// <summary>
        /// Input state: the open ports, then each port's display name and raw base name. It also
        /// holds the set of open display names and the per-name generation counter. The present
        /// list includes disabled devices; the disabled set is persisted to settings.
        /// </summary>
        private List<MidiIn> _midiInPorts = new List<MidiIn>();
        private Dictionary<MidiIn, string> _inPortNames = new Dictionary<MidiIn, string>();
        private HashSet<string> _openedInPortNames = new HashSet<string>();
        private Dictionary<string, int> _portGeneration = new Dictionary<string, int>();
        private Dictionary<MidiIn, string> _inPortBase = new Dictionary<MidiIn, string>();
        private List<string> _presentInputDeviceNames = new List<string>();
        private HashSet<string> _disabledInputDeviceNames = new HashSet<string>();

        /// <summary>
        /// These three lists are parallel and indexed together, so every add and remove must touch
        /// all of them at the same index.
        /// </summary>
        private List<MidiOut> _midiOutPorts = new List<MidiOut>();
        private List<string> _outPortNames = new List<string>();
        private List<string> _outPortBase = new List<string>();
        private HashSet<string> _openedOutPortNames = new HashSet<string>();
        private Dictionary<string, MidiOut> _outByName = new Dictionary<string, MidiOut>();
        private List<string> _presentOutputDeviceNames = new List<string>();

        /// <summary>
        /// Filled by the RtMidi message callback and drained in Update, so the delegates below are
        /// invoked from Update.
        /// </summary>
        private ConcurrentQueue<MidiEvent> _eventQueue = new ConcurrentQueue<MidiEvent>();
        private float _rescanInterval = 2f;
        private float _rescanTimer = 0f;

        /// <summary>
        /// Fires when the ordered list of present input names changes.
        /// </summary>
        public event Action OnInputDevicesChanged;
        /// <summary>
        /// Fires after the enabled/disabled set is changed through the public setters.
        /// </summary>
        public event Action OnInputDeviceStatesChanged;

        /// <summary>
        /// Handlers receive the device display name, the channel, the note or controller number,
        /// and for note-on and knob a value divided by 127, so 0–127 becomes 0–1.
        /// </summary>
        public static Action<string, MidiInputManager.MidiChannel, int, float> noteOnDelegate;
        public static Action<string, MidiInputManager.MidiChannel, int> noteOffDelegate;
        public static Action<string, MidiInputManager.MidiChannel, int, float> knobDelegate;
        public static Action<string> inputPortClosedDelegate;

        void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        void Start()
        {
            // A null saved list becomes an empty set, so every input starts enabled.
            _disabledInputDeviceNames = new HashSet<string>(SymeVex.Serialize.SystemSettings.Values.disabledMidiInputs ?? new List<string>());
            SyncInputPorts();
            SyncOutputPorts();
        }

        private void PersistDisabledDevices()
        {
            // Writes a copy of the current disabled set into settings and saves it.
            SymeVex.Serialize.SystemSettings.Values.disabledMidiInputs = GetDisabledInputDevices();
            SymeVex.Serialize.SystemSettings.Save();
        }

        void Update()
        {
            // Queued events are handled before any rescan, so events from a port closed by this
            // frame's rescan are still delivered.
            while (_eventQueue.TryDequeue(out var evt))
            {
                ProcessMidiEvent(evt);
            }

            // Unscaled time keeps rescans going while Time.timeScale is 0. The timer is reset to 0
            // rather than reduced, so leftover time past the interval is dropped.
            _rescanTimer += Time.unscaledDeltaTime;
            if (_rescanTimer >= _rescanInterval)
            {
                _rescanTimer = 0f;
                RescanMidiPorts();
            }
        }

        /// <summary>
        /// Makes open input ports match the enumerated ones, one base name at a time. If the set of
        /// wanted display names for a base differs from the set open for it, every port of that
        /// base is closed and then reopened at its current index. For example, with "Keys" and
        /// "Keys #2" open and one device unplugged, the wanted set {"Keys"} differs from the open
        /// set {"Keys","Keys #2"}. Both ports close and "Keys" reopens.
        /// </summary>
        private void SyncInputPorts()
        {
            var enumerated = EnumerateInputPortNames();
            // If enumeration fails, the ports and the present list stay as they are.
            if (enumerated == null) return;

            var newPresent = new List<string>(enumerated.Count);
            foreach (var entry in enumerated) newPresent.Add(entry.displayName);
            // The comparison is order-sensitive, so a reordering alone also counts as a change.
            bool presentChanged = !newPresent.SequenceEqual(_presentInputDeviceNames);
            _presentInputDeviceNames = newPresent;

            var presentByBase = new Dictionary<string, HashSet<string>>();
            foreach (var (baseName, displayName) in enumerated)
            {
                // Disabled names stay out of the wanted set, so disabling one device closes its
                // whole base group; only the enabled members are reopened.
                if (_disabledInputDeviceNames.Contains(displayName)) continue;
                if (!presentByBase.TryGetValue(baseName, out var names))
                {
                    names = new HashSet<string>();
                    presentByBase[baseName] = names;
                }
                names.Add(displayName);
            }

            var openedByBase = new Dictionary<string, HashSet<string>>();
            foreach (var port in _midiInPorts)
            {
                if (_inPortBase.TryGetValue(port, out var baseName) && _inPortNames.TryGetValue(port, out var opened))
                {
                    if (!openedByBase.TryGetValue(baseName, out var names))
                    {
                        names = new HashSet<string>();
                        openedByBase[baseName] = names;
                    }
                    names.Add(opened);
                }
            }

            // Runs backwards because CloseInputPortAt removes by index.
            for (int idx = _midiInPorts.Count - 1; idx >= 0; idx--)
            {
                var port = _midiInPorts[idx];
                string baseName = _inPortBase.TryGetValue(port, out var b) ? b : null;
                // A base that is no longer present compares as an empty wanted set, so its open
                // ports are closed.
                var targetNames = baseName != null && presentByBase.TryGetValue(baseName, out var p) ? p : _emptyNameSet;
                var openNames = baseName != null && openedByBase.TryGetValue(baseName, out var o) ? o : _emptyNameSet;
                if (!targetNames.SetEquals(openNames))
                {
                    _inPortNames.TryGetValue(port, out var name);
                    CloseInputPortAt(idx);
                    Debug.Log("[MIDI] Input port resynced (closed): " + name);
                }
            }

            // j is used as the RtMidi port index because the enumerated list keeps port order.
            for (int j = 0; j < enumerated.Count; j++)
            {
                var (baseName, displayName) = enumerated[j];
                if (_disabledInputDeviceNames.Contains(displayName)) continue;
                if (_openedInPortNames.Contains(displayName)) continue;
                OpenInputPortByIndex(j, displayName, baseName);
            }

            // Raised only after ports have been closed and opened, so listeners see the new state.
            if (presentChanged) OnInputDevicesChanged?.Invoke();
        }

        private List<(string baseName, string displayName)> EnumerateInputPortNames()
        {
            try
            {
                // A temporary MidiIn is used only to read port names, then disposed. Any exception
                // is logged and turns into null.
                var enumerator = MidiIn.Create();
                int n = enumerator.PortCount;
                var rawNames = new List<string>(n);
                for (int i = 0; i < n; i++)
                {
                    rawNames.Add(enumerator.GetPortName(i));
                }
                enumerator.Dispose();
                return DisambiguatePairs(rawNames);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[MIDI] Input enumeration failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The first occurrence of a name keeps it, and later ones get " #n" while keeping the raw
        /// name as the base. For example, ["Keys","Pad","Keys"] gives ("Keys","Keys"),
        /// ("Pad","Pad") and ("Keys","Keys #2").
        /// </summary>
        static List<(string baseName, string displayName)> DisambiguatePairs(List<string> rawNames)
        {
            var seen = new Dictionary<string, int>();
            var result = new List<(string, string)>(rawNames.Count);
            foreach (var name in rawNames)
            {
                if (seen.TryGetValue(name, out int count))
                {
                    count++;
                    seen[name] = count;
                    result.Add((name, $"{name} #{count}"));
                }
                else
                {
                    seen[name] = 1;
                    result.Add((name, name));
                }
            }
            return result;
        }

        /// <summary>
        /// If OpenPort throws, the port is disposed and nothing is recorded, so the next sync tries
        /// again.
        /// </summary>
        private void OpenInputPortByIndex(int portIndex, string portName, string baseName)
        {
            var midiIn = MidiIn.Create();
            try
            {
                midiIn.OpenPort(portIndex, "Unity_" + portName);
                string capturedPortName = portName;
                // Each open moves the counter past the value left by the last close. For example:
                // first open 1, close 2, reopen 3. Events still queued with 1 are then rejected.
                int gen = _portGeneration.TryGetValue(portName, out var g) ? g + 1 : 1;
                _portGeneration[portName] = gen;
                int capturedGeneration = gen;
                // The callback captures this open's name and generation, so each queued event
                // carries the instance it came from.
                midiIn.MessageReceived = (ts, msg) => OnMidiMessage(capturedPortName, capturedGeneration, ts, msg);
                _midiInPorts.Add(midiIn);
                _inPortNames[midiIn] = portName;
                _inPortBase[midiIn] = baseName;
                _openedInPortNames.Add(portName);
                Debug.Log($"Opened input port {portIndex}: {portName}");
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to open input port {portIndex} ({portName}): {e.Message}");
                try { midiIn.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The callback is detached first so no more messages are
        /// queued. Each native call has its own try, so one failure does not skip the remaining
        /// cleanup.
        /// </summary>
        private void CloseInputPortAt(int index)
        {
            if (index < 0 || index >= _midiInPorts.Count) return;
            var port = _midiInPorts[index];
            _inPortNames.TryGetValue(port, out string name);
            try { port.MessageReceived = null; } catch { }
            try { port.ClosePort(); } catch { }
            try { port.Dispose(); } catch { }
            _midiInPorts.RemoveAt(index);
            _inPortNames.Remove(port);
            _inPortBase.Remove(port);
            if (name != null) _openedInPortNames.Remove(name);
            if (name != null)
            {
                int g = _portGeneration.TryGetValue(name, out var gv) ? gv : 0;
                // Bumping the generation makes ProcessMidiEvent drop events from this instance
                // that are still queued.
                _portGeneration[name] = g + 1;
            }
            // The closed port's name is passed on, or an empty string when it was unknown.
            inputPortClosedDelegate?.Invoke(name ?? "");
        }

        public List<string> GetInputDeviceNames()
        {
            // A copy, so callers cannot change the internal list.
            return new List<string>(_presentInputDeviceNames);
        }

        public bool IsInputDeviceEnabled(string deviceName)
        {
            // Any name not in the disabled set counts as enabled, including names never seen.
            return !_disabledInputDeviceNames.Contains(deviceName);
        }

        public void SetInputDeviceEnabled(string deviceName, bool enabled)
        {
            if (string.IsNullOrEmpty(deviceName)) return;
            // HashSet Add and Remove return false when nothing changes, so a repeated call does no
            // resync, no event and no save.
            bool changed = enabled
                ? _disabledInputDeviceNames.Remove(deviceName)
                : _disabledInputDeviceNames.Add(deviceName);
            if (changed)
            {
                SyncInputPorts();
                OnInputDeviceStatesChanged?.Invoke();
                PersistDisabledDevices();
            }
        }

        public void SetDisabledInputDevices(IEnumerable<string> deviceNames)
        {
            // Replaces the whole set, and null clears it. This always resyncs, fires the event and
            // saves, even if nothing changed.
            _disabledInputDeviceNames = deviceNames != null
                ? new HashSet<string>(deviceNames)
                : new HashSet<string>();
            SyncInputPorts();
            OnInputDeviceStatesChanged?.Invoke();
            PersistDisabledDevices();
        }

        public List<string> GetDisabledInputDevices()
        {
            return new List<string>(_disabledInputDeviceNames);
        }

        public bool HasOutputDevice(string deviceName)
        {
            // True only for output ports that are open, not merely present.
            return !string.IsNullOrEmpty(deviceName) && _outByName.ContainsKey(deviceName);
        }

        private void OnMidiMessage(string deviceName, int generation, double timestamp, ReadOnlySpan<byte> message)
        {
            // Messages shorter than two bytes, such as single-byte real-time messages, are
            // dropped. A ReadOnlySpan cannot be stored in a queue, so the bytes are copied into a
            // struct.
            if (message.Length < 2) return;
            _eventQueue.Enqueue(new MidiEvent
            {
                deviceName = deviceName,
                generation = generation,
                status = message[0],
                data1 = message[1],
                data2 = message.Length >= 3 ? message[2] : (byte)0,
                hasData2 = message.Length >= 3
            });
        }

        /// <summary>
        /// An event with a name is dropped when that name is no longer open or its generation has
        /// moved on. The low nibble is the channel and the high nibble the message type. For
        /// example, 0x93 is a note-on on channel 3.
        /// </summary>
        private void ProcessMidiEvent(MidiEvent midiEvent)
        {
            if (midiEvent.deviceName != null)
            {
                if (!_openedInPortNames.Contains(midiEvent.deviceName)) return;
                if (!_portGeneration.TryGetValue(midiEvent.deviceName, out int gen) || gen != midiEvent.generation) return;
            }

            int channel = midiEvent.status & 0x0F;
            // The numeric channel 0–15 is cast directly to the enum.
            MidiInputManager.MidiChannel mappedChannel = (MidiInputManager.MidiChannel)channel;

            switch (midiEvent.status & 0xF0)
            {
                case 0x90:
                    // A note-on with velocity 0, or one with no third byte, is handled as
                    // note-off. Velocity 100 reaches handlers as 100/127 ≈ 0.787.
                    if (midiEvent.hasData2 && midiEvent.data2 > 0)
                    {

                        noteOnDelegate?.Invoke(midiEvent.deviceName, mappedChannel, midiEvent.data1, midiEvent.data2 / 127f);
                    }
                    else
                    {
                        noteOffDelegate?.Invoke(midiEvent.deviceName, mappedChannel, midiEvent.data1);
                    }
                    break;

                // The release velocity of a note-off is not passed on.
                case 0x80:
                    noteOffDelegate?.Invoke(midiEvent.deviceName, mappedChannel, midiEvent.data1);
                    break;

                case 0xB0:
                    // A control change needs its value byte; message types other than these three
                    // are ignored.
                    if (midiEvent.hasData2)
                        knobDelegate?.Invoke(midiEvent.deviceName, mappedChannel, midiEvent.data1, midiEvent.data2 / 127f);
                    break;
            }
        }

        /// <summary>
        /// Same grouping and close/reopen pass as SyncInputPorts, but there is no disabled filter
        /// and no change event.
        /// </summary>
        private void SyncOutputPorts()
        {
            var enumerated = EnumerateOutputPortNames();
            if (enumerated == null) return;

            var newNames = new List<string>(enumerated.Count);
            foreach (var entry in enumerated) newNames.Add(entry.displayName);
            // The present list is replaced on every successful scan, without change detection.
            _presentOutputDeviceNames = newNames;

            var presentByBase = new Dictionary<string, HashSet<string>>();
            foreach (var (baseName, displayName) in enumerated)
            {
                if (!presentByBase.TryGetValue(baseName, out var names))
                {
                    names = new HashSet<string>();
                    presentByBase[baseName] = names;
                }
                names.Add(displayName);
            }

            var openedByBase = new Dictionary<string, HashSet<string>>();
            for (int i = 0; i < _midiOutPorts.Count; i++)
            {
                // Reads the parallel lists at the same index i.
                string baseName = _outPortBase[i];
                if (!openedByBase.TryGetValue(baseName, out var names))
                {
                    names = new HashSet<string>();
                    openedByBase[baseName] = names;
                }
                names.Add(_outPortNames[i]);
            }

            // Runs backwards because CloseOutputPortAt removes from the lists by index.
            for (int i = _midiOutPorts.Count - 1; i >= 0; i--)
            {
                string baseName = _outPortBase[i];
                var targetNames = presentByBase.TryGetValue(baseName, out var p) ? p : _emptyNameSet;
                var openNames = openedByBase.TryGetValue(baseName, out var o) ? o : _emptyNameSet;
                if (!targetNames.SetEquals(openNames))
                {
                    string name = _outPortNames[i];
                    CloseOutputPortAt(i);
                    Debug.Log("[MIDI] Output port resynced (closed): " + name);
                }
            }

            // Opens each enumerated output not already open, using its position as the port index.
            for (int j = 0; j < enumerated.Count; j++)
            {
                var (baseName, displayName) = enumerated[j];
                if (_openedOutPortNames.Contains(displayName)) continue;
                OpenOutputPortByIndex(j, displayName, baseName);
            }
        }

        private List<(string baseName, string displayName)> EnumerateOutputPortNames()
        {
            try
            {
                // A temporary MidiOut is used only to read port names; on an exception the warning
                // is logged and null is returned.
                var sender = MidiOut.Create();
                int n = sender.PortCount;
                var rawNames = new List<string>(n);
                for (int i = 0; i < n; i++)
                {
                    rawNames.Add(sender.GetPortName(i));
                }
                sender.Dispose();
                return DisambiguatePairs(rawNames);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[MIDI] Output enumeration failed: " + e.Message);
                return null;
            }
        }

        private void OpenOutputPortByIndex(int portIndex, string portName, string baseName)
        {
            var midiOut = MidiOut.Create();
            try
            {
                // Only after OpenPort succeeds is the port added to the three parallel lists, the
                // open set and the name map; a failure disposes it and records nothing.
                midiOut.OpenPort(portIndex, "Unity_Out_" + portName);
                _midiOutPorts.Add(midiOut);
                _outPortNames.Add(portName);
                _outPortBase.Add(baseName);
                _openedOutPortNames.Add(portName);
                _outByName[portName] = midiOut;
                Debug.Log($"Opened output port {portIndex}: {portName}");
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to open output port {portIndex} ({portName}): {e.Message}");
                try { midiOut.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. ClosePort and Dispose each have their own try so
        /// cleanup goes on. Removing from all three lists at one index keeps them aligned.
        /// </summary>
        private void CloseOutputPortAt(int index)
        {
            if (index < 0 || index >= _midiOutPorts.Count) return;
            string oldName = _outPortNames[index];
            try
            {
                _midiOutPorts[index].ClosePort();
            }
            catch { }
            try
            {
                _midiOutPorts[index].Dispose();
            }
            catch { }
            _midiOutPorts.RemoveAt(index);
            _outPortNames.RemoveAt(index);
            _outPortBase.RemoveAt(index);
            _openedOutPortNames.Remove(oldName);
            _outByName.Remove(oldName);
        }

        private void CloseOutputPortByName(string deviceName)
        {
            // Closes the first open port with this name; an unknown name does nothing.
            int index = _outPortNames.IndexOf(deviceName);
            if (index >= 0)
            {
                CloseOutputPortAt(index);
            }
        }

        public string[] GetOutputPortNames()
        {
            // These are the present names, so an index into this array need not match the
            // open-port index used by SendNoteOn and the other index-based methods.
            return _presentOutputDeviceNames.ToArray();
        }

        public int GetOutputPortCount() => _midiOutPorts.Count;

        /// <summary>
        /// Unknown or empty names return silently. Channel and data are masked to 4 and 7 bits, so
        /// channel 17 becomes 1 and note 130 becomes 2. Any send exception closes the port.
        /// </summary>
        public void SendNoteOnByName(string deviceName, int channel, int note, int velocity)
        {
            if (string.IsNullOrEmpty(deviceName)) return;
            if (!_outByName.TryGetValue(deviceName, out var portOut)) return;
            try
            {
                byte status = (byte)(0x90 | (channel & 0x0F));
                byte[] message = new byte[] { status, (byte)(note & 0x7F), (byte)(velocity & 0x7F) };
                portOut.SendMessage((ReadOnlySpan<byte>)message);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MIDI] SendNoteOn failed ({deviceName}): {e.Message}");
                CloseOutputPortByName(deviceName);
            }
        }

        public void SendNoteOffByName(string deviceName, int channel, int note)
        {
            if (string.IsNullOrEmpty(deviceName)) return;
            if (!_outByName.TryGetValue(deviceName, out var portOut)) return;
            try
            {
                byte status = (byte)(0x80 | (channel & 0x0F));
                // The note-off is sent with a release velocity of 0.
                byte[] message = new byte[] { status, (byte)(note & 0x7F), 0 };
                portOut.SendMessage((ReadOnlySpan<byte>)message);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MIDI] SendNoteOff failed ({deviceName}): {e.Message}");
                CloseOutputPortByName(deviceName);
            }
        }

        public void SendCCByName(string deviceName, int channel, int ccNumber, int value)
        {
            if (string.IsNullOrEmpty(deviceName)) return;
            if (!_outByName.TryGetValue(deviceName, out var portOut)) return;
            try
            {
                byte status = (byte)(0xB0 | (channel & 0x0F));
                byte[] message = new byte[] { status, (byte)(ccNumber & 0x7F), (byte)(value & 0x7F) };
                portOut.SendMessage((ReadOnlySpan<byte>)message);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MIDI] SendCC failed ({deviceName}): {e.Message}");
                CloseOutputPortByName(deviceName);
            }
        }

        /// <summary>
        /// The bytes are sent exactly as given, with no framing added, and the message is logged as
        /// a hex dump.
        /// </summary>
        public void SendSysExByName(string deviceName, byte[] message)
        {
            if (string.IsNullOrEmpty(deviceName)) return;
            if (!_outByName.TryGetValue(deviceName, out var portOut)) return;
            try
            {
                portOut.SendMessage((ReadOnlySpan<byte>)message);
                Debug.Log($"[MIDI] Sent SysEx to {deviceName}: {BitConverter.ToString(message)}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MIDI] SendSysEx failed ({deviceName}): {e.Message}");
                CloseOutputPortByName(deviceName);
            }
        }

        public void SendProgramChangeByName(string deviceName, int channel, int program)
        {
            if (string.IsNullOrEmpty(deviceName)) return;
            if (!_outByName.TryGetValue(deviceName, out var portOut)) return;
            try
            {
                byte status = (byte)(0xC0 | (channel & 0x0F));
                // Program change is a two-byte message: status and program number.
                byte[] message = new byte[] { status, (byte)(program & 0x7F) };
                portOut.SendMessage((ReadOnlySpan<byte>)message);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MIDI] SendProgramChange failed ({deviceName}): {e.Message}");
                CloseOutputPortByName(deviceName);
            }
        }

        public void SendPitchBendByName(string deviceName, int channel, int value14)
        {
            if (string.IsNullOrEmpty(deviceName)) return;
            if (!_outByName.TryGetValue(deviceName, out var portOut)) return;
            try
            {
                // The value is clamped to 14 bits and sent as a 7-bit LSB followed by a 7-bit MSB.
                // For example, 8192 gives LSB 0 and MSB 64, and 10000 gives LSB 16 and MSB 78.
                int v = Mathf.Clamp(value14, 0, 16383);
                byte status = (byte)(0xE0 | (channel & 0x0F));
                byte lsb = (byte)(v & 0x7F);
                byte msb = (byte)((v >> 7) & 0x7F);
                byte[] message = new byte[] { status, lsb, msb };
                portOut.SendMessage((ReadOnlySpan<byte>)message);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MIDI] SendPitchBend failed ({deviceName}): {e.Message}");
                CloseOutputPortByName(deviceName);
            }
        }

        public void SendChannelPressureByName(string deviceName, int channel, int pressure)
        {
            if (string.IsNullOrEmpty(deviceName)) return;
            if (!_outByName.TryGetValue(deviceName, out var portOut)) return;
            try
            {
                // Channel pressure is two bytes: status and pressure.
                byte status = (byte)(0xD0 | (channel & 0x0F));
                byte[] message = new byte[] { status, (byte)(pressure & 0x7F) };
                portOut.SendMessage((ReadOnlySpan<byte>)message);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MIDI] SendChannelPressure failed ({deviceName}): {e.Message}");
                CloseOutputPortByName(deviceName);
            }
        }

        public void SendPolyAftertouchByName(string deviceName, int channel, int note, int pressure)
        {
            if (string.IsNullOrEmpty(deviceName)) return;
            if (!_outByName.TryGetValue(deviceName, out var portOut)) return;
            try
            {
                // Poly aftertouch carries the note and its pressure, each masked to 7 bits.
                byte status = (byte)(0xA0 | (channel & 0x0F));
                byte[] message = new byte[] { status, (byte)(note & 0x7F), (byte)(pressure & 0x7F) };
                portOut.SendMessage((ReadOnlySpan<byte>)message);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MIDI] SendPolyAftertouch failed ({deviceName}): {e.Message}");
                CloseOutputPortByName(deviceName);
            }
        }

        public void SendRawBytesByName(string deviceName, byte[] message)
        {
            // Unlike the SysEx sender, this rejects a null or empty array before sending.
            if (string.IsNullOrEmpty(deviceName) || message == null || message.Length == 0) return;
            if (!_outByName.TryGetValue(deviceName, out var portOut)) return;
            try
            {
                portOut.SendMessage((ReadOnlySpan<byte>)message);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MIDI] SendRawBytes failed ({deviceName}): {e.Message}");
                CloseOutputPortByName(deviceName);
            }
        }

        public void SendNoteOn(int portIndex, int channel, int note, int velocity)
        {
            // portIndex indexes the open-port list, and out-of-range values are ignored before the
            // call is handed to the by-name sender.
            if (portIndex < 0 || portIndex >= _outPortNames.Count) return;
            SendNoteOnByName(_outPortNames[portIndex], channel, note, velocity);
        }

        public void SendNoteOff(int portIndex, int channel, int note)
        {
            if (portIndex < 0 || portIndex >= _outPortNames.Count) return;
            SendNoteOffByName(_outPortNames[portIndex], channel, note);
        }

        public void SendCC(int portIndex, int channel, int ccNumber, int value)
        {
            if (portIndex < 0 || portIndex >= _outPortNames.Count) return;
            SendCCByName(_outPortNames[portIndex], channel, ccNumber, value);
        }

        public void SendSysEx(int portIndex, byte[] message)
        {
            if (portIndex < 0 || portIndex >= _outPortNames.Count) return;
            SendSysExByName(_outPortNames[portIndex], message);
        }

        private void RescanMidiPorts()
        {
            SyncInputPorts();
            SyncOutputPorts();
        }

        /// <summary>
        /// The periodic timer is not reset, so the next scheduled rescan still follows on its own
        /// timing.
        /// </summary>
        public void ForceRescan()
        {
            Debug.Log("[MIDI] Force rescan triggered");
            RescanMidiPorts();
        }

        void OnDestroy()
        {
            // Each Dispose has its own try, so one failing port does not stop the rest.
            foreach (var port in _midiInPorts)
            {
                try { port?.Dispose(); } catch { }
            }
            foreach (var port in _midiOutPorts)
            {
                try { port?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Used only as a read-only empty set when a base name has no entry in a lookup.
        /// </summary>
        private static readonly HashSet<string> _emptyNameSet = new HashSet<string>();

        /// <summary>
        /// Holds a copy of the received bytes plus the port name and generation of the instance
        /// that sent them.
        /// </summary>
        private struct MidiEvent
        {
            public string deviceName;
            public int generation;
            public byte status;
            public byte data1;
            public byte data2;
            public bool hasData2;
        }
    }
}
