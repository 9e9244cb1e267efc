/*
 * Gold pickup that credits its amount to the game and removes itself when the server handles an
 * interact. Awake hooks OnInteract into the server interact action and resolves the tooltip text
 * through the localisation service, and OnDestroy undoes both subscriptions. On clients, grab and
 * release play a rate-limited grab sound and gate an in-air velocity sound, which Update switches
 * off once its timer runs out. The owning client also toggles rigidbody interpolation. ShowTooltip
 * formats the localised text with the amount.
 */
using FMODUnity;
using Mirror;
using UnityEngine;
using Utilities;
using static Utilities.Utility;

namespace ZALVIFEN
{
    public class InteractablePropGold : Interactable, IGrabable<NetworkIdentity>, IInteractable<NetworkIdentity>
    {
        [SerializeField]
        private string goldTooltipStr = "{0} Gold";

        [Header("Config")]
        [SerializeField]
        private int goldAmount = 0;

        [Header("Interest Events")]
        [SerializeField, Min(0f)]
        private float pickedUpInterestRadius = 5f;

        [SerializeField]
        private InterestEventType pickedUpInterestEventType = InterestEventType.Vandalized;

        [Header("Sfx Events")]
        [SerializeField]
        protected EventReference grabEvent;
        [SerializeField] private AudioPlayOnVelocityFmodEvent inAirVelocityEvent;
        [SerializeField] [Min(0)] private float inAirEventDisableDuration = 2;

        public bool IsGrabable { get; set; } = true;

        private Rigidbody _rigidBody;
        /// <summary>
        /// Guards OnInteract so a second interact that arrives before the destroy takes effect
        /// cannot award the gold again.
        /// </summary>
        private bool pickedUp = false;
        /// <summary>
        /// Earliest Time.time at which the grab sound may play again.
        /// </summary>
        private float _interactEventCdTime;
        private float inAirEventDisableTime;
        private string goldTooltipKey;

        protected override void Awake()
        {
            base.Awake();

            _rigidBody = GetComponent<Rigidbody>();

            SvOnInteractAction += OnInteract;
            pickedUp = false;
            // The key is copied before translating because OnLanguageChanged overwrites
            // goldTooltipStr. Later language changes must translate from the key, not from text
            // that is already translated.
            goldTooltipKey = goldTooltipStr;

            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged += OnLanguageChanged;
                // Applies the current language at once instead of waiting for the first change
                // event.
                OnLanguageChanged(localisationManager.CurrentTranslator);
            }
        }

        private void OnLanguageChanged(Translator translator)
        {
            goldTooltipStr = translator.Translate(goldTooltipKey);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            SvOnInteractAction -= OnInteract;

            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        public virtual void HandleGrab(NetworkIdentity identity)
        {
            if (identity == null) return;

            if (identity.isClient)
            {
                // Rate limit: a grab at t=3.0 sets the next allowed time to 3.5, so regrabs inside
                // that half second are silent.
                if (_interactEventCdTime <= Time.time)
                {
                    if (Service.Get(out AudioManager audioManager))
                    {
                        // Uses the tooltip's default interact sound when interactEvent is unset,
                        // and grabEvent otherwise.
                        audioManager.PlayEvent(interactEvent.IsNull ? uiTooltip.defaultInteractEvent : grabEvent, transform.position);
                    }
                    _interactEventCdTime = Time.time + 0.5f;
                }


                if(inAirVelocityEvent != null)
                {
                    inAirVelocityEvent.enabled = false;
                    // ReleaseGrab re-enables the in-air sound, but Update turns it off once this
                    // time passes. For example, with a 2 s duration, a grab at t=10 and release at
                    // t=11 leaves it playing until t=12. A release at t=13 gets it switched off on
                    // the next client Update.
                    inAirEventDisableTime = Time.time + inAirEventDisableDuration;
                }
            }

            if (identity.isOwned)
            {
                // Only the owner, which moves the body while holding it, smooths it with
                // interpolation. ReleaseGrab sets it back to None.
                _rigidBody.interpolation = RigidbodyInterpolation.Interpolate;
            }
        }

        public virtual void ReleaseGrab(NetworkIdentity identity)
        {
            if (identity == null) return;

            if (identity.isClient && inAirVelocityEvent != null) 
            {
                inAirVelocityEvent.enabled = true;
            }

            if (identity.isOwned)
            {
                _rigidBody.interpolation = RigidbodyInterpolation.None;
            }
        }

        private void Update()
        {
            if (!isClient)
                return;

            if(inAirVelocityEvent != null && inAirVelocityEvent.enabled && Time.time > inAirEventDisableTime)
            {
                inAirVelocityEvent.enabled = false;
            }
        }

        private void OnInteract(Interactable interactable, NetworkIdentity identity)
        {
            if (pickedUp)
            {
                return;
            }

            pickedUp = true;
            // Credits the gold before the destroy. The interest event below still reads this
            // transform's position and the interactor's netId.
            GameManager.Instance.ModifyGold(goldAmount);
            NetworkServer.Destroy(this.gameObject);

            if(pickedUpInterestRadius > 0)
            {
                GameManager.Instance.CreateInterestEvent(transform.position, pickedUpInterestRadius, pickedUpInterestEventType, identity.netId);
            }
        }

        public override void ShowTooltip(NetworkIdentity identity)
        {
            // With the untranslated default text and a goldAmount of 25, this gives "25 Gold". The
            // grab prompt is shown alongside it, gated by IsGrabable.
            string tooltipText = TryFormat(goldTooltipStr, goldAmount);
            UIManager.Instance.uiTooltip.ShowTooltip(tooltipText, InputTarget.Interact, CanInteract(identity), false, uiTooltip.DefaultGrabStr, InputTarget.Fire, IsGrabable);
        }

        public override bool Weaved()
        {
            return true;
        }
    }
}
