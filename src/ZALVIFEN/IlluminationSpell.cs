using FMODUnity;
using Unity.Cinemachine;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace ZALVIFEN
{
    public class IlluminationSpell : Spell
    {
        [SerializeField] private Light spellLight; // The light component of the spell
        [SerializeField] private float maxIntensity = 1.5f; // Maximum brightness intensity
        [SerializeField] private float transitionSpeed = 10f; // Speed of transition
        /// <summary>
        /// Only the server writes this value. Each client reacts in the hook by setting a target,
        /// and its own Update then fades the light toward it.
        /// </summary>
        [SyncVar(hook = nameof(OnLightStateChanged))]
        private bool isLightActive; // Tracks whether the light is active (SyncVar for network sync)

        private float currentIntensity; // Tracks the current light intensity
        private float targetIntensity; // Tracks the target intensity

        /// <summary>
        /// Called when the spell is cast.
        /// </summary>
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            // Toggle the network state
            ToggleLight(!isLightActive);
        }

        protected override void Awake()
        {
            // Call the base class's Awake method
            base.Awake();

            // Automatically assign the Light component if not set in the Inspector
            if (spellLight == null)
            {
                spellLight = GetComponentInChildren<Light>();
            }

            // Error handling
            if (spellLight == null)
            {
                Debug.LogError("SpellLight component not found on the spell prefab.");
                return;
            }
            // The light starts dark and disabled so the first fade-in begins at zero, matching
            // currentIntensity's default of 0.
            spellLight.intensity = 0; // Ensure the light is off initially
            spellLight.enabled = false;
        }

        /// <summary>
        /// Called every frame.
        /// </summary>
        public override void Update()
        {
            base.Update();
            

            // Ensure light component is assigned
            if (spellLight == null) return;

            // Smoothly transition the light intensity
            if (Mathf.Abs(currentIntensity - targetIntensity) > 0.01f)
            {
                // This moves a fixed share of the remaining gap each frame. At speed 10 and 60
                // fps, about a sixth of the gap closes per frame, so 0 to 1.5 is about 0.25 after
                // one frame. Updates stop once the gap is within 0.01.
                currentIntensity = Mathf.Lerp(currentIntensity, targetIntensity, Time.deltaTime * transitionSpeed);
                spellLight.intensity = currentIntensity;
            }
            
            // Enable or disable the light component based on intensity
            spellLight.enabled = spellLight.intensity > 0f;
        }

        /// <summary>
        /// Sets the synchronized light state on the server.
        /// </summary>
        /// <param name="state">The state to set (on or off).</param>
        [Server]
        private void ToggleLight(bool state)
        {
            // On a client the call returns here, so the SyncVar is never written locally.
            if (!NetworkServer.active) return;

            // Update the synchronized light state
            isLightActive = state;
        }

        /// <summary>
        /// SyncVar hook triggered when the light state changes.
        /// </summary>
        private void OnLightStateChanged(bool oldState, bool newState)
        {
            // This only sets the target. The visible change happens gradually in Update.
            targetIntensity = newState ? maxIntensity : 0f;
        }

        public override void StopSpell()
        {
            base.StopSpell();
        }
    }
}
