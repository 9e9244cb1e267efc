/*
 * On Start, reads the reflections quality from the UI settings and activates the probe object
 * whose array index equals that quality's enum value, deactivating every other slot. SetQuality
 * can be called again later to switch probes.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Switches between the reflection probe objects made for each reflections quality; Off shows none.
    public class ReflectionProbeQualityController : MonoBehaviour
    {
        [Tooltip("Probe object per quality, in the order of ReflectionsQuality (Off first, usually left empty).")]
        [SerializeField] private GameObject[] probesByQuality = new GameObject[0];

        private void Start()
        {
            if (UIManager.Instance != null && UIManager.Instance.uiSettings != null)
            {
                SetQuality(UIManager.Instance.uiSettings.ReflectionsQuality);
            }
        }

        /// <summary>
        /// Example: with four slots and Medium (2), only slot 2 is active. Off (0) turns slot 0 off
        /// as well, and null slots are skipped. If the array is shorter than the enum, a higher
        /// quality leaves every slot inactive.
        /// </summary>
        public void SetQuality(ReflectionsQuality quality)
        {
            for (int i = 0; i < probesByQuality.Length; i++)
            {
                if (probesByQuality[i] != null)
                {
                    probesByQuality[i].SetActive(quality != ReflectionsQuality.Off && i == (int)quality);
                }
            }
        }
    }
}
