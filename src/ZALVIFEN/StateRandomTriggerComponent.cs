/*
 * Rolls a random check at random intervals while its state is active and calls its action when the
 * roll succeeds. Entering the state restarts the timer and draws a fresh interval. Each
 * UpdateComponent adds frame time, and once the interval is reached it draws the next interval
 * before rolling.
 */
using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    // Every interval (picked from a range) rolls a chance and fires its action when the roll succeeds.
    public class StateRandomTriggerComponent : StateComponentBase
    {
        [Serializable]
        public class Settings
        {
            public RangeFloat intervalRange = new RangeFloat(1f, 2f);
            [Range(0f, 1f)]
            public float chance = 0.5f;
        }

        private readonly Settings _settings;
        private readonly Action _onTrigger;
        private float _nextRollTime;
        private float _elapsed;

        public StateRandomTriggerComponent(Settings settings, Action onTrigger)
        {
            _settings = settings ?? new Settings();
            _onTrigger = onTrigger;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            _elapsed = 0f;
            _nextRollTime = PickInterval();
        }

        public override void UpdateComponent()
        {
            base.UpdateComponent();

            _elapsed += Time.deltaTime;
            if (_elapsed < _nextRollTime)
                return;

            // Restarts from zero instead of carrying over the overshoot, so each interval is
            // measured from the frame of the previous roll.
            _elapsed = 0f;
            _nextRollTime = PickInterval();

            // Random.value lies between 0 and 1, so chance 0 never fires and chance 0.5 fires on
            // about half the rolls.
            if (UnityEngine.Random.value < _settings.chance)
                _onTrigger?.Invoke();
        }

        private float PickInterval()
        {
            return UnityEngine.Random.Range(_settings.intervalRange.min, _settings.intervalRange.max);
        }
    }
}
