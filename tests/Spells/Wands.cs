using System.Linq;
using Mirror;
using UnityEngine;
using ZALVIFEN;

// The spell tests' part of the world: the wand taken from the hub's rack as the player takes it (then back
// to the spawn point), and objects set before the pawn to cast at.
internal static class Wands
{
    public static NetworkPuppetWandProp Take(GameWorld world)
    {
        // From 1.2 below and 1.2 on the -z side of the rack, Interact reaches the wand.
        world.GoTo(Host.Spells.WandRack + new Vector3(0f, -1.2f, -1.2f));
        world.Do("press Interact");
        world.RunUntil(() => Held(world) != null, 50);
        // The player is brought back to the hub spawn so later steps start from a known place.
        world.GoTo(Host.GameScene.HubSpawn);
        return Held(world);
    }

    public static NetworkPuppetWandProp Held(GameWorld world)
    {
        // Null when the right hand is empty or holds a prop that is not a wand.
        return world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp as NetworkPuppetWandProp;
    }

    public static T Spell<T>(GameWorld world) where T : Spell
    {
        // Null when the held wand has no spell of that type.
        return Held(world).GetComponent<T>();
    }

    public static T[] All<T>() where T : Object
    {
        return Object.FindObjectsByType<T>(FindObjectsSortMode.None);
    }

    // A networked crate floating at a place (no gravity: nothing rests on a floor here), with tags.
    public static Rigidbody Crate(Vector3 position, float size = 1f)
    {
        var crate = new GameObject("Crate");
        crate.layer = LayerMask.NameToLayer("Prop");
        crate.transform.position = position;
        // The NetworkIdentity has to be there before NetworkServer.Spawn is called.
        crate.AddComponent<NetworkIdentity>();
        Rigidbody body = crate.AddComponent<Rigidbody>();
        body.useGravity = false;
        crate.AddComponent<BoxCollider>().size = Vector3.one * size;
        crate.AddComponent<TaggableObject>();
        NetworkServer.Spawn(crate);
        return body;
    }

    public static bool HasTag(Component target, string tag)
    {
        // Entries in Tags may be null, and those are skipped.
        return target.GetComponent<TaggableObject>().Tags.Any(t => t != null && t.name == tag);
    }
}
