/*
 * Runs a datamosh pipeline between two ffmpeg processes. PushFrame copies RGBA frames into a
 * bounded queue, and the writer thread feeds that queue to the MPEG-4 encoder's stdin. The relay
 * thread passes the encoder's output through KeyframeGateScanner into the decoder's stdin. The
 * reader thread fills buffers from a four-buffer pool with decoded frames and queues them for
 * TryDequeueFrame. Callers must hand each dequeued buffer back through ReturnFrame, or the reader
 * stalls once all four are out.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SymeVex.Content.FFmpeg
{
    // The actual datamosh: raw RGBA frames go into ffmpeg, which encodes an MPEG-4 elementary
    // stream with a long GOP. The encoder stream is piped through the keyframe gate and straight
    // back into a decoder process, so while keyframes are dropped the decoder keeps applying
    // motion to the last picture it has.
    //
    // Two ffmpeg processes so the keyframe gate can sit between encoder and decoder. A dedicated
    // thread keeps each pipe drained.
    //
    // Decoded frame buffers recirculate through a fixed pool.
    public sealed class FfmpegMoshPipe : IDisposable
    {
        /// <summary>
        /// Caps both the input queue and the decoded-buffer pool, so at most four frames wait in
        /// each direction.
        /// </summary>
        const int BufferCount = 4;

        public int Width { get; }
        public int Height { get; }
        public int Fps { get; }
        public int GopFrames { get; }
        public int FrameBytes { get; }
        /// <summary>
        /// The pushing thread increments this with Interlocked, so it is read with a volatile read.
        /// </summary>
        public int DroppedFrames => Volatile.Read(ref droppedFrames);

        // Latched: while true, keyframes are forwarded intact.
        public bool KeyframePass
        {
            get => scanner.KeyframePass;
            set => scanner.KeyframePass = value;
        }

        /// <summary>
        /// The relay thread calls Process and Flush, while other threads toggle the pass flags,
        /// which the scanner keeps volatile.
        /// </summary>
        readonly KeyframeGateScanner scanner = new KeyframeGateScanner(KeyframeGateScanner.Codec.Mpeg4);
        /// <summary>
        /// Bounded so that TryAdd in PushFrame fails at once when the writer falls behind, instead
        /// of the backlog growing.
        /// </summary>
        readonly BlockingCollection<byte[]> inputQueue = new BlockingCollection<byte[]>(BufferCount);
        /// <summary>
        /// The reader moves buffers from here into filledFrames, and ReturnFrame moves them back,
        /// which closes the recycling loop.
        /// </summary>
        readonly BlockingCollection<byte[]> freeBuffers = new BlockingCollection<byte[]>();
        readonly BlockingCollection<byte[]> filledFrames = new BlockingCollection<byte[]>();
        /// <summary>
        /// Shared by both processes; it is locked because ErrorDataReceived fires on thread-pool
        /// threads.
        /// </summary>
        readonly StringBuilder stderr = new StringBuilder();

        readonly Process encodeProcess;
        readonly Process decodeProcess;
        readonly Thread writerThread;
        readonly Thread relayThread;
        readonly Thread readerThread;
        int droppedFrames;
        bool disposed;

        public FfmpegMoshPipe(int width, int height, int fps, int gopFrames)
        {
            if (width <= 0 || height <= 0 || fps <= 0)
                throw new ArgumentOutOfRangeException("width");
            // yuv420p halves chroma in both dimensions, so odd sizes are rejected before any
            // process starts.
            if ((width & 1) != 0 || (height & 1) != 0)
                throw new ArgumentException("yuv420p encoding requires even width and height.");

            Width = width;
            Height = height;
            Fps = fps;
            // Keep at least two frames per GOP.
            GopFrames = Math.Max(2, gopFrames);
            // For example, 1920x1080 gives 8,294,400 bytes; checked throws OverflowException
            // instead of wrapping for huge sizes.
            FrameBytes = checked(width * height * 4);

            for (int i = 0; i < BufferCount; i++)
                freeBuffers.Add(new byte[FrameBytes]);

            string rate = fps.ToString(CultureInfo.InvariantCulture);
            // -g sets the keyframe spacing, -bf 0 keeps every frame referencing only earlier ones,
            // and the huge -sc_threshold suppresses scene-cut keyframes. The raw m4v output is
            // what the Mpeg4 scanner parses.
            encodeProcess = StartProcess(
                "-nostats -loglevel error " +
                "-f rawvideo -pix_fmt rgba -s " + width + "x" + height + " -r " + rate + " -i - " +
                "-an -c:v mpeg4 -q:v 6 -g " + GopFrames + " -bf 0 -sc_threshold 1000000000 " +
                "-f m4v pipe:1",
                redirectInput: true);

            // No -fflags/+discardcorrupt here on purpose: with -err_detect ignore_err ffmpeg keeps
            // producing frames and lets the corrupt residuals through, which is the effect we want.
            decodeProcess = StartProcess(
                "-nostats -loglevel error -err_detect ignore_err " +
                "-flags low_delay -f m4v -r " + rate + " -i pipe:0 " +
                "-f rawvideo -pix_fmt rgba pipe:1",
                redirectInput: true);

            // Threads start only after both processes exist, because each loop reads their streams
            // immediately; background threads do not keep the application alive.
            writerThread = new Thread(WriteLoop) { IsBackground = true, Name = "SymeVex mosh writer" };
            relayThread = new Thread(RelayLoop) { IsBackground = true, Name = "SymeVex mosh keyframe gate" };
            readerThread = new Thread(ReadLoop) { IsBackground = true, Name = "SymeVex mosh reader" };
            writerThread.Start();
            relayThread.Start();
            readerThread.Start();
        }

        /// <summary>
        /// Stdout is always redirected because a thread reads it, and stderr is drained
        /// asynchronously so ffmpeg cannot block on a full pipe.
        /// </summary>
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

        /// <summary>
        /// Sets the scanner's one-shot flag, so the next keyframe passes even while KeyframePass is
        /// off.
        /// </summary>
        public void RequestKeyframePass()
        {
            scanner.RequestPassNext();
        }

        /// <summary>
        /// Wrong-size or released arrays and calls after Dispose are ignored silently. The rented
        /// array may be longer than FrameBytes, so only FrameBytes are ever written.
        /// </summary>
        public void PushFrame(NativeArray<byte> rgba)
        {
            if (disposed || !rgba.IsCreated || rgba.Length != FrameBytes)
                return;

            byte[] copy = ArrayPool<byte>.Shared.Rent(rgba.Length);
            NativeArray<byte>.Copy(rgba, copy, rgba.Length);
            // Non-blocking, so the caller never waits. On a full queue the copy goes back to the
            // pool and counts as dropped.
            if (inputQueue.TryAdd(copy))
                return;

            ArrayPool<byte>.Shared.Return(copy);
            Interlocked.Increment(ref droppedFrames);
        }

        /// <summary>
        /// Non-blocking. The caller owns the FrameBytes-long buffer until it passes it to
        /// ReturnFrame.
        /// </summary>
        public bool TryDequeueFrame(out byte[] frame)
        {
            return filledFrames.TryTake(out frame);
        }

        public void ReturnFrame(byte[] frame)
        {
            if (frame == null || disposed || freeBuffers.IsAddingCompleted)
                return;
            freeBuffers.Add(frame);
        }

        /// <summary>
        /// Runs until inputQueue completes adding. Closing stdin afterwards gives the encoder EOF,
        /// so it flushes and exits, which in turn ends RelayLoop.
        /// </summary>
        void WriteLoop()
        {
            try
            {
                foreach (byte[] frame in inputQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        encodeProcess.StandardInput.BaseStream.Write(frame, 0, FrameBytes);
                    }
                    finally
                    {
                        // The array returns to the pool whether or not the write throws.
                        ArrayPool<byte>.Shared.Return(frame);
                    }
                }
                encodeProcess.StandardInput.Close();
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Reads 64 KiB chunks. The scanner holds partial units across reads, and Flush emits the
        /// tail at encoder EOF before closing the decoder's stdin lets it finish.
        /// </summary>
        void RelayLoop()
        {
            byte[] chunk = new byte[65536];
            Stream source = encodeProcess.StandardOutput.BaseStream;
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
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Takes a free buffer before reading, so it blocks while the caller holds all four. It
        /// ends when freeBuffers completes or the decoder output ends.
        /// </summary>
        void ReadLoop()
        {
            Stream output = decodeProcess.StandardOutput.BaseStream;
            foreach (byte[] buffer in freeBuffers.GetConsumingEnumerable())
            {
                if (!ReadFrame(output, buffer))
                    return;
                filledFrames.Add(buffer);
            }
        }

        /// <summary>
        /// Loops because a pipe read may return fewer bytes than asked. It returns false on EOF
        /// mid-frame, so a partial frame is never queued.
        /// </summary>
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
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Completing the queues unblocks the consuming loops, and killing the processes unblocks
        /// pending pipe reads; only then are the threads joined, each with a timeout.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;

            // Captured before KillProcess, because afterwards both processes report exited. It is
            // true if either had exited, and that triggers the stderr dump.
            bool decoderExitedOnItsOwn = decodeProcess.HasExited || encodeProcess.HasExited;

            inputQueue.CompleteAdding();
            freeBuffers.CompleteAdding();

            KillProcess(encodeProcess);
            KillProcess(decodeProcess);

            writerThread.Join(3000);
            relayThread.Join(3000);
            readerThread.Join(3000);

            int dropped = Volatile.Read(ref droppedFrames);
            if (dropped > 0)
                Debug.LogWarning("[FfmpegMoshPipe] Dropped " + dropped + " input frames (queue full).");

            if (decoderExitedOnItsOwn)
            {
                string message;
                lock (stderr)
                    message = stderr.ToString();
                if (!string.IsNullOrEmpty(message))
                    Debug.LogWarning("[FfmpegMoshPipe] ffmpeg exited early:\n" + message);
            }

            // Rented arrays the writer never consumed are returned to the shared pool.
            byte[] leftover;
            while (inputQueue.TryTake(out leftover))
                ArrayPool<byte>.Shared.Return(leftover);

            encodeProcess.Dispose();
            decodeProcess.Dispose();
            inputQueue.Dispose();
            freeBuffers.Dispose();
            filledFrames.Dispose();
        }

        /// <summary>
        /// Waits up to three seconds for the exit to complete.
        /// </summary>
        static void KillProcess(Process process)
        {
            if (process == null)
                return;
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit(3000);
        }
    }
}
