using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;

namespace Host
{
    // The world's interactive pieces (doors, ladders, traps, triggers, zones), as a level's prefabs hold
    // them: blank boxes and triggers with their scripts. Each builder returns the object placed at the
    // given position; a networked one is spawned with the scene, or by the caller once the server runs.
    public static class World
    {
        // Interactables are found on the prop layer (the pawn's vision looks there).
        public static int PropLayer => LayerMask.NameToLayer("Prop");

        // A door that swings on its hinge at its left (-x) edge (origin on the floor), with a lock beside its right
        // edge on the front (-z) side: the prefab a dungeon's doorway spawns (GameplayDoor's door), unlocked unless
        // placed locked.
        public static GameObject LockableDoorPrefab(float width = 1f)
        {
            GameObject door = Build.Prefab("LockableDoor");
            Build.Add<NetworkIdentity>(door);
            door.layer = PropLayer;
            Box(door, new Vector3(width, 2f, 0.1f), false).center = new Vector3(0f, 1f, 0f);
            Rigidbody body = Build.Add<Rigidbody>(door);
            body.mass = 20f;
            body.useGravity = false;
            HingeJoint hinge = Build.Add<HingeJoint>(door);
            hinge.anchor = new Vector3(-width / 2f, 0f, 0f);
            hinge.axis = Vector3.up;
            Component script = Build.Script(door, "LockableDoor");
            Build.Set(script, "doorRigidbody", body);
            Build.Set(script, "lockTransform", Build.Object("Lock", door, new Vector3(width * 0.35f, 0.5f, -0.3f)).transform);
            foreach (string sequence in new[] { "lockAndKeySequenceFront", "lockAndKeySequenceBack", "sliderTypeSequenceFront", "sliderTypeSequenceBack" })
            {
                GameObject animator = Build.Object(sequence, door);
                Build.Add<Animator>(animator);
                Build.Set(script, sequence, Build.Script(animator, "LockSequenceAnimator"));
            }
            Build.Wire(script, 1, door);
            return door;
        }

        public static Component LockableDoor(Vector3 position, bool startLocked, GameObject parent = null)
        {
            Rigidbody door = Place<Rigidbody>(LockableDoorPrefab(), position, parent);
            Component script = door.GetComponent(Build.ScriptType("LockableDoor"));
            Build.Set(script, "startLocked", startLocked);
            return script;
        }

        // A ladder standing on the floor, climbed from its front (-z) side; at the top the climber steps off
        // stepOff forward of it (onto what it leans on).
        public static Component Ladder(Vector3 position, float height = 3f, GameObject parent = null, float stepOff = 0f)
        {
            GameObject ladder = Begin("Ladder", position, parent);
            ladder.layer = PropLayer;
            Box(ladder, new Vector3(0.6f, height, 0.1f), false).center = new Vector3(0f, height / 2f, 0f);
            Component script = Build.Script(ladder, "Ladder");
            Build.Set(script, "bottomReference", Build.Object("BottomReference", ladder).transform);
            Build.Set(script, "topReference", Build.Object("TopReference", ladder, new Vector3(0f, height, stepOff)).transform);
            return Done(script);
        }

        // A floor plate that sets off its triggerables when something of its layers steps on it.
        public static Component PressurePlate(Vector3 position, params Component[] triggerables)
        {
            GameObject plate = Begin("PressurePlate", position);
            BoxCollider trigger = Box(plate, new Vector3(1f, 0.4f, 1f), true);
            trigger.center = new Vector3(0f, 0.2f, 0f);
            Component script = Build.Script(plate, "PressurePlate");
            Build.Set(script, "plateTransform", Build.Object("Plate", plate).transform);
            Build.Set(script, "triggerCollider", trigger);
            Build.Set(script, "triggerLayer", (LayerMask)~0);
            Build.Set(script, "triggerableComponents", triggerables);
            return Done(script);
        }

        // A physical floor button: a weight pushing its button body down into its press trigger sets off its
        // triggerables (its joint holds the button up; the button does not fall on its own).
        public static Component PhysicsButton(Vector3 position, params Component[] triggerables)
        {
            GameObject plate = Begin("PressurePlatePhysics", position);
            Component script = Build.Script(plate, "PressurePlatePhysics");
            GameObject button = Build.Object("Button", plate, new Vector3(0f, 0.1f, 0f));
            Box(button, new Vector3(0.8f, 0.1f, 0.8f), false);
            Rigidbody body = Build.Add<Rigidbody>(button);
            body.useGravity = false;
            body.mass = 0.5f;
            body.constraints = RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            ConfigurableJoint joint = Build.Add<ConfigurableJoint>(button);
            joint.linearLimit = new SoftJointLimit { limit = 0.08f };
            BoxCollider trigger = Box(plate, new Vector3(0.8f, 0.05f, 0.8f), true);
            trigger.center = new Vector3(0f, -0.05f, 0f);
            Build.Set(script, "buttonRigidbody", body);
            Build.Set(script, "buttonJoint", joint);
            Build.Set(script, "pressTriggerCollider", trigger);
            Build.Set(script, "triggerableComponents", triggerables);
            return Done(script);
        }

        // A wall dart shooter: fires its darts (hitboxes) along its forward when triggered.
        public static Component DartTrap(Vector3 position, Quaternion rotation)
        {
            GameObject trap = Begin("DartTrap", position);
            trap.transform.rotation = rotation;
            Component script = Build.Script(trap, "DartTrap");
            GameObject dart = Build.Prefab("Dart");
            Build.Add<NetworkIdentity>(dart);
            Build.Add<Rigidbody>(dart).useGravity = false;
            Build.Add<SphereCollider>(dart).isTrigger = true;
            Build.Script(dart, "HitboxBase");
            Build.Set(script, "hitboxPrefab", dart);
            return Done(script);
        }

        // Floor spikes that rise on their own every few seconds; the spikes' hitbox hurts while raised.
        public static Component SpikeTrap(Vector3 position)
        {
            GameObject trap = Begin("SpikeTrap", position);
            Component script = Build.Script(trap, "SpikeTrap");
            GameObject spikes = Build.Object("Spikes", trap);
            BoxCollider collider = Box(spikes, new Vector3(1f, 0.6f, 1f), true);
            collider.center = new Vector3(0f, 0.3f, 0f);
            collider.enabled = false;
            Component hitbox = Build.Script(spikes, "HitboxBase");
            Build.Set(hitbox, "damage", 20);
            Build.Set(script, "spikeCollider", collider);
            Build.Set(script, "spikeAnimator", Build.Add<Animator>(spikes));
            Build.Set(script, "idleStateName", "Idle");
            Build.Set(script, "raisingStateName", "Raising");
            Build.Set(script, "raisedStateName", "Raised");
            Build.Set(script, "resetStateName", "Reset");
            return Done(script);
        }

        // A bomb that explodes (a blast that hurts and throws) as soon as a flame lights it.
        public static Component TimedBomb(Vector3 position)
        {
            GameObject bomb = Begin("TimedBomb", position);
            Build.Add<SphereCollider>(bomb).radius = 0.3f;
            Build.Add<Rigidbody>(bomb).isKinematic = true;
            return Done(Bomb(bomb, Explosion(3f, 40)));
        }

        // A bomb's fuse (TimedBomb) on its body: the root that flickers, its look, the fuse that burns down and
        // the explosion it spawns.
        public static Component Bomb(GameObject bomb, NetworkIdentity explosion)
        {
            Component script = Build.Script(bomb, "TimedBomb");
            GameObject root = Build.Object("Root", bomb);
            Build.Set(script, "rootTransform", root.transform);
            Build.Set(script, "bombRenderer", Renderer(root));
            Build.Set(script, "fuseTransform", Build.Object("Fuse", root).transform);
            Build.Set(script, "explosionHitboxPrefab", explosion);
            return script;
        }

        // A networked trigger sphere prefab with its script (a hitbox, a splash, a mine); a ttl above zero makes
        // it short-lived.
        public static GameObject SphereTrigger(string name, float radius, string script, out Component hit, float ttl = 0f, Vector3 center = default)
        {
            GameObject prefab = Build.Prefab(name);
            Build.Add<NetworkIdentity>(prefab);
            SphereCollider sphere = Build.Add<SphereCollider>(prefab);
            sphere.isTrigger = true;
            sphere.radius = radius;
            sphere.center = center;
            hit = Build.Script(prefab, script);
            if (ttl > 0f)
            {
                Build.Set(hit, "doTtl", true);
                Build.Set(hit, "ttl", ttl);
            }
            return prefab;
        }

        // An explosion: a short-lived push zone that hurts and throws what it catches away from its centre.
        public static NetworkIdentity Explosion(float radius, int damage)
        {
            GameObject explosion = SphereTrigger("Explosion", radius, "PushZoneHitbox", out Component hitbox, 0.2f);
            Build.Set(hitbox, "damage", damage);
            return explosion.GetComponent<NetworkIdentity>();
        }

        // A trigger volume that sends a pawn walking into it to its target.
        public static Component TeleportOnTrigger(Vector3 position, Vector3 target)
        {
            GameObject teleport = Begin("TeleportOnTrigger", position);
            Box(teleport, new Vector3(1f, 2f, 1f), true).center = new Vector3(0f, 1f, 0f);
            Component script = Build.Script(teleport, "TeleportOnTrigger");
            Build.Set(script, "teleportTarget", Build.Object("TeleportTarget", null, target).transform);
            return Done(script);
        }

        // A kill volume below the level: what falls in is sent back (pawns) or removed.
        public static Component FallZone(Vector3 position, Vector3 size)
        {
            GameObject zone = Build.Object("FallZone", null, position);
            zone.SetActive(false);
            Box(zone, size, true);
            Component script = Build.Script(zone, "FallZone");
            zone.SetActive(true);
            return script;
        }

        // A floor platform that carries what stands on it along its waypoints (offsets from where it starts).
        public static Component MovingPlatform(Vector3 position, float cycleDuration, params Vector3[] waypoints)
        {
            GameObject platform = Begin("MovingPlatform", position);
            platform.layer = GameScene.GroundLayer;
            Box(platform, new Vector3(3f, 0.5f, 3f), false).center = new Vector3(0f, -0.25f, 0f);
            Build.Add<Rigidbody>(platform).isKinematic = true;
            Component script = Build.Script(platform, "MovingPlatform");
            Build.Set(script, "waypoints", waypoints);
            Build.Set(script, "cycleDuration", cycleDuration);
            return Done(script);
        }

        // A wall that looks solid and dissolves when a pawn walks into it; one that may stay solid is solid
        // when its chance says so.
        public static Component FakeWall(Vector3 position, float staySolidChance = -1f)
        {
            GameObject wall = Begin("FakeWall", position);
            Box(wall, new Vector3(3f, 3f, 0.5f), true).center = new Vector3(0f, 1.5f, 0f);
            Component script = Build.Script(wall, "FakeWall");
            Build.SetList(script, "fadeRenderers", Renderer(Build.Object("Mesh", wall)));
            GameObject vfx = Build.Object("RevealVfx", wall);
            vfx.SetActive(false);
            Build.Set(script, "revealVfxInstance", vfx);
            Build.Set(script, "nonReveableChance", staySolidChance >= 0f);
            Build.Set(script, "nonRevealableChance", 1f - staySolidChance);
            return Done(script);
        }

        // A portcullis on its object (a part of what closes it): its blocker stands while closed, its gate
        // slides into the floor when it opens.
        public static Component ClosingGate(GameObject gate)
        {
            Component script = Build.Script(gate, "ClosingGate");
            GameObject blocker = Build.Object("Blocker", gate);
            Box(blocker, new Vector3(3f, 3f, 0.3f), false).center = new Vector3(0f, 1.5f, 0f);
            Build.Set(script, "blockerObject", blocker);
            Build.Set(script, "gateAnimTransform", Build.Object("Gate", gate).transform);
            Build.Set(script, "gateHeight", 3f);
            return script;
        }

        // A lever (or button): interacting with it sets off its triggerables.
        public static Component Lever(Vector3 position, params Component[] triggerables)
        {
            GameObject lever = Begin("Lever", position);
            lever.layer = PropLayer;
            Box(lever, new Vector3(0.3f, 0.6f, 0.3f), false);
            Component script = Build.Script(lever, "Interactable");
            Build.Set(script, "triggerableComponents", triggerables);
            return Done(script);
        }

        // A triggerable part that switches on and off, moving its target between its off and on poses.
        public static Component Toggle(Vector3 position, Vector3 onPosition, bool autoReset)
        {
            GameObject toggle = Begin("TriggerActionableToggle", position);
            Component script = Build.Script(toggle, "TriggerActionableToggle");
            GameObject target = Build.Object("Target", toggle);
            Build.Set(script, "_target", target.transform);
            Build.Set(script, "_setActiveObj", Build.Object("OnObject", toggle));
            Build.Set(script, "_lerpPosition", true);
            Build.Set(script, "_onPosition", onPosition);
            Build.Set(script, "_lerpDuration", 0.5f);
            Build.Set(script, "_autoReset", autoReset);
            Build.Set(script, "_autoResetDelay", 2f);
            return Done(script);
        }

        // A triggerable part that turns its body to the next of its rotation steps.
        public static Component Rotator(Vector3 position, params Vector3[] steps)
        {
            GameObject rotator = Begin("TriggerRotator", position);
            Component script = Build.Script(rotator, "TriggerRotator");
            GameObject target = Build.Object("Target", rotator);
            Rigidbody body = Build.Add<Rigidbody>(target);
            body.isKinematic = true;
            Build.Set(script, "_target", body);
            Build.Set(script, "_rotationSteps", steps);
            Build.Set(script, "_rotationDuration", 0.5f);
            return Done(script);
        }

        // A tap: triggered, its knob turns and its stream of water runs (or stops).
        public static Component WaterStream(Vector3 position)
        {
            GameObject tap = Begin("TriggerWaterStream", position);
            Component script = Build.Script(tap, "TriggerWaterStream");
            Build.Set(script, "_knobTarget", Build.Object("Knob", tap).transform);
            ParticleSystem stream = Build.Add<ParticleSystem>(Build.Object("Stream", tap));
            ParticleSystem.MainModule main = stream.main;
            main.playOnAwake = false;
            Build.Set(script, "_waterStreamPs", stream);
            Build.Set(script, "_lerpRotation", true);
            Build.Set(script, "_onRotation", new Vector3(0f, 0f, 90f));
            Build.Set(script, "_lerpDuration", 0.5f);
            return Done(script);
        }

        // A triggerable part with an open and a close animation (a trapdoor, a shutter).
        public static Component AnimatedTransform(Vector3 position, bool closed)
        {
            GameObject part = Begin("TriggerAnimatedTransform", position);
            Component script = Build.Script(part, "TriggerAnimatedTransform");
            Build.Set(script, "transformAnimator", Build.Add<Animator>(Build.Object("Model", part)));
            Build.Set(script, "isClosed", closed);
            return Done(script);
        }

        // A puddle a stream leaves: bodies in it get its drag and pawns cannot steer in the air.
        public static Component StickyZone(Vector3 position, float radius = 1.5f)
        {
            GameObject zone = Begin("AreaStickyZone", position);
            Build.Add<Rigidbody>(zone).isKinematic = true;
            return Done(Sticky(zone, radius, 1 << GameScene.GroundLayer));
        }

        // A sticky zone's sphere and script (AreaStickyZone) on its body, which follows what it sticks to.
        public static Component Sticky(GameObject zone, float radius, LayerMask walls)
        {
            SphereCollider sphere = Build.Add<SphereCollider>(zone);
            sphere.radius = radius;
            sphere.isTrigger = true;
            Component script = Build.Script(zone, "AreaStickyZone");
            Build.Set(script, "_followTransform", Build.Script(zone, "FollowTransformAndRotation"));
            Build.Set(script, "wallLayer", walls);
            Build.Set(script, "snapshotEvent", EventReference.Find("snapshot:/InSticky"));
            return script;
        }

        // A slowing area (sludge, lava): bodies in it get its drag and are pulled towards its middle.
        public static Component SlowZone(Vector3 position, Vector3 size)
        {
            GameObject zone = Begin("AreaSlowZone", position);
            BoxCollider box = Box(zone, size, true);
            Component script = Build.Script(zone, "AreaSlowZone");
            Build.Set(script, "areaCollider", box);
            Build.Set(script, "snapshotEvent", EventReference.Find("snapshot:/InSlowZone"));
            return Done(script);
        }

        // A toilet: a prop dropped into its bowl spins down the drain, clogging it; the handle on its tank behind
        // the bowl flushes. The bowl reaches below the floor, as nothing holds a body up here while it spins.
        public static Component Toilet(Vector3 position, GameObject parent = null)
        {
            GameObject toilet = Begin("Toilet", position, parent);
            Box(toilet, new Vector3(0.8f, 3f, 0.8f), true).center = new Vector3(0f, -0.5f, 0f);
            Component script = Build.Script(toilet, "FlushCloggedComponent");
            GameObject handle = Build.Object("Handle", toilet, new Vector3(0f, 1f, 0.5f));
            handle.layer = PropLayer;
            Box(handle, new Vector3(0.3f, 0.3f, 0.3f), false);
            Component interactable = Build.Script(handle, "Interactable");
            Build.SetList(interactable, "triggerableComponents", script);
            Build.Set(script, "interactable", interactable);
            Build.Set(script, "toiletFlushPoint", Build.Object("FlushPoint", toilet, new Vector3(0f, 0.2f, 0f)).transform);
            Build.Set(script, "cloggedObj", Build.Object("Clogged", toilet));
            Build.Set(script, "flushSpinDuration", 0.5f);
            Build.Set(script, "spinRadius", 0.2f);
            Build.Set(script, "triggerLayer", (LayerMask)(1 << PropLayer));
            return Done(script);
        }

        // A flame (torch, brazier) on its object: while lit it sets alight what is in its trigger.
        public static Component Igniter(GameObject flame, bool lit)
        {
            SphereCollider sphere = Build.Add<SphereCollider>(flame);
            sphere.radius = 0.75f;
            sphere.isTrigger = true;
            Component script = Build.Script(flame, "Igniter");
            Build.Set(script, "startIgnited", lit);
            Build.SetList(script, "litObjects", Build.Object("Flame", flame));
            return script;
        }

        // Water (a basin, a fountain): puts out what enters it.
        public static Component Extinguisher(Vector3 position, Vector3 size)
        {
            GameObject water = Build.Object("Extinguisher", null, position);
            water.SetActive(false);
            Box(water, size, true);
            Component script = Build.Script(water, "Extinguisher");
            water.SetActive(true);
            return script;
        }

        // A loose networked barrel that tags, flames, zones and pushes act on; stuck in
        // place (kinematic, until someone frees it) when stuck.
        public static GameObject BarrelPrefab(bool stuck = false)
        {
            GameObject barrel = Build.Prefab(stuck ? "StuckBarrel" : "Barrel");
            Props.Body(barrel, new Vector3(0.5f, 0.5f, 0.5f), 5f);
            Rigidbody body = barrel.GetComponent<Rigidbody>();
            body.isKinematic = stuck;
            Component interactable = Build.Script(barrel, "PhysicsPropInteractable");
            Build.Script(barrel, "TaggableObject");
            if (stuck)
            {
                Component unstick = Build.Script(barrel, "UnstickTrigger");
                Build.Set(unstick, "rb", body);
                Build.Set(unstick, "interactable", interactable);
            }
            Build.Wire(interactable, 1, barrel);
            return barrel;
        }

        public static Rigidbody Barrel(Vector3 position, bool stuck = false)
        {
            GameObject barrel = Object.Instantiate(BarrelPrefab(stuck), position, Quaternion.identity);
            return Spawned(barrel.GetComponent<Rigidbody>());
        }

        // Spawns its prefab (a barrel) once every flame it watches is lit.
        public static Component IgniteSpawner(Vector3 position, params Component[] igniters)
        {
            GameObject spawner = Begin("EntityIgniteTriggerSpawner", position);
            Component script = Build.Script(spawner, "EntityIgniteTriggerSpawner");
            Build.Set(script, "igniters", igniters);
            Build.Set(script, "prefabSpawnPoint", spawner.transform);
            Build.Set(script, "networkIdentityPrefab", BarrelPrefab());
            return Done(script);
        }

        // Adds its tags to an object when something (a plate, a lever) triggers it.
        public static Component AddTags(Component taggable, params Object[] tags)
        {
            GameObject trigger = Begin("AddTagTrigger", taggable.transform.position);
            Component script = Build.Script(trigger, "AddTagTrigger");
            Build.Set(script, "taggableObject", taggable);
            Build.Set(script, "tagsToAdd", tags);
            return Done(script);
        }

        // The hub's pieces, in its east region (GameScene.cs): the books on their lecterns and the orbs, the
        // brewing corner (cauldron, recipe book, herbs, bottles; mushrooms come from the basement), the held
        // props on the floor, the toilet and a lockable door.
        public static readonly Vector3 GrimoirePosition = new Vector3(18f, 1.2f, 6f);
        public static readonly Vector3 BestiaryPosition = new Vector3(20f, 1.2f, 6f);
        public static readonly Vector3 DisplayOrbPosition = new Vector3(22f, 1.5f, 6f);
        public static readonly Vector3 ViewerOrbPosition = new Vector3(24f, 1.5f, 6f);
        public static readonly Vector3 FloatingOrbPosition = new Vector3(18f, 1.5f, 10f);
        public static readonly Vector3 CauldronPosition = new Vector3(20f, 0f, 0f);
        public static readonly Vector3 FirstHubProp = new Vector3(16f, 0.15f, -4f);
        public static readonly Vector3 ToiletPosition = new Vector3(26f, 0f, 0f);
        public static readonly Vector3 HubDoorPosition = new Vector3(28f, 0f, 10f);

        public static void Hub(GameObject hub)
        {
            GameObject wand = Object.FindFirstObjectByType<NetworkManager>()?.spawnPrefabs.Find(p => p.name == Spells.WandName);
            Book("GrimoireController", GrimoirePosition, hub, Page("Welcome", false), Page("Basics", false), Page("Wand", true, wand),
                Page("Fireball", true), Page("Push", false));
            Book("BestiaryController", BestiaryPosition, hub, Page("Goblin", false), Page("Slime", false));
            DisplayOrb(DisplayOrbPosition, hub, "DISPLAY_ORB_WELCOME", "DISPLAY_ORB_QUOTA", "DISPLAY_ORB_GOOD_LUCK");
            ViewerOrb(ViewerOrbPosition, hub);
            FloatingOrb(FloatingOrbPosition, hub);

            GameObject herb = Prop("Herb", "NetworkPuppetProp", "ITEM_HERB");
            GameObject mushroom = Economy.IngredientPrefab;
            GameObject brew = Prop("HealingBrew", "NetworkPuppetProp", "ITEM_HEALING_BREW");
            GameObject glow = Prop("GlowBrew", "NetworkPuppetProp", "ITEM_GLOW_BREW");
            GameObject sludge = Prop("Sludge", "NetworkPuppetProp", "ITEM_SLUDGE");
            GameObject bottle = Prop("EmptyBottle", "NetworkPuppetProp", "ITEM_EMPTY_BOTTLE");
            ScriptableObject[] recipes = { Recipe(brew, 2, new[] { herb, mushroom }), Recipe(glow, 1, new GameObject[0], mushroom) };
            Cauldron(CauldronPosition, hub, recipes, new[] { sludge }, bottle);
            GameObject[] props = { RecipeBook(recipes), herb, herb, bottle, bottle, WritableBook(), Instrument(), CandleHolder(60f), Ducky(), OrbProp() };
            for (int i = 0; i < props.Length; i++)
            {
                Place<Rigidbody>(props[i], FirstHubProp + new Vector3(i, 0f, 0f), hub);
            }
            Register(herb, brew, glow, sludge, bottle, props[0], props[5], props[6], props[7], props[8], props[9]);

            Toilet(ToiletPosition, hub);
            LockableDoor(HubDoorPosition, true, hub);
        }

        // The hub's traps and triggers, each an object of its own as a level's are (a flame or water tells what
        // enters it by its root): in the north-east court (GameScene.cs) the dart and gate plates, the spikes, the
        // lever with its bars, wheel and tap, the platform, the fake wall, the sticky and slow floors and a stuck
        // barrel over a physical button that sets alight what weighs it down; south of the brewing corner the fire:
        // a fire pot to shove about, a basin, a barrel, a torch that brings a barrel once lit, and a bomb.
        public static readonly Vector3 DartPlatePosition = new Vector3(13.5f, 0f, 18f);
        public static readonly Vector3 GatePlatePosition = new Vector3(17f, 0f, 18f);
        public static readonly Vector3 LeverPosition = new Vector3(17f, 1.2f, 23f);

        public static void Traps()
        {
            PressurePlate(DartPlatePosition, DartTrap(new Vector3(13.5f, 1f, 22.5f), Quaternion.LookRotation(Vector3.back)));
            PressurePlate(GatePlatePosition, AnimatedTransform(new Vector3(17f, 0f, 20f), true));
            SpikeTrap(new Vector3(20.5f, 0f, 18f));
            Lever(LeverPosition, Toggle(new Vector3(15.5f, 0f, 24.5f), new Vector3(0f, 2f, 0f), true),
                Rotator(new Vector3(18.5f, 0f, 24.5f), Vector3.zero, new Vector3(0f, 90f, 0f), new Vector3(0f, 180f, 0f)), WaterStream(new Vector3(17f, 1f, 25f)));
            MovingPlatform(new Vector3(13.5f, 0.1f, 25f), 4f, Vector3.zero, new Vector3(0f, 0f, 5f));
            FakeWall(new Vector3(17f, 0f, 29.5f));
            Build.Set(StickyZone(new Vector3(20.5f, 0.5f, 21.5f)), "initialTtl", float.MaxValue);
            SlowZone(new Vector3(20.5f, 0.5f, 26f), new Vector3(3f, 1f, 3f));
            Rigidbody stuck = Barrel(new Vector3(20.5f, 1.5f, 29.5f), stuck: true);
            PhysicsButton(new Vector3(20.5f, 0f, 29.5f), AddTags(stuck.GetComponent(Build.ScriptType("TaggableObject")), ZALVIFEN.TagReferences.BurningTag));

            Extinguisher(new Vector3(16f, 0.5f, -9f), new Vector3(2f, 1f, 2f));
            Barrel(new Vector3(18f, 0.25f, -9f));
            GameObject pot = Begin("FirePot", new Vector3(20f, 0.2f, -9f));
            Props.Body(pot, new Vector3(0.5f, 0.4f, 0.5f), 5f);
            Build.Set(Igniter(Build.Object("Fire", pot, new Vector3(0f, 0.4f, 0f)), true), "reigniteOnRoundEnd", true);
            Done(Build.Script(pot, "PhysicsPropInteractable"));
            Vector3 torch = new Vector3(22f, 1f, -9f);
            IgniteSpawner(torch + new Vector3(0f, -0.5f, -2f), Done(Igniter(Begin("Torch", torch), false)));
            TimedBomb(new Vector3(29f, 0.3f, -9f));
        }

        // The network manager spawns (and restores saved) props by their prefab's asset id.
        private static void Register(params GameObject[] prefabs)
        {
            Object.FindFirstObjectByType<NetworkManager>()?.spawnPrefabs.AddRange(prefabs);
        }

        // A book on a lectern, read by interacting with it: it opens to its first page, Fire and Use turn its
        // unlocked pages, walking away closes it.
        public static Component Book(string kind, Vector3 position, GameObject parent, params ScriptableObject[] pages)
        {
            GameObject book = Begin(kind.Replace("Controller", string.Empty), position, parent);
            book.layer = PropLayer;
            Box(book, new Vector3(0.6f, 0.4f, 0.4f), false);
            Component script = Build.Script(book, kind);
            Component interactable = Build.Script(book, "Interactable");
            Component emote = Build.Script(book, "PawnEmoteInteractTrigger");
            Build.Set(emote, "interactable", interactable);
            Build.Set(emote, "emoteAnimState", "ReadBook");
            Build.Set(script, "_interactable", interactable);
            Build.Set(script, "_pawnEmoteInteractTrigger", emote);
            Build.Set(script, "_anim", Build.Add<Animator>(Build.Object("Model", book)));
            Build.Set(script, "_pageData", pages);
            Build.Wire(emote, 1, book);
            return Done(script);
        }

        // A book page: its two sides are blank page prefabs; a grimoire's page of a wand opens (and unlocks)
        // when its reader holds that wand.
        public static ScriptableObject Page(string title, bool startLocked, GameObject wand = null)
        {
            ScriptableObject page = Build.Asset("BookPageData", title);
            Build.Set(page, "Title", title);
            Build.Set(page, "StartLocked", startLocked);
            Build.Set(page, "LeftPagePrefab", Build.Prefab(title + "Left"));
            Build.Set(page, "RightPagePrefab", Build.Prefab(title + "Right"));
            Build.Set(page, "AssociatedWand", wand);
            return page;
        }

        // An orb that, touched, shows one of its messages (or the score) above it for a while.
        public static Component DisplayOrb(Vector3 position, GameObject parent, params string[] messages)
        {
            GameObject orb = Begin("DisplayOrb", position, parent);
            orb.layer = PropLayer;
            Build.Add<SphereCollider>(orb).radius = 0.3f;
            return Done(OrbDisplay(orb, new Vector3(0f, 1f, 0f), messages));
        }

        // An orb's display (DisplayOrb): the text it shows at displayAt, its effects and its messages.
        public static Component OrbDisplay(GameObject orb, Vector3 displayAt, params string[] messages)
        {
            Component script = Build.Script(orb, "DisplayOrb");
            GameObject display = Build.Object("Display", orb, displayAt);
            Build.Set(script, "displayRoot", display.transform);
            TextMeshPro text = Build.Add<TextMeshPro>(Build.Object("Text", display));
            text.text = messages.Length > 0 ? messages[0] : string.Empty;
            Build.Set(script, "displayText", text);
            Build.Set(script, "displayLoopVfx", Build.Add<ParticleSystem>(Build.Object("DisplayLoop", display)));
            Build.Set(script, "orbLoopVfx", Build.Add<ParticleSystem>(Build.Object("OrbLoop", orb)));
            Build.Set(script, "orbVfxObj", Build.Object("OrbVfx", orb));
            Build.Set(script, "alphaCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f));
            Build.Set(script, "scaleCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f));
            Build.Set(script, "displayMessages", messages);
            return script;
        }

        // An orb that, touched, shows through its own camera another living player far from it, in turn.
        public static Component ViewerOrb(Vector3 position, GameObject parent)
        {
            GameObject orb = Begin("PlayerViewerOrb", position, parent);
            orb.layer = PropLayer;
            Build.Add<SphereCollider>(orb).radius = 0.3f;
            Component script = Build.Script(orb, "PlayerViewerOrb");
            GameObject holder = Build.Object("CameraHolder", orb);
            Build.Set(script, "cameraHolder", holder);
            Build.Set(script, "viewerCamera", Build.Add<Camera>(holder));
            GameObject display = Build.Object("Display", orb, new Vector3(0f, 1f, 0f));
            Build.Set(script, "displayRoot", display.transform);
            Build.Set(script, "displayRenderer", Renderer(display));
            Build.Set(script, "orbLoopVfx", Build.Add<ParticleSystem>(Build.Object("OrbLoop", orb)));
            Build.Set(script, "orbVfxObj", Build.Object("OrbVfx", orb));
            Build.Set(script, "noPlayersToWatchKey", "VIEWER_ORB_NO_PLAYERS");
            return Done(script);
        }

        // A glass orb that hovers on its own and can be grabbed; a hard knock puts it out, a harder one breaks it.
        public static Component FloatingOrb(Vector3 position, GameObject parent)
        {
            GameObject orb = Begin("FloatingOrb", position, parent);
            orb.layer = PropLayer;
            Build.Add<SphereCollider>(orb).radius = 0.25f;
            Build.Add<Rigidbody>(orb).mass = 1f;
            Build.Script(orb, "HeightMaintainer");
            Component script = Build.Script(orb, "FloatingOrb");
            Build.Set(script, "orbRenderer", Renderer(orb));
            Build.Set(script, "disabledMaterial", new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "OrbDisabled" });
            Build.Set(script, "breakVFX", Spells.Vfx("OrbBreakVfx"));
            Build.Set(script, "disableVFX", Spells.Vfx("OrbDisableVfx"));
            return Done(script);
        }

        // A prop the hands and the inventory take (the items' prop), with an icon its item data shows (recipes).
        public static GameObject Prop(string name, string script, string itemKey)
        {
            GameObject prefab = Items.Prop(name, script, itemKey);
            Build.Set(prefab.GetComponent(Build.ScriptType(script)), "itemData", ItemData(itemKey));
            return prefab;
        }

        public static object ItemData(string key)
        {
            object data = System.Activator.CreateInstance(Build.ScriptType("ItemData"));
            Build.Set(data, "localisationKey", key);
            Build.Set(data, "icon", Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), Vector2.zero));
            return data;
        }

        // A prefab's copy placed in the world: one placed with a scene (a parent given) spawns with the scene, else
        // now. Either lies at the root, where the game's code finds a networked object by what it hits (transform.root).
        public static T Place<T>(GameObject prefab, Vector3 position, GameObject parent = null) where T : Component
        {
            GameObject go = Object.Instantiate(prefab, position, Quaternion.identity);
            go.name = prefab.name;
            return parent != null ? go.GetComponent<T>() : Spawned(go.GetComponent<T>());
        }

        // A blank book a held pawn opens and writes in: Use starts writing into its pages' fields.
        public static GameObject WritableBook()
        {
            GameObject prefab = Prop("WritableBook", "NetworkPuppetPropBookWritable", "ITEM_WRITABLE_BOOK");
            Component book = Build.Script(prefab, "NetworkPuppetPropBookWritable");
            BookPages(prefab, book);
            GameObject canvas = Ui.Canvas("Canvas", prefab);
            RectTransform contents = Ui.Node("Contents", canvas).GetComponent<RectTransform>();
            var fields = new TMP_InputField[2];
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = Build.Add<TMP_InputField>(Ui.Node("Page" + i, contents.gameObject));
            }
            Build.Set(book, "_canvas", canvas.transform);
            Build.Set(book, "_contentsRoot", contents);
            Build.Set(book, "_inputFieldPages", fields);
            Build.Set(book, "writtenPages", new[] { string.Empty, string.Empty });
            Build.Wire(book, 1, prefab);
            return prefab;
        }

        // A recipe book: its two pages show two of its recipes, their ingredients and their result.
        public static GameObject RecipeBook(params ScriptableObject[] recipes)
        {
            GameObject prefab = Prop("RecipeBook", "NetworkPuppetPropBook", "ITEM_RECIPE_BOOK");
            Component book = Build.Script(prefab, "NetworkPuppetPropBook");
            BookPages(prefab, book);
            Component script = Build.Script(prefab, "PropBookRecipes");
            Build.Set(script, "recipes", recipes);
            GameObject canvas = Ui.Canvas("Canvas", prefab);
            for (int page = 1; page <= 2; page++)
            {
                object entry = System.Activator.CreateInstance(Build.ScriptType("PropBookRecipes").GetNestedType("Page"));
                var images = new UnityEngine.UI.Image[3];
                for (int i = 0; i < images.Length; i++)
                {
                    images[i] = Build.Add<UnityEngine.UI.Image>(Ui.Node($"Page{page}Ingredient{i}", canvas));
                }
                Build.Set(entry, "ingredientsImages", images);
                Build.Set(entry, "potionResultImage", Build.Add<UnityEngine.UI.Image>(Ui.Node($"Page{page}Result", canvas)));
                Build.Set(script, "recipesPage" + page, entry);
            }
            Build.Wire(book, 1, prefab);
            return prefab;
        }

        // The two page bodies a held book opens.
        private static void BookPages(GameObject prefab, Component book)
        {
            foreach (string side in new[] { "leftSidePage", "rightSidePage" })
            {
                GameObject page = Build.Object(side, prefab);
                Build.Add<BoxCollider>(page).size = new Vector3(0.2f, 0.01f, 0.3f);
                Build.Add<Rigidbody>(page).isKinematic = true;
                Build.Set(book, side, page.GetComponent<Rigidbody>());
            }
            Build.Set(book, "_pageLayer", "BookPage");
            Build.Set(book, "leftSidePageRotation", Quaternion.Euler(0f, 0f, 80f));
            Build.Set(book, "rightSidePageRotation", Quaternion.Euler(0f, 0f, -80f));
            Build.Set(book, "leftSideClosedPageRotation", Quaternion.identity);
            Build.Set(book, "rightSideClosedPageRotation", Quaternion.identity);
        }

        // A brewing recipe: every required ingredient and one of the any-required ones give its result.
        public static ScriptableObject Recipe(GameObject result, int count, GameObject[] required, params GameObject[] anyRequired)
        {
            ScriptableObject recipe = Build.Asset("RecipeSO", result.name + "Recipe");
            Build.Set(recipe, "requiredIngredients", System.Array.ConvertAll(required, r => r.GetComponent<NetworkIdentity>()));
            Build.Set(recipe, "anyRequiredIngredients", System.Array.ConvertAll(anyRequired, r => r.GetComponent<NetworkIdentity>()));
            Build.Set(recipe, "result", result);
            Build.Set(recipe, "resultCount", count);
            return recipe;
        }

        // A cauldron: ingredients dropped in float in it; interacting brews them into its matching recipe's
        // result (or garbage), which a pawn holding an empty container scoops out.
        public static Component Cauldron(Vector3 position, GameObject parent, ScriptableObject[] recipes, GameObject[] garbage, params GameObject[] emptyContainers)
        {
            GameObject cauldron = Begin("Cauldron", position, parent);
            Box(cauldron, new Vector3(1.2f, 1f, 1.2f), true).center = new Vector3(0f, 0.5f, 0f);
            Build.Add<Rigidbody>(cauldron).isKinematic = true;
            Component script = Build.Script(cauldron, "Cauldron");
            GameObject rim = Build.Object("Rim", cauldron, new Vector3(0f, 1.1f, 0f));
            rim.layer = PropLayer;
            Box(rim, new Vector3(1.2f, 0.2f, 1.2f), false);
            Build.Set(script, "interactable", Build.Script(rim, "Interactable"));
            Build.Set(script, "recipes", recipes);
            Build.Set(script, "garbageResults", garbage);
            Build.Set(script, "emptyContainerProps", emptyContainers);
            Build.Set(script, "brewDuration", 3f);
            Build.Set(script, "brewingLiquidRenderer", Renderer(Build.Object("Liquid", cauldron)));
            Build.Set(script, "boilIntensityCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f));
            Build.Set(script, "liquidBoilIntensityPropertyName", "_BoilIntensity");
            Build.Set(script, "beginBrewingTooltipKey", "CAULDRON_BEGIN_BREWING");
            Build.Set(script, "needIngredientsTooltipKey", "CAULDRON_NEED_INGREDIENTS");
            Build.Set(script, "needEmptyContainerTooltipKey", "CAULDRON_NEED_EMPTY_CONTAINER");
            Build.Set(script, "fillWithTooltipKey", "CAULDRON_FILL_WITH");
            Build.Set(script, "emptyCauldronTooltipKey", "CAULDRON_EMPTY");
            Build.Set(script, "holdTooltipKey", "CAULDRON_HOLD");
            return Done(script);
        }

        // A lute: held, its note keys play notes (or Use opens its note wheel).
        public static GameObject Instrument()
        {
            GameObject prefab = Prop("Lute", "NetworkPuppetPropInstrument", "ITEM_LUTE");
            Component lute = Build.Script(prefab, "NetworkPuppetPropInstrument");
            string[] notes = { "C", "D", "E", "F", "G" };
            for (int i = 0; i < notes.Length; i++)
            {
                Build.Append(lute, "noteEvents", ("eventReference", EventReference.Find("event:/Instruments/Lute/" + notes[i])),
                    ("keyCode", KeyCode.Alpha1 + i), ("name", notes[i]), ("pitch", 1f));
            }
            Build.Wire(lute, 1, prefab);
            return prefab;
        }

        // A candle holder: lit, it burns down while held until it goes out.
        public static GameObject CandleHolder(float litDuration)
        {
            GameObject prefab = Prop("CandleHolder", "NetworkPuppetCandleHolder", "ITEM_CANDLE_HOLDER_LIT");
            Component candle = Build.Script(prefab, "NetworkPuppetCandleHolder");
            Build.Set(candle, "isLit", true);
            Build.Set(candle, "litDuration", litDuration);
            Build.Set(candle, "litData", ItemData("ITEM_CANDLE_HOLDER_LIT"));
            Build.Set(candle, "unlitData", ItemData("ITEM_CANDLE_HOLDER"));
            Build.Set(candle, "lightTip", Build.Object("LightTip", prefab, new Vector3(0f, 0.3f, 0f)).transform);
            Build.Set(candle, "steeringLightPrefab", SpringLight("CandleLight"));
            GameObject extinguished = Build.Object("ExtinguishVfx", prefab);
            extinguished.SetActive(false);
            Build.Set(candle, "extinguishVfx", extinguished);
            Build.Set(candle, "progressObjs", new[] { Build.Object("Stub", prefab), Build.Object("Half", prefab), Build.Object("Full", prefab) });
            Build.Wire(candle, 1, prefab);
            return prefab;
        }

        // A rubber ducky: held, its holder does not tire; Use squeaks it.
        public static GameObject Ducky()
        {
            GameObject prefab = Prop("Ducky", "NetworkPuppetDuckyProp", "ITEM_DUCKY");
            Build.Set(prefab.GetComponent(Build.ScriptType("NetworkPuppetDuckyProp")), "useEvent", EventReference.Find("event:/Props/Ducky/Squeak"));
            return prefab;
        }

        // An orb on a stand: its glowing orb floats after it on a spring.
        public static GameObject OrbProp()
        {
            GameObject prefab = Prop("OrbProp", "NetworkPuppetOrbProp", "ITEM_ORB");
            Component orb = Build.Script(prefab, "NetworkPuppetOrbProp");
            Build.Set(orb, "orbCenter", Build.Object("OrbCenter", prefab, new Vector3(0f, 0.3f, 0f)).transform);
            Build.Set(orb, "springFollowPrefab", SpringLight("FollowOrb"));
            return prefab;
        }

        // A light that follows its target on a spring (a candle's flame, an orb's glow).
        private static Component SpringLight(string name)
        {
            GameObject prefab = Build.Prefab(name);
            Build.Add<Light>(prefab);
            return Build.Script(prefab, "SpringFollow");
        }

        // A networked object filled in before it wakes (as a loaded prefab is), then woken by Done.
        public static GameObject Begin(string name, Vector3 position, GameObject parent = null)
        {
            GameObject go = Build.Object(name, parent, position);
            go.SetActive(false);
            Build.Add<NetworkIdentity>(go);
            return go;
        }

        public static Component Done(Component script)
        {
            Build.Wire(script, 1, script.gameObject);
            script.gameObject.SetActive(true);
            return script;
        }

        // A blank mesh renderer with its own material.
        public static MeshRenderer Renderer(GameObject go)
        {
            MeshRenderer renderer = Build.Add<MeshRenderer>(go);
            renderer.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            return renderer;
        }

        public static BoxCollider Box(GameObject go, Vector3 size, bool trigger)
        {
            BoxCollider box = Build.Add<BoxCollider>(go);
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        // Spawns what a caller built after the server started (a scene's objects spawn with the scene).
        public static T Spawned<T>(T script) where T : Component
        {
            if (NetworkServer.active)
            {
                NetworkServer.Spawn(script.GetComponentInParent<NetworkIdentity>().gameObject);
            }
            return script;
        }
    }
}
