using Mirror;
using RootMotion.Dynamics;
using UnityEngine;

namespace Host
{
    // The player's pawn, the network manager's player prefab: a networked capsule body with the pawn's
    // components, its controller and view state machines with every state as a child, the view's
    // model and puppet, and the pawn camera. References inside the prefab are linked as its author
    // links them; bones and anchors the scripts name are empty objects under the script that names them.
    public static class PawnPrefab
    {
        public const float Height = 1.8f;
        public const float Radius = 0.35f;

        private static readonly string[] _rootScripts =
        {
            "Pawn", "PlayerInputProvider", "PawnBlackboard", "PawnPropInteractions", "PawnGrabInteractions",
            "PawnInventory", "PawnVoice", "PawnVoiceDSP", "PawnHurtbox", "PawnEmotes", "PawnSpectate",
            "PawnMaterial", "PawnStatus", "DungeonRoomTracker", "PawnTaskList",
        };

        public static GameObject Create()
        {
            GameObject pawn = Build.Prefab("Pawn");
            Build.Add<NetworkIdentity>(pawn);
            Build.Add<NetworkTransformReliable>(pawn);
            Rigidbody body = Build.Add<Rigidbody>(pawn);
            body.mass = 20f;
            body.constraints = RigidbodyConstraints.FreezeRotation;
            CapsuleCollider capsule = Build.Add<CapsuleCollider>(pawn);
            capsule.height = Height;
            capsule.radius = Radius;
            capsule.center = new Vector3(0f, Height / 2f, 0f);

            foreach (string script in _rootScripts)
            {
                Build.Script(pawn, script);
            }
            Component bodyInteractable = Build.Script(pawn, "PhysicsPropInteractable");

            GameObject controller = Build.Object("Controller", pawn);
            Build.Script(controller, "PawnControllerStateMachine");
            States(controller, "ControllerState");

            GameObject view = Build.Object("View", pawn);
            Build.Script(view, "PawnView");
            Build.Script(view, "PawnViewStateMachine");
            States(view, "ViewState");
            GameObject model = Build.Object("Model", view);
            Build.Add<Animator>(model);
            Build.Add<NetworkAnimator>(model);
            GameObject puppet = Build.Object("PuppetMaster", view);
            Build.Add<PuppetMaster>(puppet);
            Component puppetInteractable = Build.Script(puppet, "PhysicsPropInteractable");

            GameObject camera = Build.Object("Camera", pawn, new Vector3(0f, Height - 0.2f, 0f));
            Build.Script(camera, "PawnCamera");

            Component pawnScript = Build.Script(pawn, "Pawn");
            Build.Set(pawnScript, "_physicsPropInteractable", bodyInteractable);
            Build.Set(pawnScript, "_puppetPropInteractable", puppetInteractable);

            Build.Link(pawn);
            foreach (Component script in pawn.GetComponentsInChildren<Component>(true))
            {
                if (Build.IsScript(script))
                {
                    Build.Wire(script, 1);
                }
            }
            Build.Link(pawn);
            return pawn;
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
