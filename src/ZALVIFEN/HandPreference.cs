namespace ZALVIFEN
{
    // Which of the pawn's hands reaches for an interaction point.
    public enum HandPreference
    {
        LeftHand,
        RightHand,
        /// <summary>
        /// NoHand means the interaction uses neither hand.
        /// </summary>
        NoHand
    }
}
