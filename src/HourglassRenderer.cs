using UnityEngine;
using Utilities;

public class HourglassRenderer : MonoBehaviour
{
    [SerializeField]
    private Renderer _renderer;
    [SerializeField]
    private ParticleSystem _pourFx;

    [SerializeField]
    private int topRendererIndex;
    [SerializeField]
    private int bottomRendererIndex;

    [SerializeField]
    private RangeFloat topFillRange;
    [SerializeField]
    private RangeFloat bottomFillRange;

    private int fillAmountId;

    private Material topMaterialInstance;
    private Material bottomMaterialInstance;

    void Awake()
    {
        // Create copies of the materials so that this instance holds independent material properties.
        topMaterialInstance = new Material(_renderer.materials[topRendererIndex]);
        bottomMaterialInstance = new Material(_renderer.materials[bottomRendererIndex]);

        // Assign the new material instances back to the renderer.
        Material[] materials = _renderer.materials;
        materials[topRendererIndex] = topMaterialInstance;
        materials[bottomRendererIndex] = bottomMaterialInstance;
        _renderer.materials = materials;

        // Get the shader property identifier for _FillAmount.
        fillAmountId = Shader.PropertyToID("_FillAmount");
    }

    /// <summary>
    /// Play or Stop is issued only when the state actually changes.
    /// </summary>
    public void SetPouringFx(bool isPouring)
    {
        if (isPouring)
        {
            if (!_pourFx.isPlaying)
            {
                _pourFx.Play();
            }
        }
        else
        {
            if (_pourFx.isPlaying)
            {
                _pourFx.Stop();
            }
        }
    }

    public void SetProgress(float progressNorm)
    {
        // Remap the normalized progress (0 to 1) to the fill amounts based on our configurable ranges.
        float topFill = Mathf.Lerp(topFillRange.min, topFillRange.max, progressNorm);
        // The bottom runs the opposite way. With both ranges at 0..1, progressNorm 0.25 gives top
        // 0.25 and bottom 0.75. Lerp clamps t, so values outside 0..1 pin to the range ends.
        float bottomFill = Mathf.Lerp(bottomFillRange.min, bottomFillRange.max, 1.0f - progressNorm);

        topMaterialInstance.SetFloat(fillAmountId, topFill);
        bottomMaterialInstance.SetFloat(fillAmountId, bottomFill);
    }
}
