/*
 * Subscribes to the NetworkPhysicsPropDestroy on the same object. When that component reports
 * destruction, the server spawns the optional prefab and invokes the UnityEvent.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Events;

namespace ZALVIFEN
{
    // Spawns an object and fires an event on the server when the prop it sits on breaks (e.g. an egg leaving a fried egg).
    [RequireComponent(typeof(NetworkPhysicsPropDestroy))]
    public class PropDestroyTriggerEvent : NetworkBehaviour
    {
        [Header("Spawn On Destroy")]
        [SerializeField] private NetworkIdentity spawnOnDestroyPrefab;
        [SerializeField] private Vector3 spawnOffset;

        [Header("Events")]
        [SerializeField] private UnityEvent onPropDestroyed;

        private NetworkPhysicsPropDestroy _propDestroy;

        private void Awake()
        {
            _propDestroy = GetComponent<NetworkPhysicsPropDestroy>();
            if (_propDestroy != null)
            {
                // Subscribing in Awake and removing the handler in OnDestroy ties the handler to
                // this component's lifetime.
                _propDestroy.OnDestroyed += OnPropDestroyed;
            }
        }

        private void OnDestroy()
        {
            if (_propDestroy != null)
            {
                _propDestroy.OnDestroyed -= OnPropDestroyed;
            }
        }

        private void OnPropDestroyed(NetworkPhysicsPropDestroy propDestroy)
        {
            // Clients stop here, so the spawn and the UnityEvent happen once, on the server.
            if (!isServer)
            {
                return;
            }

            if (spawnOnDestroyPrefab != null)
            {
                // The offset is in the prop's local space: with the prop turned 90° about Y, an
                // offset of (0, 0, 1) lands 1 unit along world +X.
                GameManager.SpawnNetworkPrefab(spawnOnDestroyPrefab, transform.position + transform.rotation * spawnOffset, transform.rotation);
            }

            onPropDestroyed?.Invoke();
        }
    }
}
