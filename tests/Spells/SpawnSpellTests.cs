/*
 * Casts the crate and anvil spells by voice from the hub and checks where the one PropSpawnable
 * lands. The crate appears within half a unit of the wand's VFX tip, and the anvil appears just
 * before a floating crate set in the pawn's line of sight.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The spells that conjure something into the world where the wand points or the pawn looks.
[Collection("UnityPlayerLoop")]
public class SpawnSpellTests
{
    [Fact]
    public void Crate_conjures_a_prop_at_the_wand()
    {
        using GameWorld world = GameWorld.StartInHub();
        NetworkPuppetWandProp wand = Wands.Take(world);
        world.Do("say crate");
        world.RunUntil(() => Wands.All<PropSpawnable>().Length == 1, 20);
        PropSpawnable crate = Wands.All<PropSpawnable>()[0];
        Assert.True(crate.netId != 0);
        Assert.True(Vector3.Distance(crate.transform.position, wand.VFXTip.position) < 0.5f);
    }

    [Fact]
    public void Anvil_lands_on_what_the_pawn_looks_at()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // A 2-unit crate centred 6 ahead has its near face at z = 6 − 2/2 = 5, which is the depth
        // the anvil is asserted at.
        Rigidbody wall = Wands.Crate(new Vector3(0f, world.Pawn.LookOrigin.y, 6f), 2f);
        world.Do("say anvil");
        world.RunUntil(() => Wands.All<PropSpawnable>().Length == 1, 20);
        Vector3 anvil = Wands.All<PropSpawnable>()[0].transform.position;
        Assert.Equal(5f, anvil.z, 1);
        Assert.Equal(world.Pawn.LookOrigin.y + 0.5f, anvil.y, 1);
    }
}
