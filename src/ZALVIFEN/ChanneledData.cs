/*
 * An asset of settings for a channeled controller: where it follows from and how fast, where it is
 * held relative to the aim, how far the scroll offset reaches, what it collides with and how long
 * it lingers after stopping.
 */
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Adds a Spells/Channeled Data entry to the editor's Create menu, so each spell can have its
    /// own asset.
    /// </summary>
    [CreateAssetMenu(fileName = "New Channeled Data", menuName = "Spells/Channeled Data")]
    public class ChanneledData : ScriptableObject
    {
        public enum FollowLocation
        {
            OnCaster,
            WandVFXTip,
            WandTip,
            HeadBone
        }

        [Header("Follow Settings")]
        [Tooltip("Where the controller follows from")]
        public FollowLocation followLocation = FollowLocation.WandVFXTip;
        [Tooltip("Move towards the aim point at followSpeed instead of snapping to it")]
        public bool doFollowLerp = true;
        public float followSpeed = 10f;

        [Header("Aim Settings")]
        [Tooltip("Distance in front of the follow location to hold the controller")]
        public float aimDistance = 2f;
        [Tooltip("Furthest the controller may be from the follow location")]
        public float maxDistanceFromAim = 5f;
        public float aimRotationSpeed = 10f;
        [Tooltip("Offset from the aim point, in the caster's right/up/forward")]
        public Vector3 posOffsetFromAim;
        [Tooltip("Extra rotation applied to the aim rotation, in degrees")]
        public Vector3 lookOffsetFromAim;

        [Header("Offset Settings")]
        public float maxOffsetDistance = 2f;
        public float scrollSensitivity = 0.5f;

        [Header("Collision Settings")]
        public LayerMask collisionLayers = -1;

        [Header("Lifetime Settings")]
        [Tooltip("Seconds the controller stays alive after it is stopped")]
        public float lifetimeAfterStop = 1f;
    }
}
