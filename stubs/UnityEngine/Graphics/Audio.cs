// Stand-in for the Unity engine (AudioClip, AudioSource, AudioSettings): there is no audio output. A clip holds its
// samples; a source plays silently, keeping its play state and its time on the audio clock.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public enum FFTWindow { Rectangular = 0, BlackmanHarris = 5 }

    public static class AudioSettings
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        /// <summary>
        /// Fixed at 48000 here; Unity reports the rate the audio output actually runs at.
        /// </summary>
        public static int outputSampleRate => 48000;
        /// <summary>
        /// Wall-clock seconds since this class was first used, not Unity's clock of samples the
        /// mixer has processed.
        /// </summary>
        public static double dspTime => s_Clock.Elapsed.TotalSeconds;
    }

    public sealed partial class AudioClip
    {
        private float[] m_Data = Array.Empty<float>();

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples < 0) throw new ArgumentException("AudioClip.Create: invalid length, channel count or frequency");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // Interleaved samples written from offsetSamples (in sample frames) on.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > m_Data.Length) return false;
            Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool m_Playing;
        private double m_StartDsp;
        private float m_Offset;

        public AudioClip clip { get; set; }
        /// <summary>
        /// Nothing here reads playOnAwake, so a source never starts on its own, unlike Unity, which
        /// plays the clip when the source awakes.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;

        public bool isPlaying { get { Advance(); return m_Playing; } }

        public float time
        {
            get
            {
                Advance();
                return m_Playing ? Position() : m_Offset;
            }
            set
            {
                m_Offset = Math.Max(0f, value);
                m_StartDsp = AudioSettings.dspTime;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            m_Offset = 0f;
            m_StartDsp = AudioSettings.dspTime;
            m_Playing = true;
        }

        public void Pause()
        {
            if (!isPlaying) return;
            m_Offset = Position();
            m_Playing = false;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Offset = 0f;
        }

        // Nothing sounds, so the spectrum is silent.
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);

        private float Position()
        {
            float t = m_Offset + (float)((AudioSettings.dspTime - m_StartDsp) * pitch);
            float length = clip != null ? clip.length : 0f;
            return loop && length > 0f ? t % length : t;
        }

        // A clip that is not looped stops at its end and rewinds, as Unity's sources do.
        private void Advance()
        {
            if (!m_Playing) return;
            if (clip == null || (!loop && Position() >= clip.length)) Stop();
        }
    }
}
