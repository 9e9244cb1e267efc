/*
 * Defines an asset and the status it builds, which turns a pawn into a networked follower entity.
 * On activation the server spawns the asset's prefab at the pawn and initializes its
 * PolymorphFollower, while clients play a VFX burst and a start sound. Deactivation plays the VFX
 * again on clients, and the server destroys the spawned entity. If the pawn is already
 * polymorphed, activation runs the deactivation path at once and returns.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusPolymorph", menuName = "ZALVIFEN/Status/StatusPolymorph")]
    public class StatusPolymorphSO : StatusSO
    {
        #region Polymorph

        [Header("Polymorph")]
        [SerializeField] public GameObject polymorphEntityPrefab = null;

        #endregion

        #region FX

        [Header("FX")]
        [SerializeField] public GameObject vfxPrefab = null;
        [SerializeField] public FMODUnity.EventReference startSfx = default;

        #endregion

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusPolymorph(this, pawn);
        }
    }

    public class StatusPolymorph : Status
    {
        StatusPolymorphSO _statusPolymorphSO;
        /// <summary>
        /// The server's reference to the spawned entity. It stays null on clients and is reset
        /// after destruction.
        /// </summary>
        GameObject _polymorphInstance;

        public StatusPolymorph(StatusPolymorphSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

            _statusPolymorphSO = statusSO;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);
            // This check runs after base.OnActivated, so the owner's UI entry is added first and
            // then removed by OnDeactivated.
            if (_pawn.IsPolymorphed)
            {
                OnDeactivated();


                return;
            }

            if(_pawn.isServer)
            {
                GameObject npc = GameManager.SpawnNetworkPrefab(_statusPolymorphSO.polymorphEntityPrefab.GetComponent<NetworkIdentity>(), _pawn.transform.position, _pawn.transform.rotation, true);
                if (npc != null)
                {
                    _polymorphInstance = npc;
                    // The follower receives _duration, which base.OnActivated just set, not
                    // timeRemaining.
                    npc.GetComponent<PolymorphFollower>().Initialize(_pawn, _duration);
                }
            }

            if (_pawn.isClient)
            {
                VfxManager.Instance.SpawnVfx(_statusPolymorphSO.vfxPrefab, _pawn.transform.position, _pawn.transform.rotation, _pawn.transform);

                if (Service.Get<AudioManager>(out var amgr))
                {
                    amgr.PlayEvent(_statusPolymorphSO.startSfx, _pawn.transform.position, 1, true, _pawn.transform);
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();

            if (_pawn.isClient)
            {
                // The VFX instance is not stored, so nothing in this status despawns either burst.
                VfxManager.Instance.SpawnVfx(_statusPolymorphSO.vfxPrefab, _pawn.transform.position, _pawn.transform.rotation, _pawn.transform);
            }

            if (_pawn.isServer)
            {
                if(_polymorphInstance != null)
                {
                    NetworkServer.Destroy(_polymorphInstance);
                    _polymorphInstance = null;
                }
            }
        }
    }
}
