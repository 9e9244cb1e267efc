/*
 * Holds the inspector-set stash points for ingredients, each pairing a Mirror network identity
 * with a transform, and exposes that array read-only.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class BasementRoom : MonoBehaviour
    {
        [System.Serializable]
        public class IngredientStashPoint : InlineAttribute
        {
            public Mirror.NetworkIdentity ingredientIdentity;
            public Transform transform;
        }

        [SerializeField] private IngredientStashPoint[] ingredientStashPoints;
        [SerializeField] private Transform defaultIngredientStashPoint;

        public IngredientStashPoint[] HubIngredientStashPoints => ingredientStashPoints;
    }
}
