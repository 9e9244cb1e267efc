using UnityEngine;

namespace ZALVIFEN
{
    // How pawns treat a physics body: whether they can stand and ride on it as a platform (turning the view
    // with it), and whether bumping into it can hurt them.
    public class RigidbodyConfig : MonoBehaviour
    {
        /// <summary>
        /// Defaults make pawns ride this body and let its collisions deal impact damage; each body
        /// can override either flag.
        /// </summary>
        [Header("Platform")]
        [Tooltip("Pawns standing on this body ride along with it (and turn their camera with it)")]
        [SerializeField] public bool isPlatformRideable = true;

        [Header("Damage")]
        [Tooltip("Collisions with this body never deal impact damage to pawns (platforms, cages)")]
        [SerializeField] public bool preventEntityDamage = false;
    }
}
