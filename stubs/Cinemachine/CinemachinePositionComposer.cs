// Stand-in for Cinemachine's CinemachinePositionComposer (Unity.Cinemachine): keeps the distance it holds the camera behind its target.
namespace Unity.Cinemachine
{
    public class CinemachinePositionComposer : CinemachineComponentBase
    {
        public float CameraDistance = 10f;
    }
}
