/*
 * FadeIn and FadeOut only set a target volume. FadeIn also starts the event through the
 * AudioManager service when no valid instance exists. Update moves the volume linearly towards the
 * target and pushes it to the instance. It stops and releases the instance once both volume and
 * target reach zero.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    // A looping event faded in and out by volume; it runs only while audible.
    public class FmodEventFader : MonoBehaviour
    {
        [SerializeField] private EventReference loopEvent;
        [SerializeField] private float fadeInDuration = 0.5f;
        [SerializeField] private float fadeOutDuration = 1f;
        [SerializeField] private float maxVolume = 1f;

        private EventInstance _instance;
        private float _volume;
        private float _targetVolume;

        public void Fade(bool fadeIn)
        {
            if (fadeIn)
            {
                FadeIn();
            }
            else
            {
                FadeOut();
            }
        }

        public void FadeIn()
        {
            _targetVolume = maxVolume;
            if (!_instance.isValid() && !loopEvent.IsNull && Service.Get(out AudioManager audioManager))
            {
                // The event starts at the current volume, or at 0.0001 when silent, and Update
                // then ramps it up.
                _instance = audioManager.PlayLoopingEvent(loopEvent, transform.position, Mathf.Max(_volume, 0.0001f), true, transform);
            }
        }

        public void FadeOut()
        {
            _targetVolume = 0f;
        }

        private void Update()
        {
            if (!_instance.isValid())
            {
                _volume = 0f;
                return;
            }

            float duration = _targetVolume > _volume ? fadeInDuration : fadeOutDuration;
            // The step is a share of maxVolume per second. With maxVolume 1 and a fade-in of 0.5
            // s, the volume rises by 2 per second, so a full fade always takes the whole duration.
            // A zero duration jumps in one frame.
            float step = duration > 0f ? maxVolume * Time.deltaTime / duration : maxVolume;
            _volume = Mathf.MoveTowards(_volume, _targetVolume, step);
            _instance.setVolume(_volume);

            // Stopping needs both values at zero, so a FadeIn during a fade-out keeps the running
            // instance.
            if (_volume <= 0f && _targetVolume <= 0f)
            {
                StopInstance(STOP_MODE.IMMEDIATE);
            }
        }

        private void StopInstance(STOP_MODE mode)
        {
            if (_instance.isValid())
            {
                _instance.stop(mode);
                _instance.release();
            }
            // Resetting to default makes isValid false, so the next FadeIn starts a fresh
            // instance.
            _instance = default;
        }

        private void OnDisable()
        {
            _targetVolume = 0f;
            _volume = 0f;
            StopInstance(STOP_MODE.ALLOWFADEOUT);
        }
    }
}
