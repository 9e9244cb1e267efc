/*
 * Meets the hub's grimoire and orbs as a player does: the pawn is walked before a piece, presses
 * Interact, Use or Fire or sets Move, and the tests step frames and check what changed. Grimoire
 * pages are recognised by the clone names of their right-hand page objects. Orbs are found by
 * HubPiece at their World positions, and unlocked pages are read back from the SaveManager under a
 * key built from the grimoire's asset id.
 */
using System.Linq;
using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using static WorldPlay;

// The hub's books and orbs, met as the player finds them: walk up, look at them, press Interact.
[Collection("UnityPlayerLoop")]
public class HubTests
{
    [Fact]
    public void The_grimoire_opens_on_its_first_page_turns_only_to_unlocked_pages_and_closes_when_the_pawn_walks_off()
    {
        using GameWorld world = WorldPlay.Start();
        UIBook ui = UIManager.Instance.uiGame.uiBook;
        // Stands the pawn 0.9 units before the grimoire.
        world.GoBefore(World.GrimoirePosition, 0.9f);

        world.Do("press Interact");
        world.Frames(5);
        Assert.True(ui.IsOpen);
        Assert.NotNull(GameObject.Find("WelcomeRight(Clone)"));
        // On the first page there is nothing to turn back to.
        Assert.False(GrimoireController.Instance.CanTurnPagePrev);

        // Two Use presses, 50 frames apart, reach the Push page; without a wand the Wand page
        // stays out of reach, so no next page is left.
        world.Do("press Use");
        world.Frames(50);
        world.Do("press Use");
        world.Frames(50);
        Assert.NotNull(GameObject.Find("PushRight(Clone)"));
        Assert.Null(GameObject.Find("WandRight(Clone)"));
        Assert.False(GrimoireController.Instance.CanTurnPageNext);

        // Fire turns back one page, to Basics.
        world.Do("press Fire");
        world.Frames(50);
        Assert.NotNull(GameObject.Find("BasicsRight(Clone)"));

        // Walking forward takes the pawn away, and within 5 frames the book is closed.
        world.Do("set Move 0 1");
        world.Frames(5);
        Assert.False(ui.IsOpen);
    }

    [Fact]
    public void Opening_the_grimoire_with_a_wand_in_hand_unlocks_the_wands_page_and_keeps_it_in_the_save()
    {
        using GameWorld world = GameWorld.StartInHub();
        // A wand in hand when the book opens makes the Wand page available straight away.
        Wands.Take(world);
        world.GoBefore(World.GrimoirePosition, 0.9f);

        world.Do("press Interact");
        world.Frames(5);

        Assert.NotNull(GameObject.Find("WandRight(Clone)"));
        Service.Get(out SaveManager save);
        // The key is "GAME.GRIMOIRE." followed by the grimoire's asset id as a string.
        string key = "GAME.GRIMOIRE." + PropPersistence.AssetIdToString(GrimoireController.Instance.netIdentity.assetId);
        Assert.True(save.TryGetString(key, out string pages));
        // Pages are stored comma separated; sorting lets the check ignore their stored order, and
        // page 3 stays absent.
        Assert.Equal(new[] { "0", "1", "2", "4" }, pages.Split(',').OrderBy(p => p));
    }

    [Fact]
    public void The_display_orb_shows_a_message_for_a_while_and_cannot_be_touched_again_meanwhile()
    {
        using GameWorld world = WorldPlay.Start();
        var orb = HubPiece<DisplayOrb>(World.DisplayOrbPosition);
        Transform display = orb.transform.Find("Display");
        world.GoBefore(World.DisplayOrbPosition, 0.9f);
        Assert.False(display.gameObject.activeSelf);

        world.Do("press Interact");
        world.Frames(60);
        Assert.True(display.gameObject.activeSelf);
        // The shown text starts with "DISPLAY_ORB_".
        Assert.StartsWith("DISPLAY_ORB_", display.GetComponentInChildren<TMPro.TMP_Text>().text);
        // While the message is up the orb refuses another touch; 300 frames later it hides and
        // accepts one again.
        Assert.False(orb.CanInteract(world.Pawn.netIdentity));

        world.Frames(300);
        Assert.False(display.gameObject.activeSelf);
        Assert.True(orb.CanInteract(world.Pawn.netIdentity));
    }

    [Fact]
    public void The_viewer_orb_shows_a_player_far_away_and_has_nobody_to_show_when_all_are_near()
    {
        using GameWorld world = WorldPlay.Start();
        var orb = HubPiece<PlayerViewerOrb>(World.ViewerOrbPosition);
        Camera camera = orb.GetComponentInChildren<Camera>(true);
        world.GoBefore(World.ViewerOrbPosition, 0.9f);
        // With only the pawn in the hub, and near, the orb has nobody to show and refuses.
        Assert.False(orb.CanInteract(world.Pawn.netIdentity));

        // A second player spawned on the server at (-10, 0, -10) gives the orb someone far away to
        // show.
        GameObject other = Object.Instantiate(NetworkManager.singleton.playerPrefab, new Vector3(-10f, 0f, -10f), Quaternion.identity);
        NetworkServer.Spawn(other);
        world.Frames(5);
        Assert.True(orb.CanInteract(world.Pawn.netIdentity));

        world.Do("press Interact");
        world.Frames(5);
        Assert.True(camera.enabled);
        // The orb's camera ends within 3 units of that player.
        Assert.True(Vector3.Distance(camera.transform.position, other.transform.position) < 3f);
    }

    [Fact]
    public void The_floating_orb_hovers_until_a_hard_knock_puts_it_out()
    {
        using GameWorld world = WorldPlay.Start();
        var orb = HubPiece<FloatingOrb>(World.FloatingOrbPosition);
        world.Frames(100);
        // After 100 frames the orb hovers between 1.3 and 1.7 units up.
        Assert.InRange(orb.transform.position.y, 1.3f, 1.7f);

        Rigidbody barrel = World.Barrel(orb.transform.position + new Vector3(-1f, 0f, 0f));
        // With gravity off the barrel travels straight along x at 12 units per second into the
        // orb, from one unit to its left.
        barrel.useGravity = false;
        barrel.linearVelocity = new Vector3(12f, 0f, 0f);
        world.Frames(100);

        Assert.True(orb.transform.position.y < 1f);
    }

    [Fact]
    public void A_knock_that_puts_the_floating_orb_out_shows_its_effect_once()
    {
        using GameWorld world = WorldPlay.Start();
        var orb = HubPiece<FloatingOrb>(World.FloatingOrbPosition);
        world.Frames(100);

        Rigidbody barrel = World.Barrel(orb.transform.position + new Vector3(-1f, 0f, 0f));
        barrel.useGravity = false;
        barrel.linearVelocity = new Vector3(12f, 0f, 0f);
        world.Frames(30);

        // Within 30 frames exactly one particle system named "Orb…(Clone)" exists, so the knock
        // spawns its effect a single time.
        Assert.Single(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.name.StartsWith("Orb") && p.name.EndsWith("(Clone)"));
    }
}
