/*
 * Re-raises each physics collision on this object through a C# action that other components can
 * subscribe to.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using Utilities;

namespace ZALVIFEN
{
    public class OnCollisionEnterEvent : MonoBehaviour
    {
        public Action<Collision> OnImpactAction;

        private void OnCollisionEnter(Collision other)
        {
            OnImpactAction?.Invoke(other);
        }
    }
}
