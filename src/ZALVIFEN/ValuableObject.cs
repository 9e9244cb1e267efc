/*
 * Holds a score value for an object and, when asked, shows a value-dependent or default visual
 * effect. It also remembers which network object last interacted with it, for ten seconds. That
 * interactor id spreads to other valuables this one collides with or overlaps, so a chain of
 * pushed objects all carry the same id. When a NetworkPuppetProp is present, the component is
 * enabled only while the prop is Idle, which stops Update and makes ShowValue return otherwise.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// MonoBehaviours should not contain server-related implementations!!!
    /// DO NOT REMOVE "virtual" unless you are absolutely sure it won't break anything!!!
    /// </summary>
    [DisallowMultipleComponent]
    public class ValuableObject : MonoBehaviour
    {
        #region Public Members

        /// <summary>
        /// 0 means no interactor, and both propagation paths return early on it.
        /// </summary>
        public uint RecentInteractorNetId { get; private set; } = 0;
        public int Value => value;
        /// <summary>
        /// A configured 0 falls back to the manager's default; ShowCooldown below works the same
        /// way.
        /// </summary>
        public float ShowDuration => showDuration == 0 ? ValuableObjectManager.Instance.defaultShowDuration : showDuration;
        public float ShowCooldown => showCooldown == 0 ? ValuableObjectManager.Instance.defaultShowCooldown : showCooldown;
        /// <summary>
        /// The center is in local space, but the size comes from world-axis collider bounds; it is
        /// set once in Start.
        /// </summary>
        public Bounds Bounds { get; private set; }

        #endregion

        #region Private Members
        
        [Header("Config")]
        [Tooltip("The score value for this object")]
        [SerializeField, OverrideInstanceField] private int value;
        [Tooltip("Custom duration for the show visuals. If 0, use the default duration")]
        [SerializeField, Min(0f)] private float showDuration;
        [Tooltip("Custom cooldown for triggering visualization. If 0, use the default cooldown")]
        [SerializeField, Min(0f)] private float showCooldown;

        [Header("Visualization")]
        [Tooltip("Should display visuals for this valuable object?")]
        [SerializeField, OverrideInstanceField] private bool doVisualizeValue = true;
        [Tooltip("Should use different visuals based on value, or always use default visuals? For example, props use default visuals")]
        [SerializeField] private bool visualizeValueBased = true;

        private float recentInteractorTime = 0f;
        /// <summary>
        /// In seconds.
        /// </summary>
        private const int RECENT_INTERACTOR_DURATION = 10;
        private bool isValueShown = false;
        private float valueShowTimer = 0f;
        private GameObject vfxInstance;

        /// <summary>
        /// Overlap buffer shared by all instances; hits beyond 32 are dropped.
        /// </summary>
        private static Collider[] hitColliders = new Collider[32];

        #endregion

        /// <summary>
        /// Subscribing in Awake means prop state changes are seen from the start.
        /// </summary>
        private void Awake()
        {
            if (TryGetComponent<NetworkPuppetProp>(out var networkPuppetProp))
            {
                networkPuppetProp.OnCurrentStateChangedAction += OnNetworkPuppetPropStateChanged;
                
                // props always use default visuals instead of value-based visuals
                visualizeValueBased = false;
            }
        }

        private void Start()
        {
            Bounds = GetLocalColliderBounds();
        }

        protected virtual void OnStopClient()
        {
            RevertVisualize();
        }

        /// <summary>
        /// valueShowTimer only gates ShowValue; the visual itself lasts for the duration passed to
        /// SpawnVfx. The interactor check skips 0, the unset marker, and clears the id once
        /// Time.time passes the expiry.
        /// </summary>
        private void Update()
        {
            if (isValueShown)
            {
                valueShowTimer -= Time.deltaTime;
                if (valueShowTimer <= 0f)
                {
                    isValueShown = false;
                }
            }

            if (recentInteractorTime != 0f && Time.time > recentInteractorTime)
            {
                ClearRecentInteractor();
            }
        }
        
        public void SetValue(int value)
        {
            this.value = value;
        }

        /// <summary>
        /// Re-showing is blocked until ShowCooldown elapses after the last show, or until
        /// RevertVisualize resets the flag.
        /// </summary>
        public void ShowValue()
        {
            if (isValueShown)
                return;

            if (!doVisualizeValue)
                return;

            // disabled, no need to show its value
            if (!enabled)
                return;

            isValueShown = true;
            valueShowTimer = ShowCooldown;
            
            // apply visuals
            ApplyVisualize();
        }

        public void StopShowValue()
        {
            RevertVisualize();
        }

        private void ApplyVisualize()
        {
            GameObject prefab;

            if (visualizeValueBased)
            {
                // With value-based visuals, a value with no matching config shows nothing,
                // although isValueShown stays set.
                var valueConfig = ValuableObjectManager.Instance.GetValueConfig(Value);
                if (valueConfig == null)
                    return;

                prefab = valueConfig.vfxPrefab;
            }
            else
            {
                prefab = ValuableObjectManager.Instance.defaultVisualizeVfx;
            }

            // Spawned at the world position of the local bounds center and parented to this
            // object.
            vfxInstance = VfxManager.Instance.SpawnVfx(
                prefab,
                transform.TransformPoint(Bounds.center),
                transform.rotation,
                transform,
                ShowDuration
            );
        }

        private void RevertVisualize()
        {
            isValueShown = false;

            if (vfxInstance != null)
            {
                GameManager.DespawnPrefabInstance(vfxInstance);
                vfxInstance = null;
            }
        }

        /// <summary>
        /// Merges the world bounds of every child collider, then converts only the center to local
        /// space so it follows the object as it moves; the size stays as measured at Start. With no
        /// colliders, a unit box at the object's position is returned.
        /// </summary>
        private Bounds GetLocalColliderBounds()
        {
            var colliders = gameObject.GetComponentsInChildren<Collider>();

            if (colliders.Length == 0)
                return new Bounds(gameObject.transform.position, Vector3.one);

            Bounds combined = colliders[0].bounds;
            for (int i = 1; i < colliders.Length; i++)
            {
                combined.Encapsulate(colliders[i].bounds);
            }

            combined.center = transform.InverseTransformPoint(combined.center);

            return combined;
        }

        private void OnNetworkPuppetPropStateChanged(NetworkPuppetProp.PropStateData oldState, NetworkPuppetProp.PropStateData newState)
        {
            // Entering Idle removes any visual and enables the component; any other state disables
            // it.
            bool isTargetState = newState.state == PropState.Idle;
            
            // revert visualize when entering Idle state
            if (isTargetState)
                RevertVisualize();
            
            // toggle this component based on prop state, since we only interacts with "Idle" state props
            enabled = isTargetState;
        }

        /// <summary>
        /// Passes the id to a valuable hit by this one and refreshes the receiver's ten-second
        /// expiry; the receiver then spreads it on its own collisions.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            // do not progagate if no recent interactor
            if (RecentInteractorNetId == 0)
                return;
            
            // progagate to other valuable object colliders
            if (collision.collider.TryGetComponent<ValuableObject>(out var valuableObject))
            {
                if (valuableObject == this)
                    return;

                valuableObject.SetRecentInteractor(RecentInteractorNetId);
            }
        }

        public void PropagateRecentInteractor()
        {
            // early return if we don't have any recent interactors
            if (RecentInteractorNetId == 0)
                return;

            // Bounds.size is used as half extents, so a 1×1×1 bounds queries an axis-aligned box
            // 2.2 units per side around the world center, on this object's layer only. This
            // object's own colliders are also hit, which just refreshes its own expiry.
            Vector3 halfExtents = Bounds.size + Vector3.one * 0.1f;
            int hits = Physics.OverlapBoxNonAlloc(
                transform.TransformPoint(Bounds.center),
                halfExtents,
                hitColliders,
                Quaternion.identity,
                1 << gameObject.layer
            );

            // propagate
            for (int i = 0; i < hits; i++)
            {
                if (hitColliders[i].TryGetComponent<ValuableObject>(out var valuableObject))
                {
                    valuableObject.SetRecentInteractor(RecentInteractorNetId);
                }
            }
        }

        public void SetAndPropagateRecentInteractor(uint netId)
        {
            SetRecentInteractor(netId);
            PropagateRecentInteractor();
        }

        /// <summary>
        /// The expiry is Time.time plus 10 s; setting it again extends it.
        /// </summary>
        public void SetRecentInteractor(uint netId)
        {
            RecentInteractorNetId = netId;
            recentInteractorTime = Time.time + RECENT_INTERACTOR_DURATION;
        }

        public void ClearRecentInteractor()
        {
            RecentInteractorNetId = 0;
            recentInteractorTime = 0f;
        }
    }
}
