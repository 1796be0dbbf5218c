// Stand-in for uOSC (uOSC): OSC 1.0 over UDP for real. The server receives on a background thread into a queue that
// Update dispatches on the main thread through onDataReceived; the client sends each message as one datagram.
// Argument tags: int32 'i', float32 'f', string 's', blob 'b', true 'T', false 'F'; bundles are unpacked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;

namespace uOSC
{
    public partial struct Message
    {
        public string address;
        public object[] values;

        public Message(string address, params object[] values)
        {
            this.address = address;
            this.values = values ?? Array.Empty<object>();
        }
    }

    [Serializable]
    public partial class DataReceiveEvent : UnityEvent<Message> { }

    public static partial class Osc
    {
        public static byte[] Encode(Message message)
        {
            var tags = new StringBuilder(",");
            var args = new List<byte>();
            foreach (var value in message.values ?? Array.Empty<object>())
            {
                switch (value)
                {
                    case int i: tags.Append('i'); args.AddRange(BigEndian(BitConverter.GetBytes(i))); break;
                    case float f: tags.Append('f'); args.AddRange(BigEndian(BitConverter.GetBytes(f))); break;
                    case string s: tags.Append('s'); args.AddRange(PaddedString(s)); break;
                    case byte[] b:
                        tags.Append('b');
                        args.AddRange(BigEndian(BitConverter.GetBytes(b.Length)));
                        args.AddRange(b);
                        args.AddRange(new byte[(4 - b.Length % 4) % 4]);
                        break;
                    case bool t: tags.Append(t ? 'T' : 'F'); break;
                    default: throw new ArgumentException($"OSC cannot send a value of type {value?.GetType().Name ?? "null"}");
                }
            }
            var packet = new List<byte>(PaddedString(message.address));
            packet.AddRange(PaddedString(tags.ToString()));
            packet.AddRange(args);
            return packet.ToArray();
        }

        /// <summary>Decodes one packet (a message or a bundle) into its messages; a malformed packet yields none.</summary>
        public static List<Message> Decode(byte[] data)
        {
            var messages = new List<Message>();
            try { DecodeInto(data, 0, data.Length, messages); }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException) { }
            return messages;
        }

        static void DecodeInto(byte[] data, int start, int end, List<Message> messages)
        {
            int pos = start;
            string address = ReadString(data, ref pos, end);
            if (address == "#bundle")
            {
                pos += 8; // time tag: bundled messages are handed on at once
                while (pos + 4 <= end)
                {
                    int size = ReadInt(data, ref pos);
                    if (size < 0 || pos + size > end) throw new FormatException("bad bundle element size");
                    DecodeInto(data, pos, pos + size, messages);
                    pos += size;
                }
                return;
            }
            if (!address.StartsWith("/")) throw new FormatException("not an OSC message");
            var values = new List<object>();
            if (pos < end)
            {
                string tags = ReadString(data, ref pos, end);
                if (!tags.StartsWith(",")) throw new FormatException("missing type tag string");
                foreach (char tag in tags.Substring(1))
                {
                    switch (tag)
                    {
                        case 'i': values.Add(ReadInt(data, ref pos)); break;
                        case 'f': values.Add(BitConverter.ToSingle(BigEndian(Slice(data, ref pos, 4)), 0)); break;
                        case 's': values.Add(ReadString(data, ref pos, end)); break;
                        case 'b':
                            int length = ReadInt(data, ref pos);
                            if (length < 0 || pos + length > end) throw new FormatException("bad blob size");
                            values.Add(Slice(data, ref pos, length));
                            pos += (4 - length % 4) % 4;
                            break;
                        case 'T': values.Add(true); break;
                        case 'F': values.Add(false); break;
                        default: throw new FormatException($"unsupported OSC type tag '{tag}'");
                    }
                }
            }
            messages.Add(new Message(address, values.ToArray()));
        }

        static byte[] PaddedString(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            var padded = new byte[(bytes.Length / 4 + 1) * 4];
            Buffer.BlockCopy(bytes, 0, padded, 0, bytes.Length);
            return padded;
        }

        static string ReadString(byte[] data, ref int pos, int end)
        {
            int zero = Array.IndexOf(data, (byte)0, pos, end - pos);
            if (zero < 0) throw new FormatException("unterminated OSC string");
            string s = Encoding.UTF8.GetString(data, pos, zero - pos);
            pos = (zero + 4) / 4 * 4; // past the terminator, to the next multiple of 4
            return s;
        }

        static int ReadInt(byte[] data, ref int pos) => BitConverter.ToInt32(BigEndian(Slice(data, ref pos, 4)), 0);

        static byte[] Slice(byte[] data, ref int pos, int count)
        {
            if (pos + count > data.Length) throw new IndexOutOfRangeException();
            var bytes = new byte[count];
            Buffer.BlockCopy(data, pos, bytes, 0, count);
            pos += count;
            return bytes;
        }

        static byte[] BigEndian(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }
    }

    public partial class uOscServer : MonoBehaviour
    {
        public int port = 3333;
        public DataReceiveEvent onDataReceived = new DataReceiveEvent();

        readonly ConcurrentQueue<Message> _received = new ConcurrentQueue<Message>();
        UdpClient _socket;
        Thread _thread;
        int _runningPort;

        bool isRunning => _socket != null;

        public void StartServer()
        {
            if (isRunning) return;
            try
            {
                _socket = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            }
            catch (SocketException e)
            {
                Debug.LogError($"[uOSC] cannot listen on port {port}: {e.Message}");
                return;
            }
            _runningPort = port;
            var socket = _socket;
            _thread = new Thread(() => Receive(socket)) { IsBackground = true, Name = "uOscServer" };
            _thread.Start();
        }

        public void StopServer()
        {
            if (!isRunning) return;
            _socket.Close();
            _socket = null;
            _thread.Join(1000);
            _thread = null;
        }

        void Receive(UdpClient socket)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] data;
                try { data = socket.Receive(ref remote); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                foreach (var message in Osc.Decode(data)) _received.Enqueue(message);
            }
        }

        void Update()
        {
            // A port changed while running takes effect at once, as with the real component.
            if (isRunning && port != _runningPort)
            {
                StopServer();
                StartServer();
            }
            while (_received.TryDequeue(out var message)) onDataReceived.Invoke(message);
        }

        void OnDisable() => StopServer();
    }

    public partial class uOscClient : MonoBehaviour
    {
        public string address = "127.0.0.1";
        public int port = 3333;

        UdpClient _socket;

        bool isRunning => _socket != null;

        public void StartClient()
        {
            if (!isRunning) _socket = new UdpClient();
        }

        public void StopClient()
        {
            _socket?.Close();
            _socket = null;
        }

        public void Send(string address, params object[] values)
        {
            if (!isRunning) return;
            var packet = Osc.Encode(new Message(address, values));
            try
            {
                _socket.Send(packet, packet.Length, this.address, port);
            }
            catch (SocketException e)
            {
                Debug.LogWarning($"[uOSC] send to {this.address}:{port} failed: {e.Message}");
            }
        }

        void OnDisable() => StopClient();
    }
}
