// Stand-in for Mirror's NetworkTransformReliable (Mirror): the reliable-channel network transform.
namespace Mirror
{
    public class NetworkTransformReliable : NetworkTransformBase
    {
    }
}
