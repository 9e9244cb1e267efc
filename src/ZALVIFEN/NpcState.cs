/*
 * Base for npc states. Initialize accepts only a NetworkStateMachine<IState>, caches it, and finds
 * the NpcBehaviour unless one was set beforehand, as NpcStateStunned does in its constructor. The
 * isServer, isClient and transform helpers read false or null when there is no machine.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public abstract class NpcState : ClassState
    {
        protected NetworkStateMachine<IState> stateMachine;
        protected NpcBehaviour npcBehaviour;

        public NetworkStateMachine<IState> StateMachine => stateMachine;
        public NpcBehaviour NpcBehaviour => npcBehaviour;

        protected bool isServer => stateMachine != null && stateMachine.isServer;
        protected bool isClient => stateMachine != null && stateMachine.isClient;
        protected Transform transform => stateMachine != null ? stateMachine.transform : null;

        public override bool Initialize<T>(T machine)
        {
            stateMachine = machine as NetworkStateMachine<IState>;
            // On a wrong machine type it logs and returns false without base initialization.
            if (stateMachine == null)
            {
                Debug.LogError($"[{GetType().Name}] Npc states need a NetworkStateMachine<IState>, got {machine.GetType().Name}");
                return false;
            }

            // Keeps an NpcBehaviour given before initialization.
            if (npcBehaviour == null)
                npcBehaviour = FindNpcBehaviour(machine);

            return base.Initialize(machine);
        }

        /// <summary>
        /// Looks on the machine's object first, then its parents, then its children; returns null
        /// if none has one.
        /// </summary>
        private static NpcBehaviour FindNpcBehaviour(MonoBehaviour machine)
        {
            NpcBehaviour found = machine.GetComponent<NpcBehaviour>();
            if (found == null)
                found = machine.GetComponentInParent<NpcBehaviour>();
            if (found == null)
                found = machine.GetComponentInChildren<NpcBehaviour>();

            return found;
        }
    }
}
