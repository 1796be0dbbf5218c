// Stand-in for KlakHAP (Klak.Hap.HapPlayer): reads the QuickTime header of the clip (frame size, duration,
// frame count) and runs the playback clock; no frame is decoded, so the texture stays blank.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Klak.Hap
{
    public partial class HapPlayer : MonoBehaviour
    {
        public enum PathMode { StreamingAssets, LocalFileSystem, Absolute }

        public float time;
        public float speed = 1;
        public bool loop = true;
        public RenderTexture targetTexture;

        string filePath;
        PathMode pathMode;
        public string resolvedFilePath => pathMode == PathMode.StreamingAssets
            ? Path.Combine(Application.streamingAssetsPath, filePath) : filePath;
        public int frameCount { get; private set; }
        public double streamDuration { get; private set; }
        public Texture2D texture { get; private set; }

        public void Open(string filePath, PathMode pathMode = PathMode.StreamingAssets)
        {
            this.filePath = filePath;
            this.pathMode = pathMode;
            if (!QuickTimeHeader.TryRead(resolvedFilePath, out var header))
            {
                Debug.LogError("Failed to open stream: " + resolvedFilePath);
                return;
            }
            frameCount = header.FrameCount;
            streamDuration = header.Duration;
            texture = new Texture2D(header.Width, header.Height);
        }

        void Update()
        {
            if (texture == null) return;
            time += Time.deltaTime * speed;
            float duration = (float)streamDuration;
            if (duration <= 0) return;
            if (loop) time = ((time % duration) + duration) % duration;
            else time = Mathf.Clamp(time, 0, duration);
        }

        void OnDestroy()
        {
            if (texture != null) Destroy(texture);
        }
    }

    // The video track of a QuickTime/MP4 file: tkhd size, mdhd duration, stsz sample count.
    struct QuickTimeHeader
    {
        public int Width, Height, FrameCount;
        public double Duration;

        public static bool TryRead(string path, out QuickTimeHeader header)
        {
            header = default;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                using var reader = new BinaryReader(File.OpenRead(path));
                bool found = false;
                Walk(reader, reader.BaseStream.Length, ref header, ref found, new TrackState());
                return found && header.Width > 0 && header.Height > 0;
            }
            catch (IOException) { return false; }
        }

        class TrackState { public bool Video; public int W, H, Count; public double Duration; }

        static void Walk(BinaryReader r, long end, ref QuickTimeHeader header, ref bool found, TrackState track)
        {
            var s = r.BaseStream;
            while (s.Position + 8 <= end)
            {
                long start = s.Position;
                long size = ReadU32(r);
                string type = Encoding.ASCII.GetString(r.ReadBytes(4));
                if (size == 1) size = (long)ReadU64(r);
                else if (size == 0) size = end - start;
                if (size < 8 || start + size > end) return;
                long atomEnd = start + size;
                switch (type)
                {
                    case "moov": case "mdia": case "minf": case "stbl":
                        Walk(r, atomEnd, ref header, ref found, track);
                        break;
                    case "trak":
                        var t = new TrackState();
                        Walk(r, atomEnd, ref header, ref found, t);
                        if (t.Video && !found)
                        {
                            header = new QuickTimeHeader { Width = t.W, Height = t.H, FrameCount = t.Count, Duration = t.Duration };
                            found = true;
                        }
                        break;
                    case "tkhd":
                        int tv = r.ReadByte(); r.ReadBytes(3);
                        r.ReadBytes(tv == 1 ? 32 : 20);                 // times, track id, reserved, duration
                        r.ReadBytes(8 + 8 + 36);                        // reserved, layer..volume, matrix
                        track.W = (int)(ReadU32(r) >> 16);
                        track.H = (int)(ReadU32(r) >> 16);
                        break;
                    case "mdhd":
                        int mv = r.ReadByte(); r.ReadBytes(3);
                        r.ReadBytes(mv == 1 ? 16 : 8);
                        double scale = ReadU32(r);
                        double duration = mv == 1 ? ReadU64(r) : ReadU32(r);
                        track.Duration = scale > 0 ? duration / scale : 0;
                        break;
                    case "hdlr":
                        r.ReadBytes(8);
                        // a QuickTime track also holds a data handler (dhlr/alis) inside minf
                        if (Encoding.ASCII.GetString(r.ReadBytes(4)) == "vide") track.Video = true;
                        break;
                    case "stsz":
                        r.ReadBytes(8);
                        track.Count = (int)ReadU32(r);
                        break;
                }
                s.Position = atomEnd;
            }
        }

        static uint ReadU32(BinaryReader r)
        {
            var b = r.ReadBytes(4);
            if (b.Length < 4) throw new EndOfStreamException();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        static ulong ReadU64(BinaryReader r) => (ulong)ReadU32(r) << 32 | ReadU32(r);
    }
}
