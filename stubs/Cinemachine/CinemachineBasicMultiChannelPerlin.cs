// Stand-in for Cinemachine's CinemachineBasicMultiChannelPerlin (Unity.Cinemachine): keeps its noise gains; shakes nothing itself.
namespace Unity.Cinemachine
{
    public class CinemachineBasicMultiChannelPerlin : CinemachineComponentBase
    {
        public float AmplitudeGain = 1f;
        public float FrequencyGain = 1f;
    }
}
