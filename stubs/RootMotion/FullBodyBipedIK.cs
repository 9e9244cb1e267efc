// Stand-in for FinalIK's full body biped component (FullBodyBipedIK, IKSolverFullBodyBiped, IKEffector, FBIKChain, IKConstraintBend, RootMotion.FinalIK).
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class FullBodyBipedIK : IK
    {
        public IKSolverFullBodyBiped solver = new IKSolverFullBodyBiped();

        public override IKSolver GetIKSolver()
        {
            return solver;
        }
    }

    /// <summary>
    /// There are no bone references here, so effector bones and chain nodes stay as serialized;
    /// FinalIK's solver fills them from the biped's references.
    /// </summary>
    [Serializable]
    public class IKSolverFullBodyBiped : IKSolver
    {
        [SerializeField]
        private IKEffector leftHand = new IKEffector();

        [SerializeField]
        private IKEffector rightHand = new IKEffector();

        [SerializeField]
        private FBIKChain leftArm = new FBIKChain();

        [SerializeField]
        private FBIKChain rightArm = new FBIKChain();

        public IKEffector leftHandEffector => leftHand;
        public IKEffector rightHandEffector => rightHand;
        public FBIKChain leftArmChain => leftArm;
        public FBIKChain rightArmChain => rightArm;
    }

    [Serializable]
    public class IKEffector
    {
        private Vector3 _position;

        public Transform bone;
        public Transform target;

        [Range(0f, 1f)]
        public float positionWeight;

        [Range(0f, 1f)]
        public float rotationWeight;

        // Where the effector pulls in world space: its target when it has one, else the position set on it.
        public Vector3 position
        {
            get => target != null ? target.position : _position;
            set => _position = value;
        }
    }

    [Serializable]
    public class FBIKChain
    {
        public IKSolver.Node[] nodes = new IKSolver.Node[0];
        public IKConstraintBend bendConstraint = new IKConstraintBend();
    }

    [Serializable]
    public class IKConstraintBend
    {
        [Range(0f, 1f)]
        public float weight = 0.5f;
    }
}
