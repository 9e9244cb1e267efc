// Stand-in for FinalIK's look-at component (LookAtIK, IKSolverLookAt, RootMotion.FinalIK).
using System;

namespace RootMotion.FinalIK
{
    public class LookAtIK : IK
    {
        public IKSolverLookAt solver = new IKSolverLookAt();

        public override IKSolver GetIKSolver()
        {
            return solver;
        }
    }

    [Serializable]
    public class IKSolverLookAt : IKSolver
    {
    }
}
