/*
 * A recipe asset: the ingredient prefabs a cauldron must hold, split into all-of and any-of lists,
 * and the prop and how many of it the recipe yields.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "New Recipe", menuName = "ZALVIFEN/Brewing/Recipe")]
    public class RecipeSO : ScriptableObject
    {
        [Header("Ingredients")]
        [Tooltip("Every one of these must be in the cauldron")]
        public NetworkIdentity[] requiredIngredients = new NetworkIdentity[0];
        [Tooltip("At least one of these must be in the cauldron")]
        public NetworkIdentity[] anyRequiredIngredients = new NetworkIdentity[0];

        [Header("Result")]
        public NetworkPuppetProp result;
        [Min(1)] public int resultCount = 1;
    }
}
