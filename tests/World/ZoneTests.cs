/*
 * Tries the zones and elements the hub places by moving the pawn or props into them and reading
 * drag, air-movement locks, tags, score and ignition. Placed finds a piece by type, with an
 * optional filter, and HubPiece finds one by position. FirePot is a movable fire whose position
 * the tests set directly.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using static WorldPlay;

// Zones and elements that act on what enters them, met where the hub places them: sticky and slowing floors,
// the hub's toilet, flames and water, stuck props and the tags objects carry.
[Collection("UnityPlayerLoop")]
public class ZoneTests
{
    [Fact]
    public void The_sticky_and_slowing_floors_drag_the_pawn_walking_through_and_lock_its_air_movement()
    {
        using GameWorld world = GameWorld.StartInHub();
        var sticky = Placed<AreaStickyZone>();
        var slow = Placed<AreaSlowZone>();
        Rigidbody body = world.Pawn.GetComponent<Rigidbody>();
        int Locks() => world.Pawn.ControllerStateMachine.JumpComponent.airMovementLocks;
        // The pawn starts on the ground, 2.2 units behind the sticky zone on z, so walking forward
        // takes it through the sticky floor and then the slow one.
        world.GoTo(sticky.transform.position + new Vector3(0f, -sticky.transform.position.y, -2.2f));

        world.Do("set Move 0 1");
        // Inside a zone the jump component holds one air-movement lock and the body takes that
        // zone's drag; between zones both return to 0.
        world.RunUntil(() => Locks() == 1, 100);
        Assert.Equal(sticky.DragModifier, body.linearDamping, 3);
        world.RunUntil(() => Locks() == 0, 150);
        Assert.Equal(0f, body.linearDamping, 3);
        world.RunUntil(() => Locks() == 1, 150);
        world.Do("set Move 0 0");
        Assert.Equal(slow.DragModifier, body.linearDamping, 3);
    }

    [Fact]
    public void The_hubs_toilet_flushes_a_herb_dropped_in_for_score_and_clogs_but_leaves_the_pawn_standing_at_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        var toilet = HubPiece<FlushCloggedComponent>(World.ToiletPosition);
        // The herb lies one unit right of the first hub prop; Interact picks it up, and it should
        // be held within 20 frames.
        Vector3 herbAt = World.FirstHubProp + Vector3.right;
        NetworkPuppetProp herb = HubPiece<NetworkPuppetProp>(herbAt);
        world.GoBefore(herbAt, 1f);
        world.LookAt(herbAt);
        world.Do("press Interact");
        world.RunUntil(() => herb.CurrentState.state == PropState.BeingHeld, 20);
        world.GoBefore(World.ToiletPosition, 0.7f);
        Assert.True(toilet.GetComponentInChildren<Interactable>().CanInteract(world.Pawn.netIdentity));
        int score = GameManager.Instance.RoundScore;

        world.Do("press Drop");
        // The flushed herb is destroyed, so Unity's overloaded == makes it compare equal to null.
        world.RunUntil(() => herb == null, 150);

        Assert.True(toilet.NetworkisClogged);
        // Flushing a herb adds 10 to the round score and clogs the toilet, which then refuses
        // interaction while the pawn standing at it remains.
        Assert.Equal(score + 10, GameManager.Instance.RoundScore);
        Assert.False(toilet.GetComponentInChildren<Interactable>().CanInteract(world.Pawn.netIdentity));
        Assert.True(world.Pawn != null);
    }

    [Fact]
    public void The_fire_pot_sets_a_barrel_and_the_torch_alight_the_torch_brings_a_barrel_and_the_basin_puts_out_what_enters_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        var basin = Placed<Extinguisher>();
        var torch = Placed<Igniter>(i => i.name == "Torch");
        var fire = FirePot.GetComponentInChildren<Igniter>();
        // Queried anew on each call, so the count includes barrels spawned later.
        TaggableObject[] Barrels() => Object.FindObjectsByType<TaggableObject>(FindObjectsSortMode.None).Where(t => t.name == "Barrel(Clone)").ToArray();
        TaggableObject barrel = Assert.Single(Barrels());
        world.GoBefore(basin.transform.position, 3f);

        // Putting the fire pot 0.6 units beside the barrel tags it Burning and Burnt within 3
        // frames.
        FirePot.position = barrel.transform.position + new Vector3(0.6f, 0f, 0f);
        world.Frames(3);
        Assert.True(barrel.HasTag(TagReferences.BurningTag) && barrel.HasTag(TagReferences.BurntTag));
        // The basin removes Burning but leaves Burnt.
        barrel.GetComponent<Rigidbody>().position = basin.transform.position;
        world.Frames(3);
        Assert.False(barrel.HasTag(TagReferences.BurningTag));
        Assert.True(barrel.HasTag(TagReferences.BurntTag));

        Assert.False(torch.IsIgnited);
        // Lighting the torch brings a second barrel within 150 frames.
        FirePot.position = torch.transform.position + new Vector3(0.6f, -0.8f, 0f);
        world.Frames(3);
        Assert.True(torch.IsIgnited);
        world.RunUntil(() => Barrels().Length == 2, 150);

        // The fire pot itself, moved into the basin, is put out.
        FirePot.position = basin.transform.position;
        world.Frames(3);
        Assert.False(fire.IsIgnited);
    }

    [Fact]
    public void The_stuck_barrel_freed_by_interacting_falls_onto_the_physical_button_whose_add_tag_trigger_sets_it_alight()
    {
        using GameWorld world = GameWorld.StartInHub();
        var unstick = Placed<UnstickTrigger>();
        var button = Placed<PressurePlatePhysics>();
        Rigidbody barrel = unstick.GetComponent<Rigidbody>();
        var tags = barrel.GetComponent<TaggableObject>();
        int pressed = 0;
        // Counts the button's triggers so the test can check it fires exactly once.
        button.OnTriggered += () => pressed++;
        Assert.True(unstick.IsSticked);
        world.GoBefore(barrel.position, 1f);

        world.Do("press Interact");
        world.RunUntil(() => tags.HasTag(TagReferences.BurningTag), 100);

        Assert.Equal(1, pressed);
        // The freed barrel is dynamic and its Interactable is switched off.
        Assert.False(unstick.IsSticked || barrel.isKinematic);
        Assert.False(barrel.GetComponent<Interactable>().enabled);
        // Adding Frozen drops Burning from the same object.
        tags.AddTag(TagReferences.FrozenTag);
        Assert.True(tags.HasTag(TagReferences.FrozenTag));
        Assert.False(tags.HasTag(TagReferences.BurningTag));
    }

    [Fact]
    public void A_tag_takes_the_same_bit_on_every_start_whichever_tag_the_game_meets_first()
    {
        using GameWorld world = GameWorld.Boot();
        // DefacedTag is met first on this start; after the restart ShrunkTag is met first, yet it
        // keeps the same TagID.
        Assert.NotNull(TagReferences.DefacedTag);
        int shrunk = TagReferences.ShrunkTag.TagID;

        world.Restart();

        Assert.Equal(shrunk, TagReferences.ShrunkTag.TagID);
    }
}
