/*
 * Plugs the ambient volume pass into a Universal Render Pipeline renderer. Create builds one
 * AmbientVolumeRenderPass from the inspector-edited Settings. Each time the renderer collects
 * passes, that pass is set up with the frame's rendering data and then enqueued.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AmbientLightVolumes
{
    // Renderer feature that computes the screen-space ambient light of the ambient light volumes each frame.
    public class AmbientVolumeRenderFeature : ScriptableRendererFeature
    {
        [Serializable]
        public class Settings
        {
            public RenderPassEvent renderPassEvent = RenderPassEvent.AfterRenderingPrePasses;
            public ComputeShader ambientVolumeCompute;
            public ComputeShader volumeCullingCompute;

            [Header("Output")]
            [Range(0.1f, 1f)] public float renderScale = 0.5f;
            public bool outputToCameraTarget;
            public float ambientVolumeMultiplier = 1f;
            public bool useSSAO = true;

            [Header("Default Ambient")]
            [ColorUsage(false, true)] public Color defaultSkyColor = new Color(0.2f, 0.2f, 0.25f);
            [ColorUsage(false, true)] public Color defaultEquatorColor = new Color(0.15f, 0.15f, 0.15f);
            [ColorUsage(false, true)] public Color defaultGroundColor = new Color(0.05f, 0.05f, 0.05f);

            [Header("Culling")]
            public float maxCullingDistance = 100f;
            public bool enableFrustumCulling = true;
            public bool enableDistanceCulling = true;
            public bool enableDetailCulling;
            public float detailCullingThreshold = 0.01f;

            [Header("Signed Distance Fields")]
            public bool enableSDFTextures;
            public Texture3D[] sdfTextures = new Texture3D[0];
        }

        [SerializeField] private Settings settings = new Settings();

        private AmbientVolumeRenderPass _pass;

        public override void Create()
        {
            _pass = new AmbientVolumeRenderPass(settings, null);
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            // Builds the pass on demand if Create has not run or left it null.
            if (_pass == null)
            {
                Create();
            }

            // Setup runs for every camera and frame, always before the pass is enqueued for that
            // renderer.
            _pass.Setup(ref renderingData);
            renderer.EnqueuePass(_pass);
        }
    }
}
