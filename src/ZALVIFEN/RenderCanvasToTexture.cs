/*
 * Creates one render texture the first time it is needed and sets it as the disabled camera's
 * target. It then hands the texture to the mesh renderer through a material property block.
 * Continuous mode is only a flag: UpdateContinuousRender checks it and repeats the request at most
 * once per frame. The texture is destroyed with the component.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Renders a world-space canvas through its own camera into a texture shown on a mesh (book pages, the task scroll):
    // once on request, or every update while continuous rendering is on.
    public class RenderCanvasToTexture : MonoBehaviour
    {
        /// <summary>
        /// Property id looked up once; "_BaseMap" is the slot the texture is put into on the
        /// target's material.
        /// </summary>
        private static readonly int MainTexId = Shader.PropertyToID("_BaseMap");

        [Header("References")]
        [SerializeField] private Camera renderCamera;
        [SerializeField] private Renderer targetRenderer;

        [Header("Texture")]
        [SerializeField] private int width = 512;
        [SerializeField] private int height = 512;

        private RenderTexture _texture;
        private MaterialPropertyBlock _propertyBlock;
        private bool _isRenderingContinuously;
        /// <summary>
        /// Starts at -1, which matches no Time.frameCount, so no frame counts as already rendered
        /// before the first request.
        /// </summary>
        private int _lastRenderFrame = -1;

        /// <summary>
        /// Reading this creates the texture if needed, so callers can take it before any render has
        /// been requested.
        /// </summary>
        public RenderTexture ResultingTexture => EnsureTexture();

        private void Awake()
        {
            // The camera is turned off so it does not draw on its own every frame; its target is
            // assigned only by RenderToRenderTexture.
            if (renderCamera != null)
            {
                renderCamera.enabled = false;
            }
        }

        public void RenderToRenderTexture()
        {
            RenderTexture texture = EnsureTexture();
            if (renderCamera != null)
            {
                renderCamera.targetTexture = texture;
            }

            // Recording the frame lets UpdateContinuousRender skip a second request in the same
            // frame, e.g. right after BeginContinuousRender.
            _lastRenderFrame = Time.frameCount;
            ApplyToRenderer(texture);
        }

        public void BeginContinuousRender()
        {
            _isRenderingContinuously = true;
            RenderToRenderTexture();
        }

        public void UpdateContinuousRender()
        {
            // Does nothing after EndContinuousRender, and at most once per Time.frameCount.
            if (_isRenderingContinuously && _lastRenderFrame != Time.frameCount)
            {
                RenderToRenderTexture();
            }
        }

        public void EndContinuousRender()
        {
            _isRenderingContinuously = false;
        }

        private RenderTexture EnsureTexture()
        {
            if (_texture == null)
            {
                // Both sizes are clamped to at least 1 pixel, so 0 or a negative value from the
                // inspector still gives a valid texture; 16 is the depth buffer bits. The texture
                // is made once, so changing width or height later does not resize it.
                _texture = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height), 16);
                _texture.name = name + "_CanvasTexture";
            }
            return _texture;
        }

        private void ApplyToRenderer(RenderTexture texture)
        {
            if (targetRenderer == null)
            {
                return;
            }

            _propertyBlock ??= new MaterialPropertyBlock();
            // Reading the renderer's current block first keeps any other per-renderer properties
            // already set on it.
            targetRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetTexture(MainTexId, texture);
            targetRenderer.SetPropertyBlock(_propertyBlock);
        }

        private void OnDestroy()
        {
            // Clears the camera's target only if it still points at this texture, so a target
            // assigned elsewhere is left alone and the camera does not keep a destroyed texture.
            if (renderCamera != null && renderCamera.targetTexture == _texture)
            {
                renderCamera.targetTexture = null;
            }

            if (_texture != null)
            {
                Destroy(_texture);
                _texture = null;
            }
        }
    }
}
