/*
 * Shows a pawn's light to the client that holds view authority over the pawn, and optionally to
 * every client, with intensity and range replicated through Mirror SyncVars. Awake records the
 * light's authored intensity and range as a baseline, switches the light off and subscribes to the
 * Pawn's view-authority events, which OnDestroy unsubscribes. Two inputs decide whether the light
 * shows: the per-client _hasViewAuthority flag set by those events, and the synced
 * _enabledForAllPlayers flag. The light is on if either is true. The public setters only write
 * SyncVars, and their hooks push the values onto the Light on receiving clients.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PawnLight : NetworkBehaviour
    {
        /// <summary>
        /// May be left unassigned; every method checks for null, and the baseline values fall back
        /// to zero.
        /// </summary>
        [SerializeField] private Light _light;
        
        private Pawn _pawn;
        
        [SyncVar(hook = nameof(OnAllPlayersEnabledChanged))]
        private bool _enabledForAllPlayers;
        
        [SyncVar(hook = nameof(OnLightSettingsChanged))]
        private float _intensity;
        
        [SyncVar(hook = nameof(OnLightSettingsChanged))]
        private float _range;
        
        private float _baseIntensity;
        private float _baseRange;
        /// <summary>
        /// Not synced: each client tracks only whether it holds view authority itself.
        /// </summary>
        private bool _hasViewAuthority;
        
        private void Awake()
        {
            _pawn = GetComponent<Pawn>();
            
            if (_light != null)
            {
                // Starts hidden until view authority or the all-players flag turns it on.
                _light.enabled = false;
            }
            
            _baseIntensity = _light != null ? _light.intensity : 0f;
            _baseRange = _light != null ? _light.range : 0f;
            
            // Seeds the SyncVars with the authored values so an untouched light keeps its look;
            // ResetIntensity restores exactly these numbers.
            _intensity = _baseIntensity;
            _range = _baseRange;
            
            _pawn.OnStartViewAuthority += OnStartViewAuthority;
            _pawn.OnStopViewAuthority += OnStopViewAuthority;
        }
        
        private void OnDestroy()
        {
            _pawn.OnStartViewAuthority -= OnStartViewAuthority;
            _pawn.OnStopViewAuthority -= OnStopViewAuthority;
        }
        
        private void OnStartViewAuthority(Pawn pawn)
        {
            _hasViewAuthority = true;
            
            if (_light == null)
            {
                return;
            }
            
            // The viewing client always sees the light, whatever the all-players flag says.
            _light.enabled = true;
        }
        
        private void OnStopViewAuthority(Pawn pawn)
        {
            _hasViewAuthority = false;
            
            if (_light == null)
            {
                return;
            }
            
            // Stays lit after authority is lost if the light is meant for every player.
            if (!_enabledForAllPlayers)
            {
                _light.enabled = false;
            }
        }
        
        public void SetEnabledForAllPlayers(bool isEnabled)
        {
            _enabledForAllPlayers = isEnabled;
        }
        
        public void SetProperties(float intensity, float range)
        {
            _intensity = intensity;
            _range = range;
        }
        
        public void ResetIntensity()
        {
            _intensity = _baseIntensity;
            _range = _baseRange;
        }
        
        private void OnAllPlayersEnabledChanged(bool oldValue, bool newValue)
        {
            if (_light == null)
            {
                return;
            }
            
            // Example: if the flag turns false while this client holds view authority, false ||
            // true keeps the light on.
            _light.enabled = newValue || _hasViewAuthority;
        }
        
        private void OnLightSettingsChanged(float oldValue, float newValue)
        {
            if (_light == null)
            {
                return;
            }
            
            // Reads both fields rather than newValue, so one hook serves both SyncVars and always
            // applies the pair together.
            _light.intensity = _intensity;
            _light.range = _range;
        }
    }
}
