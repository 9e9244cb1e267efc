using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    // Plays a one-shot when the rigidbody starts moving faster than a threshold (e.g. coins flying through the air),
    // at most once per cooldown, while the component is enabled.
    public class AudioPlayOnVelocityFmodEvent : MonoBehaviour
    {
        [SerializeField] private EventReference fmodEvent;
        [SerializeField] private Rigidbody body;
        [SerializeField] private float velocityThreshold = 3f;
        [SerializeField] private float cooldown = 0.5f;

        private bool _wasAbove;
        private float _nextPlayTime;

        private void Awake()
        {
            if (body == null)
            {
                body = GetComponentInParent<Rigidbody>();
            }
        }

        private void OnEnable()
        {
            // Resetting on enable lets a body that is already fast when enabled trigger one play.
            _wasAbove = false;
        }

        private void Update()
        {
            if (body == null)
            {
                return;
            }

            // Squared comparison avoids a square root; a threshold of 3 means sqrMagnitude of at
            // least 9.
            bool isAbove = body.linearVelocity.sqrMagnitude >= velocityThreshold * velocityThreshold;
            // Plays only on the frame speed rises past the threshold; a rise during the cooldown
            // is consumed, because _wasAbove still updates below.
            if (isAbove && !_wasAbove && Time.time >= _nextPlayTime && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(fmodEvent, transform.position);
                _nextPlayTime = Time.time + cooldown;
            }
            _wasAbove = isAbove;
        }
    }
}
