/*
 * Gameplay code adds and removes renderers in a set. Each time the renderer asks for passes,
 * destroyed entries are purged, and the enabled, active ones are copied into the pass's list. The
 * pass is then enqueued at the configured event. No pass is enqueued while the set is empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace ZALVIFEN
{
    // Renderer feature that draws a chosen set of renderers into a global texture (the astral eye shows them through walls).
    public class RenderObjectsToTextureFeature : ScriptableRendererFeature
    {
        [Serializable]
        public class Settings
        {
            public RenderPassEvent renderPassEvent = RenderPassEvent.AfterRenderingOpaques;
            public Material overrideMaterial;
            public string globalTextureName = "_AstralEyeTexture";
        }

        // Holds the renderers to draw this frame.
        public class RenderObjectsPass : ScriptableRenderPass
        {
            public readonly List<Renderer> Renderers = new List<Renderer>();
        }

        [SerializeField] private Settings settings = new Settings();

        /// <summary>
        /// A HashSet, so adding the same renderer twice keeps a single entry.
        /// </summary>
        private readonly HashSet<Renderer> _renderers = new HashSet<Renderer>();
        private RenderObjectsPass _pass;

        public void AddRenderer(Renderer renderer)
        {
            if (renderer != null)
            {
                _renderers.Add(renderer);
            }
        }

        public void RemoveRenderer(Renderer renderer)
        {
            // Removing a renderer that is not in the set does nothing.
            _renderers.Remove(renderer);
        }

        public override void Create()
        {
            // The pass event is copied when the pass is created, so a later change to settings
            // takes effect only when Create runs again.
            _pass = new RenderObjectsPass { renderPassEvent = settings.renderPassEvent };
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            // Destroyed Unity objects compare equal to null, so this drops renderers that were
            // destroyed without being removed.
            _renderers.RemoveWhere(r => r == null);
            if (_renderers.Count == 0)
            {
                return;
            }

            // Creates the pass here if Create has not run yet.
            if (_pass == null)
            {
                Create();
            }

            // The list is rebuilt on every call. A renderer disabled or deactivated since the last
            // frame is left out, but it stays registered and comes back once it is enabled again.
            _pass.Renderers.Clear();
            foreach (Renderer target in _renderers)
            {
                if (target.enabled && target.gameObject.activeInHierarchy)
                {
                    _pass.Renderers.Add(target);
                }
            }

            renderer.EnqueuePass(_pass);
        }
    }
}
