using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Zones and elements that act on what enters them: sticky and slowing areas, the toilet, flames and
// water, stuck props and the tags objects carry.
[Collection("UnityPlayerLoop")]
public class ZoneTests
{
    [Fact]
    public void A_sticky_puddle_drags_bodies_in_it_and_locks_the_pawns_air_movement()
    {
        using GameWorld world = GameWorld.StartInHub();
        Rigidbody crate = World.Crate(new Vector3(3f, 0.25f, 3f));
        World.Spawned(World.StickyZone(new Vector3(3f, 0f, 3f)));
        var zone = (AreaStickyZone)World.Spawned(World.StickyZone(new Vector3(0f, 0.5f, 3f)));
        float drag = crate.linearDamping;
        world.Frames(3);
        Assert.Equal(drag + zone.DragModifier, crate.linearDamping, 3);

        world.Do("set Move 0 1");
        world.RunUntil(() => world.Pawn.ControllerStateMachine.JumpComponent.airMovementLocks == 1, 100);
        Assert.Equal(zone.DragModifier, world.Pawn.GetComponent<Rigidbody>().linearDamping, 3);
        world.RunUntil(() => world.Pawn.ControllerStateMachine.JumpComponent.airMovementLocks == 0, 150);
        Assert.Equal(0f, world.Pawn.GetComponent<Rigidbody>().linearDamping, 3);
    }

    [Fact]
    public void A_slowing_area_drags_and_pulls_a_crate_towards_its_middle_and_lets_it_go_when_it_leaves()
    {
        using GameWorld world = GameWorld.StartInHub();
        var zone = (AreaSlowZone)World.Spawned(World.SlowZone(new Vector3(4f, 0.5f, 4f), new Vector3(4f, 1f, 4f)));
        Rigidbody crate = World.Crate(new Vector3(5f, 0.25f, 4f));
        float drag = crate.linearDamping;
        world.Frames(10);

        Assert.Equal(drag + zone.DragModifier, crate.linearDamping, 3);
        Assert.True(crate.position.x < 5f);

        crate.position = new Vector3(-5f, 0.25f, -5f);
        world.Frames(5);
        Assert.Equal(drag, crate.linearDamping, 3);
    }

    [Fact]
    public void A_crate_dropped_into_the_toilet_is_flushed_for_score_and_clogs_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        var toilet = (FlushCloggedComponent)World.Spawned(World.Toilet(new Vector3(0f, 0f, 1.2f)));
        world.Frames(2);
        Assert.True(toilet.GetComponentInChildren<Interactable>().CanInteract(world.Pawn.netIdentity));
        int score = GameManager.Instance.RoundScore;

        Rigidbody crate = World.Crate(new Vector3(0f, 0.6f, 1.2f));
        world.RunUntil(() => crate == null, 150);

        Assert.True(toilet.NetworkisClogged);
        Assert.Equal(score + 10, GameManager.Instance.RoundScore);
        Assert.False(toilet.GetComponentInChildren<Interactable>().CanInteract(world.Pawn.netIdentity));
    }

    [Fact]
    public void A_flame_put_out_cannot_be_relit_within_its_cooldown_and_its_spawner_waits_for_every_flame()
    {
        using GameWorld world = GameWorld.StartInHub();
        var first = (Igniter)World.Spawned(World.Igniter(new Vector3(3f, 1f, 3f), false));
        var second = (Igniter)World.Spawned(World.Igniter(new Vector3(5f, 1f, 3f), false));
        Component spawner = World.Spawned(World.IgniteSpawner(new Vector3(4f, 0.5f, 5f), first, second));
        world.Frames(2);

        Assert.True(first.SetIgnited(true));
        Assert.True(first.SetIgnited(false));
        Assert.False(first.SetIgnited(true));
        world.Frames(60);
        Assert.True(first.SetIgnited(true));
        world.Frames(120);
        Assert.Null(GameObject.Find("Crate(Clone)"));

        Assert.True(second.SetIgnited(true));
        world.RunUntil(() => GameObject.Find("Crate(Clone)") != null, 120);
    }

    [Fact]
    public void Interacting_with_a_stuck_crate_frees_it_to_fall_and_it_can_no_longer_be_interacted_with()
    {
        using GameWorld world = GameWorld.StartInHub();
        Rigidbody crate = World.Crate(new Vector3(0f, 1.5f, 1f), stuck: true);
        var unstick = crate.GetComponent<UnstickTrigger>();
        world.Frames(2);
        Assert.True(unstick.IsSticked);

        world.Do("press Interact");
        world.Frames(30);

        Assert.False(unstick.IsSticked);
        Assert.False(crate.isKinematic);
        Assert.True(crate.position.y < 1.2f);
        Assert.False(crate.GetComponent<Interactable>().enabled);
    }

    [Fact]
    public void A_plate_adds_its_tags_to_an_object_and_a_tag_conflicting_with_one_replaces_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        Rigidbody crate = World.Crate(new Vector3(3f, 0.25f, 3f));
        var tags = crate.GetComponent<TaggableObject>();
        Component addTag = World.Spawned(World.AddTags(tags, TagReferences.BurningTag));
        World.Spawned(World.PressurePlate(new Vector3(0f, 0f, 1.5f), addTag));

        world.Do("set Move 0 1");
        world.RunUntil(() => tags.HasTag(TagReferences.BurningTag), 100);

        tags.AddTag(TagReferences.FrozenTag);
        Assert.True(tags.HasTag(TagReferences.FrozenTag));
        Assert.False(tags.HasTag(TagReferences.BurningTag));
    }
}
