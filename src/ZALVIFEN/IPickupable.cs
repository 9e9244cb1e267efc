/*
 * A grabbable object an identity can pick up in either hand, drop, or throw with an optional
 * force.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public interface IPickupable<in T> : IGrabable<T>
    {
        public bool CanPickedUpBy(T identity);
        public bool RequestPickup(T identity, bool rightHand);
        public bool HandleDrop(T identity);
        public bool HandleThrow(T identity, Vector3 throwForce = default);
    }
}
