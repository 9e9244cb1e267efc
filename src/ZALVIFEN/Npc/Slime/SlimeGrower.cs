/*
 * Grows a slime on the server while a stream keeps hitting it, and shrinks it again later. Each
 * hit grows the scaler by a step that gets smaller as the scale nears the cap. At the explosion
 * scale it spawns effects and an explosion prefab, raises a static event and destroys the object.
 * FixedUpdate shrinks it back to its starting size once a random delay has passed without hits.
 * After an optional time to live runs out, it shrinks toward zero and is destroyed. ClientRpcs
 * start and stop a looping sound, and each client's Update sets that sound's fill parameter from
 * the scale it sees.
 */
using System;
using UnityEngine;
using Mirror;
using FMODUnity;
using FMOD.Studio;

namespace ZALVIFEN.Npc.Slime
{
    public class SlimeGrower : StreamInteractable
    {
        // Settings
        [Header("Scale Growth Settings")]
        [SerializeField] private float scaleIncreaseSpeed = 0.1f;
        [SerializeField] private float scaleDecreaseSpeed = 0.02f;
        [SerializeField] private float scaleCap = 10f;
        [SerializeField] private float explosionScale = 9f;
        /// <summary>
        /// Maps scale divided by scaleCap (0 to 1) to a multiplier on scaleIncreaseSpeed; the
        /// default falls from 1 to 0, so growth slows toward the cap.
        /// </summary>
        [SerializeField] private AnimationCurve scaleSpeedCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        [SerializeField] private string fillParameterName = "piss fill";

        [Header("Scale Timer Settings")]
        [SerializeField] private float minRandomTimer = 5f;
        [SerializeField] private float maxRandomTimer = 10f;

        [Header("TTL Settings")]
        [Tooltip("Time to live in seconds. -1 means no TTL (lives forever).")]
        [SerializeField] private float ttl = -1f;
        [SerializeField] private float destroyScale = 0.1f;

        // References
        [Header("References")]
        [SerializeField] private Transform targetScaler;
        [SerializeField] private Transform targetFollower;
        [SerializeField] private EventReference startScaleSfx;   // no param
        [SerializeField] private EventReference scaleLoopSfx;    // has "fill" parameter
        [SerializeField] private EventReference explosionSfx;

        // Runtime
        private float _ttlTimer;
        private bool _ttlExpired;

        private float currentScale = 1f;
        private float initialScale = 1f;
        private float timer = 0f;
        /// <summary>
        /// Stays negative until the first hit, which keeps FixedUpdate from stopping a loop that
        /// never started.
        /// </summary>
        private float _lastIncreaseScaleTime = -1f;

        private EventInstance _scaleLoopInstance;
        private bool _scaleLoopPlaying;

        // Create delegates that can be subscribed to
        public static event Action<SlimeGrower> OnExplosionEvent;

        [Header("Explosion Settings")]
        [SerializeField] private GameObject destroyVfxPrefab;
        [SerializeField] private NetworkIdentity explosionPrefab;

        private PARAMETER_ID _fillParameterId;

        private void Awake()
        {
            // Only the x axis is read, and all three axes are written with the same value, so the
            // scaler is treated as uniform.
            currentScale = targetScaler.localScale.x;
            initialScale = currentScale;
            _ttlTimer = ttl;

            if (targetFollower != null)
                targetFollower.SetParent(null);

            if (!scaleLoopSfx.IsNull && !string.IsNullOrEmpty(fillParameterName))
            {
                var eventDescription = RuntimeManager.GetEventDescription(scaleLoopSfx);
                if (eventDescription.isValid())
                {
                    // The id is looked up once here and reused on every client Update; if the
                    // event or name is missing, it keeps its default value.
                    eventDescription.getParameterDescriptionByName(fillParameterName, out var paramDesc);
                    _fillParameterId = paramDesc.id;
                }
            }
        }

        private void OnDestroy()
        {
            // The follower was detached in Awake, so it is no longer destroyed with this hierarchy
            // and must be removed here.
            if (targetFollower != null)
                Destroy(targetFollower.gameObject);

            if (_scaleLoopInstance.isValid())
            {
                _scaleLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _scaleLoopInstance.release();
            }
        }

        private void Update() // Client update for updating fill parameter
        {
            if (!isClient) return;
            if (_scaleLoopInstance.isValid())
            {
                // With scaleCap 10 and a scale of 4, the fill is 0.4.
                float normalizedFill = targetScaler.localScale.x / scaleCap;
                _scaleLoopInstance.setParameterByID(_fillParameterId, normalizedFill, false);
            }
        }

        private void FixedUpdate()
        {
            if (!isServer) { return; }

            // Hits arrive as calls to OnStreamHit, so 0.1 s with no call counts as the stream
            // having stopped, and the loop fades out.
            if (_scaleLoopPlaying && _lastIncreaseScaleTime >= 0f &&
                Time.time - _lastIncreaseScaleTime > 0.1f)
            {
                RpcStopScaleLoopSfxFade();
                _scaleLoopPlaying = false;
            }

            if (ttl > 0f && !_ttlExpired)
            {
                _ttlTimer -= Time.fixedDeltaTime;
                if (_ttlTimer <= 0f)
                    _ttlExpired = true;
            }

            // Once expired, normal growth logic is skipped for the rest of the slime's life and it
            // only shrinks.
            if (_ttlExpired)
            {
                DecreaseScale();
                // Shrinking has a floor of 0 once expired, so every step brings the scale closer
                // to destroyScale until it is reached.
                if (currentScale <= destroyScale)
                {
                    NetworkServer.Destroy(targetScaler.gameObject);
                    return;
                }
                return;
            }

            // Each IncreaseScale resets this to a random delay, so shrinking back only starts
            // after a pause in hits.
            if (timer > 0) timer -= Time.fixedDeltaTime;
            if (timer <= 0f && currentScale > initialScale)
            {
                DecreaseScale();
            }
        }

        [Server]
        public override void OnStreamHit(NetworkIdentity casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX)
        {
            base.OnStreamHit(casterIdentity, hit, streamVFX);

            IncreaseScale();
        }

        [Server]
        private void IncreaseScale()
        {
            _lastIncreaseScaleTime = Time.time;

            // Start scale SFX and loop on first hit
            if (!_scaleLoopPlaying && !scaleLoopSfx.IsNull)
            {
                RpcStartScaleLoopSfx();
                _scaleLoopPlaying = true;
            }

            // With scaleCap 10, the default curve and a scale of 5: the multiplier is 0.5, so the
            // step is 0.1 × 0.5 = 0.05, giving 5.05.
            float normalizedScale = currentScale / scaleCap;
            float speedMultiplier = scaleSpeedCurve.Evaluate(normalizedScale);
            float actualIncreaseSpeed = scaleIncreaseSpeed * speedMultiplier;

            currentScale = Mathf.Min(currentScale + actualIncreaseSpeed, scaleCap);

            // The destroy and the event below happen even without an explosionPrefab; only the
            // VFX, SFX and spawn depend on it.
            if (currentScale >= explosionScale)
            {
                if (explosionPrefab != null)
                {
                    if (_scaleLoopPlaying)
                    {
                        // Stopped at once rather than faded so the loop does not overlap the
                        // explosion sound.
                        RpcStopScaleLoopSfxImmediate();
                        _scaleLoopPlaying = false;
                    }

                    GameManager.Instance.RpcSpawnVfx(VfxManager.Instance.GetVfxId(destroyVfxPrefab), transform.position);

                    if (!explosionSfx.IsNull && Service.Get<AudioManager>(out var audioManager))
                    {
                        int eventId = audioManager.GetEventId(explosionSfx);
                        GameManager.Instance.RpcPlaySfxEvent(eventId, transform.position);
                    }

                    GameManager.SpawnNetworkPrefab(explosionPrefab, transform.position, transform.rotation, true);
                }

                OnExplosionEvent?.Invoke(this);

                NetworkServer.Destroy(targetScaler.gameObject);
            }
            else
            {
                targetScaler.localScale = new Vector3(currentScale, currentScale, currentScale);
                timer = UnityEngine.Random.Range(minRandomTimer, maxRandomTimer);
            }
        }

        [Server]
        private void DecreaseScale()
        {
            // Before expiry the slime never shrinks below its Awake size; after expiry it may
            // reach zero so FixedUpdate can destroy it.
            float minScale = _ttlExpired ? 0f : initialScale;
            currentScale = Mathf.Max(currentScale - scaleDecreaseSpeed, minScale);
            targetScaler.localScale = new Vector3(currentScale, currentScale, currentScale);

            if (!_ttlExpired && currentScale <= initialScale)
                currentScale = initialScale;
        }

        // ── RPCs ──

        [ClientRpc]
        private void RpcStartScaleLoopSfx()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                if (!startScaleSfx.IsNull)
                    audioManager.PlayEvent(startScaleSfx, transform.position, 1f, true, transform, true);

                // Skipped while an instance is still valid, so repeated starts do not stack loops
                // on a client.
                if (!scaleLoopSfx.IsNull && !_scaleLoopInstance.isValid())
                    _scaleLoopInstance = audioManager.PlayLoopingEvent(scaleLoopSfx, transform.position, 1f, true, transform, true);
            }
        }

        [ClientRpc]
        private void RpcStopScaleLoopSfxImmediate()
        {
            if (_scaleLoopInstance.isValid())
            {
                _scaleLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _scaleLoopInstance.release();
            }
        }

        [ClientRpc]
        private void RpcStopScaleLoopSfxFade()
        {
            if (_scaleLoopInstance.isValid())
            {
                _scaleLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                // Released after stop so the instance is freed once its fade ends.
                _scaleLoopInstance.release();
            }
        }
    }
}
