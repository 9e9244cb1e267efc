/*
 * Asset holding an explosion hitbox prefab and a damage value, which creates a StatusExplode for a
 * pawn.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "StatusExplode", menuName = "ZALVIFEN/Status/StatusExplode")]
    public class StatusExplodeSO : StatusSO
    {
        [Header("Config")]
        public GameObject hitboxPrefab;
        public int damage;

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusExplode(this, pawn);
        }
    }
}
