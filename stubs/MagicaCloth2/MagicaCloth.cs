// Stand-in for MagicaCloth2's cloth component (MagicaCloth, ClothSerializeData): keeps its parameters; no cloth is simulated.
using System;
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaCloth : MonoBehaviour
    {
        [SerializeField]
        private ClothSerializeData serializeData = new ClothSerializeData();

        public ClothSerializeData SerializeData => serializeData;

        // Tells the simulation that SerializeData changed; with no simulation running, the kept data is all there is.
        public void SetParameterChange()
        {
        }
    }

    [Serializable]
    public class ClothSerializeData
    {
        public float blendWeight = 1f;
    }
}
