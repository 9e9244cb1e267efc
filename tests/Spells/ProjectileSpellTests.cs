/*
 * Speaks each projectile spell with the wand in hand and waits for its mark on the target: a tag
 * set on the crate, a SpringJoint added or removed, or a change of position. Most tests place a
 * fresh crate at InAim. Push and tornado use the hub's own objects and aim at them first, and
 * teleport uses a crate beside the pawn.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The spells that fire a projectile from the wand: each is spoken with the wand in hand, at a
// crate floating in the line of the pawn's aim.
[Collection("UnityPlayerLoop")]
public class ProjectileSpellTests
{
    /// <summary>
    /// A crate placed here needs no look set before the spell is spoken.
    /// </summary>
    private static readonly Vector3 InAim = new Vector3(0.4f, 1.3f, 4f);

    [Fact]
    public void Push_throws_the_hubs_crate_and_the_shopkeeper_a_metre_and_more()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // The hub's crate and its shopkeeper are found by name and pushed in turn, each from 3
        // units to its left.
        foreach (string name in new[] { "Crate", "Shopkeeper" })
        {
            Transform target = GameObject.Find(name).transform;
            Vector3 start = target.position;
            world.GoTo(start + Vector3.left * 3f);
            // At its top: aimed lower, the push's wind may meet the floor by the crate first and stop there.
            Bounds bounds = target.GetComponent<Collider>().bounds;
            world.LookAt(bounds.center + Vector3.up * bounds.extents.y);
            world.Do("say push");
            world.Frames(150);
            // The message carries the distance moved, so a failure shows how far short the push
            // fell.
            Assert.True(Vector3.Distance(target.position, start) > 1f, name + " moved " + Vector3.Distance(target.position, start));
        }
    }

    [Fact]
    public void Grab_closes_a_spectral_hand_on_the_crate()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Rigidbody crate = Wands.Crate(InAim);
        world.Do("say grab");
        world.RunUntil(() => crate.GetComponent<SpringJoint>() != null, 100);
        // The joint's other end must belong to the spectral hand, found on the connected body or
        // one of its parents.
        Assert.NotNull(crate.GetComponent<SpringJoint>().connectedBody.GetComponentInParent<ProjectileHand>());
        Assert.True(Wands.HasTag(crate, "Moved"));
    }

    [Fact]
    public void Freeze_holds_the_crate_for_its_time_then_lets_it_go()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Rigidbody crate = Wands.Crate(InAim);
        world.Do("say freeze");
        world.RunUntil(() => Wands.HasTag(crate, "Frozen"), 50);
        world.Frames(200);
        // After 200 frames the crate is still held by its joint.
        Assert.NotNull(crate.GetComponent<SpringJoint>());

        world.RunUntil(() => !Wands.HasTag(crate, "Frozen"), 100);
        // Once the Frozen tag clears, the joint must be gone too.
        Assert.Null(crate.GetComponent<SpringJoint>());
    }

    [Fact]
    public void Tag_marks_the_crate()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Rigidbody crate = Wands.Crate(InAim);
        world.Do("say tag");
        world.RunUntil(() => Wands.HasTag(crate, "Marked"), 50);
    }

    [Fact]
    public void Tornado_lifts_the_hubs_crate_off_the_floor()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Transform crate = GameObject.Find("Crate").transform;
        world.GoBefore(crate.position, 3f);
        world.LookAt(crate.position);
        world.Do("say tornado");
        world.RunUntil(() => crate.position.y > 1f, 200);
    }

    [Fact]
    public void Teleport_lifts_the_caster_and_what_stands_near()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // This crate stands 1.5 to the pawn's side rather than in its aim, so it rises only if the
        // teleport takes nearby things along.
        Rigidbody crate = Wands.Crate(new Vector3(1.5f, 1f, 0f));
        float start = world.Pawn.transform.position.y;
        world.Do("say teleport");
        world.RunUntil(() => world.Pawn.transform.position.y > start + 2f, 200);
        // Rising above 3 shows the crate was carried up with the caster.
        Assert.True(crate.position.y > 3f);
    }

    [Fact]
    public void Achoo_sneezes_snot_that_sticks_to_the_crate()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Rigidbody crate = Wands.Crate(InAim);
        world.Do("say achoo");
        world.RunUntil(() => Wands.HasTag(crate, "Defaced"), 100);
        // Exactly one sticky zone named Snot(Clone) must exist, and it must come to rest within 1
        // unit of the crate.
        AreaStickyZone snot = Assert.Single(Wands.All<AreaStickyZone>(), z => z.name == "Snot(Clone)");
        world.Frames(20);
        Assert.True(Vector3.Distance(snot.transform.position, crate.position) < 1f);
    }
}
