/*
 * Tests the host's dungeon panel. It finds the only debug room button and checks that the name
 * filter hides and shows it. Clicking the button turns on debug mode and fills the filter with the
 * room's name. Entering the dungeon then builds the round from that single room, and solving the
 * voice puzzle there shows up as progress in the log.
 */
using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZALVIFEN;

// The host's dungeon panel: its list of debug rooms (filtered by name), one of which the round's dungeon can
// be made of: here the puzzle room, whose puzzles the dungeon then counts as they are solved.
[Collection("UnityPlayerLoop")]
public class DungeonPanelTests
{
    [Fact]
    public void Picking_the_puzzle_room_in_the_debug_list_makes_the_rounds_dungeon_of_it_with_its_puzzles_counted()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        UIDungeon panel = UIManager.Instance.uiGame.uiDungeon;
        Button room = panel.GetComponentsInChildren<Button>(true).Single(b => b.name == "DebugRoomButton(Clone)");
        Assert.Equal("PuzzleRoom", room.GetComponentInChildren<TMP_Text>().text);
        Toggle debugMode = panel.GetComponentsInChildren<Toggle>(true).Single(t => t.name == "debugModeToggle");
        Assert.False(debugMode.isOn);
        TMP_InputField filter = panel.GetComponentsInChildren<TMP_InputField>(true).Single(f => f.name == "debugOneRoomFilterField");
        // Setting the field's text in code triggers the filter at once. "crypt" hides the button
        // and lowercase "puzzle" shows it, so the match ignores case.
        filter.text = "crypt";
        Assert.False(room.gameObject.activeSelf);
        filter.text = "puzzle";
        Assert.True(room.gameObject.activeSelf);

        world.Click("DebugRoomButton");
        // The click also turns debug mode on and writes the room's full name into the filter.
        Assert.True(debugMode.isOn);
        Assert.Equal("PuzzleRoom", filter.text);
        DungeonPlay.EnterDungeon(world);

        // Removing "(Clone)" strips the suffix Unity adds to instantiated objects.
        Assert.Equal("PuzzleRoom", DungeonPlay.Rooms.Single().name.Replace("(Clone)", ""));
        Assert.Equal("PuzzleRoom", world.Pawn.CurrentRoom.roomType);
        // The puzzle room holds six puzzles, which the log counts out of.
        Assert.Equal(6, DungeonGameplay.Instance.ServerAllPuzzles.Count);
        var tablet = Object.FindObjectsByType<ParagraphVoicePuzzle>(FindObjectsSortMode.None).Single();
        world.GoTo(tablet.transform.position);
        // Pulls each run of capital letters between ">" and "<" from the tablet's text and says
        // them as one phrase. The tablet completes without waiting any frames.
        world.Do("say " + string.Join(" ", System.Text.RegularExpressions.Regex.Matches(tablet.GetComponentInChildren<TextMeshPro>().text, ">([A-Z]+)<").Select(m => m.Groups[1].Value)));
        Assert.True(tablet.IsCompleted);
        world.Frames(110);
        // After 110 frames the server has logged one of six puzzles done.
        Assert.Contains("[DungeonGameplay] Server: ParagraphVoice puzzle completed! Progress: 1/6", world.Player.Log);
    }
}
