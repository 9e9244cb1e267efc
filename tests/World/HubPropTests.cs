using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using ZALVIFEN;

// The hub's props that do something while held: books, the cauldron's brews, the lute, the candle holder,
// the ducky and the orb on its stand. The pawn picks them up with Interact as the player does.
[Collection("UnityPlayerLoop")]
public class HubPropTests
{
    private static T PickUp<T>(GameWorld world, GameObject prefab) where T : NetworkPuppetProp
    {
        var prop = World.Place<T>(prefab, world.Pawn.transform.position + new Vector3(0f, 1.3f, 0.9f));
        prop.Rigidbody.useGravity = false;
        world.Frames(3);
        world.Do("press Interact");
        world.RunUntil(() => prop.CurrentState.state == PropState.BeingHeld, 20);
        return prop;
    }

    [Fact]
    public void Holding_the_ducky_keeps_the_pawn_from_tiring_while_sprinting()
    {
        using GameWorld world = GameWorld.StartInHub();
        PawnBlackboard blackboard = world.Pawn.Blackboard;
        PickUp<NetworkPuppetDuckyProp>(world, World.Ducky());

        world.Do("set Move 0 1");
        world.Do("hold Sprint 60");
        world.Frames(60);
        Assert.Equal(blackboard.MaxStamina, blackboard.Stamina);

        world.Do("press Drop");
        world.Do("hold Sprint 60");
        world.Frames(60);
        Assert.True(blackboard.Stamina < blackboard.MaxStamina);
    }

    [Fact]
    public void A_lit_candle_holder_burns_down_only_while_held_and_goes_out()
    {
        using GameWorld world = GameWorld.StartInHub();
        var lying = World.Place<NetworkPuppetCandleHolder>(World.CandleHolder(2f), new Vector3(8f, 1f, 8f));
        lying.Rigidbody.useGravity = false;
        var candle = PickUp<NetworkPuppetCandleHolder>(world, World.CandleHolder(2f));
        Assert.Equal("ITEM_CANDLE_HOLDER_LIT", candle.ItemData.localisationKey);
        Assert.NotNull(GameObject.Find("CandleLight(Clone)"));

        world.Frames(110);
        Assert.Equal("ITEM_CANDLE_HOLDER", candle.ItemData.localisationKey);
        Assert.True(candle.transform.Find("ExtinguishVfx").gameObject.activeSelf);
        Assert.Equal("ITEM_CANDLE_HOLDER_LIT", lying.ItemData.localisationKey);
    }

    [Fact]
    public void A_held_lute_plays_the_note_of_each_key_pressed()
    {
        using GameWorld world = GameWorld.StartInHub();
        PickUp<NetworkPuppetPropInstrument>(world, World.Instrument());
        var hands = world.Pawn.View.StateMachine.HandIKComponent;

        Input.SetKey(KeyCode.Alpha3, true);
        world.Frames(2);
        Input.SetKey(KeyCode.Alpha3, false);

        Assert.Equal(HandState.Casting, hands.RightHandState.CurrentState);
    }

    [Fact]
    public void A_held_writable_book_opens_and_what_is_typed_on_its_page_is_written_in_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        var book = PickUp<NetworkPuppetPropBookWritable>(world, World.WritableBook());

        world.Do("press Use");
        world.Frames(5);
        var field = EventSystem.current.currentSelectedGameObject.GetComponent<TMPro.TMP_InputField>();
        field.text = "Dear diary";
        world.Frames(2);

        Assert.Equal("Dear diary", book.GetWrittenPages()[0]);
    }

    [Fact]
    public void A_recipe_book_shows_two_different_recipes_with_their_ingredients_and_results()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject herb = World.Prop("Herb", "NetworkPuppetProp", "ITEM_HERB");
        GameObject root = World.Prop("Root", "NetworkPuppetProp", "ITEM_ROOT");
        GameObject healing = World.Prop("HealingBrew", "NetworkPuppetProp", "ITEM_HEALING_BREW");
        GameObject sleeping = World.Prop("SleepingBrew", "NetworkPuppetProp", "ITEM_SLEEPING_BREW");
        ScriptableObject[] recipes =
        {
            World.Recipe(healing, 1, new[] { herb, root }),
            World.Recipe(sleeping, 1, new[] { root }),
        };
        var book = PickUp<NetworkPuppetPropBook>(world, World.RecipeBook(recipes));

        Sprite Icon(GameObject prop) => prop.GetComponent<NetworkPuppetProp>().ItemData.icon;
        UnityEngine.UI.Image Image(string name) => book.transform.Find("Canvas/" + name).GetComponent<UnityEngine.UI.Image>();
        Sprite[] results = { Image("Page1Result").sprite, Image("Page2Result").sprite };
        Assert.Equal(new[] { Icon(healing), Icon(sleeping) }.OrderBy(s => s.GetInstanceID()), results.OrderBy(s => s.GetInstanceID()));
        int healingPage = results[0] == Icon(healing) ? 1 : 2;
        Assert.Same(Icon(herb), Image($"Page{healingPage}Ingredient0").sprite);
        Assert.Same(Icon(root), Image($"Page{healingPage}Ingredient1").sprite);
        Assert.False(Image($"Page{healingPage}Ingredient2").gameObject.activeSelf);
    }

    [Fact]
    public void The_orb_on_its_stand_has_its_glow_follow_it_and_hides_it_in_the_inventory()
    {
        using GameWorld world = GameWorld.StartInHub();
        var orb = PickUp<NetworkPuppetOrbProp>(world, World.OrbProp());
        GameObject glow = GameObject.Find("FollowOrb(Clone)");
        Assert.True(glow.activeSelf);

        world.Pawn.Inventory.CmdSelectSlotWithMainHand(1);
        world.Frames(5);
        Assert.Equal(PropState.InInventory, orb.CurrentState.state);
        Assert.False(glow.activeSelf);
    }
}
