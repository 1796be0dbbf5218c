// Not a Unity API: the stand-ins' own reader of a QuickTime/MP4 (ISO) container header, shared by the VideoPlayer
// stand-in (UnityEngine.Video) and the KlakHAP stand-in (Klak.Hap.HapPlayer). Reads no sample data.
using System.IO;
using System.Text;

namespace UnityEngine.StandIn
{
    // The video track of a QuickTime/MP4 file: tkhd size, mdhd duration, stsz sample count; and the number of sound
    // tracks.
    struct QuickTimeHeader
    {
        public int Width, Height, FrameCount, AudioTracks;
        public double Duration;
        public float FrameRate => Duration > 0 ? (float)(FrameCount / Duration) : 0f;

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

        class TrackState { public string Handler; public int W, H, Count; public double Duration; }

        static void Walk(BinaryReader r, long end, ref QuickTimeHeader header, ref bool found, TrackState track)
        {
            var s = r.BaseStream;
            while (s.Position + 8 <= end)
            {
                long start = s.Position;
                long size = ReadU32(r);
                string type = Encoding.ASCII.GetString(r.ReadBytes(4));
                // A size of 1 means a 64-bit size follows the type. A size of 0 means the atom
                // runs to the end of the enclosing range.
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
                        if (t.Handler == "soun") header.AudioTracks++;
                        // Only the first video track is used: later video tracks are read but
                        // dropped, while every sound track is counted.
                        if (t.Handler == "vide" && !found)
                        {
                            (header.Width, header.Height, header.FrameCount, header.Duration) = (t.W, t.H, t.Count, t.Duration);
                            found = true;
                        }
                        break;
                    case "tkhd":
                        int tv = r.ReadByte(); r.ReadBytes(3);
                        r.ReadBytes(tv == 1 ? 32 : 20);                 // times, track id, reserved, duration
                        r.ReadBytes(8 + 8 + 36);                        // reserved, layer..volume, matrix
                        // The tkhd width and height are 16.16 fixed point, and the shift keeps the
                        // integer part, so 0x07800000 gives 1920.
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
                        // the media handler (vide, soun) in mdia; a QuickTime track also holds a data handler
                        // (dhlr/alis) inside minf, which does not replace it
                        string handler = Encoding.ASCII.GetString(r.ReadBytes(4));
                        if (handler == "vide" || handler == "soun") track.Handler = handler;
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
