/*
 * Builds the astral plane that a quota ends in and the hub's separate get-off minigame out of
 * plain objects, and wires them into the game's scripts through named fields with Build.Set,
 * SetList and Append. Create builds the plane under a networked manager: floor, spawns, wizard,
 * void and camera. It hides the holder and the camera, hands the manager to Dungeon.AddManagers
 * along with preAwake, and then calls MiniGame. MiniGame places a totem circle and a raised arena.
 * The arena has a trigger drop under it that teleports a player back beside the circle, and crates
 * to spawn on it.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;

namespace Host
{
    // The astral plane the players are taken to when a quota ends: its floor, spawn points and the void under it
    // that brings a fallen player back (shown only while the game is in the astral plane), the entropy wizard, the score orb and the astral camera. And the hub's "get off"
    // minigame: its start circle, the arena the players are sent to, the crates that fall on it and the drop under it
    // that sends a player back.
    public static class AstralPlane
    {
        public static readonly Vector3 Origin = new Vector3(0f, 100f, 200f);
        public static readonly Vector3 MiniGameCircle = new Vector3(-16f, 0f, -27f);
        public static readonly Vector3 Arena = new Vector3(60f, 50f, 0f);

        public static void Create(Component preAwake)
        {
            GameObject manager = Build.Object("AstralPlaneManager", null, Origin);
            Build.Add<NetworkIdentity>(manager);
            Component astral = Build.Script(manager, "AstralPlaneManager");

            GameObject holder = Build.Object("AstralPlane", manager);
            GameScene.Floor(holder, new Vector3(20f, 1f, 20f));
            GameObject spawns = Build.Object("QuotaRoomSpawns", holder);
            // Four spawns, at x = i * 2 - 3: -3, -1, 1 and 3, all at z = -4 in a row.
            for (int i = 0; i < 4; i++)
            {
                Build.Add<NetworkStartPosition>(Build.Object("QuotaSpawn" + i, spawns, new Vector3(i * 2f - 3f, 0f, -4f)));
            }
            GameObject wizard = Build.Object("EntropyWizard", holder, new Vector3(0f, 3f, 6f));
            Build.Add<Animator>(wizard);
            GameObject drop = Build.Object("Void", holder, new Vector3(0f, -20f, 0f));
            // The collider is 200 by 200, ten times the 20-wide floor, so a fall off any edge
            // still meets it.
            Build.Add<BoxCollider>(drop).size = new Vector3(200f, 2f, 200f);
            Build.Script(drop, "FallZone");
            holder.SetActive(false);

            GameObject camera = Build.Object("AstralCamera", manager, new Vector3(0f, 2f, -8f));
            Build.Add<Camera>(camera);
            camera.SetActive(false);

            // Each string names a field of the AstralPlaneManager script; they are set only after
            // every object they point to exists.
            Build.Set(astral, "astralPlaneHolderObj", holder);
            Build.Set(astral, "quotaRoomSpawnContainer", spawns.transform);
            Build.Set(astral, "entropyWizAnim", wizard.GetComponent<Animator>());
            Build.Set(astral, "masterLookTarget", Build.Object("LookTarget", wizard, new Vector3(0f, 1.5f, 0f)).transform);
            Build.Set(astral, "astralCameraObj", camera);
            Build.Set(astral, "scoreDisplayOrb", ScoreOrb(manager));
            // This comes after every Set above, so the manager is handed over with all of its
            // fields filled.
            Dungeon.AddManagers(preAwake, astral);

            MiniGame();
        }

        // Shows the total score against the quota when the wizard reveals it.
        private static Component ScoreOrb(GameObject manager)
        {
            Component display = World.OrbDisplay(Build.Object("ScoreOrb", manager, new Vector3(0f, 2f, 3f)), Vector3.zero);
            Build.Set(display, "displayScore", true);
            Build.Set(display, "displayDuration", 3f);
            return display;
        }

        private static void MiniGame()
        {
            GameObject circle = Build.Object("GetOffMiniGame", null, MiniGameCircle);
            circle.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(circle);
            BoxCollider totem = Build.Add<BoxCollider>(circle);
            totem.center = new Vector3(0f, 0.8f, 0f);
            // With its centre at 0.8 and a height of 1.6, the totem's box runs from the ground up
            // to 1.6.
            totem.size = new Vector3(0.6f, 1.6f, 0.6f);
            Component game = Build.Script(circle, "GetOffMiniGame");

            GameObject arena = Build.Object("GetOffArena", null, Arena);
            GameScene.Floor(arena, new Vector3(12f, 1f, 12f));
            Build.Set(game, "teleportTarget", Build.Object("ArenaCenter", arena, Vector3.up).transform);
            Build.Set(game, "spawnTransform", Build.Object("CrateDrop", arena, new Vector3(0f, 6f, 0f)).transform);

            GameObject drop = Build.Object("Drop", arena, new Vector3(0f, -10f, 0f));
            Build.Add<NetworkIdentity>(drop);
            BoxCollider dropZone = Build.Add<BoxCollider>(drop);
            // This trigger sits 10 below the arena and is 60 wide against the 12-wide floor, so a
            // player leaving the arena from any side enters it.
            dropZone.size = new Vector3(60f, 2f, 60f);
            dropZone.isTrigger = true;
            Component eliminate = Build.Script(drop, "TeleportOnTrigger");
            // BackToHub is a child of the circle, 2 along x, so an eliminated player lands beside
            // the start circle.
            Build.Set(eliminate, "teleportTarget", Build.Object("BackToHub", circle, new Vector3(2f, 0f, 0f)).transform);
            Build.SetList(game, "eliminationTriggers", eliminate);

            GameObject crate = Economy.Prop("Crate", 0, 0);
            // The same crate is both the first spawn and, twice over, the options of the single
            // wave with interval 2.
            Build.SetList(game, "initialSpawnObjects", crate);
            Build.Append(game, "spawnWaves", ("interval", 2f));
            // Wave must run after the Append above, since it fills whatever wave is last.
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
            // This reads the private spawnWaves list by reflection. It throws if the field is
            // absent or the list is empty.
            return ((IEnumerable)field.GetValue(game)).Cast<object>().Last();
        }
    }
}
