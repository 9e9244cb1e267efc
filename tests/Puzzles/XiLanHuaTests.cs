/*
 * Drives the XiLanHua door and chest of the puzzle room through a hub-started GameWorld. Words are
 * spoken with "say" commands and frames are stepped, then the tests read what a player would see:
 * symbol sprites, word colours, door leaf angles, the chest's glyph text, its word count and its
 * lid. The door tests first call EnterDoor, so Shown only reads symbols once the door has put them
 * up. The chest tests turn the shown glyph into its word through the matching index of
 * Puzzles.ChestGlyphs and Puzzles.Symbols.
 */
using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZALVIFEN;

// The XiLanHua puzzles of the puzzle room: the door that shows three symbols to speak as the words its
// signs give, and the chest that shows a glyph and listens for the word it stands for.
[Collection("UnityPlayerLoop")]
public class XiLanHuaTests
{
    // The words of the three symbols the door shows (each symbol is named after its word, as the room's signs
    // give it: the signs are made when the host's client starts the door, before the room sets where they stand).
    private static string Shown(XiLanHuaPuzzle door)
    {
        // Sprite names of Symbol1 to Symbol3 are joined with single spaces, so the result can
        // follow "say " as a three-word sentence.
        return string.Join(" ", Enumerable.Range(1, 3).Select(i => door.transform.Find("Canvas/Symbol" + i).GetComponent<Image>().sprite.name));
    }

    private static Transform Leaf(XiLanHuaPuzzle door) => door.transform.Find("DoorLeft");

    private static XiLanHuaPuzzle EnterDoor(GameWorld world)
    {
        PuzzleRoom.Place(world, Puzzles.PuzzleRoom);
        var door = PuzzleRoom.Single<XiLanHuaPuzzle>();
        world.GoTo(door.transform.position);
        // Waits, for at most 300 frames, until the third symbol's image is enabled before any test
        // reads the symbols.
        world.RunUntil(() => door.transform.Find("Canvas/Symbol3").GetComponent<Image>().enabled, 300);
        return door;
    }

    [Fact]
    public void Speaking_the_shown_symbols_as_often_as_the_door_asks_opens_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        var door = EnterDoor(world);
        // A first correct saying is not enough: after 300 frames the door is still shut and its
        // leaf still at 0 degrees.
        world.Do("say " + Shown(door));
        world.Frames(300);
        Assert.False(door.IsCompleted);
        Assert.Equal(0f, Leaf(door).localEulerAngles.y, 1);

        // Shown is read again rather than reused, so the second saying matches whatever the door
        // shows now.
        world.Do("say " + Shown(door));
        Assert.True(door.IsCompleted);
        world.RunUntil(() => Leaf(door).localEulerAngles.y > 89f, 400);
        // The right leaf swings the other way; Unity reports its -90 degrees as 270 because
        // localEulerAngles lie in 0 to 360.
        Assert.Equal(270f, door.transform.Find("DoorRight").localEulerAngles.y, 1);
        // The open door's obstacle is switched off, so navigation no longer treats it as a wall.
        Assert.False(door.GetComponentInChildren<UnityEngine.AI.NavMeshObstacle>().enabled);
    }

    [Fact]
    public void Wrong_words_flash_red_and_the_cooldown_refuses_the_right_ones_until_it_ends()
    {
        using GameWorld world = GameWorld.StartInHub();
        var door = EnterDoor(world);
        string words = Shown(door);
        // Picks a symbol whose word is not even a substring of the shown sentence; said three
        // times it can match none of the shown words.
        string absent = Puzzles.Symbols.First(s => !words.Contains(s));
        string wrong = string.Join(" ", absent, absent, absent);

        world.Do("say " + wrong);
        // Word1 turning red marks the wrong answer and starts the cooldown.
        world.RunUntil(() => door.transform.Find("Canvas/Word1").GetComponent<TMP_Text>().color == Color.red, 60);
        // The right words said during the cooldown are refused, so the door still shows the same
        // symbols 300 frames later.
        world.Do("say " + words);
        world.Frames(300);
        Assert.Equal(words, Shown(door));

        world.Do("say " + words);
        world.Frames(300);
        // Once the cooldown has passed the same words are taken; Word1 is no longer pure red,
        // whose green channel is 0.
        Assert.NotEqual(0f, door.transform.Find("Canvas/Word1").GetComponent<TMP_Text>().color.g);
        world.Do("say " + Shown(door));
        Assert.True(door.IsCompleted);
    }

    [Fact]
    public void The_chest_opens_when_three_of_its_glyphs_are_read_out_as_their_words()
    {
        using GameWorld world = GameWorld.StartInHub();
        PuzzleRoom.Place(world, Puzzles.PuzzleRoom);
        var chest = PuzzleRoom.Single<XilanhuaChest>();
        TMP_Text glyph = chest.GetComponentInChildren<TMP_Text>(true);
        Rigidbody lid = chest.transform.Find("Lid").GetComponent<Rigidbody>();
        // Stands the pawn one unit off the chest on both x and z.
        world.GoTo(chest.transform.position + new Vector3(-1f, 0f, -1f));
        Assert.True(chest.IsActive);
        Assert.True(lid.isKinematic);

        for (int i = 0; i < 3; i++)
        {
            // The glyph text is read on each pass, so each saying uses the glyph shown at that
            // moment; each one raises the count by one.
            world.Do("say " + Puzzles.Symbols[System.Array.IndexOf(Puzzles.ChestGlyphs, glyph.text)]);
            Assert.Equal(i + 1, chest.CorrectWordsCount);
        }

        Assert.True(chest.IsUnlocked);
        // Unlocking turns the lid dynamic on its hinge, and within 5 frames it rises more than a
        // unit above the chest's origin.
        Assert.False(lid.isKinematic);
        Assert.Equal(1f, lid.GetComponent<HingeJoint>().massScale);
        world.Frames(5);
        Assert.True(lid.position.y > chest.transform.position.y + 1f);
    }

    [Fact]
    public void The_chest_takes_only_the_word_of_the_glyph_shown_and_forgets_a_start_left_too_long()
    {
        using GameWorld world = GameWorld.StartInHub();
        PuzzleRoom.Place(world, Puzzles.PuzzleRoom);
        var chest = PuzzleRoom.Single<XilanhuaChest>();
        TMP_Text glyph = chest.GetComponentInChildren<TMP_Text>(true);
        world.GoTo(chest.transform.position + new Vector3(-1f, 0f, -1f));
        // A local function, so each call maps the glyph as it is now rather than the one first
        // shown.
        string Word() => Puzzles.Symbols[System.Array.IndexOf(Puzzles.ChestGlyphs, glyph.text)];

        string shown = glyph.text;
        // A word other than the current glyph's word leaves the count at 0 and the glyph
        // unchanged.
        world.Do("say " + Puzzles.Symbols.First(s => s != Word()));
        Assert.Equal(0, chest.CorrectWordsCount);
        Assert.Equal(shown, glyph.text);

        world.Do("say " + Word());
        Assert.Equal(1, chest.CorrectWordsCount);
        // One right word still counts after 450 frames, but by 510 frames the start is forgotten:
        // the count is 0 and the timer is back at 10.
        world.Frames(450);
        Assert.Equal(1, chest.CorrectWordsCount);
        world.Frames(60);
        Assert.Equal(0, chest.CorrectWordsCount);
        Assert.Equal(10f, chest.GetRemainingTime());
        Assert.Contains(glyph.text, Puzzles.ChestGlyphs);
        world.Frames(120);
        Assert.True(glyph.gameObject.activeInHierarchy);
    }
}
