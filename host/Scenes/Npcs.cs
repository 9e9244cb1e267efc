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
    // `targeting:`, `aiAgent: true` for the NpcAIAgent instead of a NavMeshAgent), writes the machine's
    // [Serializable] settings with `Set(machine, "_settings.inner.field", value)` (a dotted path; a RangeFloat
    // as `new RangeFloat(a, b)`), adds the parts its machine names, and returns `Finish(prefab)`; then add it
    // to `_kinds`. Unset values keep the scripts' defaults; references left empty become empty children
    // (Build.Wire). Into the world: `Spawn("Kind", position)` as the game's spawners do
    // (GameManager.SpawnNetworkPrefab), `Place("Kind", position)` puts a RandomEntitySpawner in the scene as a
    // level holds one, and `Prefabs` are the dungeon's DungeonNpcSpawner list for its rooms.
    public static partial class Npcs
    {
        public const float Height = 1.8f;

        private static readonly Dictionary<string, Func<GameObject>> _kinds = new Dictionary<string, Func<GameObject>>
        {
            { "Guard", Guard },
            { "Goblin", Goblin },
            { "Gargoyle", Gargoyle },
            { "Slime", Slime },
        };

        private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public static IEnumerable<string> Kinds => _kinds.Keys;

        // The NpcBehaviour of every kind's prefab (built on first use).
        public static List<Component> Prefabs
        {
            get
            {
                var list = new List<Component>();
                foreach (string kind in _kinds.Keys)
                {
                    list.Add(Prefab(kind).GetComponent(Build.ScriptType("NpcBehaviour")));
                }
                return list;
            }
        }

        public static GameObject Prefab(string kind)
        {
            if (!_prefabs.TryGetValue(kind, out GameObject prefab) || prefab == null)
            {
                prefab = _prefabs[kind] = _kinds[kind]();
            }
            return prefab;
        }

        // The scene's part: the manager that lets NPCs find each other.
        public static void Create()
        {
            Build.Script(Build.Object("NpcManager"), "NpcManager");
        }

        public static GameObject Spawn(string kind, Vector3 position, float yaw = 0f)
        {
            Type gameManager = Build.ScriptType("GameManager");
            MethodInfo spawn = gameManager.GetMethod("SpawnNetworkPrefab", new[] { typeof(NetworkIdentity), typeof(Vector3), typeof(Quaternion), typeof(bool) });
            return (GameObject)spawn.Invoke(null, new object[] { Prefab(kind).GetComponent<NetworkIdentity>(), position, Quaternion.Euler(0f, yaw, 0f), false });
        }

        public static Component Place(string kind, Vector3 position, float yaw = 0f)
        {
            GameObject point = Build.Object(kind + "Spawner", null, position);
            point.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            point.SetActive(false);
            Component spawner = Build.Script(point, "RandomEntitySpawner");
            Build.Append(spawner, "entries", ("prefab", Prefab(kind).GetComponent<NetworkIdentity>()), ("weight", 1f));
            point.SetActive(true);
            return spawner;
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
            Build.Object("Head", model, new Vector3(0f, Height - 0.2f, 0f));

            Component npc = Build.Script(prefab, "NpcBehaviour");
            Component targetingScript = Build.Script(prefab, targeting);
            Build.Set(targetingScript, "playerLayer", (LayerMask)LayerMask.GetMask("Default", "Entity"));
            Build.Set(targetingScript, "obstacleLayer", (LayerMask)LayerMask.GetMask("Default", "Obstacles"));
            Build.Set(targetingScript, "targetingOriginTr", prefab.transform);
            Build.Set(targetingScript, "lineOfSightOriginTr", prefab.transform);
            Build.Script(prefab, "NpcToggler");
            Build.Set(npc, "lookTargetTransform", model.transform.Find("Head"));
            Build.Set(npc, "deathDuration", 0f);
            Component machine = Build.Script(prefab, machineType);
            Build.Set(npc, "stateMachine", machine);
            return machine;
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

        // The castle guard: stands at its post, turns to noises, alerts when a pawn comes near, chases and
        // strikes with a hitbox, searches and goes back to its post. A thrown prop knocks its helmet off.
        private static GameObject Guard()
        {
            Component machine = Npc("Guard", "GuardStateMachine", out GameObject prefab);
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
            return Finish(prefab);
        }

        // The goblin: roams, stalks a pawn it sees from a distance and flees when it comes close or looks at
        // it; with two more goblins near it surrounds the pawn, then rushes in with a knife to rob it.
        private static GameObject Goblin()
        {
            Component machine = Npc("Goblin", "GoblinStateMachine", out GameObject prefab, targeting: "GoblinTargeting");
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
            Component lava = Build.Script(prefab, "SlimeLavaSpawner");
            Build.Set(lava, "_areaSlowZone", slow);
            Component grower = Build.Script(prefab, "SlimeGrower");
            Build.Set(grower, "targetScaler", prefab.transform);
            Build.Set(grower, "explosionPrefab", Build.Add<NetworkIdentity>(Hitbox("SlimeBurst", 4f)));
            Finish(prefab);
            Build.Set(lava, "slimePrefab", prefab.GetComponent<NetworkIdentity>());
            return prefab;
        }

        // A goblin spawner as the ritual scroll holds one: a networked object that spawns its goblins when the
        // server starts it.
        public static Component GoblinSpawner(Vector3 position, int min, int max)
        {
            GameObject go = Build.Object("GoblinSpawner", null, position);
            go.SetActive(false);
            Build.Add<NetworkIdentity>(go);
            Component spawner = Build.Script(go, "GoblinSpawner");
            Build.Set(spawner, "goblinPrefab", Prefab("Goblin"));
            Build.Set(spawner, "minGoblinCount", min);
            Build.Set(spawner, "maxGoblinCount", max);
            Build.Set(spawner, "randomPositionRange", new Vector3(2f, 0f, 2f));
            go.SetActive(true);
            NetworkServer.Spawn(go);
            return spawner;
        }

        // A strike's hitbox: a networked trigger sphere in front of the firing point.
        public static GameObject Hitbox(string name, float radius)
        {
            GameObject hitbox = Build.Prefab(name);
            Build.Add<NetworkIdentity>(hitbox);
            SphereCollider sphere = Build.Add<SphereCollider>(hitbox);
            sphere.isTrigger = true;
            sphere.radius = radius;
            sphere.center = new Vector3(0f, 1f, 0.8f);
            Component hit = Build.Script(hitbox, "HitboxHit");
            Build.Set(hit, "doTtl", true);
            Build.Set(hit, "ttl", 0.2f);
            return hitbox;
        }

        // A networked physics prop the NPC drops or throws.
        public static GameObject Prop(string name)
        {
            GameObject prop = Build.Prefab(name);
            prop.layer = LayerMask.NameToLayer("Prop");
            Build.Add<NetworkIdentity>(prop);
            Build.Add<Rigidbody>(prop);
            Build.Add<SphereCollider>(prop).radius = 0.25f;
            return prop;
        }
    }
}
