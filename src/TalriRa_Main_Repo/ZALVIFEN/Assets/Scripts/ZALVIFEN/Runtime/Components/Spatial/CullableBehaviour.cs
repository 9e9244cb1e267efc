using UnityEngine;

namespace ZALVIFEN.Utilities
{
    public abstract class CullableBehaviour : MonoBehaviour, ICullable { }
}
