/*
 * Turns a held prop into a one-time revive charm. On the server, whichever pawn is the prop's
 * interactor gets one death-invulnerability lock on its Hurtbox and a handler for the Hurtbox's
 * trigger event. When that event fires, the prop restores the pawn's health, plays effects on
 * every client, destroys itself and puts a new empty-bottle prop into the same inventory slot. On
 * clients, a looping sound follows the prop whenever it is not in an inventory. The `currentPawn`
 * field is the one piece of shared state that keeps each lock and subscription balanced.
 */
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class NetworkPuppetFairy : NetworkPuppetProp
    {
        [Header("Fairy Config")]
        [SerializeField]
        [Min(1)]
        private int reviveHealth = 50;

        [SerializeField]
        private NetworkPuppetProp emptyBottleProp;

        [Header("Fx")]
        [SerializeField]
        private GameObject deathTriggeredVfx;

        [SerializeField]
        private EventReference activeLoopEvent;

        [SerializeField]
        private EventReference deathTriggeredEvent;

        /// <summary>
        /// Server-side record of the pawn that now holds a lock and an event subscription. Apply
        /// sets it and revert clears it, so each increment is matched by exactly one decrement.
        /// </summary>
        private Pawn currentPawn;
        private EventInstance activeLoopInstance;

        #region Unity Callbacks
        protected override void Awake()
        {
            base.Awake();
            OnCurrentStateChangedAction += OnPropStateChangedAction;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Passes the same state as old and new, so the interactor check fails and no
            // invulnerability is applied here. Only the client branch runs, which starts the loop
            // sound for a prop that is already outside an inventory.
            OnPropStateChangedAction( currentState, currentState );
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            OnCurrentStateChangedAction -= OnPropStateChangedAction;
            // Drops the lock and unsubscribes if the prop is destroyed while held, so the pawn
            // does not keep death invulnerability with no charm behind it.
            if( isServer )
            {
                RevertInvulnerabilityEffect();
            }
            if( activeLoopInstance.isValid() )
            {
                activeLoopInstance.stop( FMOD.Studio.STOP_MODE.ALLOWFADEOUT );
                activeLoopInstance.release();
            }
        }
        #endregion

        #region Prop State Changed
        private void OnPropStateChangedAction( PropStateData oldState, PropStateData newState )
        {
            // Acts only when the holder changes. The old holder's lock is removed before the new
            // holder gets one. For example, a prop passing from pawn A to pawn B leaves A at one
            // lock fewer and B at one lock more.
            if( isServer && oldState.InteractorIdentity != newState.InteractorIdentity )
            {
                if( oldState.InteractorIdentity != null )
                {
                    RevertInvulnerabilityEffect();
                }
                if( newState.InteractorIdentity != null )
                {
                    ApplyInvulnerabilityEffect( newState.InteractorIdentity.GetComponent<Pawn>() );
                }
            }

            if( isClient )
            {
                // Any previous loop is stopped first, so repeated state changes never stack
                // several loop instances.
                if( activeLoopInstance.isValid() )
                {
                    activeLoopInstance.stop( FMOD.Studio.STOP_MODE.ALLOWFADEOUT );
                    activeLoopInstance.release();
                }
                if( newState.state != PropState.InInventory && Service.Get( out AudioManager audioManager ) )
                {
                    activeLoopInstance = audioManager.PlayLoopingEvent( activeLoopEvent, transform.position, 1f, true, transform, true );
                }
            }
        }

        #endregion

        #region Application/Revert

        [ServerCallback]
        private void ApplyInvulnerabilityEffect( Pawn pawn )
        {
            if( pawn == null )
                return;

            // Stops a second increment of `DeathInvulnerableLocks` for the same pawn.
            if( currentPawn == pawn ) // already applied
                return;

            if( currentPawn != null ) // some other pawn had the invulnerability
            {
                RevertInvulnerabilityEffect();
            }
            currentPawn = pawn;
            pawn.Hurtbox.DeathInvulnerableTriggeredEvent += OnDeathInvulnerableTriggered;
            pawn.Hurtbox.DeathInvulnerableLocks++;
            
            Debug.Log( $"[NetworkPuppetFairy] Applied invulnerability effect for {pawn.PlayerName}, netId: {pawn.PlayerNetId}, deathInvulnerableLocks: {pawn.Hurtbox.DeathInvulnerableLocks}" );
        }

        [ServerCallback]
        private void RevertInvulnerabilityEffect()
        {
            if( currentPawn != null )
            {
                currentPawn.Hurtbox.DeathInvulnerableTriggeredEvent -= OnDeathInvulnerableTriggered;
                currentPawn.Hurtbox.DeathInvulnerableLocks--;
                
                Debug.Log( $"[NetworkPuppetFairy] Reverted invulnerability effect for {currentPawn.PlayerName}, netId: {currentPawn.PlayerNetId}, deathInvulnerableLocks: {currentPawn.Hurtbox.DeathInvulnerableLocks}" );

                currentPawn = null;
            }
        }

        [Server]
        private void OnDeathInvulnerableTriggered()
        {
            // destroyed locally
            if( this == null )
            {
                return;
            }

            RpcOnDeathInvulnerableTriggered();

            if( isClient ) // trigger on the host separately
            {
                ClOnDeathInvulnerableTriggered();
            }
            
            // Copied before the revert, because `RevertInvulnerabilityEffect` sets `currentPawn`
            // to null.
            Pawn pawn = currentPawn;
            RevertInvulnerabilityEffect();

            // first slot as fallback
            int foundIndex = -1;
            if( pawn != null )
            {
                pawn.Hurtbox.SvSetHealth( reviveHealth );
                // The slot is looked up while this prop still exists, before the destroy calls
                // below.
                foundIndex = pawn.Inventory.Items.FindIndex(
                    x => x.propNetId == this.netId
                );
            }
            else
            {
                Debug.LogWarning( "[NetworkPuppetFairy] OnDeathInvulnerableTriggered: pawn is null" );
            }
            
            ServerHandleDestroy();
            NetworkServer.Destroy( this.gameObject );

            // The bottle is spawned at the fairy's position and rotation. It goes into the slot
            // found above when there was a pawn, and is left where it spawns when there was none.
            GameObject spawnedBottle = GameManager.SpawnNetworkPrefab( emptyBottleProp.GetComponent<NetworkIdentity>(), this.transform.position, this.transform.rotation, trackSpawnedObject: true );
            if( pawn != null )
            {
                NetworkPuppetProp spawnedBottleProp = spawnedBottle.GetComponent<NetworkPuppetProp>();
                pawn.Inventory.ServerTryPickup( spawnedBottleProp, foundIndex );
            }
        }
        #endregion

        [ClientRpc]
        private void RpcOnDeathInvulnerableTriggered()
        {
            ClOnDeathInvulnerableTriggered();
        }

        private void ClOnDeathInvulnerableTriggered()
        {
            Transform parent = transform;
            // The effects attach to the holder when there is one, and otherwise to the prop
            // itself.
            NetworkIdentity inventoryOwner = currentState.InteractorIdentity;
            if( inventoryOwner != null )
            {
                parent = inventoryOwner.transform;
            }
            
            // FX - VFX + SFX
            VfxManager.Instance.SpawnVfx( deathTriggeredVfx, parent.position, Quaternion.identity, parent: parent );
            if( Service.Get<AudioManager>( out AudioManager audioManager ) )
            {
                audioManager.PlayEvent( deathTriggeredEvent, parent.position, 1f, true, parent, true );
            }
        }
    }
}
