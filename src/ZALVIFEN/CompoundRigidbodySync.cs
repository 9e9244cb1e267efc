/*
 * Keeps the list of rigidbodies under this object: either the inspector-set array or, when
 * serializedRbs is off, every child rigidbody found in Awake, inactive ones included.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class CompoundRigidbodySync : MonoBehaviour
    {
        [SerializeField, Tooltip("If set, the rigidbodies will be serialized in the inspector. Otherwise, they will be searched at runtime.")]
        private bool serializedRbs = false;

        [SerializeField] private Rigidbody[] rigidbodies;
        public Rigidbody[] Rigidbodies => rigidbodies;

        private void Awake()
        {
            if (!serializedRbs)
            {
                rigidbodies = GetComponentsInChildren<Rigidbody>(true);
            }
        }
    }
}
