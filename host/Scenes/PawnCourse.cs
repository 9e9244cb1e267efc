using System.Reflection;
using FMODUnity;
using Mirror;
using RootMotion.FinalIK;
using UnityEngine;

namespace Host
{
    // What the pawn's moves meet in the hub: a block to mantle onto, a ladder up its side and a bench to sit on
    // (an emote trigger); and what the pawn prefab is set up with for them: the layers its states look for, the
    // emotes of the wheel, the kick's hitbox, its face and speaking icon, its arms for hand IK, its camera's lead
    // (as long as the camera's smoothing lags: a tenth of a second of its velocity) and its step sounds.
    public static class PawnCourse
    {
        public static readonly Vector3 BlockCenter = new Vector3(-22f, 0.75f, 6f);
        public static readonly Vector3 BlockSize = new Vector3(3f, 1.5f, 3f);
        public static readonly Vector3 BenchPosition = new Vector3(-16f, 0.25f, 6f);

        public static readonly string[] Emotes = { "Emote_Wave", "Emote_Clap", "Emote_Dance", "Emote_Point" };

        // Level geometry the states look for: the ground (the pawn's own body is on the default layer).
        private static int SolidLayers => 1 << GameScene.GroundLayer;

        public static void Configure(GameObject pawn)
        {
            object moveJump = Settings(pawn, "ControllerStateMoveJump", "_rideHeightSettings");
            Build.Set(moveJump, "uncrouchCheckLayers", (LayerMask)SolidLayers);
            Build.Set(State(pawn, "ControllerStateLedgeMantle"), "_ledgeDetectionMask", (LayerMask)SolidLayers);
            Build.Set(Build.Script(pawn, "PawnPropInteractions"), "collisionLayerMask", (LayerMask)SolidLayers);
            Build.SetList(Build.Script(pawn, "PawnEmotes"), "availableEmotes", Emotes);
            Build.Set(Settings(pawn, "ControllerStateKick", "_settings"), "kickHitboxPrefab", KickHitbox());
            Build.Script(pawn, "FaceAnimator");
            Build.Set(Build.Script(pawn, "PawnVoice"), "_enableSpeakerIcon", true);
            Build.Set(Build.Script(pawn, "PawnCamera"), "rigidbodyVelocityOffset", new Vector3(0f, 0f, 0.1f));
            FullBodyBipedIK body = pawn.GetComponentInChildren<FullBodyBipedIK>(true);
            Arm(body.solver.leftArmChain, body.solver.leftHandEffector.bone, -1f);
            Arm(body.solver.rightArmChain, body.solver.rightHandEffector.bone, 1f);
            object steps = Settings(pawn, "ViewStateMoveJump", "_footstepSettings");
            Build.Set(steps, "footstepEvent", EventReference.Find("event:/Player/Footstep"));
            Build.Set(steps, "footstepEventRun", EventReference.Find("event:/Player/FootstepRun"));
        }

        public static void Hub(GameObject hub)
        {
            GameObject block = Build.Object("Block", hub, BlockCenter);
            block.layer = GameScene.GroundLayer;
            Build.Add<BoxCollider>(block).size = BlockSize;

            Vector3 foot = BlockCenter + new Vector3(0f, -BlockSize.y / 2f, -BlockSize.z / 2f - 0.1f);
            World.Ladder(foot, BlockSize.y + 0.5f, hub, 0.9f);

            GameObject bench = Interactable("Bench", hub, BenchPosition, new Vector3(1.5f, 0.5f, 0.5f), Vector3.zero);
            Component interactable = Build.Script(bench, "Interactable");
            Build.Set(interactable, "interactStr", "INTERACTABLE_SIT");
            Build.Wire(interactable, 1, bench);
            Component trigger = Build.Script(bench, "PawnEmoteInteractTrigger");
            Build.Set(trigger, "emoteAnimState", "Sit");
            Build.Set(trigger, "doLerpTarget", true);
            Build.Set(trigger, "lerpInDuration", 0.3f);
            Build.Set(trigger, "lerpInTarget", Build.Object("Seat", bench, new Vector3(0f, 0.25f, 0f)).transform);
            Build.Set(trigger, "doLerpOutTarget", true);
            Build.Set(trigger, "lerpOutTarget", Build.Object("Stand", bench, new Vector3(0f, -0.25f, -1f)).transform);
            Build.Wire(trigger, 1, bench);
        }

        // A networked object on the prop layer that the pawn's vision finds.
        private static GameObject Interactable(string name, GameObject parent, Vector3 position, Vector3 size, Vector3 center)
        {
            GameObject go = Build.Object(name, parent, position);
            go.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(go);
            BoxCollider collider = Build.Add<BoxCollider>(go);
            collider.size = size;
            collider.center = center;
            return go;
        }

        // The kick's blow: a trigger in front of and above the kicker that hits once and goes.
        private static NetworkIdentity KickHitbox()
        {
            return World.SphereTrigger("KickHitbox", 0.6f, "HitboxBase", out _, 0.2f, new Vector3(0f, 0f, 0.8f)).GetComponent<NetworkIdentity>();
        }

        // An arm of the body's IK, from the shoulder to the hand (side -1 left, 1 right).
        private static void Arm(FBIKChain chain, Transform hand, float side)
        {
            string name = side < 0f ? "Left" : "Right";
            Transform upper = Build.Object(name + "UpperArm", hand.parent.gameObject, new Vector3(0.2f * side, 0.15f, 0f)).transform;
            Transform fore = Build.Object(name + "Forearm", hand.parent.gameObject, new Vector3(0.33f * side, 0.12f, 0.1f)).transform;
            chain.nodes = new[] { new IKSolver.Node { transform = upper }, new IKSolver.Node { transform = fore }, new IKSolver.Node { transform = hand } };
        }

        private static Component State(GameObject pawn, string state)
        {
            System.Type type = Build.ScriptType(state);
            return type != null ? pawn.GetComponentInChildren(type, true) : null;
        }

        public static object Settings(GameObject pawn, string state, string field)
        {
            Component script = State(pawn, state);
            return script?.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(script);
        }
    }
}
