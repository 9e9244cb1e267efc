/*
 * Keeps a visibility flag for a GameObject and broadcasts changes to it. While enabled, the
 * component is registered with ProxyCullingCollection and removed again on disable. The collection
 * is marked dirty when the proxy mesh is replaced or when an Update poll finds that position,
 * rotation or world scale differs from a cached copy. A visibility transition fires the C# events,
 * then the inspector UnityEvents, then a virtual hook for subclasses.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace ProxyCulling
{
    /// <summary>
    /// Lightweight component that makes any GameObject cullable via proxy mesh.
    /// Automatically registers with ProxyCullingCollection.
    /// </summary>
    [ExecuteAlways]
    public class ProxyCullable : MonoBehaviour
    {
        /// <summary>
        /// Awake replaces this serialized value with the MeshFilter's shared mesh whenever one is
        /// present.
        /// </summary>
        [SerializeField]
        private Mesh m_ProxyMesh;

        [Header("Visibility Events")]
        [SerializeField]
        private UnityEvent m_OnBecameVisibleEvent;

        [SerializeField]
        private UnityEvent m_OnBecameInvisibleEvent;

        [SerializeField]
        private UnityEvent<bool> m_OnVisibilityChangedEvent;

        public event Action<ProxyCullable> OnBecameVisible;
        public event Action<ProxyCullable> OnBecameInvisible;
        public event Action<ProxyCullable, bool> OnVisibilityChanged;


        public Mesh ProxyMesh
        {
            get => m_ProxyMesh;
            set
            {
                m_ProxyMesh = value;
                // No equality check, so assigning the same mesh still forces a collection rebuild.
                ProxyCullingCollection.MarkDirty();
            }
        }

        public Transform Transform => transform;
        public bool IsVisible => m_IsVisible;

        /// <summary>
        /// Starts false, so an initial SetVisibility(false) fires nothing, while the first true
        /// fires the visible events.
        /// </summary>
        private bool m_IsVisible;
        private Vector3 m_LastPosition;
        private Quaternion m_LastRotation;
        private Vector3 m_LastScale;

        /// <summary>
        /// Seeding the cache here keeps the first Update from marking the collection dirty for an
        /// unchanged transform.
        /// </summary>
        void Awake()
        {
            // Initialize transform cache
            m_LastPosition = transform.position;
            m_LastRotation = transform.rotation;
            // World scale is used, so rescaling a parent also counts as a change.
            m_LastScale = transform.lossyScale;

            if (TryGetComponent(out MeshFilter meshFilter))
                m_ProxyMesh = meshFilter.sharedMesh;
        }

        /// <summary>
        /// Add ignores duplicates and nulls, so repeated enable cycles never register twice.
        /// </summary>
        void OnEnable()
        {
            // Register automatically
            ProxyCullingCollection.Add(this);
        }

        void Update()
        {
            // Check if transform changed (for update detection)
            if (HasTransformChanged())
            {
                // Update cache
                m_LastPosition = transform.position;
                m_LastRotation = transform.rotation;
                m_LastScale = transform.lossyScale;

                // Mark collection as dirty
                ProxyCullingCollection.MarkDirty();
            }
        }

        void OnDisable()
        {
            // Unregister automatically
            ProxyCullingCollection.Remove(this);
        }

        private bool HasTransformChanged()
        {
            // Unity's vector and quaternion operators compare with a small tolerance, so tiny
            // drift below it does not mark the collection dirty.
            return m_LastPosition != transform.position
                   || m_LastRotation != transform.rotation
                   || m_LastScale != transform.lossyScale;
        }

        internal void SetVisibility(bool visible)
        {
            // Repeated calls with the same value raise no events, so listeners only see real
            // transitions.
            if (m_IsVisible == visible) return;

            m_IsVisible = visible;

            // Code-based events
            if (visible)
            {
                // Typed listeners run before inspector listeners for the same state.
                OnBecameVisible?.Invoke(this);
                m_OnBecameVisibleEvent?.Invoke();
            }
            else
            {
                OnBecameInvisible?.Invoke(this);
                m_OnBecameInvisibleEvent?.Invoke();
            }

            // Unified event for both states
            OnVisibilityChanged?.Invoke(this, visible);
            m_OnVisibilityChangedEvent?.Invoke(visible);
            // Subclasses react last, after every external listener has run.
            OnVisibilityChangedInternal(visible);
        }

        protected virtual void OnVisibilityChangedInternal(bool visible)
        {
        }

    }
}
