/*
 * Asset that creates StatusFishify for a pawn; the status stores the pawn and adds no behaviour
 * beyond the base Status.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "StatusFishify", menuName = "ZALVIFEN/Status/StatusFishify")]
    public class FishifySO : StatusSO
    {
        public override Status NewInstance(Pawn pawn)
        {
            return new StatusFishify(this, pawn);
        }
    }

    public class StatusFishify : Status
    {
        public StatusFishify(FishifySO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;
        }
    }
}
