/*
 * A tag behaviour asset. When its tag is added, it registers up to four overrides on the tagged
 * object: material, emission overlay, effect and audio loop. When the tag is removed, it removes
 * the same ones. Every override is registered with the tag passed in, which the remove calls use
 * again to name it. Add and remove test the same conditions, so a part skipped on add is also
 * skipped on remove, provided the asset is not edited in between.
 */
using System;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    // A tag behaviour that shows the tag on the object: a material, an emission overlay, an
    // effect prefab and an audio loop, each removed with the tag.
    [CreateAssetMenu(fileName = "NewTagVisualEffect", menuName = "ZALVIFEN/Tags/Visual Effect Mapping")]
    public class TagVisualEffectMapping : TagBehaviourSO
    {
        [Serializable]
        public class EmissionOverlay
        {
            public Texture texture;
            public Color color = Color.white;
            public Vector2 tiling = Vector2.one;
            public Vector2 offset;
            public float noiseAlphaIntensity;
            public float noiseAlphaScale = 1f;
            public Vector2 noiseAlphaSpeed;
        }

        [Header("Material")]
        [SerializeField] private Material _overrideMaterial;

        [Header("Emission Overlay")]
        [SerializeField] private EmissionOverlay _emissionOverlay;

        [Header("VFX")]
        [SerializeField] private TagVfxMapping _vfx;

        [Header("Audio")]
        [SerializeField] private EventReference _audioLoop;
        [SerializeField] private float _audioVolume = 1f;

        public override void OnTagAdded(GameplayTag tag, TaggableObject target)
        {
            if (_overrideMaterial != null)
                target.AddMaterialOverride(tag, _overrideMaterial);
            // An overlay without a texture counts as unset on both add and remove.
            if (_emissionOverlay != null && _emissionOverlay.texture != null)
                target.AddEmissionOverlayOverride(tag, _emissionOverlay);
            if (_vfx != null && _vfx.vfxPrefab != null)
                target.AddVfxOverride(tag, _vfx);
            // An unset event reference adds no loop; otherwise _audioVolume is passed along with
            // the event.
            if (!_audioLoop.IsNull)
                target.AddAudioLoopOverride(tag, _audioLoop, _audioVolume);
        }

        /// <summary>
        /// Mirrors the checks in OnTagAdded; the two methods' conditions must stay in step so each
        /// remove matches an earlier add.
        /// </summary>
        public override void OnTagRemoved(GameplayTag tag, TaggableObject target)
        {
            if (_overrideMaterial != null)
                target.RemoveMaterialOverride(tag);
            if (_emissionOverlay != null && _emissionOverlay.texture != null)
                target.RemoveEmissionOverlayOverride(tag);
            if (_vfx != null && _vfx.vfxPrefab != null)
                target.RemoveVfxOverride(tag);
            if (!_audioLoop.IsNull)
                target.RemoveAudioLoopOverride(tag);
        }
    }
}
