using System;
using System.Linq;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;

namespace Host
{
    // The spells as the pawn holds them. A wand is a prop (NetworkPuppetWandProp) whose spell is a VoiceSpell; the
    // VoiceSpell holds the wand's spells, each a Spell component on the wand itself with its SpellData asset, whose
    // voiceCommandKey names the spoken words in StreamingAssets/Vosk/Localisation/english.txt. Picked up, the wand
    // listens to its holder's voice: saying a spell's words casts it. The hub's wand rack (in the spells'
    // region, GameScene.cs) hands one out.
    //
    // To add a spell: put its key and words in english.txt (upper case, as PawnVoice hands them on; no word inside
    // another spell's word), and one line in Wand(): Add(wand, spells, "<Spell script>", "<KEY>", <object it spawns
    // or null>, SpellData fields as ("field", value)...). What it spawns is a prefab made by a builder of its own
    // below, passed through Network() so the network manager can spawn it; fields of the spell itself are set on
    // the component Add returns. Tests take the wand with Wands.Take(world) (tests/Spells) and say the words.
    public static partial class Spells
    {
        public const string WandName = "Wand";
        public static readonly Vector3 WandRack = new Vector3(8f, 1.2f, -20f);

        private static Component _networkManager;

        // The wand prefab of the last game scene built (the grimoire's pages name it).
        public static GameObject WandPrefab { get; private set; }

        public static void Create(Component networkManager)
        {
            _networkManager = networkManager;
            GameObject wand = WandPrefab = Network(Wand());

            // The wand rack in the hub: interacting with it puts a new wand in the pawn's hand.
            GameObject rack = Build.Object("WandRack", null, WandRack);
            rack.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(rack);
            Build.Add<BoxCollider>(rack).size = new Vector3(0.6f, 0.6f, 0.2f);
            Component getItem = Build.Script(rack, "InteractableGetItem");
            Build.Set(getItem, "networkPuppetProp", wand);
            Build.Set(getItem, "interactStr", "INTERACTABLE_WAND_RACK");
            // Four wands a round, one for each player (the shop buys wands back, so the rack is not endless).
            Build.Set(getItem, "hasStock", true);
            Build.Set(getItem, "maxStock", 4);
            Build.Set(getItem, "restockOnRoundEnd", true);
            Build.SetList(getItem, "stockProgressObjects", Build.Object("Wand1", rack), Build.Object("Wand2", rack), Build.Object("Wand3", rack), Build.Object("Wand4", rack));
        }

        // The pawn's own voice commands (the good-boy emote).
        public static void Pawn(GameObject pawn)
        {
            Build.Set(Build.Script(pawn, "PawnVoiceCommands"), "voiceCommandKeyGoodBoy", "VOICE_GOOD_BOY");
        }

        private static GameObject Wand()
        {
            GameObject wand = Prop(WandName, 0.3f, new Vector3(0.05f, 0.05f, 0.4f));
            var spells = new System.Collections.Generic.List<Component>();

            Add(wand, spells, "PushSpell", "SPELL_BAS_PUSH", Projectile("PushProjectile", "ProjectilePush", 0.5f, 20f, ("pushForce", 80f)),
                ("charges", 3), ("chargeRegenInterval", 3f), ("chargesRegenPerInterval", 1), ("cooldown", 0.5f));
            Add(wand, spells, "GrabSpell", "SPELL_BAS_GRAB", GrabHand());
            Add(wand, spells, "FreezeSpell", "SPELL_BAS_FREEZE", Projectile("FreezeProjectile", "ProjectileFreeze", 0.3f, 20f, ("ttl", 6f)), ("cooldown", 2f));
            Add(wand, spells, "TaggerSpell", "SPELL_BAS_TAG", Projectile("TagProjectile", "ProjectileTag", 0.3f, 20f,
                ("tagsToApply", new[] { ZALVIFEN.TagRegistry.GetOrCreate("Marked") })));
            Add(wand, spells, "TornadoSpell", "SPELL_ARC_TORNADO", Projectile("TornadoProjectile", "ProjectileTornado", 1.5f, 3f, ("ttl", 8f), ("upwardForce", 60f)), ("cooldown", 5f));
            Add(wand, spells, "TeleportSpell", "SPELL_ARC_TELEPORT", Teleporter(), ("cooldown", 3f));
            Add(wand, spells, "AchooSpell", "SPELL_BAS_ACHOO", Projectile("Sneeze", "ProjectileSpawnFollower", 0.2f, 15f,
                ("followerPrefab", Snot()), ("minMaxSize", new Utilities.RangeFloat(0.5f, 1f))), ("spawnOffset", new Vector3(0f, 0f, 0.6f)));
            Component stream = Add(wand, spells, "PissSpell", "SPELL_BAS_PISS", Stream("Stream"));
            GameObject streams = Stream("Streams");
            Component fountain = Add(wand, spells, "MultiplePissSpell", "SPELL_BAS_MULTIPLE_PISS", streams);
            Build.Set(fountain, "parentSpell", stream);
            Build.Set(fountain, "multiplePissSpellObj", streams);
            Add(wand, spells, "LevitationSpell", "SPELL_ARC_LEVITATION", Levitator());
            GameObject aiPawn = AiPawn();
            var besideCaster = new (string, object)[] { ("spawnLocation", "OnCaster"), ("applyLookTransform", false), ("spawnOffset", new Vector3(0f, 0f, 1.2f)) };
            Component decoy = Add(wand, spells, "AIDecoySpell", "SPELL_ARC_DECOY", aiPawn, besideCaster.Append(("cooldown", 10f)).ToArray());
            Build.Set(decoy, "explosionVfxPrefab", Effect("DecoyExplosionVfx", true));
            Build.Set(decoy, "explosionPrefab", Network(World.SphereTrigger("DecoyExplosion", 2f, "PushZone", out _)));
            Add(wand, spells, "AIFollowerSpell", "SPELL_ARC_FOLLOWER", aiPawn, besideCaster);
            Component possession = Add(wand, spells, "MimicPossessionSpell", "SPELL_ARC_MIMIC_POSSESSION", Mimic("PossessionMimic"), ("cooldown", 5f));
            Build.Set(possession, "startVfx", Vfx("PossessStartVfx"));
            Build.Set(possession, "posessVfx", Vfx("PossessVfx"));
            Build.Set(possession, "fizzleVFX", Vfx("FizzleVfx"));
            Build.Set(Add(wand, spells, "ScoutSpell", "SPELL_ARC_SCOUT", Mimic("ScoutMimic", ScoutEye()), ("cooldown", 5f)), "enableMindControl", true);
            Add(wand, spells, "FairySummonSpell", "SPELL_ARC_FAIRY", Fairy("Fairy", "FairyStateMachine"), ("cooldown", 2f));
            GameObject healFairy = Fairy("HealFairy", "HealFairyStateMachine");
            GameObject heal = Vfx("HealVfx", "ProjectileGoToTarget");
            Build.Set(heal.GetComponent(Build.ScriptType("ProjectileGoToTarget")), "particleSystemComponent", heal.GetComponent<ParticleSystem>());
            Build.Set(healFairy.GetComponent(Build.ScriptType("HealFairyStateMachine")), "healVfxPrefab", heal);
            Add(wand, spells, "HealFairySummonSpell", "SPELL_ARC_HEAL_FAIRY", healFairy, ("cooldown", 10f));
            Add(wand, spells, "SpawnPropSpell", "SPELL_BAS_SPAWN_PROP", SpawnedProp("SpellCrate", 2f, 0.6f), ("cooldown", 2f));
            Add(wand, spells, "SpawnPropOnPositionSpell", "SPELL_BAS_SPAWN_PROP_ON_POSITION", SpawnedProp("SpellAnvil", 50f, 0.5f), ("cooldown", 3f));
            AddSecondHalf(wand, spells);

            Component voice = Build.Script(wand, "VoiceSpell");
            Build.Set(voice, "spellData", Data("Voice", string.Empty, null));
            Build.Set(voice, "spells", spells);
            Component prop = Build.Script(wand, "NetworkPuppetWandProp");
            Build.Set(prop, "networkIdentity", wand.GetComponent<NetworkIdentity>());
            Build.Set(prop, "spell", voice);
            Build.Set(prop, "wandTip", Build.Object("WandTip", wand, new Vector3(0f, 0f, 0.25f)).transform);
            Build.Set(prop, "vfxTip", Build.Object("VfxTip", wand, new Vector3(0f, 0f, 0.3f)).transform);
            SetInner(prop, "ITEM_WAND", "itemData", "localisationKey");
            return wand;
        }

        // A spell on the wand with its data: the key of its words, what it spawns, and other SpellData fields.
        private static Component Add(GameObject wand, System.Collections.Generic.List<Component> spells, string script, string key, GameObject spawns, params (string field, object value)[] data)
        {
            Component spell = Build.Script(wand, script);
            ScriptableObject spellData = Data(script.Replace("Spell", string.Empty), key, spawns, data);
            Build.Set(spell, "spellData", spellData);
            spells.Add(spell);

            // What the spell spawns knows its spell's data too (its sounds and effects).
            foreach (Component part in spawns != null ? spawns.GetComponents<Component>() : new Component[0])
            {
                for (Type t = part.GetType(); Build.IsScript(part) && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    System.Reflection.FieldInfo field = t.GetField("spellData", Flags | System.Reflection.BindingFlags.DeclaredOnly);
                    if (field != null && field.FieldType == spellData.GetType() && field.GetValue(part) == null)
                    {
                        field.SetValue(part, spellData);
                    }
                }
            }
            return spell;
        }

        private static ScriptableObject Data(string name, string key, GameObject spawns, params (string field, object value)[] fields)
        {
            ScriptableObject data = Build.Asset("SpellData", name);
            Build.Set(data, "spellName", name);
            Build.Set(data, "voiceCommandKey", key);
            Build.Set(data, "objectToSpawnPrefab", spawns);
            foreach ((string field, object value) in fields)
            {
                Build.Set(data, field, value);
            }
            return data;
        }

        // A projectile the spell fires: a small trigger sphere moved by its script, hitting props and entities and
        // stopped by the level.
        private static GameObject Projectile(string name, string script, float radius, float speed = 20f, params (string field, object value)[] fields)
        {
            GameObject prefab = Build.Prefab(name);
            Build.Add<NetworkIdentity>(prefab);
            Rigidbody body = Build.Add<Rigidbody>(prefab);
            body.isKinematic = true;
            body.useGravity = false;
            SphereCollider collider = Build.Add<SphereCollider>(prefab);
            collider.isTrigger = true;
            collider.radius = radius;
            Component projectile = Build.Script(prefab, script);
            ScriptableObject data = Build.Asset("ProjectileData", name);
            Build.Set(data, "speed", speed);
            Build.Set(data, "chanceForMultiShot", 0f);
            Build.Set(data, "targetLayer", (LayerMask)LayerMask.GetMask("Default", "Prop", "Entity", "Ragdoll"));
            Build.Set(data, "wallLayer", (LayerMask)(LayerMask.GetMask("Obstacles") | 1 << GameScene.GroundLayer));
            Build.Set(projectile, "projectileData", data);
            foreach ((string field, object value) in fields)
            {
                Build.Set(projectile, field, value);
            }
            return Network(prefab);
        }

        // The spectral hand: it flies out, closes its palm on what it meets and pulls it back.
        private static GameObject GrabHand()
        {
            GameObject hand = Projectile("SpectralHand", "ProjectileHand", 0.3f);
            Build.Set(hand.GetComponent(Build.ScriptType("ProjectileHand")), "palmTransform", Build.Object("Palm", hand).transform);
            return hand;
        }

        // The teleport's circle: it stays on the caster while it charges, then lifts the caster and what stands
        // near.
        private static GameObject Teleporter()
        {
            GameObject teleporter = Projectile("Teleporter", "ProjectileTeleporter", 0.5f, 0f, ("teleportDistance", 3f));
            Build.Set(Build.Script(teleporter, "FollowTransformAndRotation"), "_followToLastPosition", true);
            Component projectile = teleporter.GetComponent(Build.ScriptType("ProjectileTeleporter"));
            Build.Set(projectile, "teleportVFX", Vfx("TeleportVfx"));
            Build.Set(projectile, "teleportDestinationVFX", Vfx("TeleportDestinationVfx", "VFXWaitForSimPosition"));
            Build.Set(projectile, "obstacleDestroyVfx", Vfx("ObstacleDestroyVfx"));
            return teleporter;
        }

        // A sneeze's snot: a sticky zone that travels with its projectile and sticks to what it meets.
        private static GameObject Snot()
        {
            GameObject snot = Build.Prefab("Snot");
            Build.Add<NetworkIdentity>(snot);
            Component zone = World.Sticky(snot, 0.5f, LayerMask.GetMask("Obstacles") | 1 << GameScene.GroundLayer);
            Build.Set(zone, "parentOnFirstContact", true);
            Build.Set(zone, "parentableLayerMask", (LayerMask)LayerMask.GetMask("Default", "Prop"));
            return Network(snot);
        }

        // A stream the wand pours while the spell is held: the controller that follows the wand's aim and the
        // view that traces its arc and reports what it hits.
        private static GameObject Stream(string name)
        {
            GameObject prefab = Build.Prefab(name);
            Build.Add<NetworkIdentity>(prefab);
            Component controller = Build.Script(prefab, "ChanneledStream");
            Component view = Build.Script(prefab, "ChanneledStreamView");
            Build.Set(controller, "controllerData", Channel(name, 0.5f));
            Build.Set(controller, "streamVFX", view);
            Build.Set(view, "controller", controller);
            Build.Set(view, "streamParticles", Build.Add<ParticleSystem>(Build.Object("StreamParticles", prefab)));
            Build.Set(view, "splashParticles", Build.Add<ParticleSystem>(Build.Object("SplashParticles", prefab)));
            return Network(prefab);
        }

        // The levitation field: what is inside it when it opens floats before the caster.
        private static GameObject Levitator()
        {
            GameObject prefab = World.SphereTrigger("Levitator", 1.5f, "ChanneledLevitator", out Component levitator);
            Build.Set(levitator, "controllerData", Channel("Levitator", 2f));
            return Network(prefab);
        }

        private static ScriptableObject Channel(string name, float aimDistance)
        {
            ScriptableObject data = Build.Asset("ChanneledData", name);
            Build.Set(data, "aimDistance", aimDistance);
            Build.Set(data, "collisionLayers", (LayerMask)LayerMask.GetMask("Default", "Prop", "Entity"));
            return data;
        }

        // The pawn the AI spells summon: the player's pawn, driven by the AI's input instead of a player's.
        private static GameObject AiPawn()
        {
            GameObject pawn = PawnPrefab.AiDriven("AIPawn", out Component input);
            Component follower = Build.Script(pawn, "PawnAIFollower");
            Build.Set(follower, "_pawn", pawn);
            Build.Set(follower, "_aiInput", input);
            return Network(pawn);
        }

        // The mimic a spell drives a prop through: one it takes over (and leaves), or one it conjures from its list
        // (and takes away again).
        private static GameObject Mimic(string name, params GameObject[] mimicable)
        {
            GameObject prefab = Build.Prefab(name);
            Build.Add<NetworkIdentity>(prefab);
            Component mimic = Build.Script(prefab, "MimicProp");
            Build.Set(mimic, "followTransform", Build.Script(prefab, "FollowTransformSmooth"));
            Build.Set(mimic, "mimicableProps", mimicable);
            Build.Set(mimic, "onlyDestroyValuableObject", mimicable.Length == 0);
            return Network(prefab);
        }

        // The scout's flying eye that the caster steers; flown into an NPC, it hands the NPC to the caster.
        private static GameObject ScoutEye()
        {
            GameObject prefab = Build.Prefab("ScoutEye");
            prefab.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(prefab);
            Build.Add<Rigidbody>(prefab).useGravity = false;
            Build.Add<SphereCollider>(prefab).radius = 0.2f;
            Build.Script(prefab, "Scout");
            Build.Script(prefab, "MindControlOnTrigger");
            return Network(prefab);
        }

        // A summoned fairy: a small flying body with the NPC parts its state machine drives (the lit fairy's lights).
        private static GameObject Fairy(string name, string machine)
        {
            GameObject prefab = Build.Prefab(name);
            prefab.layer = LayerMask.NameToLayer("Entity");
            Build.Add<NetworkIdentity>(prefab);
            Rigidbody body = Build.Add<Rigidbody>(prefab);
            SphereCollider collider = Build.Add<SphereCollider>(prefab);
            collider.radius = 0.15f;
            Component npc = Build.Script(prefab, "NpcBehaviour");
            Component fairy = Build.Script(prefab, machine);
            Build.Set(npc, "rb", body);
            Build.Set(fairy, "_npcBehaviour", npc);
            // It keeps its height over the ground it sees below: the level's floor too.
            LayerMask terrain = LayerMask.GetMask("Default") | 1 << GameScene.GroundLayer;
            if (machine == "FairyStateMachine")
            {
                SetInner(fairy, terrain, "_fairyFollowSettings", "followSettings", "terrainLayer");
                Build.Set(fairy, "fairyCollider", collider);
                Build.Set(fairy, "fairyLight", Build.Add<Light>(Build.Object("Light", prefab)));
                Build.Set(fairy, "fairyPointLight", Build.Add<Light>(Build.Object("PointLight", prefab)));
            }
            else
            {
                SetInner(fairy, terrain, "_healFairyFollowSettings", "followHealSettings", "terrainLayer");
            }
            return Network(prefab);
        }

        // A field inside the [Serializable] settings a script holds.
        private static void SetInner(object target, object value, params string[] path)
        {
            for (int i = 0; i < path.Length - 1 && target != null; i++)
            {
                target = FindField(target.GetType(), path[i])?.GetValue(target);
            }
            Build.Set(target, path[path.Length - 1], value);
        }

        private static System.Reflection.FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                System.Reflection.FieldInfo field = t.GetField(name, Flags | System.Reflection.BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        // A prop a spell conjures: a networked physics body that spells and streams can tag.
        private static GameObject SpawnedProp(string name, float mass, float size)
        {
            GameObject prefab = Build.Prefab(name);
            Props.Body(prefab, Vector3.one * size, mass);
            Build.Script(prefab, "TaggableObject");
            Build.Script(prefab, "PropSpawnable");
            return Network(prefab);
        }

        // A prop the pawn can pick up and hold: a networked physics body with the puppet prop that the hand's
        // muscle carries.
        private static GameObject Prop(string name, float mass, Vector3 size)
        {
            GameObject prefab = Build.Prefab(name);
            Props.Body(prefab, size, mass);
            Build.Add<PuppetMasterProp>(prefab).meshRoot = Build.Object("Mesh", prefab).transform;
            return prefab;
        }

        // A visual effect (no art here): a particle system that plays once, with the scripts named.
        public static GameObject Vfx(string name, params string[] scripts)
        {
            GameObject prefab = Build.Prefab(name);
            Build.Add<ParticleSystem>(prefab);
            foreach (string script in scripts)
            {
                Build.Script(prefab, script);
            }
            return prefab;
        }

        // A prefab the server spawns: the network manager's spawnable prefabs list it.
        private static GameObject Network(GameObject prefab)
        {
            ((NetworkManager)_networkManager)?.spawnPrefabs.Add(prefab);
            return prefab;
        }

        private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
    }
}
