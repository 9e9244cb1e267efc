/*
 * Owns at most one looping FMOD instance, started through the AudioManager service on Start when
 * playOnStart is set, or whenever DoStart is called. Each start first cuts off the previous
 * instance. DoDestroy or the object's destruction stops and releases it.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    // Plays one FMOD event on this object, following it if asked, until stopped or destroyed.
    public class AudioPlayFmod : MonoBehaviour
    {
        [SerializeField] private EventReference fmodEvent;
        [SerializeField] private bool playOnStart;
        [SerializeField] private bool followTransform = true;
        [SerializeField] private float volume = 1f;

        private EventInstance _instance;

        private void Start()
        {
            if (playOnStart)
            {
                DoStart();
            }
        }

        public void SetFollowEvent(EventReference eventReference)
        {
            fmodEvent = eventReference;
            followTransform = true;
        }

        public void DoStart()
        {
            // Stopping first means a restart never leaves two loops playing; the old one ends with
            // no fade.
            Stop(STOP_MODE.IMMEDIATE);

            if (fmodEvent.IsNull || !Service.Get(out AudioManager audioManager))
            {
                return;
            }

            _instance = audioManager.PlayLoopingEvent(fmodEvent, transform.position, volume, true, followTransform ? transform : null);
        }

        public void DoDestroy(bool allowFadeOut)
        {
            Stop(allowFadeOut ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
        }

        private void Stop(STOP_MODE mode)
        {
            if (!_instance.isValid())
            {
                return;
            }

            _instance.stop(mode);
            _instance.release();
            // Resetting the handle makes isValid false, so a later Stop (for example OnDestroy
            // after DoDestroy) does nothing.
            _instance = default;
        }

        private void OnDestroy()
        {
            Stop(STOP_MODE.ALLOWFADEOUT);
        }
    }
}
