/*
 * Reacts to proxy visibility changes by switching a MeshRenderer: either disabling it outright, or
 * keeping it enabled and toggling it to shadow-only casting so hidden geometry still casts
 * shadows.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ProxyCulling
{
    [ExecuteAlways]
    public class GeometryProxyCullable : ProxyCullable
    {
        public MeshRenderer geometryRenderer;

        /// <summary>
        /// When true, hiding keeps the renderer enabled and only hides its visible surface; when
        /// false, hiding disables the renderer entirely.
        /// </summary>
        public bool setToShadowsOnly = false;

        protected override void OnVisibilityChangedInternal(bool visible)
        {
            UpdateVisibilityState(visible);
        }


        private void UpdateVisibilityState(bool isVisible)
        {
            // With no renderer assigned, visibility changes are ignored silently.
            if (geometryRenderer != null)
            {
                // Choose the appropriate technique
                if (setToShadowsOnly)
                    SetShadowsOnlyMode(isVisible);
                else
                    SetSimpleDisableMode(isVisible);
            }
        }

        // Simple disable/enable
        private void SetSimpleDisableMode(bool isVisible)
        {
            geometryRenderer.enabled = isVisible;
        }
        
        // Shadows only when not visible

        private void SetShadowsOnlyMode(bool isVisible)
        {
            // Always keep the renderer enabled to maintain shadows
            geometryRenderer.enabled = true;
            // Showing always sets On, replacing any casting mode configured before.
            geometryRenderer.shadowCastingMode = isVisible
                ? ShadowCastingMode.On
                : ShadowCastingMode.ShadowsOnly;
        }


        public void SetCombinedGeometryTransform(Transform geometryTransform)
        {
            // If the transform has no MeshRenderer this stores null, and later visibility updates
            // then do nothing.
            geometryRenderer = geometryTransform.GetComponent<MeshRenderer>();
        }
    }
}
