// Stand-in for Cinemachine's CinemachinePanTilt (Unity.Cinemachine): keeps its settings, moves no camera.
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachineComponentBase : MonoBehaviour
    {
    }

    public class CinemachinePanTilt : CinemachineComponentBase
    {
        public enum ReferenceFrames
        {
            ParentObject,
            World,
            TrackingTarget,
            LookAtTarget
        }

        public ReferenceFrames ReferenceFrame = ReferenceFrames.ParentObject;
    }
}
