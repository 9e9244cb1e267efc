/*
 * Collects the room's child mesh renderers once in Awake and records each one's original shadow
 * casting mode, then switches those modes by distance band in ApplyState. Renderers that carry a
 * NetworkIdentity or TextMeshPro are left out, so networked objects and text are never touched.
 * GetRadius derives the culling radius from the room bounds, and registration with CullingManager
 * only happens when both the manager and RoomData exist.
 */
using DungeonGeneration;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZALVIFEN.Utilities
{
    /// <summary>
    /// Component that marks a room (tile or block room) as cullable based on distance.
    /// Culls all child mesh renderers in the room when out of cullable range.
    /// Uses bands to gradually reduce detail as distance increases.
    /// Should be attached to a GameObject with RoomData component.
    /// </summary>
    [RequireComponent(typeof(RoomData))]
    [DisallowMultipleComponent]
    public class RoomCullable : CullableBehaviour
    {
        private RoomData _roomData;
        private List<Renderer> _childRenderersToCull;
        private Dictionary<Renderer, ShadowCastingMode> _originalShadowCastingModes;

        /// <summary>
        /// Yields null when RoomData is missing, so the culling center comes from RoomData rather
        /// than this object's own transform.
        /// </summary>
        public override Transform Transform => _roomData ? _roomData.CullingTransform : null;

        private void Awake()
        {
            _roomData = GetComponent<RoomData>();

            _childRenderersToCull = new List<Renderer>();
            _originalShadowCastingModes = new Dictionary<Renderer, ShadowCastingMode>();
            if (_roomData != null)
            {
                // Passing false skips inactive children, so renderers inactive at Awake are never
                // collected or culled.
                MeshRenderer[] allRenderers = _roomData.GetComponentsInChildren<MeshRenderer>(false);
                foreach (MeshRenderer childRenderer in allRenderers)
                {
                    NetworkIdentity networkIdentity = childRenderer.GetComponent<NetworkIdentity>();
                    TextMeshPro textMeshPro = childRenderer.GetComponent<TextMeshPro>();
                    if (networkIdentity == null && textMeshPro == null)
                    {
                        _childRenderersToCull.Add(childRenderer);
                        // This stored mode is what band 0 restores; a renderer missing from the
                        // dictionary is skipped in ApplyState.
                        _originalShadowCastingModes[childRenderer] = childRenderer.shadowCastingMode;
                    }
                }
            }
        }

        public override float GetRadius()
        {
            if (_roomData == null)
            {
                return 0f;
            }

            // Zero-size bounds are recomputed only when voxels exist; a room with no voxels keeps
            // zero extents and gets radius 0.
            if (_roomData.bounds.size == Vector3.zero && _roomData.LocalVoxels.Count > 0)
            {
                _roomData.RecalculateBounds();
            }

            if (CullingManager.Instance != null)
            {
                // Example: extents (3, 2, 6) have magnitude 7, so a multiplier of 1.2 gives a
                // radius of 8.4.
                return _roomData.bounds.extents.magnitude * CullingManager.Instance.GetRoomRadiusMultiplier();
            }
            return _roomData.bounds.extents.magnitude * 1.2f;
        }

        protected override void ApplyState(int bandIndex, int totalBands)
        {
            if (_childRenderersToCull == null || _originalShadowCastingModes == null) return;

            for (int i = 0; i < _childRenderersToCull.Count; i++)
            {
                if (_childRenderersToCull[i] != null && _originalShadowCastingModes.TryGetValue(_childRenderersToCull[i], out ShadowCastingMode originalMode))
                {
                    // Past the last band the mesh is no longer drawn but still casts shadows;
                    // bands between the first and last draw it with shadows off.
                    if (bandIndex >= totalBands)
                    {
                        _childRenderersToCull[i].shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    }
                    else if (bandIndex == 0)
                    {
                        _childRenderersToCull[i].shadowCastingMode = originalMode;
                    }
                    else
                    {
                        _childRenderersToCull[i].shadowCastingMode = ShadowCastingMode.Off;
                    }
                }
            }
        }

        protected override void RegisterWithCullingManager()
        {
            if (CullingManager.Instance != null && _roomData != null)
            {
                CullingManager.Instance.RegisterRoomCullable(this);
            }
        }

        protected override void UnregisterFromCullingManager()
        {
            if (CullingManager.Instance != null)
            {
                CullingManager.Instance.DeregisterRoomCullable(this);
            }
        }
    }
}
