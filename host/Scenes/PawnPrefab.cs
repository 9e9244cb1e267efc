using Mirror;
using RootMotion.Dynamics;
using RootMotion.FinalIK;
using TMPro;
using UnityEngine;

namespace Host
{
    // The player's pawn, the network manager's player prefab: a networked capsule body with the pawn's
    // components (the pawn camera on the root, where it looks for the pawn), its look rig, the controller
    // and view state machines with every state as a child, and the view's model, bones, IK and puppet.
    // References inside the prefab are linked as its author links them; anchors the scripts name and this
    // file does not are empty objects under the script that names them.
    public static class PawnPrefab
    {
        public const float Height = 1.8f;
        public const float Radius = 0.35f;
        public const float EyeHeight = 1.6f;

        // The capsule floats on its controller's ride-height spring: its centre rides this high above the
        // ground, the pawn's origin (its feet) on the ground.
        public const float RideHeight = 1f;

        private static readonly string[] _rootScripts =
        {
            "Pawn", "PawnCamera", "PlayerInputProvider", "PawnBlackboard", "PawnPropInteractions",
            "PawnGrabInteractions", "PawnInventory", "PawnVoice", "PawnVoiceDSP", "PawnHurtbox", "PawnEmotes",
            "PawnSpectate", "PawnMaterial", "PawnStatus", "DungeonRoomTracker", "PawnTaskList",
        };

        // A pawn built from this one (the AI pawn) shares the player's status library, as one asset.
        public static GameObject Create(ScriptableObject statusLibrary = null)
        {
            GameObject pawn = Build.Prefab("Pawn");
            pawn.layer = LayerMask.NameToLayer("Entity");
            Build.Add<NetworkIdentity>(pawn);
            Build.Add<NetworkTransformReliable>(pawn);
            Rigidbody body = Build.Add<Rigidbody>(pawn);
            body.mass = 1f;
            body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            CapsuleCollider capsule = Build.Add<CapsuleCollider>(pawn);
            capsule.height = Height;
            capsule.radius = Radius;
            capsule.center = new Vector3(0f, RideHeight, 0f);

            foreach (string script in _rootScripts)
            {
                Build.Script(pawn, script);
            }
            Component bodyInteractable = Build.Script(pawn, "PhysicsPropInteractable");
            Build.Set(Build.Script(pawn, "PawnMaterial"), "costumeLibrary", GameUi.Costumes);
            Build.Set(Build.Script(pawn, "PawnStatus"), "_statusLibrary", statusLibrary ?? Statuses.Create());
            Build.Script(pawn, "PawnLight");
            LookRig(pawn);
            Spells.Pawn(pawn);

            GameObject controller = Build.Object("Controller", pawn);
            Build.Script(controller, "PawnControllerStateMachine");
            States(controller, "ControllerState");

            GameObject view = Build.Object("View", pawn);
            Component pawnView = Build.Script(view, "PawnView");
            Build.Script(view, "PawnViewStateMachine");
            States(view, "ViewState");
            Transform[] bones = Model(view, pawnView);
            Build.Append(Build.Script(pawn, "PawnMaterial"), "rendererSetups", ("targetRenderer", view.GetComponentInChildren<SkinnedMeshRenderer>()));
            Component puppetInteractable = Puppet(view, bones);
            Build.Script(view, "NetworkPuppetCustom");
            TextMeshPro nameTag = Build.Add<TextMeshPro>(Build.Object("NameTag", view, new Vector3(0f, Height + 0.4f, 0f)));
            Build.Set(pawnView, "_playerNameText", nameTag);
            Build.Set(pawnView, "_playerNameTransformFollow", nameTag.transform);

            Component pawnScript = Build.Script(pawn, "Pawn");
            Build.Set(pawnScript, "_physicsPropInteractable", bodyInteractable);
            Build.Set(pawnScript, "_puppetPropInteractable", puppetInteractable);
            Economy.PawnParts(pawn);

            PawnCourse.Configure(pawn);
            Build.Link(pawn);
            foreach (Component script in pawn.GetComponentsInChildren<Component>(true))
            {
                if (Build.IsScript(script))
                {
                    Build.Wire(script, 1, pawn);
                }
            }
            return pawn;
        }

        // A pawn driven by the AI's input instead of a player's (the AI spells' pawn, the fetch), on the
        // player's status library.
        public static GameObject AiDriven(string name, out Component input)
        {
            GameObject pawn = Create(Statuses.Library);
            pawn.name = name;
            Object.DestroyImmediate(pawn.GetComponent(Build.ScriptType("PlayerInputProvider")));
            input = Build.Script(pawn, "AIInputProvider");
            Build.Set(pawn.GetComponent(Build.ScriptType("Pawn")), "_inputProvider", input);
            // The AI steers in the world's directions: no camera turns its moves.
            Build.Set(PawnCourse.Settings(pawn, "ControllerStateMoveJump", "_movementSettings"), "adjustInputsToCameraAngle", false);
            return pawn;
        }

        // Where the pawn looks from: yaw root at eye height, the look origin and the camera's follow target.
        private static void LookRig(GameObject pawn)
        {
            Component pawnCamera = Build.Script(pawn, "PawnCamera");
            GameObject yaw = Build.Object("LookRootYaw", pawn, new Vector3(0f, EyeHeight, 0f));
            Build.Set(pawnCamera, "lookRootYaw", yaw.transform);
            Build.Set(pawnCamera, "lookOrigin", Build.Object("LookOrigin", yaw).transform);
            Build.Set(pawnCamera, "cameraFollowTarget", Build.Object("CameraFollowTarget", yaw).transform);
        }

        // The animated model: bones, the animator and its network sync, and the IK that poses it. Returns the
        // bones the puppet's muscles follow, the hips first.
        private static Transform[] Model(GameObject view, Component pawnView)
        {
            GameObject model = Build.Object("Model", view);
            Animator animator = Build.Add<Animator>(model);
            Build.Add<NetworkAnimator>(model).animator = animator;
            Build.Script(model, "AnimationEvents");
            // The body's mesh: skin, clothes and eyes (the third, whose iris PawnMaterial lights).
            SkinnedMeshRenderer skin = Build.Add<SkinnedMeshRenderer>(Build.Object("Body", model));
            skin.sharedMaterials = new[] { new Material(Shader.Find("Standard")), new Material(Shader.Find("Standard")), new Material(Shader.Find("Standard")) };

            GameObject hips = Build.Object("Hips", model, new Vector3(0f, 0.95f, 0f));
            GameObject spine = Build.Object("Spine", hips, new Vector3(0f, 0.3f, 0f));
            GameObject head = Build.Object("Head", spine, new Vector3(0f, 0.4f, 0f));
            GameObject leftHand = Build.Object("LeftHand", spine, new Vector3(-0.45f, 0.1f, 0.2f));
            GameObject rightHand = Build.Object("RightHand", spine, new Vector3(0.45f, 0.1f, 0.2f));
            Build.Set(pawnView, "headBone", head.transform);

            GameObject ik = Build.Object("IK", view);
            FullBodyBipedIK body = Build.Add<FullBodyBipedIK>(ik);
            body.solver.leftHandEffector.bone = leftHand.transform;
            body.solver.leftHandEffector.target = Build.Object("LeftHandTarget", ik, leftHand.transform.position).transform;
            body.solver.rightHandEffector.bone = rightHand.transform;
            body.solver.rightHandEffector.target = Build.Object("RightHandTarget", ik, rightHand.transform.position).transform;
            Build.Set(pawnView, "fullBodyBipedIK", body);
            Build.Set(pawnView, "grounderFBBIK", Build.Add<GrounderFBBIK>(ik));
            Build.Set(pawnView, "lookAtIK", Build.Add<LookAtIK>(Build.Object("LookAtIK", ik)));
            Build.Set(pawnView, "targetLookAtIK", Build.Add<LookAtIK>(Build.Object("TargetLookAtIK", ik)));
            Build.Set(pawnView, "_lookAtTr", Build.Object("LookAt", ik, new Vector3(0f, EyeHeight, 2f)).transform);
            Build.Set(pawnView, "_lookAtTarget", Build.Object("LookAtTarget", ik, new Vector3(0f, EyeHeight, 2f)).transform);

            Component follow = Build.Script(Build.Object("FirstPersonCamFollowIK", ik), "FirstPersonCamFollowIK");
            Build.Set(pawnView, "firstPersonCamFollowIK", follow);
            Build.Set(follow, "_pelvis", hips.transform);
            Build.Set(follow, "_head", head.transform);
            Build.Set(follow, "_cameraTarget", Build.Object("CameraTarget", head).transform);
            return new[] { hips.transform, spine.transform, head.transform, leftHand.transform, rightHand.transform };
        }

        // The physical puppet the pawn ragdolls into: a muscle (body and collider) on each bone, the hips
        // first, and a prop muscle in each hand for held props.
        private static Component Puppet(GameObject view, Transform[] bones)
        {
            GameObject puppet = Build.Object("PuppetMaster", view);
            PuppetMaster master = Build.Add<PuppetMaster>(puppet);
            master.targetRoot = bones[0].parent;
            var muscles = new Muscle[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                GameObject part = Build.Object("Puppet" + bones[i].name, puppet, bones[i].position);
                Rigidbody body = Build.Add<Rigidbody>(part);
                body.mass = 2f;
                SphereCollider collider = Build.Add<SphereCollider>(part);
                collider.radius = 0.12f;
                muscles[i] = new Muscle { target = bones[i], rigidbody = body, colliders = new Collider[] { collider } };
            }
            master.muscles = muscles;

            Component interactable = Build.Script(puppet, "PhysicsPropInteractable");
            Component props = Build.Script(view.transform.parent.gameObject, "PawnPropInteractions");
            Build.Set(props, "leftHandPropMuscle", PropMuscle("LeftHandPropMuscle", master, bones[3]));
            Build.Set(props, "rightHandPropMuscle", PropMuscle("RightHandPropMuscle", master, bones[4]));
            return interactable;
        }

        private static PropMuscle PropMuscle(string name, PuppetMaster master, Transform hand)
        {
            PropMuscle muscle = Build.Add<PropMuscle>(Build.Object(name, master.gameObject, hand.position));
            muscle.puppetMaster = master;
            return muscle;
        }

        // Every state of the machine, one child each.
        private static void States(GameObject machine, string stateBase)
        {
            GameObject states = Build.Object("States", machine);
            foreach (System.Type state in Build.ScriptSubclasses(stateBase))
            {
                Build.Script(Build.Object(state.Name, states), state.FullName);
            }
        }
    }
}
