using System.Linq;
using Host;
using UnityEngine;
using ZALVIFEN;

// The world's pieces met as the player meets them: the pawn goes to a yard of its own north of the hub (looking
// north, +z) where a test puts its traps and props, or up to a hub piece, and picks props up with Interact.
internal static class WorldPlay
{
    public static readonly Vector3 Ground = new Vector3(0f, 0f, 40f);

    public static Vector3 At(float x, float y, float z) => Ground + new Vector3(x, y, z);

    public static GameWorld Start()
    {
        GameWorld world = GameWorld.StartInHub();
        var yard = new GameObject("Yard") { layer = GameScene.GroundLayer, tag = "Stone" };
        // The slab is 20 by 1 by 20 with its centre 0.5 below Ground, so its top lies level with
        // Ground and it spans x from -10 to 10 and z from -6 to 14 around it.
        yard.transform.position = Ground + new Vector3(0f, -0.5f, 4f);
        yard.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
        world.GoTo(Ground);
        return world;
    }

    // The hub's piece of that kind that stands there.
    public static T HubPiece<T>(Vector3 position) where T : Component
    {
        // Returns null when nothing of that kind lies within 0.5 of the spot, and the first match
        // when several do.
        return System.Array.Find(Object.FindObjectsByType<T>(FindObjectsSortMode.None), p => Vector3.Distance(p.transform.position, position) < 0.5f);
    }

    // The one piece of that kind the hub places.
    public static T Placed<T>(System.Func<T, bool> which = null) where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(which ?? (_ => true));

    // The fire corner's flame pot, which the grab spell drags about.
    public static Rigidbody FirePot => GameObject.Find("FirePot").GetComponent<Rigidbody>();

    // A prop held out before the pawn's eyes (as it would lie on a shelf), picked up with Interact.
    public static T PickUp<T>(GameWorld world, GameObject prefab) where T : NetworkPuppetProp
    {
        var prop = World.Place<T>(prefab, world.Pawn.transform.position + new Vector3(0f, 1.3f, 0.9f));
        // With gravity off the prop stays at eye height, 1.3 up and 0.9 ahead, until Interact
        // grabs it.
        prop.Rigidbody.useGravity = false;
        world.Frames(3);
        world.Do("press Interact");
        world.RunUntil(() => prop.CurrentState.state == PropState.BeingHeld, 20);
        return prop;
    }
}
