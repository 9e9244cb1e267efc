// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): sources, clips, mixers and the microphone keep their
// state and advance their play position with the player loop's time; no sound is made or heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FFTWindow
    {
        Rectangular = 0,
        Triangle = 1,
        Hamming = 2,
        Hanning = 3,
        Blackman = 4,
        BlackmanHarris = 5
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { RawName = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[Math.Max(0, lengthSamples * channels)] };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (_data == null || _data.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = _data[(offsetSamples * channels + i) % _data.Length];
            }
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (_data == null || _data.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < data.Length; i++)
            {
                _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            }
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_SpatialBlend;
        [SerializeField] private Audio.AudioMixerGroup m_OutputGroup;
        private bool _playing;
        private bool _paused;
        private double _time;
        private readonly List<double> _oneShots = new List<double>();

        private static readonly List<AudioSource> _sources = new List<AudioSource>();

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public bool mute { get; set; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get => m_OutputGroup; set => m_OutputGroup = value; }
        public bool spatialize { get; set; }
        public bool isPlaying => (_playing && !_paused) || _oneShots.Count > 0;

        public float time
        {
            get => (float)_time;
            set => _time = Math.Max(0.0, value);
        }

        public int timeSamples
        {
            get => m_Clip != null ? (int)(_time * m_Clip.frequency) : 0;
            set => _time = m_Clip != null && m_Clip.frequency > 0 ? (double)value / m_Clip.frequency : 0.0;
        }

        internal override void OnStandInAdded() => _sources.Add(this);
        internal override void OnStandInRemoved() => _sources.Remove(this);

        internal override void OnStandInEnable()
        {
            if (m_PlayOnAwake)
            {
                Play();
            }
        }

        internal override void OnStandInDisable()
        {
            _playing = false;
            _oneShots.Clear();
        }

        public void Play()
        {
            _playing = m_Clip != null;
            _paused = false;
            _time = 0.0;
        }

        /// <summary>
        /// This stub ignores the delay, so playback starts at once. Unity waits that many samples,
        /// counted at 44.1 kHz.
        /// </summary>
        public void Play(ulong delay) => Play();

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _time = 0.0;
            _oneShots.Clear();
        }

        public void Pause() => _paused = true;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null)
            {
                // This stub keeps only the clip's length, so isPlaying stays true until that many
                // seconds pass. volumeScale and pitch do not apply here, unlike Unity.
                _oneShots.Add(clip.length);
            }
        }

        /// <summary>
        /// Always gives all zeros in this stub. Unity fills the array with the spectrum of what the
        /// source is playing.
        /// </summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);

        private void Advance(float dt)
        {
            for (int i = _oneShots.Count - 1; i >= 0; i--)
            {
                _oneShots[i] -= dt;
                if (_oneShots[i] <= 0.0)
                {
                    _oneShots.RemoveAt(i);
                }
            }
            if (!_playing || _paused || m_Clip == null)
            {
                return;
            }
            _time += dt * m_Pitch;
            if (_time >= m_Clip.length)
            {
                if (m_Loop && m_Clip.length > 0f)
                {
                    _time %= m_Clip.length;
                }
                else
                {
                    _playing = false;
                    _time = 0.0;
                }
            }
        }

        // Called once a frame by PlayerLoop.Step.
        internal static void UpdateAll()
        {
            float dt = Time.deltaTime;
            foreach (AudioSource s in _sources.ToArray())
            {
                if (s.isActiveAndEnabled)
                {
                    s.Advance(dt);
                }
            }
        }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }

    public static class Microphone
    {
        private sealed class Recording
        {
            public AudioClip Clip;
            public double Start;
            public bool Loop;
        }

        private static readonly Dictionary<string, Recording> _recordings = new Dictionary<string, Recording>();
        private static string[] _devices = { "Stand-in Microphone" };

        public static string[] devices => (string[])_devices.Clone();

        // Stand-in only: the host names the microphones the player has.
        public static void SetDevices(params string[] names) => _devices = names ?? new string[0];

        private static string Key(string deviceName) => string.IsNullOrEmpty(deviceName) ? (_devices.Length > 0 ? _devices[0] : string.Empty) : deviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (_devices.Length == 0)
            {
                return null;
            }
            // This stub never writes to the clip, so it stays silent and only the position
            // advances with unscaled time. Unity records the device's input into it.
            AudioClip clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            _recordings[Key(deviceName)] = new Recording { Clip = clip, Start = Time.unscaledTimeAsDouble, Loop = loop };
            return clip;
        }

        public static void End(string deviceName) => _recordings.Remove(Key(deviceName));

        public static bool IsRecording(string deviceName)
        {
            if (!_recordings.TryGetValue(Key(deviceName), out Recording r))
            {
                return false;
            }
            return r.Loop || (Time.unscaledTimeAsDouble - r.Start) < r.Clip.length;
        }

        public static int GetPosition(string deviceName)
        {
            if (!_recordings.TryGetValue(Key(deviceName), out Recording r) || r.Clip.samples == 0)
            {
                return 0;
            }
            long pos = (long)((Time.unscaledTimeAsDouble - r.Start) * r.Clip.frequency);
            return r.Loop ? (int)(pos % r.Clip.samples) : (int)Math.Min(pos, r.Clip.samples);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _parameters = new Dictionary<string, float>();
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>
        /// This stub always stores the value and returns true. Unity returns false when no exposed
        /// parameter has that name.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            _parameters[name] = value;
            return true;
        }

        /// <summary>
        /// Returns true here even for a name that was never set, giving 0. Unity returns false for
        /// a parameter that is not exposed.
        /// </summary>
        public bool GetFloat(string name, out float value)
        {
            _parameters.TryGetValue(name, out value);
            return true;
        }

        // Stand-in only: adds a group to the mixer, as the mixer asset would hold it.
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            RawName = name;
        }

        public AudioMixer audioMixer { get; }
    }
}
