/*
 * Registers itself as the AudioManager service's occlusion provider on Start and clears that
 * registration when destroyed. In between, it answers each query by counting the occluders between
 * the main camera and the sound.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // The audio manager's occlusion: how much of the level stands between the listening camera and a sound.
    public class AudioOcclusion : MonoBehaviour, IAudioOcclusionProvider
    {
        /// <summary>
        /// A mask of 1 holds only layer 0, so by default only the Default layer occludes.
        /// </summary>
        [SerializeField] private LayerMask occluderLayers = 1;
        [SerializeField, Range(0f, 1f)] private float occlusionPerOccluder = 0.5f;

        private readonly RaycastHit[] _hits = new RaycastHit[8];

        private void Start()
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.SetOcclusionProvider(this);
            }
        }

        private void OnDestroy()
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.SetOcclusionProvider(null);
            }
        }

        public float GetOcclusion(Vector3 position)
        {
            Camera listener = Camera.main;
            if (listener == null)
            {
                return 0f;
            }

            Vector3 toSound = position - listener.transform.position;
            // Only non-trigger hits count, at most 8 (the size of the reused buffer). With 0.5 per
            // occluder, one wall gives 0.5 and two or more give 1.
            int occluders = Physics.RaycastNonAlloc(listener.transform.position, toSound.normalized, _hits, toSound.magnitude, occluderLayers, QueryTriggerInteraction.Ignore);
            return Mathf.Clamp01(occluders * occlusionPerOccluder);
        }
    }
}
