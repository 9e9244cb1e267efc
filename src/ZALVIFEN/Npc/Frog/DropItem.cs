using System;
using Mirror;
using UnityEngine;

namespace ZALVIFEN.Npc.Frog
{
    // The frog's item drop: after a delay (while its drop animation plays) it spits out one item,
    // picked at random by weight, from its drop point.
    public static class DropItem
    {
        [Serializable]
        public class Settings
        {
            public float dropDelayDuration = 0.5f;
            public StateNpcAnimationRpcComponent.Settings animationSettings;
            public DropEntry[] dropItems;
            public Transform dropPoint;
            public float dropInitialForce = 3f;
        }

        [Serializable]
        public class DropEntry
        {
            public NetworkIdentity item;
            /// <summary>
            /// Relative weight against the other entries' chances, not a probability of its own;
            /// Min(0) keeps the Inspector from entering negative weights.
            /// </summary>
            [Min(0f)]
            public float chance = 1f;
        }
    }
}
