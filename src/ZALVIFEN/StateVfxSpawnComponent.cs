using UnityEngine;

namespace ZALVIFEN
{
    // Spawns a vfx at the owner when the state is entered, on every client when the vfx is known to the VfxManager.
    public class StateVfxSpawnComponent : StateComponentBase
    {
        private readonly MonoBehaviour _owner;
        private readonly GameObject _vfxPrefab;

        public StateVfxSpawnComponent(MonoBehaviour owner, GameObject vfxPrefab)
        {
            _owner = owner;
            _vfxPrefab = vfxPrefab;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            // Nothing spawns if the owner, the prefab or the VfxManager is missing.
            if (_owner == null || _vfxPrefab == null || VfxManager.Instance == null)
                return;

            // The position is taken once, at enter.
            Vector3 position = _owner.transform.position;
            int vfxId = VfxManager.Instance.GetVfxId(_vfxPrefab);

            // On the server, a vfx with a known id is broadcast to all clients without a rotation.
            // In every other case it spawns only locally, using the owner's rotation.
            if (vfxId >= 0 && GameManager.Instance != null && GameManager.Instance.isServer)
                GameManager.Instance.RpcSpawnVfx(vfxId, position);
            else
                VfxManager.Instance.SpawnVfx(_vfxPrefab, position, _owner.transform.rotation);
        }
    }
}
