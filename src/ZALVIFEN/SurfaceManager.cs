/*
 * Maps scene objects to surface types by tag, so that footstep effects and sound loops can be
 * looked up per surface. surfaceConfig is indexed by the SurfaceType value, so its order must
 * match the enum. A downward raycast finds the surface under a point, and the default type is used
 * whenever nothing matches.
 */
using UnityEngine;
using FMODUnity;

namespace ZALVIFEN
{
    public class SurfaceManager : MonoBehaviour
    {
        public enum SurfaceType
        {
            Stone,
            Wood,
            Carpet,
            Grass,
            TallGrass,
            Water
        }

        [System.Serializable]
        public class SurfaceConfig
        {
            public string surfaceTag;
            public GameObject footstepVfx;
            public EventReference eventLoop;
        }

        /// <summary>
        /// Element i configures SurfaceType i. For example, index 3 is Grass.
        /// </summary>
        [NamedArray(typeof(SurfaceType))]
        [SerializeField] public SurfaceConfig[] surfaceConfig;

        [SerializeField] public SurfaceType defaultSurfaceType;

        [SerializeField] private LayerMask surfaceLayer;

        public static SurfaceManager Instance;

        /// <summary>
        /// A newer instance destroys the GameObject of the older one and takes its place as
        /// Instance.
        /// </summary>
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(Instance.gameObject);
            }

            Instance = this;

        }

        /// <summary>
        /// Returns the first config whose tag the transform has. The config's index is cast back to
        /// the enum.
        /// </summary>
        public SurfaceType GetSurfaceTypeFromTransform(Transform transform)
        {
            for (var i = 0; i < surfaceConfig.Length; i++)
            {
                var surface = surfaceConfig[i];
                if (transform.CompareTag(surface.surfaceTag))
                    return (SurfaceType)i;
            }

            return defaultSurfaceType;
        }

        public SurfaceConfig GetSurfaceConfig(SurfaceType surfaceType)
        {
            var index = (int)surfaceType;
			
            // Out-of-range values fall back to the config for the default type.
            if (index >= 0 && index < surfaceConfig.Length)
            {
                return surfaceConfig[index];
            }
			
            return surfaceConfig[(int)defaultSurfaceType];
        }

        /// <summary>
        /// A zero direction vector stands for straight down. The ray is limited to surfaceLayer and
        /// the given distance, which is 1 by default.
        /// </summary>
        public SurfaceType FindSurfaceRaycast(Vector3 position, Vector3 direction = default(Vector3), float distance = 1)
        {
            if (direction == default(Vector3))
                direction = Vector3.down;
			
            RaycastHit hit;
            if (Physics.Raycast(position, direction, out hit, distance, surfaceLayer))
            {
                return GetSurfaceTypeFromTransform(hit.transform);
            }
			
            return defaultSurfaceType;
        }
    }
}
