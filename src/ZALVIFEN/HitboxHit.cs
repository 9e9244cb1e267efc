using UnityEngine;

namespace ZALVIFEN
{
    // A one-blow hitbox (a swing, a bite, a dart): each target is hit once, and it can end itself
    // after hitting its first targets.
    public class HitboxHit : HitboxBase
    {
        [Header("Hit Count")]
        [Tooltip("How many targets it hits before it removes itself. 0 hits everything it touches.")]
        [SerializeField, Min(0)]
        public int maxHits = 0;

        private int _hits;

        public int Hits => _hits;

        protected override void OnTargetHit(GameObject target)
        {
            _hits++;

            if (maxHits > 0 && _hits >= maxHits)
                DestroyHitbox();
        }
    }
}
