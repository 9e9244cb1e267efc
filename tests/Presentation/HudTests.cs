/*
 * Tests the in-game HUD through the UI objects it finds by name. Each test owns its world. Game is
 * a shortcut to the game UI, and Child returns the first descendant with a given name, including
 * inactive ones. The tests cover the tooltip and crosshair, the wand's charge fills, the screen
 * overlays for statuses and damage, the loading text, the unstuck countdown, the book's page-turn
 * prompts and the version label.
 */
using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZALVIFEN;

// The in-game HUD: the tooltip with its input prompt and the crosshair over what the pawn looks at,
// the spell charges of the wand in hand, the loading screen and the screen overlays of statuses and hits, the
// unstuck countdown, the book's page turns and the version.
[Collection("UnityPlayerLoop")]
public class HudTests
{
    private static UIGame Game => UIManager.Instance.uiGame;

    /// <summary>
    /// First throws when no descendant has the name, which fails the test.
    /// </summary>
    private static GameObject Child(Component root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

    [Fact]
    public void Looking_at_an_interactable_shows_its_tooltip_with_the_interact_key_and_the_interact_crosshair()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        UITooltip tooltip = UIManager.Instance.uiTooltip;
        DungeonPlay.Face(world, Dungeon.CirclePosition);
        // The cast fails the test if the pawn faces any interactable other than the teleport
        // circle.
        var circle = (TeleportDungeonCircle)world.Pawn.PropInteractions.CurrentInteractable;
        UIInputPrompt prompt = tooltip.GetComponentsInChildren<UIInputPrompt>(true).First();
        Assert.True(tooltip.gameObject.activeSelf);
        Assert.Equal("Interact", prompt.Text.text);
        Assert.Equal(Color.white, prompt.Text.color);
        // The prompt reads "Interact" in white, with E as its key. The interact crosshair replaces
        // the normal one, and the version label is "v" followed by the application version.
        Assert.Equal("E", Child(prompt, "keyText").GetComponent<TMP_Text>().text);
        Assert.True(Child(Game, "crosshairInteract").activeSelf);
        Assert.False(Child(Game, "crosshairNormal").activeSelf);
        Assert.Equal("v" + Application.version, Child(Game, "UIVersion").GetComponentInChildren<TMP_Text>().text);

        world.Do("press Interact");
        world.Frames(5);
        // Refreshes the circle as the local interactable after the press. The prompt then turns
        // red and its input icon fades to alpha 0.
        circle.RefreshLocalInteractable();
        Assert.Equal(Color.red, prompt.Text.color);
        Assert.Equal(0f, prompt.InputCanvasGroup.alpha);

        // Looking straight up takes the circle out of view. After 30 frames the tooltip is hidden
        // and the normal crosshair is back.
        CameraManager.Instance.ForceLookAtDirection(Vector3.up);
        world.Frames(30);
        Assert.False(tooltip.gameObject.activeSelf);
        Assert.True(Child(Game, "crosshairNormal").activeSelf);
    }

    [Fact]
    public void The_wands_spells_with_charges_show_them_emptying_when_cast_and_refilling_as_they_regenerate()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        PushSpell push = Wands.Spell<PushSpell>(world);
        UIChargesElement[] elements = Game.uiPlayer.GetComponentsInChildren<UIChargesElement>(true);
        // There is one charges element for each spell on the held wand that has finite charges.
        Assert.Equal(Wands.Held(world).GetComponents<Spell>().Count(s => !s.HasInfiniteCharges), elements.Length);
        UIChargesElement element = elements.Single(e => e.GetComponentInChildren<TMP_Text>().text == push.ChargeableName);
        // A local function, so each call reads the current fill images. When full, there is one
        // fill per maximum charge, all at 1.
        Image[] fills() => element.GetComponentsInChildren<Image>(true).Where(i => i.name == "Fill").ToArray();
        Assert.Equal(push.MaxCharges, fills().Length);
        Assert.All(fills(), f => Assert.Equal(1f, f.fillAmount));

        world.Do("say push");
        world.Frames(2);
        // After a cast the first two fills stay full and the last drops near 0. After 75 frames it
        // is partly refilled, and once charges are back to the maximum it reads 1.
        Assert.Equal(new[] { 1f, 1f }, fills().Take(2).Select(f => f.fillAmount).ToArray());
        Assert.InRange(fills().Last().fillAmount, 0f, 0.1f);
        world.Frames(75);
        Assert.InRange(fills().Last().fillAmount, 0.3f, 0.8f);
        world.RunUntil(() => push.CurrentCharges == push.MaxCharges, 200);
        world.Frames(2);
        Assert.Equal(1f, fills().Last().fillAmount);

        // Dropping the wand removes every charges element.
        world.Do("press Drop");
        world.Frames(5);
        Assert.Empty(Game.uiPlayer.GetComponentsInChildren<UIChargesElement>(true));
    }

    [Fact]
    public void Drunk_blends_in_its_screen_overlay_and_silenced_shows_its_own_until_they_wear_off()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Reads the private drunk overlay feature by reflection. Blend reads the _Blend value of
        // its material.
        var drunk = (UnityEngine.Rendering.Universal.FullScreenPassRendererFeature)typeof(UIOverlayEffects)
            .GetField("drunkOverlayFeature", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Game.uiOverlayEffects);
        float Blend() => drunk.passMaterial.GetFloat("_Blend");
        GameObject silenced = Child(Game.uiOverlayEffects, "silencedOverlayFader");

        // Both statuses last 3 seconds.
        world.Pawn.PawnStatus.AddStatus((StatusSO)Statuses.Get("StatusDrunkSO"), 3f);
        world.Pawn.PawnStatus.AddStatus((StatusSO)Statuses.Get("StatusSilencedSO"), 3f);
        world.Frames(25);
        Assert.True(drunk.isActive);
        // At 25 frames the drunk blend is partway in and the silenced overlay is showing. Thirty
        // frames later the blend is full at 1.
        Assert.InRange(Blend(), 0.2f, 0.8f);
        Assert.True(silenced.activeSelf);
        world.Frames(30);
        Assert.Equal(1f, Blend(), 2);

        world.Frames(150);
        // The silenced overlay goes when its status ends. The drunk blend fades to 0 sixty frames
        // later, and only then is the feature inactive.
        Assert.False(silenced.activeSelf);
        world.Frames(60);
        Assert.Equal(0f, Blend(), 2);
        Assert.False(drunk.isActive);
    }

    [Fact]
    public void The_hub_comes_in_with_the_loading_text_and_the_overlays_gone_and_a_hit_in_a_round_flashes_the_damage_overlay()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        // After 50 frames the loading text is gone and no overlay group is active.
        world.Frames(50);
        Assert.False(Child(Game, "LoadingText").activeInHierarchy);
        Assert.All(Game.uiOverlayEffects.GetComponentsInChildren<CanvasGroup>(true), overlay => Assert.False(overlay.gameObject.activeSelf));

        DungeonPlay.EnterDungeon(world);
        CanvasGroup damaged = Child(Game.uiOverlayEffects, "damagedOverlayFader").GetComponent<CanvasGroup>();
        // A 10-point hit shows the damaged overlay at an alpha of 0.5 to 1. Twenty frames later it
        // has turned off.
        world.Pawn.Hurtbox.OnHit(10);
        world.Frames(2);
        Assert.True(damaged.gameObject.activeSelf);
        Assert.InRange(damaged.alpha, 0.5f, 1f);
        world.Frames(20);
        Assert.False(damaged.gameObject.activeSelf);
    }

    [Fact]
    public void Unstuck_counts_down_on_the_hud_moving_cancels_it_and_staying_still_sends_the_pawn_to_a_spawn_point()
    {
        using GameWorld world = GameWorld.StartInHub();
        TMP_Text countdown = Game.unstuckProgressText;
        world.GoTo(new Vector3(6f, 0f, -6f));

        // Unstuck is started from the settings menu; after 10 frames the countdown reads 10.
        world.Do("press Settings");
        world.Click("Unstuck");
        world.Frames(10);
        Assert.True(countdown.gameObject.activeSelf);
        Assert.Equal("Unstuck in 10", countdown.text);
        // Two frames of movement cancel the countdown.
        world.Do("set Move 0 1");
        world.Frames(2);
        world.Do("set Move 0 0");
        Assert.False(countdown.gameObject.activeSelf);

        world.Do("press Settings");
        world.Click("Unstuck");
        world.Frames(260);
        // Standing still, the countdown reads 5 after 260 frames. When it ends, the pawn has been
        // moved more than 1 m from where it stood.
        Assert.Equal("Unstuck in 5", countdown.text);
        Vector3 stuckAt = world.Pawn.transform.position;
        world.RunUntil(() => !countdown.gameObject.activeSelf, 300);
        world.Frames(5);
        Assert.True(Vector3.Distance(stuckAt, world.Pawn.transform.position) > 1f);
    }

    [Fact]
    public void The_open_book_shows_its_page_turn_keys_and_dims_the_page_turn_it_cannot_take()
    {
        using GameWorld world = GameWorld.StartInHub();
        UIBook book = Game.uiBook;
        Assert.False(book.IsOpen);
        // The page-turn prompts are labelled even before the book opens.
        Assert.Equal("Left Button", Child(book, "inputIconPagePrev").GetComponentInChildren<TMP_Text>(true).text);
        Assert.Equal("Right Button", Child(book, "inputIconPageNext").GetComponentInChildren<TMP_Text>(true).text);
        // Stands 0.9 m in front of the grimoire along z, so Interact opens the book.
        world.GoTo(new Vector3(World.GrimoirePosition.x, 0f, World.GrimoirePosition.z - 0.9f));
        world.Do("press Interact");
        world.Frames(5);
        Assert.True(book.IsOpen);
        CanvasGroup Group(string name) => Child(book, name).GetComponent<CanvasGroup>();
        // On the first page the previous-page turn is dimmed to 0.25.
        Assert.Equal(0.25f, Group("prevCanvasGroup").alpha);
        Assert.Equal(1f, Group("nextCanvasGroup").alpha);

        // Two Use presses, 50 frames apart, reach the last page: now the next-page turn is dimmed
        // and the previous one is fully shown.
        world.Do("press Use");
        world.Frames(50);
        world.Do("press Use");
        world.Frames(50);
        Assert.Equal(1f, Group("prevCanvasGroup").alpha);
        Assert.Equal(0.25f, Group("nextCanvasGroup").alpha);

        // Walking away to the origin closes the book.
        world.GoTo(Vector3.zero);
        world.Frames(20);
        Assert.False(book.IsOpen);
    }
}
