using System;
using Utilities;

namespace ZALVIFEN
{
    // A wait whose time is picked anew from a range each time the state is entered.
    public class StateWaitRangeComponent : StateWaitComponent
    {
        private readonly RangeFloat _durationRange;

        public RangeFloat DurationRange => _durationRange;

        /// <summary>
        /// The base gets the range minimum only as a starting value. The real duration is drawn on
        /// every enter.
        /// </summary>
        public StateWaitRangeComponent(RangeFloat durationRange, Action onComplete)
            : base(durationRange.min, onComplete)
        {
            _durationRange = durationRange;
        }

        protected override float PickDuration()
        {
            // Either end of the range can be returned.
            return UnityEngine.Random.Range(_durationRange.min, _durationRange.max);
        }
    }
}
