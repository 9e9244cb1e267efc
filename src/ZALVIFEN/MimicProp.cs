using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class MimicProp : NetworkBehaviour, ISpellSpawnable
    {
        [SerializeField] private GameObject[] mimicableProps;
        [SerializeField] private FollowTransformSmooth followTransform;

        [SerializeField] public bool onlyDestroyValuableObject = true;

        [SyncVar]
        private bool _spawnedNewInstance;

        [SyncVar(hook = nameof(OnCurrentPropNetIdChanged))]
        private uint _currentPropNetId;

        public NetworkIdentity CurrentProp => _currentProp;
        private NetworkIdentity _currentProp;
        private NetworkPhysicsPropDestroy _physPropDestroy;
        private Spell _ownerSpell;
        private int _lastSpawnedIndex = -1;
        private bool _isSpawned;

        public virtual void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            _ownerSpell = ownerSpell;
        }

        /// <summary>
        /// Spawns a prop from the mimicableProps list
        /// </summary>
        public void SpawnProp()
        {
            _isSpawned = true;

            int randomIndex = UnityEngine.Random.Range(0, mimicableProps.Length);
            if (randomIndex == _lastSpawnedIndex)
            {
                randomIndex = (randomIndex + 1) % mimicableProps.Length;
            }
            _lastSpawnedIndex = randomIndex; // Remember the last spawned prop
            GameObject prop = Instantiate(mimicableProps[randomIndex], transform.position, transform.rotation);
            NetworkServer.Spawn(prop);
            _spawnedNewInstance = true;
            _currentProp = prop.GetComponent<NetworkIdentity>();
            _currentPropNetId = _currentProp.netId;

            if (followTransform != null) // Initialize Follow
            {
                followTransform.Target = _currentProp.transform;
            }

            if (prop.TryGetComponent(out ValuableObject valueProp)) //Value of mimicable props is 0, used to get value
            {
                valueProp.SetValue(0);
            }

            if (prop.TryGetComponent(out Rigidbody componentRigidbody)) //Fixes jitter
            {
                componentRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            }

            _physPropDestroy = prop.GetComponent<NetworkPhysicsPropDestroy>();
            if (_physPropDestroy != null) // Physics prop settings
            {
                _physPropDestroy.OnDestroyed += OnPhysicsPropDestroyed;
                _physPropDestroy.invincible = true;
                _physPropDestroy.CountTowardsTasks = false;
                _physPropDestroy.doGibsDetachSync = false;
            }

            if (prop.TryGetComponent(out PropDestroyTriggerEvent componentPropDestroy)) // Prevents projectile (fried egg) from destroying this 
            {
                Destroy(componentPropDestroy);
            }

            if (prop.TryGetComponent(out NetworkPuppetProp puppetComponent))
            {
                puppetComponent.purchasePrice = 0;  // Might be redundant
                puppetComponent.CanUseAction += (identity, prop) => false; // Makes sure it can't be used as a puppet
            }
        }

        /// <summary>
        /// Server-only: Set an existing prop instead of spawning a new one
        /// Used for player references to a target prop
        /// </summary>
        [Server]
        public void SetProp(NetworkIdentity targetProp)
        {
            if (targetProp == null)
            {
                return;
            }

            _isSpawned = true;
            _currentProp = targetProp;
            _spawnedNewInstance = false;
            _currentPropNetId = targetProp.netId;

            if (followTransform != null) // Initialize Follow
            {
                followTransform.Target = targetProp.transform;
            }

            if (targetProp.TryGetComponent(out Rigidbody componentRigidbody)) //Fixes jitter
            {
                componentRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            }

            _physPropDestroy = targetProp.GetComponent<NetworkPhysicsPropDestroy>();
            if (_physPropDestroy != null) // Physics prop settings
            {
                _physPropDestroy.OnDestroyed += OnPhysicsPropDestroyed;
                _physPropDestroy.invincible = true;
            }

            if (targetProp.TryGetComponent(out NetworkPuppetProp puppetComponent))
            {
                puppetComponent.CanUseAction += (identity, prop) => false; // Makes sure it can't be used as a puppet
            }
        }

        private void FixedUpdate()
        {
            if (isServer && _isSpawned && _currentProp == null)
            {
                OnPropDestroyed(); // For non-physics props that can't send a callback
            }
        }

        /// <summary>
        /// Callback for physics prop destruction.
        /// </summary>
        /// <param name="prop"></param>
        public void OnPhysicsPropDestroyed(NetworkPhysicsPropDestroy prop)
        {
            OnPropDestroyed();
        }

        /// <summary>
        /// Generic prop destruction handler.
        /// </summary>
        private void OnPropDestroyed()
        {
            if (_ownerSpell != null && _ownerSpell.IsCasting) // If this component still exists while using Mimic Spell
            {
                _ownerSpell.StopSpell();
            }

            if (_physPropDestroy != null)
            {
                _physPropDestroy.OnDestroyed -= OnPhysicsPropDestroyed;
            }
            _currentProp = null;
            _physPropDestroy = null;
            _isSpawned = false;
        }

        public void OnSpellEnded()
        {
            _isSpawned = false;

            if (_currentProp != null)
            {
                DestroyProp();
            }

            if (_physPropDestroy != null) // Physics prop settings
            {
                _physPropDestroy.OnDestroyed -= OnPhysicsPropDestroyed;
                _physPropDestroy.invincible = false;
            }
        }

        /// <summary>
        /// Destroy this prop using the appropriate method
        /// </summary>
        private void DestroyProp()
        {
            if (_currentProp != null)
            {
                // Check if we should only destroy ValuableObjects
                if (!_currentProp.TryGetComponent(out ValuableObject valuableObject) && onlyDestroyValuableObject)
                {
                    // This is not a ValuableObject and onlyDestroyValuableObject is true, so don't destroy it
                    // Just clean up references and make it destructible again without destroying the object
                    if (_physPropDestroy != null)
                    {
                        _physPropDestroy.OnDestroyed -= OnPhysicsPropDestroyed;
                        _physPropDestroy.invincible = false;
                    }
                    _currentProp = null;
                    _physPropDestroy = null;
                    _isSpawned = false;
                    return;
                }

                // Prop is valid to be destroyed 
                if (_physPropDestroy != null)
                {
                    _physPropDestroy.OnDestroyed -= OnPhysicsPropDestroyed;
                    _physPropDestroy.SvDoDestroy(Vector3.zero, true, null);
                }
                else
                {
                    NetworkServer.Destroy(_currentProp.gameObject);
                }

                _currentProp = null;
                _physPropDestroy = null;
                _isSpawned = false;
            }
        }

        private void OnDestroy()
        {
            if (_currentProp != null)
            {
                DestroyProp();
            }
        }

        #region Sync
        /// <summary>
        /// SyncVar hook - called on clients when _currentPropNetId changes
        /// </summary>
        private void OnCurrentPropNetIdChanged(uint oldNetId, uint newNetId)
        {
            if (isServer)
            {
                return;
            }

            // Clients don't have server references, so we need to find and set up the prop locally
            if (newNetId != 0 && NetworkClient.spawned.TryGetValue(newNetId, out NetworkIdentity propObject) && propObject != null)
            {
                if (followTransform != null) // Initialize Follow
                {
                    followTransform.Target = propObject.transform;
                }

                if (_spawnedNewInstance && propObject.TryGetComponent(out NetworkPuppetProp puppetComponent))
                {
                    puppetComponent.purchasePrice = 0;
                }
            }
            else
            {
                if (followTransform != null)
                {
                    followTransform.Target = null;
                }
            }
        }
        #endregion
    }
}
