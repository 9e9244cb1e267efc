/*
 * Each case starts in the hub with the local player, adds or changes a remote player or the local
 * pawn, and lets frames run so the UI catches up. It then reads the UI back by child names.
 * Entries returns rows in on-screen order, so index 0 is the top row.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The players in the game: the player list (names in their costume colour, the local player first, kick and voice
// volume for the others), the spectators' list, and the local player's own HUD.
[Collection("UnityPlayerLoop")]
public class PlayerListTests
{
    private static UIPlayerEntry[] Entries()
    {
        return UIManager.Instance.uiGame.uiPlayerList.GetComponentsInChildren<UIPlayerEntry>(true).OrderBy(e => e.transform.GetSiblingIndex()).ToArray();
    }

    private static bool Shown(Component entry, string child)
    {
        // activeSelf is the child's own flag, not whether it is visible through its parents.
        return entry.GetComponentsInChildren<Transform>(true).First(t => t.name == child).gameObject.activeSelf;
    }

    [Fact]
    public void Players_are_listed_by_name_the_local_one_first_with_kick_and_volume_only_for_the_others()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Before anyone joins, the only row is the local player's.
        Assert.Equal("Tester", Entries().Single().GetComponentInChildren<TMP_Text>(true).text);

        RemotePlayer friend = RemotePlayer.Join(world, "Friend");

        UIPlayerEntry[] entries = Entries();
        Assert.Equal(new[] { "Tester", "Friend" }, entries.Select(e => MenuSteps.Text(e, "playerNameText")));
        Assert.False(Shown(entries[0], "kickButton"));
        Assert.False(Shown(entries[0], "volumeSlider"));
        Assert.True(Shown(entries[1], "kickButton"));
        Assert.True(Shown(entries[1], "volumeSlider"));
        Color friendColour = entries[1].GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "playerNameText").color;
        Assert.Equal(UIManager.Instance.GetPawnCostumeColor(friend.Pawn.CostumeId), friendColour);
        // Distinct costumes give the colour check meaning: equal colours would pass for either
        // row.
        Assert.NotEqual(world.Pawn.CostumeId, friend.Pawn.CostumeId);

        friend.Client.Disconnect();
        // Two frames let the disconnect reach the server and the list drop the row.
        world.Frames(2);
        Assert.Equal("Tester", MenuSteps.Text(Entries().Single(), "playerNameText"));
        Assert.Single(GameManager.Instance.playersByPlayerId);
    }

    [Fact]
    public void Spectating_players_are_listed_by_name_until_they_stop_or_leave()
    {
        using GameWorld world = GameWorld.StartInHub();
        RemotePlayer friend = RemotePlayer.Join(world, "Friend");
        UISpectate spectate = UIManager.Instance.uiGame.uiSpectate;

        friend.Pawn.Spectate.SpectatorEnabled = true;
        world.Frames(2);
        Assert.Equal("Friend", MenuSteps.Text(spectate.GetComponentInChildren<UIPlayerSpectatorEntry>(true), "playerNameText"));

        friend.Pawn.Spectate.DisableSpectator();
        world.Frames(2);
        // The check is for null, not for an inactive object, so the entry must be removed rather
        // than hidden.
        Assert.Null(spectate.GetComponentInChildren<UIPlayerSpectatorEntry>(true));

        friend.Pawn.Spectate.SpectatorEnabled = true;
        world.Frames(2);
        friend.Client.Disconnect();
        world.Frames(2);
        // A spectator who leaves while still spectating is dropped from the list as well.
        Assert.Null(spectate.GetComponentInChildren<UIPlayerSpectatorEntry>(true));
    }

    [Fact]
    public void The_hud_follows_the_local_players_health_which_no_hit_lowers_in_the_hub()
    {
        using GameWorld world = GameWorld.StartInHub();
        UIPlayer hud = UIManager.Instance.uiGame.uiPlayer;
        int full = world.Pawn.Hurtbox.Health;
        Assert.Equal(full.ToString(), MenuSteps.Text(hud, "hpText"));

        // In the hub a 30-point hit must leave health at its full value.
        world.Pawn.Hurtbox.OnHit(30);
        world.Frames(50);
        Assert.Equal(full, world.Pawn.Hurtbox.Health);

        world.Pawn.Hurtbox.SvModifyMaxHp(20);
        world.Frames(50);
        // Raising the maximum by 20 moves the shown value by 20, so a full 100 would read "120".
        Assert.Equal((full + 20).ToString(), MenuSteps.Text(hud, "hpText"));
    }
}
