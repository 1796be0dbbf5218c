// Stand-in for VLC for Unity (LibVLCSharp): the player's states and events without libvlc. Nothing is decoded: a
// media whose file is missing fails with EncounteredError; any other media "plays" with no video output (size 0,
// length unknown), so no texture is ever produced.
using System;
using System.IO;
using UnityEngine;

namespace LibVLCSharp
{
    public enum FromType { FromPath, FromLocation, AsNode }

    public enum VLCState { NothingSpecial, Opening, Buffering, Playing, Paused, Stopped, Ended, Error }

    public static partial class Core
    {
        public static void Initialize(string libvlcDirectoryPath = null) { }
    }

    public partial class LibVLC : IDisposable
    {
        public LibVLC(bool enableDebugLogs, params string[] options) { }
        public void Dispose() { }
    }

    public partial class Media : IDisposable
    {
        public string Mrl { get; }
        public FromType Type { get; }

        public Media(string mrl, FromType type = FromType.FromPath, params string[] options)
        {
            Mrl = mrl;
            Type = type;
        }

        public void Dispose() { }
    }

    public partial class MediaPlayer : IDisposable
    {
        public event EventHandler<EventArgs> Playing;
        public event EventHandler<EventArgs> Stopped;
        public event EventHandler<EventArgs> EncounteredError;

        long _time = -1;

        public MediaPlayer(LibVLC libVLC) { }

        public Media Media { get; set; }
        public VLCState State { get; private set; } = VLCState.NothingSpecial;
        public bool IsPlaying => State == VLCState.Playing;
        public long Time => Media == null ? -1 : _time;
        public long Length => -1;

        public bool Play()
        {
            if (Media == null) return false;
            string path = Media.Type == FromType.FromPath ? Media.Mrl
                : Media.Mrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(Media.Mrl).LocalPath : null;
            if (path != null && !File.Exists(path))
            {
                State = VLCState.Error;
                EncounteredError?.Invoke(this, EventArgs.Empty);
                return true;
            }
            if (State != VLCState.Paused) _time = 0;
            State = VLCState.Playing;
            Playing?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void SetPause(bool pause)
        {
            if (pause && State == VLCState.Playing) State = VLCState.Paused;
            else if (!pause && State == VLCState.Paused) State = VLCState.Playing;
        }

        public void Stop()
        {
            if (State == VLCState.NothingSpecial || State == VLCState.Stopped || State == VLCState.Ended || State == VLCState.Error) return;
            State = VLCState.Stopped;
            _time = -1;
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        public int SetRate(float rate) => 0;
        public bool SetVolume(int volume) => true;

        public bool SeekTo(TimeSpan time)
        {
            if (Media == null) return false;
            _time = Math.Max(0, (long)time.TotalMilliseconds);
            return true;
        }

        // No video output: the size is unknown.
        public bool Size(uint num, ref uint px, ref uint py)
        {
            px = 0;
            py = 0;
            return false;
        }

        public void Dispose()
        {
            Media = null;
            State = VLCState.NothingSpecial;
        }
    }

    /// <summary>Bridges libvlc's video output to a Unity texture; with no video output there is none.</summary>
    public static partial class TextureHelper
    {
        // bitDepth is the program's own LibVLCSharp.BitDepth, declared in the program assembly.
        public static Texture2D CreateNativeTexture(ref MediaPlayer mediaPlayer, bool linear, Enum bitDepth, bool mipmaps = false) => null;

        public static bool UpdateTexture(Texture2D texture, ref MediaPlayer mediaPlayer) => false;
    }
}
