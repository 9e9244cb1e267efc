/*
 * Defines an editor-created asset that lists costumes. Each entry pairs a UI colour and a
 * localisation key with a list of PawnMaterial costume property data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "CostumeLibrary", menuName = "ZALVIFEN/Costume/Costume Library")]
    public class CostumeLibrarySO : ScriptableObject
    {
        /// <summary>
        /// Starts as an empty array rather than null, so loops over it see zero costumes.
        /// </summary>
        [SerializeField] public Costume[] costumes = new Costume[0];


        [System.Serializable]
        public class Costume
        {
            public Color costumeUIColor;
            public string localisationKey;
            public List<PawnMaterial.CostumePropertyData> properties = new List<PawnMaterial.CostumePropertyData>();
        }
    }
}
