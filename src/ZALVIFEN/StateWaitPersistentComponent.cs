using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    // A wait shared by several states: its time keeps running across their enters and exits and
    // starts over only when it fires or DoReset is called.
    public class StateWaitPersistentComponent : StateComponentBase
    {
        private readonly RangeFloat _durationRange;
        private readonly Action _onComplete;
        private float _duration;
        private float _elapsed;

        public float Duration => _duration;
        public float Elapsed => _elapsed;
        public float SpeedMultiplier { get; set; } = 1f;

        public StateWaitPersistentComponent(RangeFloat durationRange, Action onComplete)
        {
            _durationRange = durationRange;
            _onComplete = onComplete;
            // There is no enter reset, so the first duration is picked here.
            DoReset();
        }

        public void DoReset()
        {
            _elapsed = 0f;
            // Random.Range over floats can return either end of the range.
            _duration = UnityEngine.Random.Range(_durationRange.min, _durationRange.max);
        }

        public override void UpdateComponent()
        {
            base.UpdateComponent();

            // Time counts only on updates this component receives. Time spent outside the states
            // that update it is not added.
            _elapsed += Time.deltaTime * SpeedMultiplier;
            if (_elapsed >= _duration)
            {
                // The reset happens before the callback, so the action sees a fresh wait. Any
                // overshoot past the duration is dropped.
                DoReset();
                _onComplete?.Invoke();
            }
        }
    }
}
