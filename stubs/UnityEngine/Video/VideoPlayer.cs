// Stand-in for the Unity engine (UnityEngine.Video): a plain player without a decoder. Prepare (or Play of an
// unprepared player) reads the clip's QuickTime/MP4 header (frame size, duration, frame rate, sound tracks) and, on
// the next frame, raises prepareCompleted, or errorReceived for a file it cannot read. While playing, time and frame
// advance with playbackSpeed; at the end the player wraps when looping, otherwise stops there, and raises
// loopPointReached; setting time or frame seeks. No pixels are decoded: `texture` is a blank texture of the frame
// size and the target texture stays as it is. No sound is played.
using System;
using UnityEngine.StandIn;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane = 0, RenderTexture = 2 }

    public enum VideoSource { VideoClip = 0, Url = 1 }

    public enum VideoAudioOutputMode { None = 0, Direct = 2 }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        public string url { get; set; }
        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public RenderTexture targetTexture { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1f;

        QuickTimeHeader header;
        bool preparing;
        double position;

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public Texture texture { get; private set; }
        public ulong frameCount => isPrepared ? (ulong)header.FrameCount : 0;
        public float frameRate => isPrepared ? header.FrameRate : 0f;
        public double length => isPrepared ? header.Duration : 0;
        public ushort audioTrackCount => isPrepared ? (ushort)header.AudioTracks : (ushort)0;

        // A seek of a prepared clip, kept within it; the frame shown is the one the time falls in (-1 before any).
        public double time { get => position; set { if (isPrepared) position = Math.Clamp(value, 0, length); } }
        public long frame
        {
            get => isPrepared ? Math.Min((long)(position * frameRate + 1e-6), header.FrameCount - 1) : -1;
            set { if (isPrepared && frameRate > 0) time = value / (double)frameRate; }
        }

        public void Prepare() { if (!isPrepared) preparing = true; }

        public void Play()
        {
            Prepare();
            // a clip that ran to its end without looping starts again
            if (isPrepared && !isPlaying && position >= length) position = 0;
            isPlaying = true;
        }

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            preparing = isPrepared = isPlaying = false;
            position = 0;
            texture = null;
        }

        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }

        void Update()
        {
            if (preparing)
            {
                preparing = false;
                if (!QuickTimeHeader.TryRead(url, out header))
                {
                    isPlaying = false;
                    errorReceived?.Invoke(this, "Cannot read the video file: " + url);
                    return;
                }
                isPrepared = true;
                texture = new Texture2D(header.Width, header.Height);
                prepareCompleted?.Invoke(this);
                return;
            }
            if (!isPlaying || !isPrepared || length <= 0) return;
            double next = position + Time.deltaTime * playbackSpeed;
            if (next >= 0 && next < length) { position = next; return; }
            if (isLooping) position = (next % length + length) % length;
            else { position = Math.Clamp(next, 0, length); isPlaying = false; }
            loopPointReached?.Invoke(this);
        }
    }
}
