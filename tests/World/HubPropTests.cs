/*
 * Starts a world with WorldPlay.Start, builds a prop with World's helpers and has the pawn pick it
 * up with PickUp. It then drives inputs and frames and checks what the held prop changed: stamina,
 * a candle's lit state and light, the hand's state on a note, a book's text, recipe pages, the
 * orb's glow, and the cauldron's brewing. The cauldron tests build their ingredient, brew, sludge
 * and bottle props from a name and a localisation key, and drop the ingredients in with Drop
 * before pressing Interact.
 */
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using ZALVIFEN;
using static WorldPlay;

// The hub's props that do something while held: books, the cauldron's brews, the lute, the candle holder,
// the ducky and the orb on its stand. The pawn picks them up with Interact as the player does.
[Collection("UnityPlayerLoop")]
public class HubPropTests
{
    [Fact]
    public void Holding_the_ducky_keeps_the_pawn_from_tiring_while_sprinting()
    {
        using GameWorld world = WorldPlay.Start();
        PawnBlackboard blackboard = world.Pawn.Blackboard;
        // With the ducky held, 60 frames of sprinting leave stamina exactly at its maximum; after
        // the ducky is dropped, the same sprint lowers it.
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
        using GameWorld world = WorldPlay.Start();
        // A second lit holder is placed 4 units off with gravity turned off. It is never held, so
        // it must still carry the lit key when the held one has gone out.
        var lying = World.Place<NetworkPuppetCandleHolder>(World.CandleHolder(2f), At(4f, 1f, 4f));
        lying.Rigidbody.useGravity = false;
        var candle = PickUp<NetworkPuppetCandleHolder>(world, World.CandleHolder(2f));
        Assert.Equal("ITEM_CANDLE_HOLDER_LIT", candle.ItemData.localisationKey);
        // Finds a CandleLight clone within 1 unit of the held candle, which is null once the
        // candle is out.
        SpringFollow Light() => Object.FindObjectsByType<SpringFollow>(FindObjectsSortMode.None)
            .FirstOrDefault(f => f.name == "CandleLight(Clone)" && Vector3.Distance(f.transform.position, candle.transform.position) < 1f);
        Assert.NotNull(Light());

        // Within 110 frames of being held, the holder's item data switches from the lit key to the
        // plain one and ExtinguishVfx turns on.
        world.Frames(110);
        Assert.Equal("ITEM_CANDLE_HOLDER", candle.ItemData.localisationKey);
        Assert.True(candle.transform.Find("ExtinguishVfx").gameObject.activeSelf);
        Assert.Null(Light());
        Assert.Equal("ITEM_CANDLE_HOLDER_LIT", lying.ItemData.localisationKey);
    }

    [Fact]
    public void A_held_lute_plays_the_note_of_each_key_pressed()
    {
        using GameWorld world = WorldPlay.Start();
        PickUp<NetworkPuppetPropInstrument>(world, World.Instrument());
        var hands = world.Pawn.View.StateMachine.HandIKComponent;
        world.RunUntil(() => hands.RightHandState.CurrentState == HandState.Holding, 150);

        // Its fourth note (the first three number keys are the inventory slots' too).
        world.Do("key 4");

        // The earlier wait for Holding ensures that the switch to Casting comes from the note key
        // and not from the pickup.
        Assert.Equal(HandState.Casting, hands.RightHandState.CurrentState);
    }

    [Fact]
    public void A_held_writable_book_opens_and_what_is_typed_on_its_page_is_written_in_it()
    {
        using GameWorld world = WorldPlay.Start();
        var book = PickUp<NetworkPuppetPropBookWritable>(world, World.WritableBook());

        world.Do("press Use");
        world.Frames(5);
        // Use opens the book and selects its page's input field in the EventSystem; setting the
        // field's text and stepping two frames stores it as the first written page.
        var field = EventSystem.current.currentSelectedGameObject.GetComponent<TMPro.TMP_InputField>();
        field.text = "Dear diary";
        world.Frames(2);

        Assert.Equal("Dear diary", book.GetWrittenPages()[0]);
    }

    [Fact]
    public void A_recipe_book_shows_two_different_recipes_with_their_ingredients_and_results()
    {
        using GameWorld world = WorldPlay.Start();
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
        // The result images are compared in instance ID order because the test accepts either page
        // order; healingPage then tells which page holds the healing brew.
        Assert.Equal(new[] { Icon(healing), Icon(sleeping) }.OrderBy(s => s.GetInstanceID()), results.OrderBy(s => s.GetInstanceID()));
        int healingPage = results[0] == Icon(healing) ? 1 : 2;
        Assert.Same(Icon(herb), Image($"Page{healingPage}Ingredient0").sprite);
        Assert.Same(Icon(root), Image($"Page{healingPage}Ingredient1").sprite);
        // The healing recipe has two ingredients, so its third ingredient image is hidden.
        Assert.False(Image($"Page{healingPage}Ingredient2").gameObject.activeSelf);
    }

    [Fact]
    public void The_orb_on_its_stand_has_its_glow_follow_it_and_hides_it_in_the_inventory()
    {
        using GameWorld world = WorldPlay.Start();
        // Takes the SpringFollow nearest the orb as its glow.
        var orb = PickUp<NetworkPuppetOrbProp>(world, World.OrbProp());
        GameObject glow = Object.FindObjectsByType<SpringFollow>(FindObjectsSortMode.None)
            .OrderBy(f => Vector3.Distance(f.transform.position, orb.transform.position)).First().gameObject;
        Assert.True(glow.activeSelf);

        // Selecting slot 1 with the main hand puts the orb into the inventory, and the glow goes
        // inactive with it.
        world.Pawn.Inventory.CmdSelectSlotWithMainHand(1);
        world.Frames(5);
        Assert.Equal(PropState.InInventory, orb.CurrentState.state);
        Assert.False(glow.activeSelf);
    }

    /// <summary>
    /// Places a prop prefab at a point and returns its NetworkPuppetProp; the cauldron tests use it
    /// to drop ingredients over the pot.
    /// </summary>
    private static NetworkPuppetProp Drop(GameObject prefab, Vector3 at)
    {
        return World.Place<NetworkPuppetProp>(prefab, at);
    }

    [Fact]
    public void The_cauldron_brews_its_ingredients_into_the_recipe_and_fills_an_empty_bottle_with_it()
    {
        using GameWorld world = WorldPlay.Start();
        GameObject herb = World.Prop("Herb", "NetworkPuppetProp", "ITEM_HERB");
        GameObject root = World.Prop("Root", "NetworkPuppetProp", "ITEM_ROOT");
        GameObject brew = World.Prop("HealingBrew", "NetworkPuppetProp", "ITEM_HEALING_BREW");
        GameObject bottle = World.Prop("EmptyBottle", "NetworkPuppetProp", "ITEM_EMPTY_BOTTLE");
        GameObject sludge = World.Prop("Sludge", "NetworkPuppetProp", "ITEM_SLUDGE");
        PickUp<NetworkPuppetProp>(world, bottle);
        // The cauldron sits 1.2 ahead with one recipe (herb + root → healing brew), the sludge and
        // the bottle prefab. The ingredients float 0.2 to either side above it.
        var cauldron = (Cauldron)World.Spawned(World.Cauldron(At(0f, 0f, 1.2f), null,
            new[] { World.Recipe(brew, 1, new[] { herb, root }) }, new[] { sludge }, bottle));
        NetworkPuppetProp[] ingredients = { Drop(herb, At(0.2f, 0.5f, 1.2f)), Drop(root, At(-0.2f, 0.5f, 1.2f)) };
        world.Frames(3);

        world.Do("press Interact");
        // Brewing takes time: both ingredients still exist after 100 frames and are consumed
        // within 60 more.
        world.Frames(100);
        Assert.All(ingredients, i => Assert.True(i != null));
        world.RunUntil(() => ingredients.All(i => i == null), 60);

        // A second Interact with the empty bottle in hand leaves the pawn holding a HealingBrew
        // clone, after which the rim no longer offers its hold interaction.
        world.Do("press Interact");
        world.Frames(5);
        NetworkPuppetProp held = world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp;
        Assert.Equal("HealingBrew", held.name.Replace("(Clone)", string.Empty));
        Assert.False(cauldron.transform.Find("Rim").GetComponent<Interactable>().CanHoldInteract(world.Pawn.netIdentity));
    }

    [Fact]
    public void Ingredients_that_match_no_recipe_brew_garbage_and_taking_one_out_stops_the_brew()
    {
        using GameWorld world = WorldPlay.Start();
        GameObject herb = World.Prop("Herb", "NetworkPuppetProp", "ITEM_HERB");
        GameObject root = World.Prop("Root", "NetworkPuppetProp", "ITEM_ROOT");
        GameObject brew = World.Prop("HealingBrew", "NetworkPuppetProp", "ITEM_HEALING_BREW");
        GameObject sludge = World.Prop("Sludge", "NetworkPuppetProp", "ITEM_SLUDGE");
        var cauldron = (Cauldron)World.Spawned(World.Cauldron(At(0f, 0f, 1.2f), null,
            new[] { World.Recipe(brew, 1, new[] { herb, root }) }, new[] { sludge }));
        Interactable rim = cauldron.transform.Find("Rim").GetComponent<Interactable>();
        NetworkPuppetProp lonelyHerb = Drop(herb, At(0.2f, 0.5f, 1.2f));
        world.Frames(3);

        world.Do("press Interact");
        world.Frames(10);
        // With one ingredient in the pot, Interact hides the rim. Moving the herb 5 units away
        // brings the rim back, which shows that taking it out stopped the brew.
        Assert.False(rim.gameObject.activeSelf);
        lonelyHerb.transform.position = At(5f, 0.5f, 5f);
        world.Frames(5);
        Assert.True(rim.gameObject.activeSelf);

        lonelyHerb.transform.position = At(0.2f, 0.5f, 1.2f);
        world.Frames(5);
        world.Do("press Interact");
        // Back in the pot, the lone herb matches no recipe and is still consumed. The rim then
        // offers its hold interaction, and after 40 frames of holding Interact it no longer does.
        world.RunUntil(() => lonelyHerb == null, 200);
        Assert.True(rim.CanHoldInteract(world.Pawn.netIdentity));
        world.Do("hold Interact 40");
        world.Frames(40);
        Assert.False(rim.CanHoldInteract(world.Pawn.netIdentity));
    }
}
