using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The hub's basement: once the hub key is unlocked (a quota reached), holding Interact on an ingredient
// sends it to the basement's shelf for its kind.
[Collection("UnityPlayerLoop")]
public class BasementTests
{
    [Fact]
    public void An_ingredient_held_on_goes_to_its_basement_shelf_once_the_hub_key_is_unlocked()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameManager.Instance.SetUnlockedHubKey(true);
        Assert.False(Economy.BasementHatch.activeSelf);

        ShopTests.Stand(world, Economy.CounterEndStand);
        GameObject ingredient = ShopTests.Spawn(Economy.IngredientPrefab, Economy.CounterEnd, still: true);
        ShopTests.Hold(world, "Interact");

        Assert.True(ingredient == null);
        PropIngredient stashed = Assert.Single(Object.FindObjectsByType<PropIngredient>(FindObjectsSortMode.None));
        Vector3 offShelf = stashed.transform.position - Economy.MushroomShelf;
        Assert.True(new Vector2(offShelf.x, offShelf.z).magnitude < 0.01f, "stashed at " + stashed.transform.position);
    }

    [Fact]
    public void A_locked_basement_takes_no_ingredients()
    {
        using GameWorld world = GameWorld.StartInHub();
        Assert.True(Economy.BasementHatch.activeSelf);

        ShopTests.Stand(world, Economy.CounterEndStand);
        GameObject ingredient = ShopTests.Spawn(Economy.IngredientPrefab, Economy.CounterEnd, still: true);
        ShopTests.Hold(world, "Interact");

        Assert.Same(ingredient, Object.FindObjectsByType<PropIngredient>(FindObjectsSortMode.None).Single().gameObject);
    }
}
