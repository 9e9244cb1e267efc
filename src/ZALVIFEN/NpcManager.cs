/*
 * Keeps a single manager reachable through Instance, with a list of registered goblins. Queries
 * remove destroyed entries first and return new lists. The position queries keep the goblins
 * within a radius, apart from one excluded goblin.
 */
using System.Collections.Generic;
using UnityEngine;
using ZALVIFEN.Npc.Goblin;

namespace ZALVIFEN
{
    // Keeps the live npcs (on the server) so that they can find each other for group actions.
    public class NpcManager : MonoBehaviour
    {
        public static NpcManager Instance { get; private set; }

        // Registered goblins are in the NoGoblinsInformed group, the only queue group so far.
        private readonly List<GoblinStateMachine> _goblins = new List<GoblinStateMachine>();

        private void Awake()
        {
            // A newer manager destroys the older one's whole GameObject, so the most recently
            // awakened manager is the one kept.
            if (Instance != null && Instance != this)
            {
                Destroy(Instance.gameObject);
            }

            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void RegisterGoblin(GoblinStateMachine goblin)
        {
            // Null and already registered goblins are ignored, so registering twice is harmless.
            if (goblin != null && !_goblins.Contains(goblin))
            {
                _goblins.Add(goblin);
            }
        }

        public void UnregisterGoblin(GoblinStateMachine goblin)
        {
            _goblins.Remove(goblin);
        }

        public List<GoblinStateMachine> GetGoblins(NpcActionQueue.GoblinQueueGroup group)
        {
            // Unity's == null is true for destroyed objects, so goblins destroyed without
            // unregistering are removed here.
            _goblins.RemoveAll(goblin => goblin == null);
            // A copy, so callers can change the returned list without touching the registry.
            return new List<GoblinStateMachine>(_goblins);
        }

        public List<GoblinStateMachine> GetGoblinsNearPosition(NpcActionQueue.GoblinQueueGroup group, Vector3 position, float radius, GoblinStateMachine exclude)
        {
            var nearby = new List<GoblinStateMachine>();
            // Compares squared distances to avoid square roots. For radius 5, a goblin exactly 5
            // away (25 ≤ 25) counts as near.
            float sqrRadius = radius * radius;

            foreach (GoblinStateMachine goblin in GetGoblins(group))
            {
                if (goblin != exclude && (goblin.transform.position - position).sqrMagnitude <= sqrRadius)
                {
                    nearby.Add(goblin);
                }
            }

            return nearby;
        }

        public int GetGoblinCountNearPosition(NpcActionQueue.GoblinQueueGroup group, Vector3 position, float radius, GoblinStateMachine exclude)
        {
            return GetGoblinsNearPosition(group, position, radius, exclude).Count;
        }
    }
}
