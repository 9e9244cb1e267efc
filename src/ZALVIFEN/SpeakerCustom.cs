/*
 * A voice speaker that registers with the AudioManager while it is playing and not muted, and
 * routes its AudioSource to the mixer group the manager returns. It unregisters, restoring the
 * original group, when it stops, is muted or is destroyed. Update detects these transitions by
 * comparing the speaking state with a flag each frame. Volume and mute are passed straight to the
 * AudioSource.
 */
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Audio;

namespace ZALVIFEN
{
    [RequireComponent(typeof(AudioSource))]
    public class SpeakerCustom : Speaker
    {
        private AudioSource _source;
        private float _volume = 1f;
        private float _pitch;
        private float _wobble;
        private bool _muted;
        private bool _registered;
        /// <summary>
        /// Mixer group set in the inspector, captured in Awake and put back on unregister.
        /// </summary>
        private AudioMixerGroup _defaultGroup;

        /// <summary>
        /// Gives the clamped volume only while audible, and 0 when not playing or muted.
        /// </summary>
        public float CurrentOutputLevel => IsPlaying && !_muted ? _volume : 0f;

        private void Awake()
        {
            _source = GetComponent<AudioSource>();
            if (_source != null)
            {
                _defaultGroup = _source.outputAudioMixerGroup;
            }
        }

        private void Update()
        {
            bool speaking = IsPlaying && !_muted;
            // Acts only when the state changes, so registering and unregistering each happen once
            // per transition, not every frame.
            if (speaking && !_registered)
            {
                Register();
            }
            else if (!speaking && _registered)
            {
                Unregister();
            }
        }

        private void OnDestroy()
        {
            if (_registered)
            {
                Unregister();
            }
        }

        public void SetVolume(float volume)
        {
            // Clamp01: 1.5 becomes 1 and -0.2 becomes 0.
            _volume = Mathf.Clamp01(volume);
            if (_source != null)
            {
                _source.volume = _volume;
            }
        }

        public void SetPitch(float pitch)
        {
            _pitch = pitch;
        }

        public void SetWobble(float wobble)
        {
            _wobble = wobble;
        }

        public void Mute(bool mute)
        {
            // Muting also makes the next Update unregister the speaker.
            _muted = mute;
            if (_source != null)
            {
                _source.mute = mute;
            }
        }

        private void Register()
        {
            if (!Service.Get(out AudioManager audioManager))
            {
                return;
            }

            // The second out value is discarded.
            if (audioManager.RegisterSpeaker(this, out AudioMixerGroup group, out _))
            {
                if (_source != null)
                {
                    _source.outputAudioMixerGroup = group;
                }
            }

            // The flag is set even when registration returns false, so Update does not retry every
            // frame. Only a missing AudioManager returns before this line, and then the next
            // Update tries again.
            _registered = true;
        }

        private void Unregister()
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.UnregisterSpeaker(this);
            }

            if (_source != null)
            {
                _source.outputAudioMixerGroup = _defaultGroup;
            }

            _registered = false;
        }
    }
}
