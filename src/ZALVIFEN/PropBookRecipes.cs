/*
 * Shows two recipes in a networked book prop. The server picks a recipe index for each page when
 * it starts, and the indices reach clients as SyncVars. Their hooks fill each page's ingredient
 * icons and result icon. Rendering of the book's texture is held back in Awake and done in
 * OnStartClient, after the synced pages have been filled, so the texture shows the chosen recipes
 * rather than empty pages.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    [RequireComponent(typeof(NetworkPuppetPropBook))]
    public class PropBookRecipes : NetworkBehaviour
    {
        private NetworkPuppetPropBook bookProp;
        [Header("Recipes")]
        [SerializeField] private RecipeSO[] recipes;
        [SerializeField] private Page recipesPage1;
        [SerializeField] private Page recipesPage2;
        /// <summary>
        /// -1 means no recipe has been chosen yet; the range check in each hook skips it, so the
        /// page is left untouched.
        /// </summary>
        [SyncVar(hook = nameof(OnPage1RecipeIndexChanged))]
        private int page1RecipeIndex = -1;
        [SyncVar(hook = nameof(OnPage2RecipeIndexChanged))]
        private int page2RecipeIndex = -1;

        [Serializable]
        public class Page
        {
            public Image[] ingredientsImages;
            public Image potionResultImage;
        }

        private void Awake()
        {
            bookProp = GetComponent<NetworkPuppetPropBook>();
            // We will not immediately render in the awake.
            // We will render it later when we've received the SyncVar
            bookProp.renderOnStart = false;
        }

        public override void OnStartServer()
        {
            // Randomly pick two recipes for the book to hold
            page1RecipeIndex = UnityEngine.Random.Range(0, recipes.Length);
            page2RecipeIndex = UnityEngine.Random.Range(0, recipes.Length);
            // Only mitigates the chance of having the same recipe on both pages
            if (page2RecipeIndex == page1RecipeIndex)
            {
                page2RecipeIndex = (page2RecipeIndex + 1) % recipes.Length;
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Now we render with the proper SyncVar
            bookProp.RenderToTexture();
        }

        /// <summary>
        /// Fills the slots in order, first with the required ingredients and then with the
        /// any-required ones. Slots past that count, or whose ingredient has no NetworkPuppetProp,
        /// are hidden. With 3 required, 1 any-required and 6 slots, slots 0 to 3 show icons and
        /// slots 4 and 5 are hidden. The result icon is cleared when the result has no prop.
        /// </summary>
        private void PopulateRecipe(Page page, RecipeSO recipe)
        {
            List<NetworkIdentity> requiredIngredients = new(recipe.requiredIngredients);
            requiredIngredients.AddRange(recipe.anyRequiredIngredients);
            for (int i = 0; i < page.ingredientsImages.Length; i++)
            {
                if (i < requiredIngredients.Count && requiredIngredients[i].TryGetComponent(out NetworkPuppetProp prop))
                {
                    page.ingredientsImages[i].sprite = prop.ItemData.icon;
                    page.ingredientsImages[i].gameObject.SetActive(true);
                }
                else
                {
                    page.ingredientsImages[i].gameObject.SetActive(false);
                }
            }
            if (recipe.result.TryGetComponent(out NetworkPuppetProp resultProp))
            {
                page.potionResultImage.sprite = resultProp.ItemData.icon;
            }
            else
            {
                page.potionResultImage.sprite = null;
            }
        }

        private void OnPage1RecipeIndexChanged(
            int oldRecipeIndex,
            int newRecipeIndex
        )
        {
            page1RecipeIndex = newRecipeIndex;
            if (page1RecipeIndex >= 0 && page1RecipeIndex < recipes.Length)
            {
                PopulateRecipe(recipesPage1, recipes[page1RecipeIndex]);
            }
        }

        private void OnPage2RecipeIndexChanged(
            int oldRecipeIndex,
            int newRecipeIndex
        )
        {
            page2RecipeIndex = newRecipeIndex;
            if (page2RecipeIndex >= 0 && page2RecipeIndex < recipes.Length)
            {
                PopulateRecipe(recipesPage2, recipes[page2RecipeIndex]);
            }
        }
    }
}
