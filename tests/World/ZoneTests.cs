using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using static WorldPlay;

// Zones and elements that act on what enters them: sticky and slowing areas, the hub's toilet, flames and
// water, stuck props and the tags objects carry.
[Collection("UnityPlayerLoop")]
public class ZoneTests
{
    [Fact]
    public void A_sticky_puddle_drags_bodies_in_it_and_locks_the_pawns_air_movement()
    {
        using GameWorld world = WorldPlay.Start();
        Rigidbody barrel = World.Barrel(At(3f, 0.25f, 3f));
        World.Spawned(World.StickyZone(At(3f, 0f, 3f)));
        var zone = (AreaStickyZone)World.Spawned(World.StickyZone(At(0f, 0.5f, 3f)));
        float drag = barrel.linearDamping;
        world.Frames(3);
        Assert.Equal(drag + zone.DragModifier, barrel.linearDamping, 3);

        world.Do("set Move 0 1");
        world.RunUntil(() => world.Pawn.ControllerStateMachine.JumpComponent.airMovementLocks == 1, 100);
        Assert.Equal(zone.DragModifier, world.Pawn.GetComponent<Rigidbody>().linearDamping, 3);
        world.RunUntil(() => world.Pawn.ControllerStateMachine.JumpComponent.airMovementLocks == 0, 150);
        Assert.Equal(0f, world.Pawn.GetComponent<Rigidbody>().linearDamping, 3);
    }

    [Fact]
    public void A_slowing_area_drags_and_pulls_a_barrel_towards_its_middle_and_lets_it_go_when_it_leaves()
    {
        using GameWorld world = WorldPlay.Start();
        var zone = (AreaSlowZone)World.Spawned(World.SlowZone(At(4f, 0.5f, 4f), new Vector3(4f, 1f, 4f)));
        Rigidbody barrel = World.Barrel(At(5f, 0.25f, 4f));
        float drag = barrel.linearDamping;
        world.Frames(10);

        Assert.Equal(drag + zone.DragModifier, barrel.linearDamping, 3);
        Assert.True(barrel.position.x < Ground.x + 5f);

        barrel.position = At(0f, 0.25f, 8f);
        world.Frames(5);
        Assert.Equal(drag, barrel.linearDamping, 3);
    }

    [Fact]
    public void The_hubs_toilet_flushes_a_herb_dropped_in_for_score_and_clogs_but_leaves_the_pawn_standing_at_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        var toilet = HubPiece<FlushCloggedComponent>(World.ToiletPosition);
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
        world.RunUntil(() => herb == null, 150);

        Assert.True(toilet.NetworkisClogged);
        Assert.Equal(score + 10, GameManager.Instance.RoundScore);
        Assert.False(toilet.GetComponentInChildren<Interactable>().CanInteract(world.Pawn.netIdentity));
        Assert.True(world.Pawn != null);
    }

    [Fact]
    public void A_flame_put_out_cannot_be_relit_within_its_cooldown_and_its_spawner_waits_for_every_flame()
    {
        using GameWorld world = WorldPlay.Start();
        var first = (Igniter)World.Spawned(World.Igniter(At(3f, 1f, 3f), false));
        var second = (Igniter)World.Spawned(World.Igniter(At(5f, 1f, 3f), false));
        Component spawner = World.Spawned(World.IgniteSpawner(At(4f, 0.5f, 5f), first, second));
        world.Frames(2);

        Assert.True(first.SetIgnited(true));
        Assert.True(first.SetIgnited(false));
        Assert.False(first.SetIgnited(true));
        world.Frames(60);
        Assert.True(first.SetIgnited(true));
        world.Frames(120);
        Assert.Null(GameObject.Find("Barrel(Clone)"));

        Assert.True(second.SetIgnited(true));
        world.RunUntil(() => GameObject.Find("Barrel(Clone)") != null, 120);
    }

    [Fact]
    public void Interacting_with_a_stuck_barrel_frees_it_to_fall_and_it_can_no_longer_be_interacted_with()
    {
        using GameWorld world = WorldPlay.Start();
        Rigidbody barrel = World.Barrel(At(0f, 1.5f, 1f), stuck: true);
        var unstick = barrel.GetComponent<UnstickTrigger>();
        world.Frames(2);
        Assert.True(unstick.IsSticked);

        world.Do("press Interact");
        world.Frames(30);

        Assert.False(unstick.IsSticked);
        Assert.False(barrel.isKinematic);
        Assert.True(barrel.position.y < 1.2f);
        Assert.False(barrel.GetComponent<Interactable>().enabled);
    }

    [Fact]
    public void A_plate_adds_its_tags_to_an_object_and_a_tag_conflicting_with_one_replaces_it()
    {
        using GameWorld world = WorldPlay.Start();
        Rigidbody barrel = World.Barrel(At(3f, 0.25f, 3f));
        var tags = barrel.GetComponent<TaggableObject>();
        Component addTag = World.Spawned(World.AddTags(tags, TagReferences.BurningTag));
        World.Spawned(World.PressurePlate(At(0f, 0f, 1.5f), addTag));

        world.Do("set Move 0 1");
        world.RunUntil(() => tags.HasTag(TagReferences.BurningTag), 100);

        tags.AddTag(TagReferences.FrozenTag);
        Assert.True(tags.HasTag(TagReferences.FrozenTag));
        Assert.False(tags.HasTag(TagReferences.BurningTag));
    }

    [Fact]
    public void A_lit_flame_sets_a_barrel_burning_water_puts_it_out_and_a_doused_bomb_is_relit_by_the_flame()
    {
        using GameWorld world = WorldPlay.Start();
        World.Spawned(World.Igniter(At(3f, 0.5f, 3f), true));
        World.Extinguisher(At(3f, 0.5f, 7f), new Vector3(2f, 1f, 2f));
        Rigidbody barrel = World.Barrel(At(3f, 0.25f, 3f));
        var tags = barrel.GetComponent<TaggableObject>();
        world.Frames(3);
        Assert.True(tags.HasTag(TagReferences.BurningTag) && tags.HasTag(TagReferences.BurntTag));

        barrel.position = At(3f, 0.25f, 7f);
        world.Frames(3);
        Assert.False(tags.HasTag(TagReferences.BurningTag));
        Assert.True(tags.HasTag(TagReferences.BurntTag));

        var bomb = (TimedBomb)World.Spawned(World.TimedBomb(At(3f, 0.3f, 7f), true, 10f));
        world.Frames(3);
        Assert.False(bomb.NetworkisLit);
        float left = bomb.NetworkexplodeTimer;
        world.Frames(50);
        Assert.Equal(left, bomb.NetworkexplodeTimer);

        bomb.transform.position = At(3f, 0.3f, 3f);
        world.Frames(3);
        Assert.True(bomb.NetworkisLit);
        Assert.InRange(bomb.NetworkexplodeTimer, left - 0.1f, left);
    }
}
