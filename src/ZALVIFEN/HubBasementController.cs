/*
 * Start reads the hub key state from GameManager. OnUnlockedHubKeyChanged swaps the locked and
 * unlocked object sets. CanStashIngredient checks unlock state, stash points, position and the
 * cap. SendIngredientToHub, on the server only, spawns a fresh copy of the ingredient's network
 * prefab on a shelf, tracks it and destroys the original. SendIngredientToHub does not check the
 * unlock or the cap itself; those checks are in CanStashIngredient.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// The hub's basement (potion room): opens once the hub key is unlocked, and receives the ingredients players stash.
    /// </summary>
    public class HubBasementController : MonoBehaviour
    {
        [Header("Access")]
        [Tooltip("Shown while the basement is locked (closed hatch, barrier...)")]
        [SerializeField] private GameObject[] lockedObjects = new GameObject[0];
        [Tooltip("Shown once the basement is unlocked")]
        [SerializeField] private GameObject[] unlockedObjects = new GameObject[0];

        [Header("Ingredient Stash")]
        [SerializeField] private Transform[] stashPoints = new Transform[0];
        [Tooltip("Area of the basement, local to this transform")]
        [SerializeField] private Bounds basementArea = new Bounds(Vector3.zero, new Vector3(12f, 6f, 12f));
        [SerializeField, Min(1)] private int maxStashedIngredients = 30;
        [Tooltip("The basement room's own shelf for each kind of ingredient")]
        [SerializeField] private BasementRoom basementRoom;

        private readonly List<GameObject> _stashedIngredients = new List<GameObject>();
        private bool _unlocked;
        private int _nextStashPoint;

        public bool IsUnlocked => _unlocked;

        private void Start()
        {
            OnUnlockedHubKeyChanged(GameManager.Instance != null && GameManager.Instance.UnlockedHubKey);
        }

        /// <summary>
        /// Can be called again whenever the key state changes. It also sets the value IsUnlocked
        /// reports.
        /// </summary>
        public void OnUnlockedHubKeyChanged(bool unlocked)
        {
            _unlocked = unlocked;
            foreach (GameObject obj in lockedObjects)
            {
                if (obj != null)
                {
                    obj.SetActive(!unlocked);
                }
            }
            foreach (GameObject obj in unlockedObjects)
            {
                if (obj != null)
                {
                    obj.SetActive(unlocked);
                }
            }
        }

        public bool IsInBasement(Vector3 worldPosition)
        {
            // The bounds are local, so the area moves and turns with this object.
            return basementArea.Contains(transform.InverseTransformPoint(worldPosition));
        }

        public bool CanStashIngredient(NetworkIdentity ingredient)
        {
            // Destroyed copies are pruned first, so an ingredient used up elsewhere frees its
            // slot.
            _stashedIngredients.RemoveAll(obj => obj == null);
            return _unlocked
                   && ingredient != null
                   && stashPoints.Length > 0
                   && !IsInBasement(ingredient.transform.position)
                   && _stashedIngredients.Count < maxStashedIngredients;
        }

        /// <summary>
        /// Replaces the ingredient with a fresh copy on the next stash point in the basement.
        /// </summary>
        public void SendIngredientToHub(NetworkPuppetProp ingredient)
        {
            if (!NetworkServer.active || ingredient == null || stashPoints.Length == 0 || GameManager.Instance == null)
            {
                return;
            }

            // 0 is used when the ingredient has no identity, and the lookup then decides.
            uint assetId = ingredient.netIdentity != null ? ingredient.netIdentity.assetId : 0;
            if (!GameManager.Instance.TryGetNetworkPrefabFromAssetId(assetId, out NetworkIdentity prefab))
            {
                Debug.LogWarning($"[HubBasementController] No network prefab for ingredient {ingredient.name} (asset {assetId})");
                return;
            }

            Transform point = ShelfFor(assetId);

            GameObject stashed = GameManager.SpawnNetworkPrefab(prefab, point.position, point.rotation, false);
            if (stashed == null)
            {
                return;
            }

            // The original and its copy are passed as a pair while both still exist, before the
            // original is destroyed.
            GameplayRoom.ProcessOverrideInstanceField(new Dictionary<GameObject, GameObject> { { ingredient.gameObject, stashed } });
            _stashedIngredients.Add(stashed);
            // The prop's own teardown runs before Mirror destroys it on the server and clients.
            ingredient.ServerHandleDestroy();
            NetworkServer.Destroy(ingredient.gameObject);
        }

        /// <summary>
        /// The room shelf whose identity matches the asset id wins. Otherwise stash points are used
        /// in turn: with 3 points, 0, 1, 2, 0 and so on.
        /// </summary>
        private Transform ShelfFor(uint assetId)
        {
            if (basementRoom != null)
            {
                foreach (BasementRoom.IngredientStashPoint shelf in basementRoom.HubIngredientStashPoints)
                {
                    if (shelf.ingredientIdentity != null && shelf.ingredientIdentity.assetId == assetId && shelf.transform != null)
                    {
                        return shelf.transform;
                    }
                }
            }
            return stashPoints[_nextStashPoint++ % stashPoints.Length];
        }
    }
}
