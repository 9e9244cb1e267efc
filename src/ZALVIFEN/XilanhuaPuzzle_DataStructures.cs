/*
 * Serializable data holders with no logic: arch and door emission-overlay and erosion settings
 * (colour, strength, softness, amount for each), plus a pose for placing a sign.
 */
using System;
using UnityEngine;

namespace ZALVIFEN {
    [Serializable]
    public class PuzzleErosionData {
        public Color archEmissionOverlayColor;
        public float archEmissionOverlayStrength;
        public float archEmissionErosionSoftness;
        public float archEmissionErosionAmount;

        public Color doorEmissionOverlayColor;
        public float doorEmissionOverlayStrength;
        public float doorEmissionErosionSoftness;
        public float doorEmissionErosionAmount;

        /// <summary>
        /// One curve field serves both the arch and the door settings above.
        /// </summary>
        public AnimationCurve animCurve;
    }

    [Serializable]
    public class SignSpawnData {
        public Vector3 position;
        public Quaternion rotation;
    }
}
