/*
 * Serialized placement settings that TagVisualEffectMapping passes to the tagged object's
 * AddVfxOverride. The class only holds data; how each field is applied is decided by the receiving
 * object.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    // How a tag's effect prefab (and light) is placed on a tagged object.
    [Serializable]
    public class TagVfxMapping
    {
        [Header("Prefabs")]
        public GameObject vfxPrefab;
        public GameObject lightPrefab;

        [Header("Placement")]
        public Vector3 positionOffset;
        public Vector3 rotationOffset;
        public bool parentToTarget = true;
        public bool scaleToCollidersBounds;
        [Tooltip("0 keeps the effect until the tag is removed.")]
        public float autoDestroyDelay;

        [Header("Spread Over Collider")]
        public bool spawnRandomlyOverCollider;
        public int maxVfxInstances = 8;
        public float minVolumeForMultipleSpawns = 1f;
    }
}
