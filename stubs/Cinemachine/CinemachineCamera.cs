// Stand-in for Cinemachine's camera (CinemachineVirtualCameraBase, CinemachineCamera, CameraTarget, CameraState; Unity.Cinemachine):
// keeps its targets and the state it was last placed at; no brain blends or drives it.
using UnityEngine;

namespace Unity.Cinemachine
{
    [System.Serializable]
    public struct CameraTarget
    {
        public Transform TrackingTarget;
        public Transform LookAtTarget;
        public bool CustomLookAtTarget;
    }

    public struct CameraState
    {
        public Vector3 RawPosition;
        public Quaternion RawOrientation;

        public static CameraState Default => new CameraState { RawPosition = Vector3.zero, RawOrientation = Quaternion.identity };
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public abstract CameraState State { get; }

        public abstract void ForceCameraPosition(Vector3 pos, Quaternion rot);
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
        private CameraState _state = CameraState.Default;
        private bool _placed;

        public CameraTarget Target;

        // Until something places it, the camera's state is its own pose.
        public override CameraState State
        {
            get
            {
                if (!_placed)
                {
                    return new CameraState { RawPosition = transform.position, RawOrientation = transform.rotation };
                }

                return _state;
            }
        }

        public override void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            _state.RawPosition = pos;
            _state.RawOrientation = rot;
            _placed = true;
            transform.SetPositionAndRotation(pos, rot);
        }
    }
}
