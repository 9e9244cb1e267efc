/*
 * Defines an asset and the status it builds, which pushes a pawn upward each physics step. Clients
 * get an attached VFX plus start and looping sounds for the status's lifetime. OnFixedUpdate has
 * no network-role check around the force, so it runs on whichever peer ticks the status. Depending
 * on the blackboard's ragdoll flag, it pushes each ragdoll muscle rigidbody or the pawn's main
 * rigidbody.
 */
using FMOD.Studio;
using RootMotion.Dynamics;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusLevitate", menuName = "ZALVIFEN/Status/StatusLevitate")]
    public class StatusLevitateSO : StatusSO
    {
        #region Properties
        [Space(10)]
        [SerializeField] public float levitateForce = 10;
        #endregion

        #region FX
        [Header("FX")]
        [SerializeField] public GameObject vfxPrefab = null;
        [SerializeField] public FMODUnity.EventReference startSfx = default;
        [SerializeField] public FMODUnity.EventReference loopSfx = default;
        #endregion

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusLevitate(this, pawn);
        }
    }

    public class StatusLevitate : Status
    {
        StatusLevitateSO _statusLevitateSO;
        GameObject _vfxInstance;
        EventInstance _loopInstance;

        public StatusLevitate(StatusLevitateSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

            _statusLevitateSO = statusSO;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);
            if (_pawn.isClient)
            {
                _vfxInstance = VfxManager.Instance.SpawnVfx(_statusLevitateSO.vfxPrefab, _pawn.transform.position, _pawn.transform.rotation, _pawn.transform);


                if (Service.Get<AudioManager>(out var audioManager))
                {
                    audioManager.PlayEvent(_statusLevitateSO.startSfx, _pawn.transform.position, 1, true, _pawn.transform);
                    if (!_loopInstance.isValid())
                    {
                        _loopInstance = audioManager.PlayLoopingEvent(_statusLevitateSO.loopSfx, _pawn.transform.position, 1, true, _pawn.transform);
                    }
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            if (_pawn.isClient)
            {
                VfxManager.Instance.DespawnVfx(_vfxInstance);
                if (_loopInstance.isValid())
                {
                    _loopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _loopInstance.release();
                }
            }
        }

        public override void OnFixedUpdate()
        {
            base.OnFixedUpdate();
            if (_pawn.Blackboard.IsRagdollMode)
            {
                // Each muscle gets its own correction, computed the same way as the non-ragdoll
                // case below.
                foreach (Muscle muscle in _pawn.View.PuppetMaster.muscles)
                {
                    Vector3 muscleVel = muscle.rigidbody.linearVelocity;
                    float vFactor = _statusLevitateSO.levitateForce - muscleVel.y / Time.fixedDeltaTime;
                    if (vFactor > 0)
                    {
                        muscle.rigidbody.AddForce(Vector3.up * vFactor, ForceMode.Acceleration);
                    }
                }
            }
            else
            {
                Vector3 vel = _pawn.Rigidbody.linearVelocity;

                // vel.y / fixedDeltaTime is the acceleration that would cancel vertical speed in
                // one step. With force 10 and dt 0.02: at vy -0.1 the factor is 15, at vy 0.1 it
                // is 5, and at vy 0.2 it is 0.
                float vFactor = _statusLevitateSO.levitateForce - vel.y / Time.fixedDeltaTime;

                // A zero or negative factor applies nothing, so no downward force is ever added.
                if (vFactor > 0)
                {
                    _pawn.Rigidbody.AddForce(Vector3.up * vFactor, ForceMode.Acceleration);
                }
            }
        }
    }
}
