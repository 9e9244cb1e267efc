/*
 * Counts scaled frame time from each state entry and calls its action exactly once when the
 * duration is reached. OnEnterState takes the duration from the virtual PickDuration, so a
 * subclass can pick a new one per entry. UpdateComponent does the counting and stops after firing.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    // Fires its action once, after the state has been active for the given time.
    public class StateWaitComponent : StateComponentBase
    {
        protected float _duration;
        protected float _elapsed;
        protected bool _fired;
        private readonly Action _onComplete;

        public float Duration => _duration;
        public float Elapsed => _elapsed;
        /// <summary>
        /// A zero or negative duration reports full progress; otherwise, for example, 0.5 s elapsed
        /// of 2 s gives 0.25.
        /// </summary>
        public float Progress => _duration > 0f ? Mathf.Clamp01(_elapsed / _duration) : 1f;
        public bool IsComplete => _fired;
        public float SpeedMultiplier { get; set; } = 1f;

        public StateWaitComponent(float duration, Action onComplete)
        {
            _duration = duration;
            _onComplete = onComplete;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            _duration = PickDuration();
            _elapsed = 0f;
            _fired = false;
        }

        public override void UpdateComponent()
        {
            base.UpdateComponent();

            if (_fired)
                return;

            // SpeedMultiplier scales time: 2 makes a 3 s wait fire after 1.5 s. It is not reset on
            // enter.
            _elapsed += Time.deltaTime * SpeedMultiplier;
            if (_elapsed >= _duration)
            {
                _fired = true;
                _onComplete?.Invoke();
            }
        }

        protected virtual float PickDuration()
        {
            return _duration;
        }
    }
}
