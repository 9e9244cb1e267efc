using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Utilities;

namespace Host
{
    // The second half of the NPC kinds (see Npcs.cs for how a kind is built), the ones that stand in a scene (the
    // shopkeeper behind the hub's shop counter) and the dungeon's rooms that hold NPCs of their own.
    public static partial class Npcs
    {
        private static readonly Dictionary<string, Func<GameObject>> _kindsB = new Dictionary<string, Func<GameObject>>
        {
            { "CatacombMerchant", () => NotInRooms(Economy.Merchant()) },
            { "Angel", Angel },
            { "Mimic", Mimic },
            { "Jester", Jester },
            { "UsEnemy", UsEnemy },
            { "Fetch", Fetch },
        };

        static Npcs()
        {
            foreach (KeyValuePair<string, Func<GameObject>> kind in _kindsB)
            {
                _kinds.Add(kind.Key, kind.Value);
            }
        }

        // Where the shopkeeper stands: behind the middle of the shop's counter, facing the customers.
        public static Vector3 ShopkeeperSpot => Economy.ShopOrigin + new Vector3(0f, 0f, 2.5f);

        // The hub's NPCs that belong to its scene.
        public static void Keepers()
        {
            GameObject shop = GameObject.Find("Shop");
            GameObject prefab = Shopkeeper(shop != null ? shop.GetComponent(Build.ScriptType("Shop")) : null);
            UnityEngine.Object.Instantiate(prefab, ShopkeeperSpot, Quaternion.Euler(0f, 180f, 0f)).name = "Shopkeeper";
        }

        // The dungeon's rooms with NPCs of their own, special rooms (one at most a dungeon) two rooms or more from the
        // entrance: the catacomb the merchant waits in, the ritual room with the scroll's goblins and the celestial
        // statue's gargoyle, and the crypt a squad of "us" enemies roams, with a niche that brings a mimic or a cursed couch.
        public static GameObject[] DungeonRooms()
        {
            GameObject crypt = SpecialRoom("Crypt", (Spawner("UsEnemySpawner", ("usEnemyPrefab", Prefab("UsEnemy")),
                ("randomPositionRange", new Vector3(1.5f, 0f, 1.5f))), new Vector3(0.5f, 0f, 1f), 180f));
            Component niche = Build.Script(Build.Object("RandomEntitySpawner", crypt, Rooms.Floor(new Vector3(1f, 0f, 0f))), "RandomEntitySpawner");
            Build.Append(niche, "entries", ("prefab", Prefab("Mimic").GetComponent<NetworkIdentity>()), ("weight", 1f));
            Build.Append(niche, "entries", ("prefab", Prefab("CursedCouch").GetComponent<NetworkIdentity>()), ("weight", 1f));
            return new[]
            {
                SpecialRoom("Catacomb", (Prefab("CatacombMerchant"), new Vector3(0.5f, 0f, 1.2f), 180f)),
                SpecialRoom("RitualRoom", (GoblinSpawner(), new Vector3(0.5f, 0f, 0.8f), 180f), (GargoyleSpawner(), new Vector3(1.2f, 0f, 1.2f), 225f)),
                crypt,
            };
        }

        private static GameObject SpecialRoom(string name, params (GameObject piece, Vector3 voxel, float yaw)[] pieces)
        {
            GameObject room = Rooms.Room(name, name, Rooms.Box(2, 2, 0), (Vector3Int.zero, Vector3Int.back));
            ScriptableObject rules = Build.Asset("RoomRules", name + "Rules");
            Build.Set(rules, "minDistanceFromSpawn", 2);
            Build.Set(room.GetComponent(Build.ScriptType("RoomData")), "roomRules", rules);
            foreach ((GameObject piece, Vector3 voxel, float yaw) in pieces)
            {
                Rooms.Spawnable(room, piece, voxel, yaw);
            }
            return room;
        }

        // The shopkeeper: idles behind the counter and turns to sell to a pawn that comes up to it; a purchase, a
        // sale or an empty stock gets its word and gesture; a blow, a thrown prop or a stream makes it duck.
        private static GameObject Shopkeeper(Component shop)
        {
            Component machine = Npc("Shopkeeper", "ShopkeeperStateMachine", out GameObject prefab);
            // It sees over its own counter: only walls hide a customer.
            Build.Set(Targeting(prefab), "obstacleLayer", (LayerMask)LayerMask.GetMask("Obstacles"));
            Set(machine, "_idleSettings._idleSettings.sellingDistanceSettings.targetDistanceRange", new RangeFloat(0f, 4f));
            Set(machine, "_idleSettings._idleSettings.sellingDistanceSettings.minAngleToTargetTrigger", 0f);
            Set(machine, "_idleSettings._reactSettings.animationSettings.animState", "Crouch");
            Set(machine, "_idleSettings._reactSettings.exitAnimationTrigger", "Uncrouch");
            Build.Set(machine, "colliderCrouchHeight", 1f);
            Build.Set(machine, "colliderCrouchCenter", new Vector3(0f, 0.5f, 0f));
            Build.Set(machine, "_shop", shop);
            Build.Set(machine, "purchaseDefaultVoiceSfx", FMODUnity.EventReference.Find("event:/Voice/Shopkeeper/Purchase"));
            return Finish(prefab);
        }

        // The angel: out of the world until its wait is over (sooner at a higher alert level), then it appears beside
        // a pawn near its post that it can see from there, watches it a moment with its charge glowing and smites all
        // around it, and fades away.
        private static GameObject Angel()
        {
            Component machine = Npc("Angel", "AngelStateMachine", out GameObject prefab);
            SpawnRules(prefab, 3, 2);
            Build.Set(machine, "obstacleLayer", (LayerMask)LayerMask.GetMask("Default", "Obstacles"));
            Build.Set(machine, "boundToStartingPosition", true);
            Build.Set(machine, "inactiveWaitDurationAlertLevelMult", new[] { 1f, 1.5f, 2f, 3f });
            Set(machine, "_hiddenSettings.waitDurationRange", new RangeFloat(8f, 8f));
            Set(machine, "_hiddenSettings.appearStartSettings.duration", 0.5f);
            Set(machine, "_hiddenSettings.appearStartSettings.playerNearRandomRadius", 3f);
            Set(machine, "_hiddenSettings.appearStartSettings.minDistFromPlayer", 2f);
            Set(machine, "_hiddenSettings.appearStartSettings.playerTriggerOverlayRadius", 10f);
            Set(machine, "_hiddenSettings.appearSettings.duration", 1f);
            Set(machine, "_hiddenSettings.appearSettings.animationSettings.animState", "Appear");
            Set(machine, "_hiddenSettings.disappearSettings.duration", 1f);
            Set(machine, "_hiddenSettings.disappearSettings.animationSettings.animState", "Disappear");
            Set(machine, "_appearSettings.watchSettings.duration", 2f);
            Set(machine, "_appearSettings.attackSettings.attackAnimName", "Smite");
            Set(machine, "_appearSettings.attackSettings.hitbox", Hitbox("AngelSmite", 4f));
            Build.Set(machine, "_rootRenderer", prefab.transform.Find("Model").gameObject);
            GameObject glow = Build.Object("AlertHitbox", prefab);
            glow.SetActive(false);
            Build.Set(machine, "alertHitbox", glow);
            return Finish(prefab);
        }

        // The mimic: sits as a prop (a chest a pawn can grab) until a pawn comes close, grabs or hits it; then it
        // reveals itself, chases, grabs the pawn, chews on it, spits it out and crawls off to wait somewhere else.
        private static GameObject Mimic()
        {
            Component machine = Npc("Mimic", "MimicStateMachine", out GameObject prefab);
            SpawnRules(prefab, 2, 1);
            Set(machine, "_waitingSettings._waitingSettings.revealDistanceSettings.targetDistanceRange", new RangeFloat(0f, 2.5f));
            Set(machine, "_waitingSettings._waitingSettings.revealDistanceSettings.minAngleToTargetTrigger", 0f);
            Set(machine, "_alertSettings._spottedSettings.duration", 1f);
            Set(machine, "_alertSettings._spottedSettings.animationSettings.animState", "Reveal");
            Set(machine, "_alertSettings.targetFollowSettings.minDistance", 0.8f);
            Set(machine, "_alertSettings.targetFollowSettings.minAngleFromTarget", 0f);
            Set(machine, "_alertSettings.stopChaseDurationRange", new RangeFloat(2f, 3f));
            Set(machine, "_alertSettings.distanceToTargetTransitionSettings.targetDistanceRange", new RangeFloat(0f, 1.5f));
            Set(machine, "_alertSettings.distanceToTargetTransitionSettings.minAngleToTargetTrigger", 0f);
            Set(machine, "_alertSettings._eatingSettings.duration", 3f);
            Set(machine, "_alertSettings._eatingSettings.damage", 10);
            Set(machine, "_alertSettings._retreatSettings.wanderingSettings.maxDurationRange", new RangeFloat(3f, 4f));
            Set(machine, "_alertSettings._retreatSettings.wanderingSettings.wanderRadius", 6f);
            Set(machine, "_waitingSettings.findPropSpotSettings.maxRange", 6f);
            Build.Set(machine, "_grabCastPoint", Build.Object("GrabCastPoint", prefab, new Vector3(0f, 0.8f, 0.8f)).transform);
            Build.Set(machine, "_grabFollowTransform", Build.Object("GrabFollow", prefab, new Vector3(0f, 0.5f, 0.6f)).transform);
            Build.Set(machine, "_tentacleLocalPosition", new Vector3(0f, 0.5f, 0f));
            // Its waiting drives its animator, so its cullable leaves that alone.
            Build.Set(prefab.GetComponent(Build.ScriptType("GenericCullable")), "cullAnimators", false);

            // The chest it passes for: a box a pawn can take hold of, standing on the floor from its holder, which the
            // mimic keeps at its feet.
            GameObject chest = Build.Object("PropHolder", prefab);
            chest.layer = World.PropLayer;
            BoxCollider box = Build.Add<BoxCollider>(chest);
            box.size = new Vector3(0.8f, 0.8f, 0.6f);
            box.center = new Vector3(0f, 0.4f, 0f);
            Build.Set(machine, "_propHolderTransform", chest.transform);
            Build.Set(machine, "_propInteractable", Build.Script(chest, "PhysicsPropInteractable"));
            return Finish(prefab);
        }

        // The jester: springs in and sprints about on patrol, then roams; it grows suspicious of noises and searches,
        // throws open every hiding spot it comes near (turning out whoever hides there), and chases and slashes a pawn
        // it spots.
        private static GameObject Jester()
        {
            Component machine = Npc("Jester", "JesterStateMachine", out GameObject prefab);
            SpawnRules(prefab, 3, 2);
            Set(machine, "_patrolSettings.spawnInSettings.spawnInDuration", 1f);
            Set(machine, "_patrolSettings.spawnInSettings.animationSettings.animState", "SpawnIn");
            Set(machine, "_patrolSettings.patrolDurationRange", new RangeFloat(3f, 4f));
            Set(machine, "_patrolSettings.wanderSettings.maxDurationRange", new RangeFloat(2f, 3f));
            Set(machine, "_patrolSettings.wanderSettings.minWanderRadius", 2f);
            Set(machine, "_patrolSettings.wanderSettings.wanderRadius", 5f);
            Set(machine, "_patrolSettings.wanderSettings.minAngleFromTarget", 0f);
            Set(machine, "_roamingSettings.idleDurationRange", new RangeFloat(2f, 3f));
            Set(machine, "_cautionSettings._noticedSettings.duration", 1f);
            Set(machine, "_cautionSettings.searchDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_cautionSettings._searchEndSettings.durationRange", new RangeFloat(1f, 2f));
            Set(machine, "_openHideableSettings.findHideableSpotSettings.hideableSpotLayer", (LayerMask)LayerMask.GetMask("Prop"));
            Set(machine, "_openHideableSettings.findHideableSpotSettings.detectionRate", 1f);
            Set(machine, "_openHideableSettings._noticedSettings.duration", 0.5f);
            Set(machine, "_openHideableSettings.moveToHideableMaxDurationRange", new RangeFloat(5f, 8f));
            Set(machine, "_openHideableSettings._openHideableSettings.duration", 2f);
            Set(machine, "_openHideableSettings._openHideableSettings.openDuration", 1f);
            Set(machine, "_openHideableSettings._openHideableSettings.openAnimState", "Open");
            Set(machine, "_alertSettings._spottedSettings.duration", 0.5f);
            Set(machine, "_alertSettings._spottedSettings.alertLevelIncrease", 0.1f);
            Set(machine, "_alertSettings._chaseSettings.chaseDurationRange", new RangeFloat(10f, 15f));
            Set(machine, "_alertSettings._chaseSettings.followTargetSettings.minDistance", 1f);
            Set(machine, "_alertSettings._chaseSettings.followTargetSettings.minAngleFromTarget", 0f);
            Set(machine, "_alertSettings._chaseSettings.targetAttackTriggerSettings.targetDistanceRange", new RangeFloat(0f, 1.8f));
            Set(machine, "_alertSettings._chaseSettings.targetAttackTriggerSettings.minAngleToTargetTrigger", 0f);
            Set(machine, "_alertSettings.stopChaseDurationRange", new RangeFloat(1f, 2f));
            Set(machine, "_alertSettings._attackSettings.hitbox", Hitbox("JesterSlash", 1f));
            Set(machine, "_maxTimeRetreatDurationRange", new RangeFloat(20f, 30f));
            Build.Set(machine, "_roamingEventPlay", Build.Script(prefab, "RandomEventPlaySync"));
            return Finish(prefab);
        }

        // The "us" enemy: a squad of player lookalikes that roams together; spotting a pawn, they all stop, call out a
        // phrase over and over and follow it; the pawn that says the phrase back sends the squad off (away for good
        // when enough players have), one that does not is cursed by their joint cast.
        private static GameObject UsEnemy()
        {
            Component machine = Npc("UsEnemy", "UsEnemyStateMachine", out GameObject prefab);
            NotInRooms(prefab);
            Set(machine, "_alertSettings._spottedSettings.duration", 1f);
            Set(machine, "_alertSettings.targetVoiceFollowSettings.minDistance", 2f);
            Set(machine, "_alertSettings.targetVoiceFollowSettings.minAngleFromTarget", 0f);
            Set(machine, "_alertSettings.voiceRepeatTime", 6f);
            Set(machine, "_alertSettings._castKillSettings.castDuration", 2f);
            Build.Append(FieldValue(machine, "_alertSettings"), "puzzleVoiceData", ("commandKey", "NPC_US_ENEMY_PUZZLE"));
            Set(machine, "_squadSettings.roamSettings.maxDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_squadSettings.roamSettings.wanderRadius", 4f);
            Set(machine, "_squadSettings.roamSettings.minAngleFromTarget", 0f);

            // The phrase they call, shown over their heads.
            GameObject call = Ui.Fader(Ui.Canvas("VoiceCall", prefab));
            call.transform.localPosition = new Vector3(0f, Height + 0.4f, 0f);
            Set(machine, "_alertSettings._castKillSettings.voiceCallText", Ui.Text("Text", call));
            Set(machine, "_alertSettings._castKillSettings.voiceCallTextFader", call.GetComponent(Build.ScriptType("UIFader")));
            return Finish(prefab);
        }

        // A kind the dungeon's NPC spawner does not place in its rooms (a level or its own spawner does): the catacomb
        // merchant (the economy's, Economy.Merchant) and the us enemies.
        private static GameObject NotInRooms(GameObject prefab)
        {
            Build.Set(prefab.GetComponent(Build.ScriptType("NpcBehaviour")), "maxSpawnedAmount", 0);
            return prefab;
        }

        private static object FieldValue(object target, string name) => Field(target.GetType(), name).GetValue(target);

        // The fetch: a player's pawn worn by an NPC (a player's look and name, a prop in hand), driven by the AI's
        // input as its NPC parts steer. It wanders; a pawn it spots it follows, now and then turning to show what it
        // is, then screams at it (a blast that hurts around it) and flees, as it does when hit three times; out of
        // sight it is gone.
        private static GameObject Fetch()
        {
            GameObject prefab = PawnPrefab.AiDriven("NpcFetch", out Component input);
            Build.Set(input, "_updateMovement", false);
            Component pawn = prefab.GetComponent(Build.ScriptType("Pawn"));

            Component agent = Build.Script(prefab, "NpcAIAgent");
            Build.Set(agent, "_autoUpdatePosition", false);
            Build.Set(agent, "_autoUpdateRotation", false);
            Component npc = Build.Script(prefab, "NpcBehaviour");
            Component targeting = Build.Script(prefab, "NpcTargeting");
            Build.Set(targeting, "playerLayer", (LayerMask)LayerMask.GetMask("Default", "Entity"));
            Build.Set(targeting, "obstacleLayer", (LayerMask)LayerMask.GetMask("Default", "Obstacles"));
            Component toggler = Build.Script(prefab, "NpcToggler");
            Component machine = Build.Script(prefab, "FetchStateMachine");
            Build.Set(npc, "stateMachine", machine);
            Build.Set(npc, "targeting", targeting);
            Build.Set(npc, "npcToggler", toggler);
            Build.Set(npc, "animator", prefab.GetComponentInChildren<Animator>(true));
            Build.Set(npc, "deathDuration", 0f);
            SpawnRules(prefab, 3, 2);

            Build.Set(machine, "_npcBehaviour", npc);
            Build.Set(machine, "_pawnInputProvider", input);
            Build.Set(machine, "_pawn", pawn);
            Build.Set(machine, "_followEventPlay", Build.Script(prefab, "RandomEventPlaySync"));
            Build.Set(machine, "_randomHeldProps", new[] { Economy.ShopItemPrefabs[0].GetComponent(Build.ScriptType("NetworkPuppetProp")) });
            MeshRenderer eye = Build.Add<MeshRenderer>(Build.Object("Eye", prefab, new Vector3(0f, PawnPrefab.EyeHeight, 0.1f)));
            eye.sharedMaterial = new Material(Shader.Find("Standard"));
            Build.Set(machine, "_eyeRenderer", eye);
            Build.Set(machine, "_eyeScreamMaterial", new Material(Shader.Find("Standard")));
            Set(machine, "_roamingSettings.idleDurationRange", new RangeFloat(2f, 4f));
            Set(machine, "_cautionSettings._fleeSettings.wanderingSettings.maxDurationRange", new RangeFloat(3f, 4f));
            Set(machine, "_cautionSettings._fleeSettings.wanderingSettings.minWanderRadius", 6f);
            Set(machine, "_cautionSettings._fleeSettings.wanderingSettings.wanderRadius", 10f);
            Set(machine, "_cautionSettings._fleeSettings.wanderingSettings.minAngleFromTarget", 0f);
            Set(machine, "_alertSettings._spottedSettings.duration", 1f);
            Set(machine, "_alertSettings._followSettings.followTargetSettings.minDistance", 1.5f);
            Set(machine, "_alertSettings._followSettings.followTargetSettings.minAngleFromTarget", 0f);
            Set(machine, "_alertSettings._followSettings.durationRangeUntilAttack", new RangeFloat(4f, 5f));
            Set(machine, "_alertSettings._followSettings.revealDurationRange", new RangeFloat(1.5f, 2f));
            Set(machine, "_alertSettings.searchStateDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_alertSettings._searchEndSettings.durationRange", new RangeFloat(1f, 2f));
            Set(machine, "_alertSettings._attackSettings._screamSettings.hitboxPrefab", Scream());
            Set(machine, "_alertSettings._attackSettings._screamSettings.animationStateName", "Scream");
            Set(machine, "_alertSettings._attackSettings._screamSettings.attackDuration", 2f);
            Set(machine, "_maxTimeRetreatDurationRange", new RangeFloat(20f, 30f));
            foreach (Component part in new[] { agent, npc, targeting, toggler, machine })
            {
                Build.Wire(part, 1, prefab);
            }
            return prefab;
        }

        // The fetch's scream: a blast around it that hurts, tick by tick, whatever stays in it, and follows it.
        private static GameObject Scream()
        {
            GameObject scream = World.SphereTrigger("FetchScream", 3f, "HitboxDps", out _);
            Build.Script(scream, "FollowTransform");
            return scream;
        }
    }
}
