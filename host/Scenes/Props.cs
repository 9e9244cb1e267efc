using Mirror;
using RootMotion.Dynamics;
using UnityEngine;

namespace Host
{
    // Props the pawn picks up, holds, uses, drops and throws: a networked box body on the prop layer with the
    // puppet's prop part and a prop script (NetworkPuppetProp unless named), and the one the hub holds.
    public static class Props
    {
        public static readonly Vector3 CratePosition = new Vector3(-18f, 0.2f, 0f);

        public static GameObject Prefab(string name, Vector3 size, string script = "NetworkPuppetProp")
        {
            GameObject prefab = Build.Prefab(name);
            Body(prefab, size);
            Build.Add<PuppetMasterProp>(prefab).meshRoot = Build.Object("Mesh", prefab).transform;
            Component prop = Build.Script(prefab, script);
            Build.Set(prop, "interactStr", "ITEM_" + name.ToUpperInvariant());
            Build.Wire(prop, 1, prefab);
            return prefab;
        }

        // A loose physics body: network identity, rigidbody and a box collider on the prop layer.
        public static void Body(GameObject go, Vector3 size, float mass = 1f)
        {
            go.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(go);
            Build.Add<Rigidbody>(go).mass = mass;
            Build.Add<BoxCollider>(go).size = size;
        }

        public static void Hub(GameObject hub)
        {
            Object.Instantiate(Prefab("Crate", new Vector3(0.4f, 0.4f, 0.4f)), CratePosition, Quaternion.identity, hub.transform).name = "Crate";
        }
    }
}
