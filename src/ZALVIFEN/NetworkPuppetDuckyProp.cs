/*
 * Prop that gives its local holder infinite stamina while it is held and plays a sound each time
 * it is used. Awake subscribes to the state-change and use events, and OnDestroy removes both
 * handlers.
 */
using FMODUnity;
using Mirror;
using UnityEngine;
using ZALVIFEN;

namespace ZALVIFEN
{
    public class NetworkPuppetDuckyProp : NetworkPuppetProp
    {
        [Header("Config")]
        [SerializeField]
        private EventReference useEvent;

        public override bool IsUsable => true;

        protected override void Awake()
        {
            base.Awake();

            OnCurrentStateChangedAction += OnDuckyPropStateChanged;

            ClOnPropUsed += ClOnDuckyPropUsed;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            OnCurrentStateChangedAction -= OnDuckyPropStateChanged;

            ClOnPropUsed -= ClOnDuckyPropUsed;
        }

        private void ApplyHoldingEffect(NetworkIdentity interactorIdentity, bool isHeld)
        {
            // Only the local player's controller is changed. When the holder belongs to another
            // peer, nothing happens.
            if (interactorIdentity == null || !interactorIdentity.isLocalPlayer)
            {
                return;
            }

            Pawn pawn = interactorIdentity.GetComponent<Pawn>();

            ControllerStaminaComponent staminaComponent = pawn.ControllerStateMachine.MoveJumpState.StaminaComponent;

            staminaComponent?.SetInfiniteStamina(isHeld);
        }

        private void OnDuckyPropStateChanged(PropStateData oldState, PropStateData newState)
        {
            if(newState.state == PropState.BeingHeld)
            {
                ApplyHoldingEffect(newState.InteractorIdentity, true);
            }
            else
            {
                // Any new state other than BeingHeld clears the effect for the previous
                // interactor. If there was none, ApplyHoldingEffect returns early on the null
                // identity.
                ApplyHoldingEffect(oldState.InteractorIdentity, false);
            }
        }

        private void ClOnDuckyPropUsed(bool useInput)
        {
            // Only a pressed use input plays the sound.
            if (!useInput)
            {
                return;
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(useEvent, transform.position);
            }
        }

        public override bool Weaved()
        {
            return true;
        }
    }
}
