#region

using UnityEngine;

#endregion

namespace ZALVIFEN
{
    /// <summary>
    ///     Base class for potion prop effects. Each potion effect variant lives on its own GameObject.
    /// </summary>
    public abstract class PotionEffect : MonoBehaviour
    {
        /// <summary>
        /// The shown implementations use pawn without a null check, so callers must pass one.
        /// </summary>
        public abstract void ApplyEffect(Pawn pawn);
    }
}
