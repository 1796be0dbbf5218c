using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SymeVex.Content.FFmpeg
{
    // Encodes raw RGBA frames pushed from the main thread into an mp4.
    // ffmpeg runs behind an stdin pipe; the codec arguments come from the sharing encoder profile.
    // Frames are buffered so a busy main thread never stalls on the pipe.
    //
    // The backlog is capped: PushFrame drops frames while the queue is full.
    public sealed class FfmpegVideoEncoder : IDisposable
    {
        readonly string outputPath;
        /// <summary>
        /// Eight queued frames cap memory at eight rented frame-sized arrays.
        /// </summary>
        readonly BlockingCollection<byte[]> queue = new BlockingCollection<byte[]>(8);

        readonly Process process;
        readonly Thread writerThread;
        readonly StringBuilder stderr = new StringBuilder();
        readonly int expectedFrameBytes;
        int droppedFrames;
        bool finishing;
        string writerFailure;

        // Name of the encoder profile in use.
        public string EncoderName { get; }

        public int DroppedFrames => Volatile.Read(ref droppedFrames);

        public FfmpegVideoEncoder(int width, int height, int fps, string outputPath)
        {
            if (width <= 0 || height <= 0 || fps <= 0)
                throw new ArgumentOutOfRangeException("width");
            // yuv420p halves chroma in both directions, so odd dimensions are rejected up front.
            if ((width & 1) != 0 || (height & 1) != 0)
                throw new ArgumentException("H.264 yuv420p output requires even width and height.");

            this.outputPath = outputPath;
            expectedFrameBytes = checked(width * height * 4);

            // GetDirectoryName returns null for a bare root, and CreateDirectory then throws.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));

            EncoderProfile profile = EncoderProfileFactory.CreateSharingProfile();
            EncoderName = profile.Name;

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = FFmpegHelper.GetFFmpegPath(),
                // `-vf vflip`: Unity's RGBA32 readback is bottom-up relative to the encoder's
                // expected top-left origin.
                Arguments = string.Format(
                    "-f rawvideo -pix_fmt rgba -s {0}x{1} -r {2} -i - " +
                    "-vf vflip {3} -pix_fmt yuv420p -movflags +frag_keyframe+empty_moov -y {4}",
                    width, height, fps, profile.Arguments, QuoteArgument(outputPath)),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };

            process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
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

            writerThread = new Thread(WriteLoop) { IsBackground = true, Name = "SymeVex ffmpeg writer" };
            writerThread.Start();
        }

        // Quotes a value for the command line so quotes and backslashes in it stay literal.
        static string QuoteArgument(string value)
        {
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
            quoted.Append('\\', backslashes * 2).Append('"');
            return quoted.ToString();
        }

        // Call from the main thread. Readback buffer is copied so the caller can recycle its native array.
        public void PushFrame(NativeArray<byte> rgba)
        {
            // finishing is not synchronized; a frame racing with FinishAsync is rejected by TryAdd
            // or Add after CompleteAdding.
            if (finishing || !rgba.IsCreated)
                return;
            if (!ValidateFrame(rgba))
                return;

            byte[] copy = RentAndCopy(rgba);
            if (queue.TryAdd(copy))
                return;

            ArrayPool<byte>.Shared.Return(copy);
            Interlocked.Increment(ref droppedFrames);
        }

        // Like PushFrame, but waits for room in the queue instead of dropping the frame.
        public void PushFrameBlocking(NativeArray<byte> rgba)
        {
            if (finishing || !rgba.IsCreated)
                return;
            if (!ValidateFrame(rgba))
                return;

            byte[] copy = RentAndCopy(rgba);
            try
            {
                queue.Add(copy);
            }
            catch (InvalidOperationException)
            {
                ArrayPool<byte>.Shared.Return(copy);
            }
        }

        // Rejecting here reports a size mismatch on the caller's side instead of failing in the
        // writer thread.
        bool ValidateFrame(NativeArray<byte> rgba)
        {
            if (rgba.Length == expectedFrameBytes)
                return true;

            Debug.LogError("[FfmpegVideoEncoder] Invalid frame size: expected " + expectedFrameBytes +
                " bytes, received " + rgba.Length + ".");
            return false;
        }

        static byte[] RentAndCopy(NativeArray<byte> rgba)
        {
            byte[] buffer = ArrayPool<byte>.Shared.Rent(rgba.Length);
            NativeArray<byte>.Copy(rgba, buffer, rgba.Length);
            return buffer;
        }

        void WriteLoop()
        {
            try
            {
                foreach (byte[] frame in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        // Only expectedFrameBytes are written because the rented array may be
                        // longer.
                        process.StandardInput.BaseStream.Write(frame, 0, expectedFrameBytes);
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(frame);
                    }
                }
                process.StandardInput.Close();
            }
            catch (IOException e)
            {
                // The pipe broke; kept for the error report in FinishAsync.
                writerFailure = e.Message;
                // Nothing consumes the queue any more, so further pushes are refused.
                finishing = true;
                try
                {
                    queue.CompleteAdding();
                }
                catch (ObjectDisposedException)
                {
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // Completes the encode asynchronously. Returns the output path on success, or null if ffmpeg failed.
        public async Task<string> FinishAsync()
        {
            if (!finishing)
            {
                finishing = true;
                queue.CompleteAdding();
            }

            // The blocking join and wait run on the thread pool so the caller's thread is not
            // stalled.
            await Task.Run(() =>
            {
                writerThread.Join();
                process.WaitForExit();
            });

            // Exchange resets the counter so a second FinishAsync does not report the same drops
            // again.
            int dropped = Interlocked.Exchange(ref droppedFrames, 0);
            if (dropped > 0)
                Debug.LogWarning("[FfmpegVideoEncoder] Dropped " + dropped + " frames because the encoder queue was full.");

            if (process.ExitCode != 0)
            {
                string message;
                lock (stderr)
                    message = stderr.ToString();
                string writer = string.IsNullOrEmpty(writerFailure) ? "" : " Pipe: " + writerFailure;
                Debug.LogError("[FfmpegVideoEncoder] ffmpeg exited with " + process.ExitCode + "." + writer + "\n" + message);
                return null;
            }

            return outputPath;
        }

        public void Dispose()
        {
            if (!finishing)
            {
                finishing = true;
                queue.CompleteAdding();
            }

            if (writerThread.IsAlive)
                writerThread.Join(3000);

            if (!process.HasExited)
            {
                try
                {
                    // Closing stdin gives ffmpeg the chance to finalize the file before it is
                    // killed.
                    process.StandardInput.Close();
                    process.WaitForExit(3000);
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (!process.HasExited)
                process.Kill();

            byte[] leftover;
            while (queue.TryTake(out leftover))
                ArrayPool<byte>.Shared.Return(leftover);

            process.Dispose();
            queue.Dispose();
        }
    }
}
