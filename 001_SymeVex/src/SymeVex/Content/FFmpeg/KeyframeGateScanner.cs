using System;
using System.IO;
using System.Threading;

namespace SymeVex.Content.FFmpeg
{
    // Finds keyframes in Annex-B H.26x (start code 00 00 01; a following 00 00 00 01 is just one
    // extra leading zero byte, so one code covers both) and in MPEG-4 Part 2 elementary streams,
    // and drops them unless the gate lets them through.
    //
    // The scanner splits the stream on every start code and judges each resulting unit by its
    // header: the NAL unit type for H.264/HEVC, the VOP coding type for MPEG-4 Part 2. Everything
    // else is re-emitted verbatim, so dropping a keyframe removes only that unit.
    public sealed class KeyframeGateScanner
    {
        public enum Codec { H264, Hevc, Mpeg4 }

        readonly Codec codec;
        /// <summary>
        /// 256 KiB to start; it grows when a single unit is larger than the buffer.
        /// </summary>
        byte[] pending = new byte[1 << 18];
        int pendingCount;

        // Latched: while set, keyframes are forwarded intact.
        bool keyframePass;

        // One-shot: the next keyframe is let through even while KeyframePass is off. The first
        // keyframe of the stream is always forwarded so the decoder has a picture to start from.
        bool passNextKeyframe;
        bool firstKeyframeSent;

        // Whether the keyframe picture now being scanned was dropped; its later slices follow it.
        bool keyframeDropped;

        public KeyframeGateScanner(Codec codec)
        {
            this.codec = codec;
        }

        public bool KeyframePass
        {
            get => Volatile.Read(ref keyframePass);
            set => Volatile.Write(ref keyframePass, value);
        }

        public void RequestPassNext()
        {
            Volatile.Write(ref passNextKeyframe, true);
        }

        public void Process(byte[] chunk, int count, Stream output)
        {
            // Doubling keeps growth amortised; the max covers a chunk bigger than twice the
            // buffer.
            if (pendingCount + count > pending.Length)
                Array.Resize(ref pending, Math.Max(pending.Length * 2, pendingCount + count));
            Buffer.BlockCopy(chunk, 0, pending, pendingCount, count);
            pendingCount += count;

            int flushUpTo = EmitCompleteUnits(pending, pendingCount, output);
            if (flushUpTo > 0)
            {
                // The incomplete tail moves to the front so the next chunk continues it.
                Buffer.BlockCopy(pending, flushUpTo, pending, 0, pendingCount - flushUpTo);
                pendingCount -= flushUpTo;
            }
        }

        public void Flush(Stream output)
        {
            // The tail is judged like any unit, so a final keyframe can still be dropped.
            if (pendingCount > 0 && !IsDroppedUnit(pending, 0, pendingCount))
                output.Write(pending, 0, pendingCount);
            pendingCount = 0;
            output.Flush();
        }

        // Emits every start-code-delimited unit except the tail (which may be incomplete),
        // judging each unit by its type. Returns how many leading bytes of `data` are now fully
        // emitted or discarded, so the caller can compact.
        int EmitCompleteUnits(byte[] data, int count, Stream output)
        {
            int unitStart = -1;
            int from = 0;
            int emittedUpTo = 0;

            while (true)
            {
                int sc = FindStartCode(data, from, count);
                if (sc < 0)
                {
                    // No more boundaries. A started unit still needs its terminating start code,
                    // which may arrive in a later chunk. Without any start code, everything but
                    // the last three bytes (which may begin a split start code) is emitted now.
                    if (unitStart < 0 && emittedUpTo == 0 && count > 3)
                    {
                        int n = count - 3;
                        output.Write(data, 0, n);
                        return n;
                    }
                    return emittedUpTo;
                }

                if (unitStart >= 0)
                {
                    int length = sc - unitStart;
                    if (!IsDroppedUnit(data, unitStart, length))
                        output.Write(data, unitStart, length);
                    emittedUpTo = sc;
                }
                else if (sc > 0 && emittedUpTo == 0)
                {
                    // Bytes before the first start code.
                    output.Write(data, 0, sc);
                    emittedUpTo = sc;
                }

                unitStart = sc;
                // The search skips past the three start-code bytes so the same code is not found
                // again.
                from = sc + 3;
            }
        }

        static int FindStartCode(byte[] data, int from, int count)
        {
            for (int i = Math.Max(0, from); i + 2 < count; i++)
            {
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
                    return i;
            }
            return -1;
        }

        bool IsDroppedUnit(byte[] data, int offset, int length)
        {
            // Four bytes cover the start code plus one header byte; shorter units have nothing to
            // judge.
            if (length < 4)
                return false;

            if (!IsKeyframeUnit(data, offset, length))
                return false;

            // Later slices of a keyframe picture follow the decision made for its first slice.
            if (!IsFirstSliceOfPicture(data, offset, length))
                return keyframeDropped;

            // Passing a keyframe both marks the first as sent and consumes any one-shot request.
            if (KeyframePass || !firstKeyframeSent || Volatile.Read(ref passNextKeyframe))
            {
                firstKeyframeSent = true;
                Volatile.Write(ref passNextKeyframe, false);
                keyframeDropped = false;
                return false;
            }
            keyframeDropped = true;
            return true;
        }

        bool IsFirstSliceOfPicture(byte[] data, int offset, int length)
        {
            switch (codec)
            {
                case Codec.H264:
                    // first_mb_in_slice == 0 is coded as a single 1 bit.
                    return length < 5 || (data[offset + 4] & 0x80) != 0;
                case Codec.Hevc:
                    // first_slice_segment_in_pic_flag follows the two-byte header.
                    return length < 6 || (data[offset + 5] & 0x80) != 0;
            }
            return true;
        }

        bool IsKeyframeUnit(byte[] data, int offset, int length)
        {
            // The header byte follows the three-byte start code; an extra leading zero belongs to
            // the previous unit.
            byte type = data[offset + 3];
            switch (codec)
            {
                case Codec.H264:
                    // 5 = IDR slice.
                    return (type & 0x1F) == 5;

                case Codec.Hevc:
                {
                    // HEVC stores the NAL type in bits 1 to 6 of the first header byte; types 16
                    // to 21 are the IRAP pictures.
                    int naluType = (type >> 1) & 0x3F;
                    return naluType >= 16 && naluType <= 21;
                }

                case Codec.Mpeg4:
                {
                    // VOP start code; the top two bits of the next byte are the coding type, 0 = I-VOP.
                    if (type != 0xB6 || length < 5)
                        return false;
                    return ((data[offset + 4] >> 6) & 3) == 0;
                }
            }
            return false;
        }
    }
}
