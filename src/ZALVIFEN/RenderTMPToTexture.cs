/*
 * Creates the render texture on the first send and renders the disabled camera into it at once. It
 * then sets the texture on the target renderer's "_TextTexture" through a property block.
 * SetRenderer can come before or after the first send: the texture is applied whenever both a
 * renderer and a texture exist.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Renders a TextMeshPro label through its own camera into a texture put on a given renderer (the task paper).
    public class RenderTMPToTexture : MonoBehaviour
    {
        /// <summary>
        /// Property id looked up once; the texture goes into "_TextTexture" on the target's
        /// material.
        /// </summary>
        private static readonly int TextTexId = Shader.PropertyToID("_TextTexture");

        [SerializeField] private Camera renderCamera;
        [SerializeField] private int width = 512;
        [SerializeField] private int height = 512;

        private RenderTexture _texture;
        private Renderer _targetRenderer;
        private MaterialPropertyBlock _propertyBlock;

        private void Awake()
        {
            if (renderCamera != null)
            {
                // Disabled so the camera draws only when Render is called explicitly.
                renderCamera.enabled = false;
            }
        }

        public void SetRenderer(Renderer targetRenderer)
        {
            _targetRenderer = targetRenderer;
            // Before the first send _texture is null, so this applies nothing and the send applies
            // it later.
            ApplyToRenderer();
        }

        public void SendTmpToRenderTexture()
        {
            if (_texture == null)
            {
                // Depth 0 means no depth buffer is created; both sizes are clamped to at least 1
                // pixel, and the texture is never resized afterwards.
                _texture = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height), 0);
                _texture.name = name + "_TextTexture";
            }

            if (renderCamera != null)
            {
                renderCamera.targetTexture = _texture;
                // Render draws immediately, so the texture holds the label's current look when
                // this returns.
                renderCamera.Render();
            }

            ApplyToRenderer();
        }

        private void ApplyToRenderer()
        {
            if (_targetRenderer == null || _texture == null)
            {
                return;
            }

            _propertyBlock ??= new MaterialPropertyBlock();
            // Reading the existing block first keeps other per-renderer properties already set on
            // it.
            _targetRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetTexture(TextTexId, _texture);
            _targetRenderer.SetPropertyBlock(_propertyBlock);
        }

        private void OnDestroy()
        {
            if (_texture != null)
            {
                Destroy(_texture);
                _texture = null;
            }
        }
    }
}
