/*
 * Keeps one scene-wide instance that holds score tiers, each with a color and a VFX prefab, plus
 * default show timings and a default effect; in Awake, a newer instance destroys an older one.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class ValuableObjectManager : MonoBehaviour
    {
        [Header("Config")]
        [SerializeField] public ValueConfiguration[] scoreConfig;

        [SerializeField] public float defaultShowDuration = 4f;
        [SerializeField] public float defaultShowCooldown = 10f;
        [SerializeField] public GameObject defaultVisualizeVfx;

        public static ValuableObjectManager Instance;

        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(Instance.gameObject);
            }

            Instance = this;
        }

        public ValueConfiguration GetValueConfig(int score)
        {
            foreach (ValueConfiguration config in scoreConfig)
            {
                // The first tier whose threshold the score reaches wins, so tiers must run from
                // highest to lowest; with thresholds 100, 50 and 0, a score of 70 gets the 50
                // tier.
                if (score >= config.scoreThreshold)
                {
                    return config;
                }
            }

            // Scores below every threshold return null, so callers must handle a missing tier.
            return null;
        }

        [System.Serializable]
        public class ValueConfiguration
        {
            public int scoreThreshold;
            public Color color;
            public GameObject vfxPrefab;
        }
    }
}
