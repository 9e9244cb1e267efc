/*
 * Keeps a camera off until RefreshTarget gets an object, then aims the camera at that object, has
 * it draw into a square render texture, and hands that texture and a second one of the same size
 * to the sibling graphic's material. Both textures are made on the first non-null target and kept
 * until OnDestroy frees them; a null target only switches the camera off.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Renders a 3D object (the compass needle) into a diffuse and a normal texture that the lit UI graphic on this object samples.
    [RequireComponent(typeof(UberLitUIGraphic))]
    public class RenderObjectToDiffuseNormal : MonoBehaviour
    {
        private static readonly int DiffuseTexId = Shader.PropertyToID("_MainTex");
        private static readonly int NormalTexId = Shader.PropertyToID("_NormalTex");

        [SerializeField] private Camera renderCamera;
        [SerializeField] private int resolution = 256;

        private UberLitUIGraphic _graphic;
        private RenderTexture _diffuse;
        private RenderTexture _normal;

        private void Awake()
        {
            _graphic = GetComponent<UberLitUIGraphic>();
            if (renderCamera != null)
            {
                // Off from the start, so the camera draws nothing until RefreshTarget is given a
                // target.
                renderCamera.enabled = false;
            }
        }

        // Points the render at a new object (null stops rendering).
        public void RefreshTarget(GameObject targetRoot)
        {
            if (targetRoot == null)
            {
                if (renderCamera != null)
                {
                    renderCamera.enabled = false;
                }
                return;
            }

            // Clamped so that a zero or negative resolution still gives a valid texture; for
            // example, a resolution of 0 makes a 1x1 texture.
            int size = Mathf.Max(1, resolution);
            // The textures are made once and reused on later calls, so a resolution changed after
            // the first target is ignored.
            if (_diffuse == null)
            {
                // The third argument asks for a 16-bit depth buffer.
                _diffuse = new RenderTexture(size, size, 16);
                _normal = new RenderTexture(size, size, 16);
            }

            if (renderCamera != null)
            {
                renderCamera.targetTexture = _diffuse;
                renderCamera.transform.LookAt(targetRoot.transform);
                renderCamera.enabled = true;
            }

            if (_graphic != null && _graphic.material != null)
            {
                _graphic.material.SetTexture(DiffuseTexId, _diffuse);
                _graphic.material.SetTexture(NormalTexId, _normal);
            }
        }

        /// <summary>
        /// Render textures are not released along with this component, so both are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (_diffuse != null)
            {
                Destroy(_diffuse);
            }
            if (_normal != null)
            {
                Destroy(_normal);
            }
        }
    }
}
