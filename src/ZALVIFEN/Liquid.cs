/*
 * Pushes a fill level from 0 to 1 to the liquid shader through a MaterialPropertyBlock, so the
 * renderer's shared material is not copied per object.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // The liquid surface inside a fillable container; its fill level drives the liquid shader.
    public class Liquid : MonoBehaviour
    {
        private static readonly int FillProperty = Shader.PropertyToID("_Fill");

        [SerializeField] private Renderer liquidRenderer;

        private MaterialPropertyBlock _propertyBlock;

        public void SetFillAmount(float fillAmount)
        {
            // With no renderer assigned, this uses one on the same object; if there is none, the
            // call does nothing.
            if (liquidRenderer == null)
            {
                liquidRenderer = GetComponent<Renderer>();
                if (liquidRenderer == null)
                {
                    return;
                }
            }

            _propertyBlock ??= new MaterialPropertyBlock();
            // Reading the renderer's current block first keeps any other per-renderer values
            // already on it, so only _Fill is overwritten.
            liquidRenderer.GetPropertyBlock(_propertyBlock);
            // Out-of-range input is clamped, so 1.4 becomes 1 and -0.2 becomes 0.
            _propertyBlock.SetFloat(FillProperty, Mathf.Clamp01(fillAmount));
            liquidRenderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
