using System.Collections;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;

namespace Host
{
    // The hub's "get off" minigame: its start totem, the arena the players are sent to, the crates that fall on it
    // and the drop under it that sends a player back.
    public static class MiniGame
    {
        public static readonly Vector3 Totem = new Vector3(-8f, 0f, -8f);
        public static readonly Vector3 Arena = new Vector3(60f, 50f, 0f);

        public static void Create()
        {
            GameObject circle = Build.Object("GetOffMiniGame", null, Totem);
            circle.layer = Economy.PropLayer;
            Build.Add<NetworkIdentity>(circle);
            BoxCollider totem = Build.Add<BoxCollider>(circle);
            totem.center = new Vector3(0f, 0.8f, 0f);
            totem.size = new Vector3(0.6f, 1.6f, 0.6f);
            Component game = Build.Script(circle, "GetOffMiniGame");

            GameObject arena = Build.Object("GetOffArena", null, Arena);
            Floor(arena, new Vector3(12f, 1f, 12f));
            Build.Set(game, "teleportTarget", Build.Object("ArenaCenter", arena, Vector3.up).transform);
            Build.Set(game, "spawnTransform", Build.Object("CrateDrop", arena, new Vector3(0f, 6f, 0f)).transform);

            GameObject drop = Build.Object("Drop", arena, new Vector3(0f, -10f, 0f));
            Build.Add<NetworkIdentity>(drop);
            BoxCollider dropZone = Build.Add<BoxCollider>(drop);
            dropZone.size = new Vector3(60f, 2f, 60f);
            dropZone.isTrigger = true;
            Component eliminate = Build.Script(drop, "TeleportOnTrigger");
            Build.Set(eliminate, "teleportTarget", Build.Object("BackToHub", circle, new Vector3(2f, 0f, 0f)).transform);
            Build.SetList(game, "eliminationTriggers", eliminate);

            GameObject crate = Economy.Prop("Crate", 0, 0);
            Build.SetList(game, "initialSpawnObjects", crate);
            Build.Append(game, "spawnWaves", ("interval", 2f));
            Build.Append(Wave(game), "spawnOptions", ("objectsToSpawn", new[] { crate, crate }));
            foreach (string vfx in new[] { "circleActivatingLoopVfx", "finishedVfx", "circleReadyLoopVfx" })
            {
                Build.Set(game, vfx, Build.Add<ParticleSystem>(Build.Object(vfx, circle)));
            }
            Build.Set(game, "circleActivatingLoopObj", Build.Object("ActivatingLoop", circle));
            Build.Set(game, "circleReadyLoopObj", Build.Object("ReadyLoop", circle));
        }

        private static object Wave(Component game)
        {
            FieldInfo field = game.GetType().GetField("spawnWaves", BindingFlags.Instance | BindingFlags.NonPublic);
            return ((IEnumerable)field.GetValue(game)).Cast<object>().Last();
        }

        private static void Floor(GameObject parent, Vector3 size)
        {
            GameObject floor = Build.Object("Floor", parent, new Vector3(0f, -0.5f, 0f));
            floor.layer = GameScene.GroundLayer;
            floor.tag = "Stone";
            Build.Add<BoxCollider>(floor).size = size;
        }
    }
}
