/*
 * Shows a tilt amount on two arrow sprites. Awake hides the display root, and SetPitchIntensity
 * turns a value in [-1, 1] into a shader progress on the left arrow for negative values and the
 * right arrow for positive ones.
 */
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class PuzzlePitchMaze : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] public Rigidbody rotatingRigidbody;
        [SerializeField] public Transform ballSpawnTransform;
        [SerializeField] public Transform ballTargetTransform;
        [SerializeField] public GameObject displayRoot;
        
        [Header("Display")]
        [SerializeField] private RangeFloat progressRange;
        [SerializeField] private string progressProperty;
        [SerializeField] private SpriteRenderer leftArrow;
        [SerializeField] private SpriteRenderer rightArrow;

        int progressPropertyId;

        void Awake()
        {
            progressPropertyId = Shader.PropertyToID(progressProperty);
            
            displayRoot.SetActive(false);
        }

        /// <summary>
        /// Only one arrow moves off progressRange.min at a time. With a range of 0 to 1, intensity
        /// -0.5 sets left to 0.5 and right to 0, and values beyond ±1 are clamped to max.
        /// </summary>
        public void SetPitchIntensity(float intensity)
        {
            // Determine left and right progress
            // left is -1 intensity, right is 1 intensity
            float left = Mathf.Lerp(progressRange.min, progressRange.max, Mathf.Clamp01(-intensity));
            float right = Mathf.Lerp(progressRange.min, progressRange.max, Mathf.Clamp01(intensity));

            // Set the material properties
            leftArrow.material.SetFloat(progressPropertyId, left);
            rightArrow.material.SetFloat(progressPropertyId, right);
        }
    }
}
