/*
 * Summons a healing fairy and, on the server, links it to this spell and its caster.
 */
using Mirror;
using UnityEngine;
using ZALVIFEN.Npc.HealFairy;

namespace ZALVIFEN
{
    public class HealFairySummonSpell : SpawnableObjectSpell<HealFairyStateMachine>
    {
        protected override void OnObjectInitialized(HealFairyStateMachine spawnable)
        {
            base.OnObjectInitialized(spawnable);

            if (isServer) {
                spawnable.Initialize(
                    this,
                    NetworkcasterIdentity
                );
                // After initialization the server empties activeSpawnedObjects, so the fairy is
                // not kept in that collection.
                activeSpawnedObjects.Clear();
            }
        }
    }
}
