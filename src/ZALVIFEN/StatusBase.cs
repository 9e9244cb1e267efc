/*
 * Holds the timing and UI lifecycle shared by effects applied to a Pawn. A StatusSO builds each
 * Status, and the caller drives it through OnActivated, then OnUpdate or OnFixedUpdate, then
 * OnDeactivated. OnReactivated resets the timing and refreshes the owner's UI entry. Client-only
 * peers and the server both count _timeRemaining down each physics step. The server also pushes
 * the status through PawnStatus and removes it when time runs out.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public abstract class Status
    {
        protected Pawn _pawn;
        public StatusSO statusSO;

        /// <summary>
        /// Seconds left. It is set by OnActivated or OnReactivated and reduced in OnFixedUpdate.
        /// </summary>
        protected float _timeRemaining;
        public float TimeRemaining
        {
            get { return _timeRemaining; }
            set { _timeRemaining = value; }
        }

        protected float _duration;
        public float Duration { get => _duration; set => _duration = value; }

        public Status(StatusSO statusSO, Pawn pawn)
        {
            _pawn = pawn;
            this.statusSO = statusSO;
        }

        public virtual void OnActivated(float duration, float timeRemaining)
        {
            _timeRemaining = timeRemaining;
            _duration = duration;
            if(_pawn.isClient && _pawn.isOwned)
            { 
                if(statusSO.showUI)
                {
                    UIManager.Instance.uiGame.uiPlayer.uiStatus.SetStatus(this);
                }
            }
        }
        public virtual void OnDeactivated()
        {
            if (_pawn.isClient && _pawn.isOwned)
            {
                if (statusSO.showUI)
                {
                    UIManager.Instance.uiGame.uiPlayer.uiStatus.RemoveStatus(this);
                }
            }
        }

        /// <summary>
        /// This method is not virtual, so no subclass effects (VFX, sounds, speed changes) run
        /// again here. Only the timing fields and the owner's UI entry are refreshed.
        /// </summary>
        public void OnReactivated(float duration, float timeRemaining)
        {
            _timeRemaining = timeRemaining;
            _duration = duration;
            if (_pawn.isClient && _pawn.isOwned)
            {
                if (statusSO.showUI)
                {
                    UIManager.Instance.uiGame.uiPlayer.uiStatus.SetStatus(this);
                }
            }

        }

        public virtual void OnUpdate()
        {
        }
        public virtual void OnFixedUpdate()
        {
            // A host is both client and server, and isClientOnly is false there. A host therefore
            // decrements once per step, in the server branch below, not twice.
            if (_pawn.isClientOnly)
            {
                _timeRemaining -= Time.fixedDeltaTime;
            }
            if (_pawn.isServer)
            {
                _timeRemaining -= Time.fixedDeltaTime;

                // Time.frameCount counts rendered frames, not fixed steps. Sync happens on frames
                // 15, 30, 45 and so on. Each fixed step run in such a frame syncs, and a matching
                // frame that runs no fixed step skips the sync.
                if(Time.frameCount % 15 == 0)
                {
                    _pawn.PawnStatus.SyncStatusData(this);
                }
                // Removal happens at zero or below. A status activated with timeRemaining 0 is
                // removed on its first server step.
                if(_timeRemaining <= 0)
                {
                    _pawn.PawnStatus.RemoveStatus(this);
                }
            }
        }
    }
}
