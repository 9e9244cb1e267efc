namespace ZALVIFEN
{
    // What an input is for in the game; each has its action in the input manager's mappings.
    public enum InputTarget
    {
        /// <summary>
        /// Unity stores enum fields as integers, so inserting entries above existing ones remaps
        /// saved InputMapping targets.
        /// </summary>
        Move,
        Look,
        Scroll,
        Jump,
        Crouch,
        Sprint,
        Ragdoll,
        Fire,
        Interact,
        Drop,
        Use,
        View,
        Emote,
        TaskList,
        SwitchHands,
        Slot1,
        Slot2,
        Slot3,
        PushToTalk,
        Settings,
        Previous,
        Next,
        Submit,
        Cancel,
        UIClear,
        Kick
    }
}
