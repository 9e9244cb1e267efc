/*
 * Makes a held prop consumable after a delay. On the server, a use press starts a countdown and
 * tells clients to play the eat animation and the cast sound. If the countdown runs out in
 * FixedUpdate, the potion effect is applied to the holder's pawn, clients play the apply sound,
 * and the prop is destroyed across the network. Any change of the prop's state during the
 * countdown cancels it on the server. On clients, leaving the held state stops the animation and
 * the cast sound.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    [RequireComponent(typeof(NetworkPuppetProp))]
    public class PropConsumable : NetworkBehaviour
    {
        private NetworkPuppetProp puppetProp;
        [SerializeField] private PotionEffect applyEffect;
        [Header("Consumable Settings")]
        [SerializeField] private float applyEffectDuration = 1f;
        [Header("SFX")]
        [SerializeField] private EventReference useCastEvent;
        [SerializeField] private EventReference applyEffectEvent;
        /// <summary>
        /// Seconds left before the effect fires; zero means no consumption is in progress. Only
        /// server-side methods set it above zero.
        /// </summary>
        private float applyEffectTimer = 0f;
        private FMOD.Studio.EventInstance _useCastInstance;

        private void Awake()
        {
            puppetProp = GetComponent<NetworkPuppetProp>();
            puppetProp.SvOnPropUsed += OnPropUsed;
            puppetProp.OnCurrentStateChangedAction += OnPropStateChanged;
            puppetProp.IsUsable = true;
        }

        private void OnDestroy()
        {
            puppetProp.OnCurrentStateChangedAction -= OnPropStateChanged;
        }

        private void OnPropStateChanged(NetworkPuppetProp.PropStateData oldState, NetworkPuppetProp.PropStateData newState)
        {
            if (isServer && applyEffectTimer > 0f)
            {
                // Resetting the timer cancels the pending effect, so a state change partway
                // through the cast consumes nothing.
                applyEffectTimer = 0f;
            }
            if (isClient && oldState.state == PropState.BeingHeld)
            {
                ClOnCastInterrupt();
            }
        }

        [Server]
        private void OnPropUsed(bool useInput)
        {
            if (!useInput) return;
            // Presses are ignored while a countdown is already running, so the effect can't be
            // queued twice.
            if (applyEffectTimer > 0f) return;
            NetworkIdentity interactor = puppetProp.CurrentState.InteractorIdentity;
            if (interactor != null)
            {
                UseConsumable(interactor);
                RpcOnUsed();
            }
        }

        [Server]
        private void UseConsumable(NetworkIdentity interactor)
        {
            applyEffectTimer = applyEffectDuration;
        }

        private void FixedUpdate()
        {
            if (applyEffectTimer > 0f)
            {
                // With a 1 second duration and Unity's default fixed step of 0.02 s, the effect
                // fires after about 50 fixed updates.
                applyEffectTimer -= Time.fixedDeltaTime;
                if (applyEffectTimer <= 0f)
                {
                    ApplyEffect();
                }
            }
        }

        private void ApplyEffect()
        {
            if (applyEffect != null)
            {
                // The holder is looked up from the prop's current state. If no pawn is found, the
                // effect is skipped but the prop is still destroyed.
                PawnPropInteractions interactor = puppetProp.CurrentState.Interactor;
                if (interactor != null && interactor.TryGetComponent(out Pawn pawn))
                {
                    applyEffect.ApplyEffect(pawn);
                }
            }
            RpcOnApplyEffect();
            if (isClient)
            {
                ClOnApplyEffect();
            }
            puppetProp.ServerHandleDestroy();
            NetworkServer.Destroy(gameObject);
        }

        [ClientRpc]
        private void RpcOnUsed()
        {
            PawnView pawnView = puppetProp.CurrentState.Interactor?.GetComponent<PawnView>();
            if (pawnView != null)
            {
                pawnView.PlayCastingAnimation(CastingAnimationType.CastEat, 
                    HandSide.Right, 0f);
            }
            if (Service.Get(out AudioManager audioManager))
            {
                _useCastInstance = 
                    audioManager.PlayEvent(useCastEvent, transform.position, 1f, true, transform, true);
            }
        }

        private void ClOnCastInterrupt()
        {
            PawnView pawnView = puppetProp.CurrentState.Interactor?.GetComponent<PawnView>();
            if (pawnView != null)
            {
                pawnView.StopCastingAnimation();
            }
            if (_useCastInstance.isValid())
            {
                _useCastInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _useCastInstance.release();
                // Resetting the handle makes isValid false, so a later interrupt neither stops nor
                // releases it again.
                _useCastInstance = default;
            }
        }

        [ClientRpc]
        private void RpcOnApplyEffect()
        {
            ClOnApplyEffect();
        }

        private void ClOnApplyEffect()
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(applyEffectEvent,
                    transform.position, 1f, true, transform, true);
            }
        }
    }
}
