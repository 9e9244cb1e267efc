// Stand-in for Photon Voice's Unity microphone source (MicWrapper, Photon.Voice.Unity). What reaches the
// microphone is what the host's player voices (Say, Sing): a steady tone, read as samples at the source's
// sampling rate as fast as the game's time runs.
using System;
using Photon.Voice;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class MicWrapper : IAudioReader<float>
    {
        private const float Amplitude = 0.5f;
        private const float SpeakingHz = 150f;
        private const float SpokenCharactersPerSecond = 14f;

        private static float _voiceHz;
        private static double _voiceFrom;
        private static double _voiceUntil;

        private readonly string _device;
        private readonly double _start;
        private long _read;

        public AudioClip mic;

        static MicWrapper()
        {
            PlayerLoop.Resetting += () => _voiceUntil = _voiceFrom = 0.0;
        }

        public MicWrapper(string device, int suggestedFrequency)
        {
            _device = device;
            _start = Time.unscaledTimeAsDouble;
            SamplingRate = suggestedFrequency;
            Channels = 1;
            mic = Microphone.Start(device, true, 1, suggestedFrequency);
            if (mic == null)
            {
                Error = "[PV] MicWrapper: microphone " + (device ?? "(default)") + " could not be started";
            }
        }

        public int SamplingRate { get; }
        public int Channels { get; }
        public string Error { get; private set; }

        // Stand-in only: the host's player says words, a voice at a speaking pitch for as long as they take.
        public static void Say(string words)
        {
            Sing(SpeakingHz, (words ?? string.Empty).Trim().Length / SpokenCharactersPerSecond);
        }

        // Stand-in only: the host's player sings a note from now on for some seconds; it cuts off the sound before.
        public static void Sing(float hz, float seconds)
        {
            _voiceHz = hz;
            _voiceFrom = Time.unscaledTimeAsDouble;
            _voiceUntil = _voiceFrom + seconds;
        }

        // The next buffer of samples, once the microphone has recorded that many since the last.
        public bool Read(float[] buffer)
        {
            long recorded = (long)Math.Round((Time.unscaledTimeAsDouble - _start) * SamplingRate);
            if (mic == null || recorded - _read < buffer.Length)
            {
                return false;
            }

            for (int i = 0; i < buffer.Length; i++, _read++)
            {
                double t = _start + (double)_read / SamplingRate;
                buffer[i] = t >= _voiceFrom && t < _voiceUntil ? Amplitude * (float)Math.Sin(2.0 * Math.PI * _voiceHz * (t - _voiceFrom)) : 0f;
            }

            return true;
        }

        public void Dispose()
        {
            if (mic != null)
            {
                Microphone.End(_device);
                mic = null;
            }
        }
    }
}
