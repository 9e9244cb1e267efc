using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Taking an item as the player does: standing before its stand in the hub, looking at it, Interact.
public static class ItemSteps
{
    // A key pressed for one frame, and a frame for what it does.
    public static void Press(this GameWorld world, string action)
    {
        world.Do("press " + action);
        world.Frames(2);
    }

    public static void GoToStand(this GameWorld world, int stand)
    {
        // The pawn stands 1 before the stand's position.
        world.GoBefore(Items.StandPosition(stand), 1f);
    }

    public static NetworkPuppetProp Take(this GameWorld world, string item)
    {
        world.GoToStand(Items.Prefabs.IndexOf(Items.Get(item)));
        world.Do("press Interact");
        world.Frames(2);
        NetworkPuppetProp held = world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp;
        // Needs an empty main hand. With the right hand already full, the item goes to the other
        // hand and this check fails.
        Assert.Equal(item + "(Clone)", held?.name);
        return held;
    }
}
