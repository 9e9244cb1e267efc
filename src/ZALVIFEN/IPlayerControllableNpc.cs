namespace ZALVIFEN
{
    // An npc state machine that a player can take over (mind control): a pawn drives it until released.
    public interface IPlayerControllableNpc
    {
        /// <summary>
        /// True while a pawn drives the npc.
        /// </summary>
        bool IsPlayerControlled { get; }

        // The controlling pawn, or null to hand the npc back to its own behaviour.
        void SetPlayerControlled(Pawn controllingPawn);
    }
}
