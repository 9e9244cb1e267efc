// Stand-in for the Quick Outline asset's Outline component: keeps its width; draws no outline.
using UnityEngine;

public class Outline : MonoBehaviour
{
    [SerializeField] private float outlineWidth = 2f;

    public float OutlineWidth
    {
        get => outlineWidth;
        set => outlineWidth = value;
    }
}
