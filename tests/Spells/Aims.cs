using System.Linq;
using Mirror;
using UnityEngine;
using Host;
using ZALVIFEN;

// What the second half's spells are cast at: the pawn's look turned to a place, a prop that spells may break,
// and an ally (the AI pawn the summoning spells bring) standing in the hub.
internal static class Aims
{
    /// <summary>
    /// Forces the camera, then lets three frames run so the aim follows before anything is cast.
    /// </summary>
    public static void Look(GameWorld world, Vector3 direction)
    {
        CameraManager.Instance.ForceLookAtDirection(direction);
        world.Frames(3);
    }

    /// <summary>
    /// The direction runs from the eye (LookOrigin), not the feet, and is passed unnormalised.
    /// </summary>
    public static void LookAt(GameWorld world, Vector3 point) => Look(world, point - world.Pawn.LookOrigin);

    // A floor of the test's own, away from the hub's things, that the pawn (wand in hand) is taken to: the
    // place things are cast at.
    public static void ToArena(GameWorld world)
    {
        var floor = new GameObject("SpellArena");
        floor.layer = GameScene.GroundLayer;
        // The box is 1 m tall and centred half a metre down, so its top face lies at the arena's
        // height, y = 0.
        floor.transform.position = Arena + Vector3.down * 0.5f;
        floor.AddComponent<BoxCollider>().size = new Vector3(30f, 1f, 30f);
        world.Pawn.SvTeleport(Arena, false, false);
        // Twenty frames for the teleported pawn to settle on the new floor.
        world.Frames(20);
    }

    public static readonly Vector3 Arena = new Vector3(-100f, 0f, -100f);

    /// <summary>
    /// Both points lie along world +z, not along the pawn's look; this one starts at eye height,
    /// AheadOnFloor at the feet.
    /// </summary>
    public static Vector3 Ahead(GameWorld world, float distance) => world.Pawn.LookOrigin + Vector3.forward * distance;

    public static Vector3 AheadOnFloor(GameWorld world, float distance) => world.Pawn.transform.position + Vector3.forward * distance;

    /// <summary>
    /// Nearly straight down with a small forward lean: the aim for spells cast at the pawn's own
    /// feet.
    /// </summary>
    public static void LookDown(GameWorld world) => Look(world, new Vector3(0f, -1f, 0.05f));

    // A breakable prop (NetworkPhysicsPropDestroy): what lock, fishify, shrink, trade and anti-gravity take.
    public static Rigidbody Breakable(Vector3 position, float size = 1f)
    {
        Rigidbody body = Wands.Crate(position, size);
        body.gameObject.AddComponent<NetworkPhysicsPropDestroy>();
        return body;
    }

    // A valuable of that worth standing on the floor, with a renderer the astral eye can show.
    public static MeshRenderer Valuable(Vector3 position, int value)
    {
        var valuable = new GameObject("Valuable");
        valuable.layer = LayerMask.NameToLayer("Prop");
        // Raised by half of the 0.6 m box, so it rests on the floor.
        valuable.transform.position = position + Vector3.up * 0.3f;
        valuable.AddComponent<NetworkIdentity>();
        valuable.AddComponent<BoxCollider>().size = Vector3.one * 0.6f;
        valuable.AddComponent<ValuableObject>().SetValue(value);
        NetworkServer.Spawn(valuable);
        return valuable.AddComponent<MeshRenderer>();
    }

    public static Pawn Ally(Vector3 position)
    {
        // Throws if no registered spawn prefab is named "AIPawn".
        GameObject prefab = NetworkManager.singleton.spawnPrefabs.First(p => p.name == "AIPawn");
        GameObject ally = Object.Instantiate(prefab, position, Quaternion.identity);
        NetworkServer.Spawn(ally);
        return ally.GetComponent<Pawn>();
    }
}
