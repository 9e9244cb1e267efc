using FMODUnity;
using Mirror;
using UnityEngine;

namespace Host
{
    // The status effects: one settings asset each, listed by id in the status library the pawn's PawnStatus
    // holds (spells, potions and hitboxes name the same assets), the prefabs they spawn, and the element
    // prefab of the status bar (UIStatus) that shows each active status.
    public static class Statuses
    {
        public const float DefaultDuration = 5f;

        // The library of the game scene last built (its prefabs go with the scene).
        public static ScriptableObject Library { get; private set; }

        // The library's asset of that status class (for example "StatusDrunkSO").
        public static ScriptableObject Get(string typeName)
        {
            foreach (ScriptableObject status in (ScriptableObject[])Library.GetType().GetField("statusSoById").GetValue(Library))
            {
                if (status.GetType().Name == typeName)
                {
                    return status;
                }
            }
            return null;
        }

        public static ScriptableObject Create()
        {
            ScriptableObject library = Library = Build.Asset("StatusLibrarySO", "StatusLibrary");
            Build.SetList(library, "statusSoById",
                Status("StatusDoubleJumpSO", "DoubleJump", ("vfxPrefab", Vfx("DoubleJump"))),
                Status("StatusDrunkSO", "Drunk"),
                Status("StatusExplodeSO", "Explode", ("hitboxPrefab", ExplosionPrefab()), ("damage", 25)),
                Status("FishifySO", "Fishify"),
                Status("StatusFierySpeedSO", "FierySpeed", ("vfxPrefab", Vfx("FierySpeed")), ("sfxStart", Sfx("FierySpeed/Start")), ("sfxLoop", Sfx("FierySpeed/Loop"))),
                Status("StatusFlyingSO", "Flying", ("vfxPrefab", Vfx("Flying")), ("startSfx", Sfx("Flying/Start")), ("loopSfx", Sfx("Flying/Loop")), ("loopMoveParameter", "Move")),
                Status("StatusInvisibiliySO", "Invisibility", ("_invisibiliyMaterial", new Material(Shader.Find("Invisibility")))),
                Status("StatusLevitateSO", "Levitate", ("levitateForce", 70f), ("vfxPrefab", Vfx("Levitate")), ("startSfx", Sfx("Levitate/Start")), ("loopSfx", Sfx("Levitate/Loop"))),
                Status("StatusLockedSO", "Locked"),
                Status("StatusNerdySO", "Nerdy", ("VoicePitchMagnitude", 1.5f), ("VoiceWobbleMagnitude", 0.5f)),
                Status("StatusPolymorphSO", "Polymorph", ("polymorphEntityPrefab", PolymorphPrefab()), ("vfxPrefab", Vfx("Polymorph")), ("startSfx", Sfx("Polymorph/Start"))),
                Status("StatusProtectionSO", "Protection", ("protectionVFX", Vfx("Protection")), ("protectionSfx", Sfx("Protection/Start"))),
                Status("StatusShrunkSO", "Shrunk"),
                Status("StatusSilencedSO", "Silenced", ("loopSfxEvent", Sfx("Silenced/Loop")), ("snapshotEvent", Sfx("Silenced/Snapshot"))),
                Status("StatusStrengthSO", "Strength", ("additiveStrength", 500f), ("vfxPrefab", Vfx("Strength"))));
            return library;
        }

        private static ScriptableObject Status(string typeName, string name, params (string field, object value)[] settings)
        {
            ScriptableObject status = Build.Asset(typeName, "Status" + name);
            Build.Set(status, "defaultDuration", DefaultDuration);
            Build.Set(status, "displayNameKey", "STATUS_" + name.ToUpperInvariant());
            foreach ((string field, object value) in settings)
            {
                Build.Set(status, field, value);
            }
            return status;
        }

        private static GameObject Vfx(string name) => Spells.Vfx(name + "Vfx");

        private static EventReference Sfx(string path) => EventReference.Find("event:/Status/" + path);

        // The blast the explode status leaves when it runs out: a short-lived sphere hitbox that hits its
        // owner too.
        private static GameObject ExplosionPrefab()
        {
            GameObject prefab = World.SphereTrigger("StatusExplosion", 2.5f, "HitboxHit", out Component hitbox, 0.2f);
            Build.Set(hitbox, "pushForce", 60f);
            return prefab;
        }

        // The creature a polymorphed pawn becomes: it walks on the pawn's input and the pawn follows it.
        private static GameObject PolymorphPrefab()
        {
            GameObject prefab = Build.Prefab("PolymorphCreature");
            Build.Add<NetworkIdentity>(prefab);
            Rigidbody body = Build.Add<Rigidbody>(prefab);
            body.constraints = RigidbodyConstraints.FreezeRotation;
            CapsuleCollider capsule = Build.Add<CapsuleCollider>(prefab);
            capsule.height = 0.6f;
            capsule.radius = 0.25f;
            capsule.center = new Vector3(0f, 0.3f, 0f);
            Component follower = Build.Script(prefab, "PolymorphFollower");
            Build.Set(follower, "movementController", Build.Script(prefab, "SimpleRigidbodyController"));
            Build.Set(follower, "ikLookTarget", Build.Object("LookTarget", prefab, new Vector3(0f, 0.5f, 1f)).transform);
            return prefab;
        }

        // The status bar of the game UI gets its element prefab: icon, progress, name and time left over a
        // fading group.
        public static void Bar(Component uiGame)
        {
            System.Type type = Build.ScriptType("UIStatus");
            Component bar = uiGame != null && type != null ? uiGame.GetComponentInChildren(type, true) : null;
            Build.Set(bar, "statusElementPrefab", ElementPrefab());
        }

        private static GameObject ElementPrefab()
        {
            GameObject prefab = Ui.Node("UIStatusElement", null);
            Object.MarkAsPrefab(prefab);
            Component element = Build.Script(prefab, "UIStatusElement");
            Build.Set(element, "canvasGroup", Build.Add<CanvasGroup>(prefab));
            Build.Set(element, "statusIcon", Ui.Image("Icon", prefab));
            Build.Set(element, "statusProgress", Ui.Image("Progress", prefab));
            Build.Set(element, "statusName", Ui.Text("Name", prefab));
            Build.Set(element, "statusTime", Ui.Text("Time", prefab));
            return prefab;
        }
    }
}
