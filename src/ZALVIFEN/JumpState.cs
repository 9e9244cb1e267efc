namespace ZALVIFEN
{
    // Phases of the pawn's vertical motion, as the jump component tracks them.
    public enum JumpState
    {
        /// <summary>
        /// Grounded is zero, so an unassigned field of this type reads as Grounded.
        /// </summary>
        Grounded,
        JumpRising,
        JumpApex,
        JumpFalling,
        FreeFalling
    }
}
