/*
 * Defines an asset and the status it builds, which shrinks a pawn. On activation the server sets
 * the pawn's IsShrunk flag and triggers a poof effect, and on deactivation it clears the flag with
 * another poof. While active, clients set the voice pitch every frame.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusShrunk", menuName = "ZALVIFEN/Status/StatusShrunk")]
    public class StatusShrunkSO : StatusSO
    {
        #region Properties
        [Header("Config")]
        [SerializeField] public float voicePitch = 2f;
        #endregion

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusShrunk(this, pawn);
        }
    }

    public class StatusShrunk : Status
    {
        StatusShrunkSO _statusSO;

        public StatusShrunk(StatusShrunkSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

            _statusSO = statusSO;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);

            Debug.Log("StatusShrunk activated on " + _pawn.name);

            if (_pawn.isServer)
            {
                // This is a plain flag, not a counter. If two shrink statuses are active at once,
                // the first to end sets it back to false.
                _pawn.IsShrunk = true;

                _pawn.View.RpcSpawnMagicPoof();
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            if (_pawn.isClient)
            {
                // The pitch is skipped for a pawn that has no Voice.
                if(_pawn.Voice != null)
                {
                    _pawn.Voice.SetPitchEffect(_statusSO.voicePitch);
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            if (_pawn.isServer)
            {
                _pawn.IsShrunk = false;

                _pawn.View.RpcSpawnMagicPoof();
            }
        }
    }
}
