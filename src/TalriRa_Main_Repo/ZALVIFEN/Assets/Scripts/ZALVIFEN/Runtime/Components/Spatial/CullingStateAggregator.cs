using UnityEngine;

namespace ZALVIFEN.Utilities
{
    public struct CullingStateAggregator { }
}
