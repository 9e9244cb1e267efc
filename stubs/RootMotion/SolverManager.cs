// Stand-in for FinalIK's solver components (SolverManager, IK, RootMotion.FinalIK): plain components that keep
// their solvers' weights and targets; poses are not solved here.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class SolverManager : MonoBehaviour
    {
    }

    public abstract class IK : SolverManager
    {
        public abstract IKSolver GetIKSolver();
    }
}
