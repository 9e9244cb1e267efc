/*
 * Holds one spell's configuration as a Unity asset created from the Spells menu. It covers the
 * spell's name and voice key, charge costs and regeneration, the object to spawn and where, FMOD
 * audio events, VFX prefabs, cooldown, UI colours and animation types. The class contains only
 * serialized fields with Inspector attributes, so every value is read and applied by other code.
 */
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "New Spell Data", menuName = "Spells/Spell Data")]
    public class SpellData : ScriptableObject
    {
        [Header("Settings")]
        public string spellName;
        public string voiceCommandKey;
        /// <summary>
        /// The Min and Range attributes only clamp values entered in the Inspector; values assigned
        /// from code are not limited.
        /// </summary>
        [Tooltip("Set to consume this amount of charges per second")] [Min(0)] public int chargeCostPerSecondCast;
        [Tooltip("Number of charges to regenerate per interval")] [Min(0)] public int chargesRegenPerInterval;
        [Tooltip("Delay after regeneration interval ends to regenerate charges")] [Min(0)] public float chargeRegenDelay;
        public CastingLoopAnimationType castingLoopAnimationType;

        [Header("Spawnable Object Settings")] 
        [Tooltip("Prefab to spawn for spawnable object spells")]
        public GameObject objectToSpawnPrefab;
        
        /// <summary>
        /// The offset is applied in the spawn point's local axes, so it turns with the caster
        /// rather than staying fixed in world space.
        /// </summary>
        [Tooltip("Offset from the spawn location, in local space")]
        public Vector3 spawnOffset;

        [Tooltip("Delay before spawning the object")]
        public float spawnDelay;

        [Header("Audio Settings")]
        public EventReference castEvent;
        public EventReference startEvent;
        public EventReference loopEvent;
        public EventReference endEvent;
        public EventReference impactEvent;
        public EventReference customEvent;

        [Header("Visual Effects")]
        [Tooltip("VFX that plays immediately when spell is cast")]
        public GameObject castVFXPrefab;

        [Tooltip("VFX that plays when the spawned object appears (after spawn delay)")]
        public GameObject spawnVFXPrefab;
        
        [Tooltip("VFX that plays when the spell hits a target")]
        public GameObject impactVFXPrefab;
        
        [Tooltip("VFX that plays when the spell ends")]
        public GameObject endVFXPrefab;
        
        [Header("Cast Settings")]
        [Tooltip("Cooldown or recovery time after casting")] [Min(0)]
        public float cooldown = 1f;

        [Header("Charge Settings")]
        [Tooltip("Number of charges of the spell.\n-1 for infinite charges")] [Min(-1)]
        public int charges = -1;
        [Tooltip("Number of charges to consume for each cast")] [Min(0)]
        public int chargePerCast = 1;
        /// <summary>
        /// The minimum of 0.01 keeps both interval lengths strictly positive in the Inspector.
        /// </summary>
        [Tooltip("How often (in seconds) to apply the per-second charge cost")] [Min(0.01f)]
        public float chargeCostUpdateInterval = 1f;
        [Tooltip("Duration of the interval to regenerate charges")] [Min(0.01f)]
        public float chargeRegenInterval = 1f;

        [Header("UI Settings")]
        [Range(0f, 1f)]
        public float remainingCooldownAlpha = 0.75f;
        public Color idleColor = Color.white;
        /// <summary>
        /// Multiplying Color.white by 0.75 scales all four channels, alpha included, giving (0.75,
        /// 0.75, 0.75, 0.75).
        /// </summary>
        public Color cooldownColor = Color.white * 0.75f;
        public Color chargeColor = Color.white;

        [Header("Animation Settings")]
        public CastingAnimationType castingAnimationType = CastingAnimationType.CastForward;
        
        
        [Tooltip("Where to spawn the object relative to the caster")]
        public SpawnLocation spawnLocation = SpawnLocation.WandVFXTip;

        [Tooltip("Should apply the current look position and rotation to the spawned object?")] 
        public bool applyLookTransform = true;
    }
}
