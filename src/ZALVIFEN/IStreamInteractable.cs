/*
 * Something a channeled stream reacts with when it hits it, told the caster, the hit and the
 * stream view.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public interface IStreamInteractable<in T>
    {
        public bool Enabled { get; }

        public void OnStreamHit(T casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX);
    }
}
