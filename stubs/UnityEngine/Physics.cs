// Stand-in for Unity's Physics (UnityEngine): queries over the scene's colliders, no contact solver.
namespace UnityEngine
{
    public static partial class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static void StepSimulation(float dt)
        {
        }

        internal static void ResetState()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
        }
    }
}
