/*
 * Summons a fairy and, while one exists, turns further casts into toggling its light instead of
 * spawning another.
 */
using Mirror;
using UnityEngine;
using ZALVIFEN.Npc.Fairy;

namespace ZALVIFEN
{
    public class FairySummonSpell : SpawnableObjectSpell<FairyStateMachine>
    {
        public override bool CanCast()
        {
            // An existing fairy lets the cast through whatever the base checks say, so the fairy
            // can be toggled.
            if (activeSpawnedObject != null) return true;
            return base.CanCast();
        }

        public override void OnSpellActivate() {
            if (activeSpawnedObject != null)
            {
                // Only the server toggles the light; clients return without spawning.
                if (isServer) activeSpawnedObject.ToggleLightState();
                return;
            }
            base.OnSpellActivate();
        }

        protected override void OnObjectInitialized(FairyStateMachine spawnable)
        {
            base.OnObjectInitialized(spawnable);
            // The server hands the fairy this spell and the caster's identity.
            if (isServer) spawnable.Initialize(this, NetworkcasterIdentity);
        }
    }
}
