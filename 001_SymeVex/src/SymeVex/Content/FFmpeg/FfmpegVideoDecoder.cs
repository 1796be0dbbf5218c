using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SymeVex.Content.FFmpeg
{
    // Decodes a video file to raw RGBA frames. Frame buffers recirculate through a fixed pool so
    // the read loop does not hand the GC tens of megabytes per second.
    //
    // When SupportsKeyframeGate is true the Annex-B NAL scanner in the middle can drop keyframes
    // before the decoder sees them, which is what makes KeyframePass work. The scanner has to
    // understand the codec: key frames are not defined by a common byte flag, so it works on NAL
    // unit types (H.264/HEVC) or the MPEG-4 Part 2 VOP start code. Other codecs decode the file
    // directly.
    public sealed class FfmpegVideoDecoder : IDisposable
    {
        const int BufferCount = 4;
        readonly Process sourceProcess;
        readonly Process decodeProcess;
        readonly Thread relayThread;
        readonly Thread readerThread;
        readonly KeyframeCodec codec;
        readonly KeyframeGateScanner scanner;
        bool endOfStream;
        bool disposed;

        public int Width { get; }
        public int Height { get; }
        public float Fps { get; }
        public bool Loop { get; }
        public bool SupportsKeyframeGate { get; }
        public bool KeyframePass
        {
            get => scanner == null || scanner.KeyframePass;
            set { if (scanner != null) scanner.KeyframePass = value; }
        }
        /// <summary>
        /// True only after the reader hit end of output and every decoded frame has been dequeued.
        /// </summary>
        public bool EndOfStream => Volatile.Read(ref endOfStream) && filledFrames.Count == 0;
        public int FrameBytes { get; }

        public static bool CanGateKeyframes(string codecName)
        {
            return ToKeyframeCodec(codecName) != KeyframeCodec.None;
        }

        static KeyframeCodec ToKeyframeCodec(string codecName)
        {
            switch (codecName)
            {
                case "h264": return KeyframeCodec.H264;
                case "hevc": return KeyframeCodec.Hevc;
                case "mpeg4": return KeyframeCodec.Mpeg4;
                default: return KeyframeCodec.None;
            }
        }
        readonly BlockingCollection<byte[]> freeBuffers = new BlockingCollection<byte[]>();
        readonly BlockingCollection<byte[]> filledFrames = new BlockingCollection<byte[]>();
        readonly StringBuilder stderr = new StringBuilder();

        public FfmpegVideoDecoder(string inputPath, int width, int height, float fps, string codecName, bool loop)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException("width");
            if (!File.Exists(inputPath))
                throw new FileNotFoundException(inputPath);

            Width = width;
            Height = height;
            // A non-positive rate falls back to 30 fps.
            Fps = fps > 0f ? fps : 30f;
            Loop = loop;
            codec = ToKeyframeCodec(codecName);
            SupportsKeyframeGate = codec != KeyframeCodec.None;
            FrameBytes = checked(width * height * 4);

            for (int i = 0; i < BufferCount; i++)
                freeBuffers.Add(new byte[FrameBytes]);

            // With -stream_loop -1 the source repeats forever, so EndOfStream is only reached on
            // failure.
            string loopArgs = loop ? "-stream_loop -1 " : "";

            if (SupportsKeyframeGate)
            {
                // Two steps: demux to a standalone elementary stream the scanner can gate, then
                // decode that stream from a pipe.
                scanner = new KeyframeGateScanner((KeyframeGateScanner.Codec)(
                    codec == KeyframeCodec.H264 ? KeyframeGateScanner.Codec.H264
                        : codec == KeyframeCodec.Hevc ? KeyframeGateScanner.Codec.Hevc
                        : KeyframeGateScanner.Codec.Mpeg4));

                string format = ElementaryFormat(codec);
                // AVCC/HVCC streams need the Annex-B filter before the NALs can be split apart.
                string filter = codec == KeyframeCodec.H264 ? "-bsf:v h264_mp4toannexb "
                    : codec == KeyframeCodec.Hevc ? "-bsf:v hevc_mp4toannexb "
                    : "";

                sourceProcess = StartProcess(
                    "-nostats -loglevel error " + loopArgs +
                    "-i " + QuoteArgument(inputPath) + " -map 0:v:0 -an -c:v copy " + filter +
                    "-f " + format + " pipe:1",
                    redirectInput: false);

                // -err_detect ignore_err keeps frames coming when keyframes have been dropped from
                // the stream.
                decodeProcess = StartProcess(
                    "-nostats -loglevel error -err_detect ignore_err -flags low_delay " +
                    "-f " + format + " " +
                    "-r " + Fps.ToString(CultureInfo.InvariantCulture) + " -i pipe:0 " +
                    "-f rawvideo -pix_fmt rgba -vf vflip pipe:1",
                    redirectInput: true);

                relayThread = new Thread(RelayLoop) { IsBackground = true, Name = "SymeVex ffmpeg keyframe gate" };
                relayThread.Start();
            }
            else
            {
                decodeProcess = StartProcess(
                    "-nostats -loglevel error -err_detect ignore_err " + loopArgs +
                    "-i " + QuoteArgument(inputPath) + " -map 0:v:0 -an -f rawvideo -pix_fmt rgba -vf vflip pipe:1",
                    redirectInput: false);
            }

            readerThread = new Thread(ReadLoop) { IsBackground = true, Name = "SymeVex ffmpeg frame reader" };
            readerThread.Start();
        }

        // Quotes a value for the command line so quotes and backslashes in it stay literal.
        static string QuoteArgument(string value)
        {
            // The value is quoted by command-line rules: a backslash run before a quote is doubled
            // plus one, and a trailing run is doubled before the closing quote, e.g. a\"b becomes
            // "a\\\"b".
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            quoted.Append('\\', backslashes * 2).Append('"');
            return quoted.ToString();
        }

        static string ElementaryFormat(KeyframeCodec value)
        {
            switch (value)
            {
                case KeyframeCodec.H264: return "h264";
                case KeyframeCodec.Hevc: return "hevc";
                default: return "m4v";
            }
        }

        Process StartProcess(string arguments, bool redirectInput)
        {
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = FFmpegHelper.GetFFmpegPath(),
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = redirectInput,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process process = new Process { StartInfo = info };
            // Diagnostics only. ffmpeg's stderr must be drained or it can block on a full pipe.
            process.ErrorDataReceived += delegate (object _, DataReceivedEventArgs e)
            {
                if (e.Data == null)
                    return;
                lock (stderr)
                    stderr.AppendLine(e.Data);
            };
            if (!process.Start())
                throw new InvalidOperationException("ffmpeg could not be started");
            process.BeginErrorReadLine();
            return process;
        }

        // Lets the next keyframe through even while the gate is closed.
        public void RequestKeyframePass()
        {
            if (scanner != null)
                scanner.RequestPassNext();
        }

        public bool TryDequeueFrame(out byte[] frame)
        {
            return filledFrames.TryTake(out frame);
        }

        public void ReturnFrame(byte[] frame)
        {
            if (frame == null)
                return;
            // The buffer must be one obtained from TryDequeueFrame; anything else enters the pool
            // with an unknown size.
            try
            {
                if (!freeBuffers.IsAddingCompleted)
                    freeBuffers.Add(frame);
            }
            catch (InvalidOperationException)
            {
                // The pool was completed or disposed during shutdown; the buffer is dropped.
            }
        }

        void RelayLoop()
        {
            byte[] chunk = new byte[65536];
            Stream source = sourceProcess.StandardOutput.BaseStream;
            Stream sink = decodeProcess.StandardInput.BaseStream;

            try
            {
                while (true)
                {
                    int count = source.Read(chunk, 0, chunk.Length);
                    if (count <= 0)
                        break;
                    scanner.Process(chunk, count, sink);
                }
                scanner.Flush(sink);
                decodeProcess.StandardInput.Close();
            }
            catch (IOException)
            {
                // The demuxer or the decoder went away during shutdown.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void ReadLoop()
        {
            Stream output = decodeProcess.StandardOutput.BaseStream;
            foreach (byte[] buffer in freeBuffers.GetConsumingEnumerable())
            {
                if (!ReadFrame(output, buffer))
                {
                    // Set before returning so EndOfStream can report once the remaining queued
                    // frames drain.
                    Volatile.Write(ref endOfStream, true);
                    return;
                }
                filledFrames.Add(buffer);
            }
        }

        // FileStream.Read is allowed to return short counts on pipes, and our buffer size is not
        // what ffmpeg emits per read. A short count here would shear every following frame.
        bool ReadFrame(Stream stream, byte[] buffer)
        {
            int offset = 0;
            try
            {
                while (offset < FrameBytes)
                {
                    int count = stream.Read(buffer, offset, FrameBytes - offset);
                    if (count <= 0)
                        return false;
                    offset += count;
                }
                return true;
            }
            catch (IOException)
            {
                // Process killed during shutdown.
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;

            bool decoderExitedOnItsOwn = decodeProcess.HasExited;
            // ExitCode is read only after HasExited is true, because reading it earlier throws.
            int exitCode = decoderExitedOnItsOwn ? decodeProcess.ExitCode : 0;

            freeBuffers.CompleteAdding();

            KillProcess(sourceProcess);
            KillProcess(decodeProcess);

            if (relayThread != null)
                relayThread.Join(3000);
            if (readerThread != null)
                readerThread.Join(3000);

            // Only a non-zero self-inflicted exit is logged; the kills above would otherwise
            // always produce noise.
            if (decoderExitedOnItsOwn && exitCode != 0)
                ReportStderr(exitCode);

            if (sourceProcess != null)
                sourceProcess.Dispose();
            decodeProcess.Dispose();
            freeBuffers.Dispose();
            filledFrames.Dispose();
        }

        void ReportStderr(int exitCode)
        {
            string message;
            lock (stderr)
                message = stderr.ToString();
            if (string.IsNullOrEmpty(message))
                return;
            Debug.LogWarning("[FfmpegVideoDecoder] ffmpeg exited with " + exitCode + ":\n" + message);
        }
        static void KillProcess(Process process)
        {
            if (process == null)
                return;
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit(3000);
        }

        enum KeyframeCodec
        {
            None,
            H264,
            Hevc,
            Mpeg4
        }
    }
}
