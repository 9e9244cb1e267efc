namespace ZALVIFEN
{
    // Which of a player's hands reaches for a door's lock; NoHand when both are busy.
    public enum HandPreference
    {
        LeftHand,
        RightHand,
        NoHand
    }
}
