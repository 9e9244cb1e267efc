/*
 * Drains stamina while sprinting and refills it after a pause, keeping the values on the
 * blackboard. While active, each fixed step subtracts the drain scaled by fixedDeltaTime if
 * sprinting, then adds regen if stamina is below max and the regen delay has passed. Each
 * consumption pushes that delay forward, so regen stays off while sprinting continues. Reaching
 * zero forces the sprint input off. Infinite mode skips consumption entirely.
 */
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Adds stamina and thus limit to sprinting by considering the amount of time sprinting.
    /// </summary>
    public class ControllerStaminaComponent : BaseControllerComponent
    {
        [System.Serializable]
        public class Settings
        {
            public float maxStamina = 10f;
            public float regenRate = 2f; // Stamina points restored per second
            /// <summary>
            /// Seconds after the last consumption before regen may start.
            /// </summary>
            public float regenDelay = 1f;
            public float sprintDrainPerSecond = 2f; // Drain per second while sprinting
        }

        private ControllerStaminaComponent.Settings _settings;
        /// <summary>
        /// Time.time after which regen may run. It starts at 0, so regen is allowed immediately.
        /// </summary>
        private float _staminaRegenDelayTime;

        // Infinite stamina
        private bool _infiniteStamina = false;
        /// <summary>
        /// Copied from settings at Initialize. Later edits to the settings object do not change
        /// them.
        /// </summary>
        private float _regenDelay;
        private float _sprintDrainPerSecond;


        public void Initialize(ControllerState state, ControllerStaminaComponent.Settings settings)
        {
            Initialize(state);
            _settings = settings;
            // Stamina starts full.
            Blackboard.Stamina = _settings.maxStamina;
            Blackboard.MaxStamina = _settings.maxStamina;
            Blackboard.StaminaRegenRate = _settings.regenRate;
            _regenDelay = _settings.regenDelay;

            _sprintDrainPerSecond = _settings.sprintDrainPerSecond;
        }

        // State overrides
        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            // Only the pawn with view authority initializes the stamina UI.
            if (Controller.Pawn.HasViewAuthority)
            {
                UIManager.Instance.uiGame.uiPlayer.InitializeStamina(Blackboard.Stamina, Blackboard.MaxStamina);
            }
        }

        public override void OnExitState(IState toState = null)
        {
            base.OnExitState(toState);
        }

        // State overrides - Component
        public override void FixedUpdateComponent()
        {
            if (!IsActive)
            {
                return;
            }
        
            if (Blackboard.IsSprinting)
            {
                // Example: with a drain of 2 and a 0.02 step, 0.04 is taken per step, so 10
                // stamina lasts 5 seconds.
                ConsumeStamina(_sprintDrainPerSecond * Time.fixedDeltaTime);
            }

            // The check uses a strict greater-than against Time.time, so a consumption in this
            // same step blocks regen.
            if (Blackboard.Stamina < Blackboard.MaxStamina && Time.time > _staminaRegenDelayTime)
            {
                RegenerateStamina(Blackboard.StaminaRegenRate * Time.fixedDeltaTime);
            }
        }

        public void ConsumeStamina(float drainAmount)
        {
            if (_infiniteStamina)
            {
                return;
            }

            float prevStamina = Blackboard.Stamina;
            // Clamped at zero, so a large drain never leaves stamina negative.
            float newStamina = Mathf.Max(0, Blackboard.Stamina - drainAmount);
            Blackboard.Stamina = newStamina;

            // On stamina run out of stamina, stop sprinting
            if (newStamina == 0 && prevStamina > 0)
            {
                if (InputManager.Instance != null)
                {
                    Controller.InputProvider.ExternalSetSprintInput(false);
                }
            }

            // Reset regen timer
            _staminaRegenDelayTime = Time.time + _regenDelay;
        }

        /// <summary>
        /// The fraction applies to current stamina. For example, 0.5 at 6 stamina drains 3.
        /// </summary>
        public void ConsumeStaminaPercent(float drainPercentage)
        {
            ConsumeStamina(Blackboard.Stamina * drainPercentage);
        }

        /// <summary>
        /// Only takes effect on the local player. Elsewhere the call changes nothing.
        /// </summary>
        public void SetInfiniteStamina(bool isEnabled)
        {
            if (Controller.isLocalPlayer)
            {
                _infiniteStamina = isEnabled;

                if (_infiniteStamina)
                {
                    Blackboard.Stamina = Blackboard.MaxStamina;
                }

                UIManager.Instance.uiGame.uiPlayer.SetStaminaInfinite(isEnabled);
            }
        }

        private void RegenerateStamina(float regenAmount)
        {
            // Capped at max stamina.
            float newStamina = Mathf.Min(Blackboard.Stamina + regenAmount, Blackboard.MaxStamina);
            Blackboard.Stamina = newStamina;
        }
    }
}
