// Stand-in for LASP (Lasp): low-latency audio input. This machine has no audio input device: the device list is
// empty, streams are invalid, levels stay at silence and spectra are all zero.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Lasp
{
    public enum FilterType { Bypass, LowPass, BandPass, HighPass }

    public readonly partial struct DeviceDescriptor
    {
        public string ID { get; }
        public string Name { get; }
    }

    public static partial class AudioSystem
    {
        public static IEnumerable<DeviceDescriptor> InputDevices => Array.Empty<DeviceDescriptor>();
        public static InputStream GetDefaultInputStream() => new InputStream();
        public static InputStream GetInputStream(string id) => new InputStream();
    }

    public partial class InputStream
    {
        public bool IsValid => false;
        public int SampleRate => 0;
        /// <summary>
        /// This always gives an empty default slice, whatever the channel, where LASP gives that
        /// channel's latest samples.
        /// </summary>
        public NativeSlice<float> GetChannelDataSlice(int channel) => default;
    }

    public partial class AudioLevelTracker : MonoBehaviour
    {
        const float Silence = -240;

        public bool useDefaultDevice = true;
        public string deviceID = "";
        public FilterType filterType;
        public float dynamicRange = 12;
        public bool autoGain = true;
        public float gain = 6;
        public float fallSpeed = 0.3f;

        public float inputLevel => Silence;
        /// <summary>
        /// With auto gain on, the gain is fixed at 240 here, the negated silence level, because no
        /// input peak is ever tracked.
        /// </summary>
        public float currentGain => autoGain ? -Silence : gain;
        // No input signal: the level stays at the bottom of the range.
        public float normalizedLevel => 0;
    }

    public partial class SpectrumAnalyzer : MonoBehaviour
    {
        const float Silence = -240;

        public bool useDefaultDevice = true;
        public string deviceID = "";
        public int resolution = 512;
        public float dynamicRange = 30;
        public bool autoGain = true;
        public float gain = 6;

        public float currentGain => autoGain ? -Silence : gain;

        float[] _spectrum = Array.Empty<float>();
        NativeArray<float> _logSpectrum;

        public ReadOnlySpan<float> spectrumSpan => Spectrum();

        public NativeArray<float> logSpectrumArray
        {
            get { Spectrum(); return _logSpectrum; }
        }

        // Silence has no energy in any band.
        float[] Spectrum()
        {
            if (_spectrum.Length != resolution)
            {
                _spectrum = new float[resolution];
                if (_logSpectrum.IsCreated) _logSpectrum.Dispose();
                _logSpectrum = new NativeArray<float>(resolution, Allocator.Persistent);
            }
            return _spectrum;
        }

        void OnDestroy()
        {
            if (_logSpectrum.IsCreated) _logSpectrum.Dispose();
        }
    }
}
