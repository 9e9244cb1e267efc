// Stand-in for Mirror's NetworkStartPosition (Mirror): a spawn point the NetworkManager picks players' starts from.
using UnityEngine;

namespace Mirror
{
    [DisallowMultipleComponent]
    public class NetworkStartPosition : MonoBehaviour
    {
        private void Awake()
        {
            NetworkManager.RegisterStartPosition(transform);
        }

        private void OnDestroy()
        {
            NetworkManager.UnRegisterStartPosition(transform);
        }
    }
}
