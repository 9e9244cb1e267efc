using System;
using System.Collections.Generic;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using Utilities;

namespace Host
{
    // The NPC prefabs and how they come into the world.
    //
    // Adding an NPC kind: write a builder `static GameObject Kind()` that starts with
    // `Component machine = Npc("Kind", "KindStateMachine", out GameObject prefab)` (a targeting subclass as
    // `targeting:`, `aiAgent: true` for the NpcAIAgent instead of a NavMeshAgent) and
    // `SpawnRules(prefab, power, tier)` (what the dungeon's NPC spawner reads); write the machine's
    // [Serializable] settings with `Set(machine, "_settings.inner.field", value)` (a dotted path; a RangeFloat
    // as `new RangeFloat(a, b)`; `Hitbox(...)` for an attack's hitbox), add the parts its machine names, and
    // return `Finish(prefab)`; then add it to `_kinds`. Unset values keep the scripts' defaults; references
    // left empty become empty children (Build.Wire).
    // Into the world: `Spawn("Kind", position)` as the game's spawners do (GameManager.SpawnNetworkPrefab), the
    // dungeon's NPC spawner by `RoomKinds`, and a room's own spawner script by `Spawner(...)` (goblins, gargoyle, us
    // enemies).
    public static partial class Npcs
    {
        public const float Height = 1.8f;

        private static readonly Dictionary<string, Func<GameObject>> _kinds = new Dictionary<string, Func<GameObject>>
        {
            { "Guard", Guard },
            { "Goblin", Goblin },
            { "Gargoyle", Gargoyle },
            { "Slime", Slime },
            { "BombMan", BombMan },
            { "KnightBlind", KnightBlind },
            { "Goatman", Goatman },
            { "Ghost", Ghost },
            { "Eye", Eye },
            { "CursedCouch", CursedCouch },
        };

        // The kinds the dungeon's NPC spawner places on its rooms' entity points (its npcPrefabs), each by its spawn rules.
        public static readonly string[] RoomKinds = { "Goblin", "Guard", "Gargoyle", "Slime", "BombMan", "KnightBlind", "Goatman", "Eye",
            "CursedCouch", "Fetch", "Mimic", "Angel", "Jester" };

        private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public static GameObject Prefab(string kind)
        {
            if (!_prefabs.TryGetValue(kind, out GameObject prefab) || prefab == null)
            {
                prefab = _prefabs[kind] = _kinds[kind]();
            }
            return prefab;
        }

        // The scene's part: the manager that lets NPCs find each other, and the ghost the game manager sends
        // when the round's time is up.
        public static void Create(Component gameManager)
        {
            Build.Script(Build.Object("NpcManager"), "NpcManager");
            Build.Set(gameManager, "ghostNpc", Prefab("Ghost").GetComponent<NetworkIdentity>());
        }

        public static GameObject Spawn(string kind, Vector3 position, float yaw = 0f)
        {
            return ZALVIFEN.GameManager.SpawnNetworkPrefab(Prefab(kind).GetComponent<NetworkIdentity>(), position, Quaternion.Euler(0f, yaw, 0f), false);
        }

        // A networked NPC body on the entity layer: a capsule, a rigidbody without gravity that its agent
        // carries, a NavMeshAgent (or the NpcAIAgent), the NpcBehaviour with its targeting, an animated model,
        // the toggler and the kind's state machine. Returns the machine.
        public static Component Npc(string kind, string machineType, out GameObject prefab, string targeting = "NpcTargeting", bool aiAgent = false)
        {
            prefab = Build.Prefab("Npc" + kind);
            prefab.layer = LayerMask.NameToLayer("Entity");
            Build.Add<NetworkIdentity>(prefab);
            Build.Add<NetworkTransformReliable>(prefab);
            Rigidbody body = Build.Add<Rigidbody>(prefab);
            body.useGravity = false;
            body.mass = 10f;
            body.constraints = RigidbodyConstraints.FreezeRotation;
            CapsuleCollider capsule = Build.Add<CapsuleCollider>(prefab);
            capsule.height = Height;
            capsule.radius = 0.4f;
            capsule.center = new Vector3(0f, Height / 2f, 0f);
            if (aiAgent)
            {
                Build.Script(prefab, "NpcAIAgent");
            }
            else
            {
                Build.Add<NavMeshAgent>(prefab).stoppingDistance = 0f;
            }

            GameObject model = Build.Object("Model", prefab);
            Build.Add<Animator>(model);
            Build.Script(model, "AnimationEvents");
            Build.Add<SkinnedMeshRenderer>(Build.Object("Body", model));
            Build.Object("Head", model, new Vector3(0f, Height - 0.2f, 0f));

            Component npc = Build.Script(prefab, "NpcBehaviour");
            Component targetingScript = Build.Script(prefab, targeting);
            Build.Set(targetingScript, "playerLayer", (LayerMask)LayerMask.GetMask("Default", "Entity"));
            Build.Set(targetingScript, "obstacleLayer", (LayerMask)LayerMask.GetMask("Default", "Obstacles"));
            Build.Set(targetingScript, "targetingOriginTr", prefab.transform);
            Build.Set(targetingScript, "lineOfSightOriginTr", prefab.transform);
            Build.Script(prefab, "NpcToggler");
            Build.Script(prefab, "GenericCullable");
            Build.Set(npc, "lookTargetTransform", model.transform.Find("Head"));
            Build.Set(npc, "deathDuration", 0f);
            Component machine = Build.Script(prefab, machineType);
            Build.Set(npc, "stateMachine", machine);
            return machine;
        }

        // What the dungeon's NPC spawner reads from the prefab: power points, the first tier it appears at,
        // and whether it comes in a group.
        public static void SpawnRules(GameObject prefab, int power, int tier, bool multi = false)
        {
            Component npc = prefab.GetComponent(Build.ScriptType("NpcBehaviour"));
            Build.Set(npc, "powerLevel", power);
            Build.Set(npc, "tier", tier);
            Build.Set(npc, "multiSpawn", multi);
            Build.Set(npc, "multiMinSpawn", 2);
            Build.Set(npc, "multiMaxSpawn", 4);
        }

        public static Component Targeting(GameObject prefab)
        {
            return prefab.GetComponent(Build.ScriptType("NpcTargeting"));
        }

        // References inside the prefab linked as its author links them; the rest become empty children. Fields
        // the inspector hides or only shows (the running state: targets, carried items) stay empty.
        public static GameObject Finish(GameObject prefab)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            Build.Link(prefab);
            foreach (Component script in prefab.GetComponentsInChildren<Component>(true))
            {
                if (!Build.IsScript(script))
                {
                    continue;
                }
                var hidden = new List<FieldInfo>();
                for (Type t = script.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(flags))
                    {
                        if (typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) && f.GetValue(script) as UnityEngine.Object == null
                            && (f.IsDefined(typeof(HideInInspector), true) || f.IsDefined(typeof(ReadOnlyAttribute), true)))
                        {
                            hidden.Add(f);
                        }
                    }
                }
                Build.Wire(script, 1, prefab);
                foreach (FieldInfo f in hidden)
                {
                    if (f.GetValue(script) is UnityEngine.Object made && made != null)
                    {
                        GameObject go = made as GameObject ?? (made as Component)?.gameObject;
                        if (go != null && go.name == f.Name.TrimStart('_'))
                        {
                            UnityEngine.Object.DestroyImmediate(go);
                        }
                        f.SetValue(script, null);
                    }
                }
            }
            return prefab;
        }

        // Writes a serialized value at a dotted path of [Serializable] fields (a class or struct on the way
        // is written back).
        public static void Set(object target, string path, object value)
        {
            int dot = path.IndexOf('.');
            if (dot < 0)
            {
                Build.Set(target, path, value);
                return;
            }
            FieldInfo field = Field(target.GetType(), path.Substring(0, dot));
            object inner = field.GetValue(target) ?? Activator.CreateInstance(field.FieldType, true);
            Set(inner, path.Substring(dot + 1), value);
            field.SetValue(target, inner);
        }

        private static FieldInfo Field(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, flags);
                if (f != null)
                {
                    return f;
                }
            }
            throw new ArgumentException($"{type.Name} has no field '{name}'");
        }

        // The castle guard: stands at its post, turns to noises, alerts when a pawn comes near, chases (to its chase
        // music) and strikes with a hitbox, searches and goes back to its post. A thrown prop knocks its helmet off.
        private static GameObject Guard()
        {
            Component machine = Npc("Guard", "GuardStateMachine", out GameObject prefab);
            SpawnRules(prefab, 2, 1);
            Set(machine, "_idleSettings.targetDistanceToAlert.targetDistanceRange", new RangeFloat(0f, 8f));
            Set(machine, "_cautionSettings._noticedSettings.duration", 1.5f);
            Set(machine, "_cautionSettings._noticedSettings.alertLevelIncrease", 0.05f);
            Set(machine, "_cautionSettings._searchDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_cautionSettings._suspiciousAngleToTurnThreshold", 20f);
            Set(machine, "_cautionSettings.targetDistanceToAlert.targetDistanceRange", new RangeFloat(0f, 8f));
            Set(machine, "_alertSettings._alertedSettings.alertLevelMeterIncrease", 0.1f);
            Set(machine, "_alertSettings._spottedSettings.duration", 0.5f);
            Set(machine, "_alertSettings._chaseSettings.chaseDurationRange", new RangeFloat(10f, 15f));
            Set(machine, "_alertSettings._chaseSettings.targetAttackTriggerSettings.targetDistanceRange", new RangeFloat(0f, 2f));
            Set(machine, "_alertSettings.stopChaseDurationRange", new RangeFloat(1f, 2f));
            Set(machine, "_alertSettings.searchStateDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_alertSettings._searchEndSettings.durationRange", new RangeFloat(2f, 3f));
            Set(machine, "_alertSettings._searchEndSettings.animState", "Search");
            Set(machine, "_alertSettings._searchEndSettings.idleAnimState", "Idle");
            Set(machine, "_alertSettings._attackSettings.hitbox", Hitbox("GuardStrike", 1.2f));
            Set(machine, "_maxTimeRetreatDurationRange", new RangeFloat(8f, 12f));
            Build.Set(machine, "helmetPrefab", Build.Add<NetworkIdentity>(Prop("GuardHelmet")));
            Build.Set(machine, "helmetSpawnForce", 2f);
            GameObject helmet = Build.Object("HelmetTrigger", prefab, new Vector3(0f, Height, 0f));
            Build.Add<SphereCollider>(helmet).isTrigger = true;
            Build.Add<Rigidbody>(helmet).isKinematic = true;
            Build.Set(machine, "helmetRemoveTriggerObj", helmet);
            Component helmetHit = Build.Script(helmet, "PhysicsCollisionEvent");
            Build.Set(helmetHit, "allowTriggerEvents", true);
            Build.Set(helmetHit, "impactLayerMask", (LayerMask)LayerMask.GetMask("Prop", "Entity", "Ragdoll"));
            Build.Set(machine, "helmetCollisionEvent", helmetHit);
            Build.Set(machine, "helmetRemoveUnstickTrigger", Build.Script(helmet, "UnstickTrigger"));
            Build.Set(machine, "helmetSpawnTransform", helmet.transform);
            Build.Set(machine, "_chasingMusicEvent", FMODUnity.EventReference.Find("event:/Music/Chase"));
            return Finish(prefab);
        }

        // The goblin: roams, stalks a pawn it sees from a distance and flees when it comes close or looks at
        // it; with two more goblins near it surrounds the pawn, then rushes in with a knife to rob it.
        private static GameObject Goblin()
        {
            Component machine = Npc("Goblin", "GoblinStateMachine", out GameObject prefab, targeting: "GoblinTargeting");
            SpawnRules(prefab, 1, 1, multi: true);
            Set(machine, "_goblinSettings.targetDistSettings.targetDistanceRange", new RangeFloat(0f, 12f));
            Set(machine, "_goblinSettings.stalkingDuration", new RangeFloat(15f, 25f));
            Set(machine, "_goblinSettings.attackSettings.hitbox", Hitbox("GoblinStab", 1f));
            Set(machine, "_goblinSettings.attackSettings.attackAnimName", "Stab");
            Set(machine, "_goblinSettings.attackSettings.hitboxCastTime", 0.3f);
            Set(machine, "_goblinSettings.attackSettings.damage", 10);
            Set(machine, "_goblinSettings.attackSettings.pushForce", 10f);
            Set(machine, "_playerControlledSettings.attackSettings.hitbox", Hitbox("GoblinStab", 1f));
            Build.Set(machine, "handReference", Build.Object("Hand", prefab, new Vector3(0.3f, 0.9f, 0.3f)).transform);
            return Finish(prefab);
        }

        // The gargoyle: a stone statue on its perch that wakes when a pawn comes near, takes off, chases it
        // through the air, swoops and carries it off, drops it somewhere else and flies home.
        private static GameObject Gargoyle()
        {
            Component machine = Npc("Gargoyle", "GargoyleStateMachine", out GameObject prefab);
            SpawnRules(prefab, 4, 3);
            LayerMask walls = LayerMask.GetMask("Default", "Obstacles");
            Set(machine, "_idleSettings.targetDistanceToSpot.targetDistanceRange", new RangeFloat(0f, 8f));
            Set(machine, "_idleSettings.targetDistanceToSpot.minAngleToTargetTrigger", 0f);
            Set(machine, "_chaseSettings.lineOfSightObstacleLayer", walls);
            Set(machine, "_chaseSettings.chaseDurationRange", new RangeFloat(10f, 15f));
            Set(machine, "_chaseSettings.targetGrabTriggerSettings.targetDistanceRange", new RangeFloat(0f, 4f));
            Set(machine, "_chaseSettings.targetGrabTriggerSettings.minAngleToTargetTrigger", 0f);
            Set(machine, "_grabSettings.collisionLayer", walls);
            Set(machine, "_dropSettings.wallLayer", walls);
            Build.Set(machine, "_wallAvoidanceLayer", walls);
            Build.Set(machine, "grabPoint", Build.Object("GrabPoint", prefab, new Vector3(0f, 0.5f, 0.6f)).transform);
            return Finish(prefab);
        }

        // The slime: idles and wanders, creeps onto a pawn it sees; its goo slows whatever it holds. A water
        // stream makes it swell until it bursts; a lava stream makes it burn and split.
        private static GameObject Slime()
        {
            Component machine = Npc("Slime", "SlimeStateMachine", out GameObject prefab, targeting: "NpcTargetingSlime");
            SpawnRules(prefab, 1, 1);
            Set(machine, "_roamingSettings.idleDurationRange", new RangeFloat(2f, 4f));
            Set(machine, "_alertSettings._spottedSettings.duration", 0.5f);
            Set(machine, "_alertSettings._spottedSettings.animationSettings.animState", "Spotted");
            Set(machine, "_alertSettings.chaseDistToTargetTransitionSettings.targetDistanceRange", new RangeFloat(0f, 0.6f));
            Set(machine, "_alertSettings.chaseDistToTargetTransitionSettings.minAngleToTargetTrigger", 0f);
            Set(machine, "_alertSettings.chaseTargetFollowSettings.minDistance", 0.5f);
            Set(machine, "_alertSettings.chaseTargetFollowSettings.minAngleFromTarget", 0f);
            Set(machine, "_alertSettings.stopChaseDurationRange", new RangeFloat(2f, 3f));
            Set(machine, "_maxTimeRetreatDurationRange", new RangeFloat(20f, 30f));
            Set(machine, "_playerControlledSettings.attackSettings.hitbox", Hitbox("SlimeSlam", 1f));

            GameObject goo = Build.Object("Goo", prefab, new Vector3(0f, 0.5f, 0f));
            SphereCollider gooReach = Build.Add<SphereCollider>(goo);
            gooReach.isTrigger = true;
            gooReach.radius = 1.2f;
            Component slow = Build.Script(goo, "AreaSlowZone");
            Build.Set(slow, "areaCollider", gooReach);
            Build.Set(slow, "pullCenterForce", 0f);
            Build.Set(slow, "snapshotEvent", FMODUnity.EventReference.Find("snapshot:/InSlowZone"));
            Component lava = Build.Script(prefab, "SlimeLavaSpawner");
            Build.Set(lava, "_areaSlowZone", slow);
            Component grower = Build.Script(prefab, "SlimeGrower");
            Build.Set(grower, "targetScaler", prefab.transform);
            Build.Set(grower, "explosionPrefab", Build.Add<NetworkIdentity>(Hitbox("SlimeBurst", 4f, 0f)));
            Finish(prefab);
            Build.Set(lava, "slimePrefab", prefab.GetComponent<NetworkIdentity>());
            return prefab;
        }

        // The bomb man: idles and wanders, follows a pawn it spots at a distance and lobs a lit bomb at it,
        // then runs off; turns to noises and searches.
        private static GameObject BombMan()
        {
            Component machine = Npc("BombMan", "BombManStateMachine", out GameObject prefab);
            SpawnRules(prefab, 3, 2);
            Set(machine, "_roamingSettings.idleDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_cautionSettings._noticedSettings.duration", 1f);
            Set(machine, "_cautionSettings.searchDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_cautionSettings._searchEndSettings.durationRange", new RangeFloat(1f, 2f));
            Set(machine, "_alertSettings._spottedSettings.duration", 0.5f);
            Set(machine, "_alertSettings._spottedSettings.alertLevelMeterIncrease", 0.1f);
            Set(machine, "_alertSettings._followSettings.chaseDurationRange", new RangeFloat(10f, 15f));
            Set(machine, "_alertSettings._followSettings.followTargetSettings.minDistance", 4f);
            Set(machine, "_alertSettings._followSettings.distanceToTargetTransitionSettings.targetDistanceRange", new RangeFloat(0f, 9f));
            Set(machine, "_alertSettings.stopFollowDurationRange", new RangeFloat(1f, 2f));
            Set(machine, "_alertSettings.searchStatedurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_alertSettings._searchEndSettings.durationRange", new RangeFloat(1f, 2f));
            Set(machine, "_alertSettings._bombThrowSettings.bombPrefab", Bomb());
            Set(machine, "_alertSettings._bombThrowSettings.throwPoint", Build.Object("ThrowPoint", prefab, new Vector3(0.3f, 1.5f, 0.4f)).transform);
            Set(machine, "_alertSettings._bombThrowSettings.animationStateName", "Throw");
            Set(machine, "_alertSettings._runAwaySettings.maxDurationRange", new RangeFloat(2f, 3f));
            Set(machine, "_alertSettings._runAwaySettings.minWanderRadius", 3f);
            Set(machine, "_alertSettings._runAwaySettings.wanderRadius", 5f);
            Set(machine, "_maxTimeRetreatDurationRange", new RangeFloat(20f, 30f));
            Build.Set(machine, "_roamingEventPlay", Build.Script(prefab, "RandomEventPlaySync"));
            return Finish(prefab);
        }

        // The bomb man's lit bomb: a small body that slides to a stop (no ground contact here, so it flies
        // without gravity) and bursts when its fuse is out.
        private static GameObject Bomb()
        {
            GameObject bomb = Build.Prefab("Bomb");
            Build.Add<NetworkIdentity>(bomb);
            Rigidbody body = Build.Add<Rigidbody>(bomb);
            body.useGravity = false;
            body.linearDamping = 0.5f;
            Build.Add<SphereCollider>(bomb).radius = 0.2f;
            Build.Wire(World.Bomb(bomb, Build.Add<NetworkIdentity>(Hitbox("BombBlast", 3f, 0f))), 1, bomb);
            return bomb;
        }

        // The blind knight: senses pawns only within reach and hunts by ear: walks to a noise, charges one
        // close by and strikes where it came from; kept searching long enough, it escalates and charges faster.
        private static GameObject KnightBlind()
        {
            Component machine = Npc("KnightBlind", "KnightBlindStateMachine", out GameObject prefab);
            SpawnRules(prefab, 3, 2);
            Build.Set(Targeting(prefab), "searchRange", 1.5f);
            Set(machine, "_roamingSettings.idleDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_cautionSettings._noticedSettings.duration", 1f);
            Set(machine, "_cautionSettings._noticedSettings.alertLevelIncrease", 0.05f);
            Set(machine, "_cautionSettings.searchDurationRange", new RangeFloat(4f, 6f));
            Set(machine, "_cautionSettings._searchEndSettings.durationRange", new RangeFloat(1f, 2f));
            Set(machine, "_cautionSettings.searchDistanceSprint", 6f);
            Set(machine, "_alertSettings._alertedSettings.alertLevelMeterIncrease", 0.1f);
            Set(machine, "_alertSettings._spottedSettings.duration", 0.5f);
            Set(machine, "_alertSettings.distanceToTargetTransitionSettings.targetDistanceRange", new RangeFloat(0f, 1.5f));
            Set(machine, "_alertSettings.waitEscalatedDurationRange", new RangeFloat(6f, 8f));
            Set(machine, "_alertSettings._attackSettings.hitbox", Hitbox("KnightSlash", 1.2f));
            Set(machine, "_alertSettings.searchStateDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_alertSettings._searchEndSettings.durationRange", new RangeFloat(1f, 2f));
            Set(machine, "_escalatedSettings._spottedSettings.duration", 0.5f);
            Set(machine, "_escalatedSettings._spottedSettings.alertLevelMeterIncrease", 0.2f);
            Set(machine, "_escalatedSettings.distanceToTargetTransitionSettings.targetDistanceRange", new RangeFloat(0f, 1.5f));
            Set(machine, "_escalatedSettings._attackSettings.hitbox", Hitbox("KnightSlash", 1.2f));
            Set(machine, "_escalatedSettings.searchStateDurationRange", new RangeFloat(3f, 5f));
            Set(machine, "_escalatedSettings._searchEndSettings.durationRange", new RangeFloat(1f, 2f));
            Set(machine, "_maxTimeRetreatDurationRange", new RangeFloat(20f, 30f));
            return Finish(prefab);
        }

        // The goatman: blind, it stands or wanders until it hears something, listens, and charges the next
        // noise it hears (at once when it is close), rams whatever stands there and takes a while to get up.
        private static GameObject Goatman()
        {
            Component machine = Npc("Goatman", "GoatmanStateMachine", out GameObject prefab);
            SpawnRules(prefab, 4, 2);
            Build.Set(Targeting(prefab), "searchRange", 0.5f);
            Set(machine, "_roamingSettings.idleDurationRange", new RangeFloat(4f, 6f));
            Set(machine, "_alertSettings._alertedSettings.duration", 5f);
            Set(machine, "_chargeSettings._attackSettings.hitbox", Hitbox("GoatmanRam", 1.3f));
            Set(machine, "_chargeSettings._attackSettings.attackAnimName", "Ram");
            Set(machine, "_chargeSettings._attackSettings.damage", 30);
            Set(machine, "_chargeSettings._attackSettings.pushForce", 40f);
            Set(machine, "_chargeSettings._recoverySettings.duration", 2f);
            Set(machine, "_playerControlledSettings.attackSettings.hitbox", Hitbox("GoatmanRam", 1.3f));
            return Finish(prefab);
        }

        // The ghost: rises where the round's time ran out, haunts the lowest living player from in front of
        // it, then closes in and catches it (a kill).
        private static GameObject Ghost()
        {
            Component machine = Npc("Ghost", "GhostStateMachine", out GameObject prefab);
            prefab.GetComponent<Rigidbody>().isKinematic = true; // it rises through floors and passes through walls
            Set(machine, "_chaseSettings._hauntSettings._followSettings.followRange", 4f);
            Set(machine, "_chaseSettings._hauntSettings._followSettings.moveSpeed", 2f);
            Set(machine, "_chaseSettings._chaseSettings._followSettings.followRange", 0f);
            Set(machine, "_chaseSettings._chaseSettings._followSettings.moveSpeed", 2f);
            Set(machine, "_chaseSettings._caughtSettings.attackAnimName", "Catch");
            return Finish(prefab);
        }

        // The eye: hidden, it appears floating near a player, looks around, and when it spots a pawn it marks
        // it with its laser, charges and strikes it, then fades away to wait; sooner at higher alert levels.
        private static GameObject Eye()
        {
            Component machine = Npc("Eye", "EyeStateMachine", out GameObject prefab);
            SpawnRules(prefab, 4, 3);
            Build.Set(machine, "worldHeight", 1.5f);
            Build.SetList(machine, "inactiveWaitDurationAlertLevelMult", 1f, 1.5f, 2f, 3f);
            Set(machine, "_visibilitySettings.waitDurationRange", new RangeFloat(4f, 6f));
            Set(machine, "_visibilitySettings.appearSettings.preAppearDuration", 1f);
            Set(machine, "_visibilitySettings.appearSettings.duration", 1f);
            Set(machine, "_visibilitySettings.appearSettings.playerNearRandomRadius", 5f);
            Set(machine, "_visibilitySettings.appearSettings.minDistFromPlayer", 3f);
            Set(machine, "_visibilitySettings.appearSettings.randomLocationRadius", 10f);
            Set(machine, "_visibilitySettings.disappearSettings.duration", 1f);
            Set(machine, "_watchingSettings.scanningSettings.duration", new RangeFloat(8f, 10f));
            Set(machine, "_watchingSettings.alertedSettings.duration", 2f);
            Set(machine, "_watchingSettings.lostTargetDurationRange", new RangeFloat(1f, 2f));
            Set(machine, "_attackSettings.spottedSettings.duration", 1f);
            Set(machine, "_attackSettings.spottedSettings.alertLevelMeterIncrease", 0.1f);
            Set(machine, "_attackSettings.chargingAttackDuration", 1f);
            Set(machine, "_attackSettings.chargingAttackVfx", Build.Prefab("EyeMark"));
            GameObject laser = Build.Prefab("EyeLaser");
            Build.Wire(Build.Script(laser, "VFXTether"), 1, laser);
            Set(machine, "_attackSettings.chargingAttackLaserVfx", laser);
            Set(machine, "_attackSettings.attackSettings.damage", 25);
            GameObject iris = Build.Object("Iris", prefab, new Vector3(0f, 0f, 0.3f));
            MeshRenderer irisLook = Build.Add<MeshRenderer>(iris);
            irisLook.sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
            Build.Set(machine, "_irisRenderer", irisLook);
            Build.Set(machine, "_rootRenderer", Build.Object("Body", prefab));
            return Finish(prefab);
        }

        // The cursed couch: stands still as furniture until a pawn comes into view, then grunts, chases and
        // rams it; chased long enough it backs off, and when it loses its target it settles by a wall again.
        private static GameObject CursedCouch()
        {
            Component machine = Npc("CursedCouch", "CursedCouchStateMachine", out GameObject prefab);
            SpawnRules(prefab, 2, 1);
            Set(machine, "_alertSettings._spottedSettings.duration", 0.5f);
            Set(machine, "_alertSettings.targetFollowSettings.minDistance", 1f);
            Set(machine, "_alertSettings.targetFollowSettings.minAngleFromTarget", 0f);
            Set(machine, "_alertSettings.stopChaseDurationRange", new RangeFloat(1f, 2f));
            Set(machine, "_alertSettings.distanceToTargetTransitionSettings.targetDistanceRange", new RangeFloat(0f, 2f));
            Set(machine, "_alertSettings._attackSettings.hitbox", Hitbox("CouchRam", 1.2f));
            Set(machine, "_alertSettings._attackSettings.attackAnimName", "Ram");
            Set(machine, "_alertSettings.retreatSettings.maxDurationRange", new RangeFloat(3f, 4f));
            Set(machine, "_alertSettings.maxTimeRetreatDurationRange", new RangeFloat(8f, 10f));
            Set(machine, "_playerControlledSettings.attackSettings.hitbox", Hitbox("CouchRam", 1.2f));
            return Finish(prefab);
        }

        // A spawner a room holds (the ritual scroll's GoblinSpawner, the celestial statue's GargoyleSpawner, a squad's
        // UsEnemySpawner): a networked object with its settings that sends out its NPCs when the server starts it.
        private static GameObject Spawner(string script, params (string field, object value)[] settings)
        {
            GameObject prefab = Build.Prefab(script);
            Build.Add<NetworkIdentity>(prefab);
            Component spawner = Build.Script(prefab, script);
            foreach ((string field, object value) in settings)
            {
                Build.Set(spawner, field, value);
            }
            return prefab;
        }

        // The ritual scroll's band of goblins.
        private static GameObject GoblinSpawner()
        {
            return Spawner("GoblinSpawner", ("goblinPrefab", Prefab("Goblin")), ("randomPositionRange", new Vector3(2f, 0f, 2f)));
        }

        // The celestial statue: its gargoyle's stone statue (no NPC) until enough rounds are played, then now and then
        // the gargoyle itself.
        private static GameObject GargoyleSpawner()
        {
            GameObject statue = Build.Prefab("GargoyleStatue");
            Build.Add<BoxCollider>(statue).size = new Vector3(1f, 2f, 1f);
            return Spawner("GargoyleSpawner", ("gargoylePrefab", Prefab("Gargoyle")), ("staticGargoylePrefab", statue));
        }

        // A strike's hitbox: a networked trigger sphere in front of the firing point (a blast: around it).
        public static GameObject Hitbox(string name, float radius, float forward = 0.8f)
        {
            return World.SphereTrigger(name, radius, "HitboxHit", out _, 0.2f, new Vector3(0f, forward > 0f ? 1f : 0f, forward));
        }

        // A networked physics prop the NPC drops or throws.
        public static GameObject Prop(string name)
        {
            GameObject prop = Build.Prefab(name);
            prop.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(prop);
            Build.Add<Rigidbody>(prop);
            Build.Add<SphereCollider>(prop).radius = 0.25f;
            return prop;
        }
    }
}
