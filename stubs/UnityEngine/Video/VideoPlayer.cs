// Stand-in for the Unity engine (UnityEngine.Video): there is no video decoder here, so a player keeps its settings
// but Prepare never completes and no frame is produced.
#pragma warning disable CS0067 // the events are raised only by a decoder, which the stand-in lacks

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
        public double time { get; set; }
        public long frame { get; set; } = -1;

        // Known only once prepared, which never happens without a decoder.
        public bool isPrepared => false;
        public bool isPlaying => false;
        public Texture texture => null;
        public ulong frameCount => 0;
        public float frameRate => 0f;
        public double length => 0;
        public ushort audioTrackCount => 0;

        public void Prepare() { }
        public void Play() { }
        public void Pause() { }
        public void Stop() { time = 0; frame = -1; }
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }
    }
}
