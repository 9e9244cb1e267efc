// Stand-in for FinalIK's solver base (IKSolver with its Point and Node, RootMotion.FinalIK).
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    [Serializable]
    public abstract class IKSolver
    {
        [Range(0f, 1f)]
        public float IKPositionWeight = 1f;

        // Solving would move the bones towards the targets by the weights; the stand-in keeps the pose as animated.
        public void Update()
        {
        }

        public void FixTransforms()
        {
        }

        public void SetDirty()
        {
        }

        [Serializable]
        public class Point
        {
            public Transform transform;
        }

        [Serializable]
        public class Node : Point
        {
        }
    }
}
