/*
 * A networked two-state toggle. When triggered, the server flips a synced on/off flag, sets the
 * object and collider to match, and tells clients to play the on or off sound. The sync hook then
 * runs on clients: it sets the object, starts an eased position and rotation move toward the
 * matching pose, and starts or stops particles and a looping sound. FixedUpdate advances that move
 * and, when auto reset is set, lets the server trigger again after a delay. Triggers that arrive
 * while a move is running are ignored.
 */
using Mirror;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    public class TriggerActionableToggle : NetworkBehaviour, ITriggereable
    {
        [Header("References")]

        [SerializeField]
        private Transform _target = null;

        [SerializeField]
        private GameObject _setActiveObj = null;

        [SerializeField]
        private Collider _setActiveCollider = null;

        [Header("Settings")]

        [SerializeField]
        private bool _autoReset = false;
        [SerializeField]
        private float _autoResetDelay = 1f;

        [SerializeField]
        private bool _lerpPosition = false;
        [SerializeField]
        private Vector3 _offPosition;
        [SerializeField]
        private Vector3 _onPosition;
        
        [SerializeField]
        private bool _lerpRotation = false;
        [SerializeField]
        private Vector3 _offRotation;
        [SerializeField]
        private Vector3 _onRotation;

        [SerializeField]
        [Min(0)]
        private float _lerpDelay;

        [SerializeField]
        [Min(0.01f)]
        private float _lerpDuration;

        [Header("Fx")]

        [SerializeField]
        private ParticleSystem _activatedParticleSystem;

        [SerializeField]
        private ParticleSystem _loopParticleSystem;

        [Header("Sfx")]

        [SerializeField]
        private EventReference _onEvent;

        [SerializeField]
        private EventReference _offEvent;

        [SerializeField]
        private EventReference _activatedEvent;

        [SerializeField]
        private EventReference _onLoopEvent;
        
        /// <summary>
        /// Mirror calls OnIsOnChanged when this value changes. The server does its own activation
        /// in Trigger.
        /// </summary>
        [SyncVar(hook = nameof(OnIsOnChanged))]
        private bool isOn = false;

        private bool lerping = false;
        private float timer = 0f;
        /// <summary>
        /// Counts seconds spent on. It is zeroed on each server toggle and at the start of each
        /// move.
        /// </summary>
        private float resetTimer = 0f;

        private Quaternion startRotation;
        private Quaternion targetRotation;

        private Vector3 startPosition;
        private Vector3 targetPosition;

        private FMOD.Studio.EventInstance _onLoopInstance;

        /// <summary>
        /// isOn still holds its field default of false here, so the object and collider start
        /// inactive.
        /// </summary>
        private void Awake()
        {
            // Set initial state
            if (_setActiveObj != null)
                _setActiveObj.SetActive(isOn);
            
            if (_setActiveCollider != null)
                _setActiveCollider.enabled = isOn;
        }

        private void FixedUpdate()
        {
            if (_autoReset && isOn)
            {
                // For example, with a 1 second delay and a 0.02 step, the server triggers after 50
                // steps. If a move is still running, Trigger returns early, so this check repeats
                // every step until the move ends.
                resetTimer += Time.fixedDeltaTime;
                if (resetTimer >= _autoResetDelay)
                {
                    // Reset
                    if (isServer)
                        Trigger();
                }
            }

            // Begin the animated lerp if set
            if (lerping)
            {
                timer += Time.fixedDeltaTime;
                if (timer >= _lerpDelay)
                {

                    // For example, with a 0.5 delay, a 2 duration and a timer of 1.5, lerp is 0.5.
                    // The 0.01 minimum on the duration keeps this division from dividing by zero.
                    float lerp = (timer - _lerpDelay) / _lerpDuration;
                    lerp = Mathf.Clamp01(lerp);
                    float smoothLerp = Mathf.SmoothStep(0f, 1f, lerp);

                    if (_lerpRotation && _target != null)
                        _target.localRotation = Quaternion.Lerp(startRotation, targetRotation, smoothLerp);

                    if (_lerpPosition && _target != null)
                        _target.localPosition = Vector3.Lerp(startPosition, targetPosition, smoothLerp);

                    // The move ends only once the full pose has been applied.
                    if (lerp >= 1f)
                        lerping = false;
                }
            }
        }

        private void OnDisable()
        {
            // When disabled while on, the server clears the synced flag. A client calls the hook
            // itself, so its visuals and loop sound reset without waiting for the sync.
            if (isOn)
            {
                if (isServer)
                    isOn = false;

                if (isClient)
                    OnIsOnChanged(true, false);
            }
            
            // Checked again because the hook call above may already have stopped and released the
            // loop.
            if (_onLoopInstance.isValid())
            {
                _onLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _onLoopInstance.release();
            }
        }

        /// <summary>
        /// Only the server toggles, and calls made on a client do nothing.
        /// </summary>
        public void Trigger()
        {
            // We're already lerping a transform, don't try to sync
            if (lerping)
                return;

            if (isServer)
            {
                isOn = !isOn;
                resetTimer = 0f;

                if (_setActiveObj != null)
                    _setActiveObj.SetActive(isOn);
                
                // The collider is set only here and in Awake, not in the sync hook.
                if (_setActiveCollider != null)
                    _setActiveCollider.enabled = isOn;

                // Passes the new state so that clients play the matching one-shot on or off event.
                RpcOnTrigger(isOn);
            }
        }

        /// <summary>
        /// Takes the target's current local pose as the start point, so a reversal begins from
        /// wherever the target is. Rotation goals are given as Euler angles.
        /// </summary>
        private void BeginLerpAnim()
        {
            // Check if we want to do a lerp
            lerping = true;
            timer = 0f;
            resetTimer = 0f;
            
            if (_lerpRotation && _target != null)
            {
                startRotation = _target.localRotation;
                targetRotation = Quaternion.Euler(isOn ? _onRotation : _offRotation);
            }

            if (_lerpPosition && _target != null)
            {
                startPosition = _target.localPosition;
                targetPosition = isOn ? _onPosition : _offPosition;
            }
        }

        [ClientRpc]
        private void RpcOnTrigger(bool on)
        {
            // The sound plays only when an AudioManager is found.
            if (Service.Get(out AudioManager audioManager))
                audioManager.PlayEvent(on ? _onEvent : _offEvent, transform.position);
        }

        private void OnIsOnChanged(bool oldValue, bool newValue)
        {
            if (_setActiveObj != null)
                _setActiveObj.SetActive(newValue);

            // Take a hit from the server, we should update visuals now
            if (newValue)
            {
                BeginLerpAnim();

                if (_loopParticleSystem != null)
                    _loopParticleSystem.Play();

                if (_activatedParticleSystem != null)
                    _activatedParticleSystem.Play();

                if (Service.Get(out AudioManager audioManager))
                {
                    // A loop starts only if none is live, so repeated on-hooks do not stack loops.
                    if (!_onLoopInstance.isValid())
                    {
                        _onLoopInstance = audioManager.PlayLoopingEvent(_onLoopEvent, transform.position);
                    }
                    
                    audioManager.PlayEvent(_activatedEvent, transform.position);
                }
            }
            else
            {
                // Lerp Anim
                BeginLerpAnim();

                if (_loopParticleSystem != null)
                    _loopParticleSystem.Stop();
                
                // Stop loop event
                if (_onLoopInstance.isValid())
                {
                    _onLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _onLoopInstance.release();
                }
            }
        }
    }
}
