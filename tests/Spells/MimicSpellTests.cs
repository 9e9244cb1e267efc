/*
 * Casts possess and scout and checks how each moves the caster's control elsewhere. Possess ties
 * the pawn to a crate that it then walks. Scout locks the pawn's input and lets jump steer a
 * separate eye until interact ends it.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The spells that put the caster into a prop: possessing one looked at, or a scout eye conjured.
[Collection("UnityPlayerLoop")]
public class MimicSpellTests
{
    [Fact]
    public void Possess_puts_the_caster_into_the_prop_looked_at_and_walks_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Rigidbody crate = Wands.Crate(new Vector3(0f, world.Pawn.LookOrigin.y, 3f));
        // The crate gets NetworkPhysicsPropDestroy, the same component Aims.Breakable gives its
        // props.
        crate.gameObject.AddComponent<NetworkPhysicsPropDestroy>();
        world.Do("say possess");
        world.RunUntil(() => world.Pawn.IsPolymorphed, 20);
        Assert.Same(crate.transform, world.Pawn.PolymorphFollower);

        world.Do("set Move 0 1");
        world.Frames(20);
        Assert.True(crate.position.z > 3.5f);
        // The pawn must follow the crate, staying no more than 1 unit behind it along z.
        Assert.InRange(world.Pawn.transform.position.z, crate.position.z - 1f, crate.position.z);
    }

    [Fact]
    public void Scout_flies_an_eye_while_the_caster_stands_still()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        world.Do("say scout");
        world.RunUntil(() => Wands.All<Scout>().Length == 1, 20);
        Scout eye = Wands.All<Scout>()[0];
        // InputLock is 1 while the eye flies and must be back to 0 once the eye is gone.
        Assert.Equal(1, world.Pawn.InputLock);
        float height = eye.transform.position.y;

        world.Do("hold Jump 20");
        world.Frames(20);
        Assert.True(eye.transform.position.y > height + 1f);
        // The caster stays on the floor while the eye climbs.
        Assert.Equal(0f, world.Pawn.transform.position.y, 1);

        world.Frames(30);
        world.Do("press Interact");
        world.RunUntil(() => eye == null, 20);
        Assert.Equal(0, world.Pawn.InputLock);
    }
}
