using UnityEngine;

namespace ZALVIFEN.Utilities
{
    // Base of the culled components (lights, rooms): joins the culling manager when it starts and
    // applies the nearest distance band any camera reports for it.
    public abstract class CullableBehaviour : MonoBehaviour, ICullable
    {
        private CullingStateAggregator _stateAggregator;
        /// <summary>
        /// -1 is never returned by GetBestBand for a non-negative band count, so the first Evaluate
        /// always applies a state.
        /// </summary>
        private int _currentBand = -1;
        private int _totalBands;
        private bool _isRegistered;

        public abstract Transform Transform { get; }

        public abstract float GetRadius();

        // band: nearest distance band over all cameras; culledBandIndex (or more) means no camera sees it.
        protected abstract void ApplyState(int band, int culledBandIndex);

        protected abstract void RegisterWithCullingManager();

        protected abstract void UnregisterFromCullingManager();

        protected virtual void Start()
        {
            RegisterWithCullingManager();
            // Set only after the call returns. OnDestroy unregisters only objects whose Start
            // actually ran.
            _isRegistered = true;
        }

        protected virtual void OnDestroy()
        {
            if (_isRegistered)
            {
                UnregisterFromCullingManager();
                _isRegistered = false;
            }
        }

        public void SetCullingState(Camera camera, bool isVisible, int bandIndex, int totalBands)
        {
            if (camera == null)
            {
                return;
            }

            _stateAggregator.Set(camera, isVisible, bandIndex, totalBands);
            Evaluate(totalBands);
        }

        public void RemoveCameraState(Camera camera, int totalBands)
        {
            if (_stateAggregator.Remove(camera))
            {
                Evaluate(totalBands);
            }
        }

        private void Evaluate(int totalBands)
        {
            int bestBand = _stateAggregator.GetBestBand(totalBands);
            // The band count is compared too, so a change in band count reapplies the state even
            // when the band index is unchanged.
            if (bestBand == _currentBand && totalBands == _totalBands)
            {
                return;
            }

            _currentBand = bestBand;
            _totalBands = totalBands;
            ApplyState(bestBand, totalBands);
        }
    }
}
