using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // A UI graphic drawn with the lit UI shader (bars and the compass); its fill is a material property.
    public class UberLitUIGraphic : MaskableGraphic
    {
        private static readonly int FillAmountId = Shader.PropertyToID("_FillAmount");

        [SerializeField, Range(0f, 1f)] private float fillAmount = 1f;

        public float FillAmount => fillAmount;

        public void SetFillAmount(float amount)
        {
            // Kept in 0..1; asking for 1.4 stores 1.
            fillAmount = Mathf.Clamp01(amount);
            // With no material, only the field changes.
            if (material != null)
            {
                material.SetFloat(FillAmountId, fillAmount);
            }
        }
    }
}
