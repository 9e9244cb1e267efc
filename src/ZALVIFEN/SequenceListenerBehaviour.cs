using UnityEngine;

namespace ZALVIFEN
{
    // A sequence listener placed in the scene, under the object that plays the sequence.
    public abstract class SequenceListenerBehaviour : MonoBehaviour, ISequenceListener
    {
        /// <summary>
        /// Whatever range progress spans is set by the caller; nothing clamps it here.
        /// </summary>
        public abstract void SetProgress(float progress);
    }
}
