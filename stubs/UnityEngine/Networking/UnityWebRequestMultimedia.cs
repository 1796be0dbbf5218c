// Stand-in for the Unity engine (UnityWebRequestMultimedia, DownloadHandlerAudioClip): WAV files are decoded into the
// clip's samples; other formats cannot be decoded here and end the request with a data processing error.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string m_Uri;
        AudioClip m_Clip;

        /// <summary>
        /// The audioType argument is ignored, and every body is decoded as WAV. Unity picks the
        /// decoder from the given AudioType.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Uri = url; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri.AbsoluteUri, audioType) { }

        public AudioClip audioClip => m_Clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        internal override void Receive(byte[] body)
        {
            base.Receive(body);
            try { m_Clip = DecodeWav(body, Path.GetFileNameWithoutExtension(new Uri(m_Uri).LocalPath)); }
            catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException || e is ArgumentException) { error = e.Message; }
        }

        // PCM 8/16/24/32-bit and 32-bit float WAV into interleaved samples.
        static AudioClip DecodeWav(byte[] bytes, string name)
        {
            using var r = new BinaryReader(new MemoryStream(bytes));
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidDataException("Unable to decode audio: not a WAV file");
            r.ReadInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidDataException("Unable to decode audio: not a WAV file");
            int format = 0, channels = 0, rate = 0, bits = 0;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                long next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    format = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadInt32();
                    r.ReadInt32(); r.ReadUInt16(); bits = r.ReadUInt16();
                    if (format == 0xFFFE && size >= 40) { r.ReadBytes(8); format = r.ReadUInt16(); }
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || !(format == 1 || (format == 3 && bits == 32)))
                        throw new InvalidDataException("Unable to decode audio: unsupported WAV format");
                    int bytesPer = bits / 8, count = size / bytesPer;
                    var samples = new float[count - count % channels];
                    for (int i = 0; i < samples.Length; i++)
                        samples[i] = format == 3 ? r.ReadSingle() : bits switch
                        {
                            8 => (r.ReadByte() - 128) / 128f,
                            16 => r.ReadInt16() / 32768f,
                            24 => ((r.ReadByte() | (r.ReadByte() << 8) | (r.ReadSByte() << 16))) / 8388608f,
                            32 => r.ReadInt32() / 2147483648f,
                            _ => throw new InvalidDataException("Unable to decode audio: unsupported bit depth")
                        };
                    var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                r.BaseStream.Position = next;
            }
            throw new InvalidDataException("Unable to decode audio: no data chunk");
        }
    }
}
