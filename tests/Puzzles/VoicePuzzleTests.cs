/*
 * Each test places the puzzle room and stands at one voice puzzle's position to start it. It then
 * sings or speaks through GameWorld commands and reads the result back from the puzzle's TMP text
 * children and its IsCompleted flag. The pitch puzzle shows a target as note, octave and amount;
 * the tests sing the note part of it for a chosen number of frames. The tablet shows its words as
 * colour-tagged rich text, and Words turns that text back into the word list and a count of words
 * marked spoken.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using TMPro;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The puzzle room's voice puzzles: the notes sung in turn and held (the voice's pitch as the game
// analyses it), and the tablet of spell words spoken before its time runs out.
[Collection("UnityPlayerLoop")]
public class VoicePuzzleTests
{
    private static PitchVoicePuzzle EnterPitch(GameWorld world)
    {
        PuzzleRoom.Place(world, Puzzles.PuzzleRoom);
        var puzzle = PuzzleRoom.Single<PitchVoicePuzzle>();
        world.GoTo(puzzle.transform.position);
        return puzzle;
    }

    /// <summary>
    /// Text of the named TMP child; the tests read both the puzzle's display and its progress from
    /// it.
    /// </summary>
    private static string Text(Component puzzle, string name) => puzzle.transform.Find(name).GetComponent<TMP_Text>().text;

    // The note the puzzle shows (E:4 of "E:4:1.00"), sung for some frames.
    private static void SingShown(GameWorld world, PitchVoicePuzzle puzzle, int frames)
    {
        // Keeps the first two fields of the target. For "E:4:1.00" with 40 frames, the command is
        // "sing E:4 40".
        world.Do("sing " + string.Join(":", Text(puzzle, "Target").Split(':').Take(2)) + " " + frames);
        world.Frames(frames - 1);
    }

    [Fact]
    public void Singing_each_shown_note_long_enough_completes_the_pitch_puzzle()
    {
        using GameWorld world = GameWorld.StartInHub();
        var puzzle = EnterPitch(world);
        Assert.Equal("E:4:1.00", Text(puzzle, "Target"));

        SingShown(world, puzzle, 40);
        // Forty frames of E4 give a MIDI reading of 57 + 7 = 64, seven semitones above A3.
        Assert.Equal(57 + 7, world.Pawn.VoiceDSP.Midi);
        Assert.StartsWith("E:4:", Text(puzzle, "Note"));
        SingShown(world, puzzle, 20);
        // The next 20 frames bring the held E4 to 60 frames, and the target moves on to A3.
        Assert.Equal("A:3:1.00", Text(puzzle, "Target"));
        SingShown(world, puzzle, 60);

        Assert.True(puzzle.IsCompleted);
        // Sixty frames of A3 complete the puzzle and turn the feedback white; 40 frames later
        // voice analysis is off.
        Assert.Equal(Color.white, puzzle.transform.Find("Feedback").GetComponent<Renderer>().material.color);
        world.Frames(40);
        Assert.False(world.Pawn.VoiceDSP.IsActive);
    }

    [Fact]
    public void A_wrong_note_does_not_count_and_breaks_the_hold_of_the_right_one()
    {
        using GameWorld world = GameWorld.StartInHub();
        var puzzle = EnterPitch(world);

        // Eighty frames of A4 leave the target at E4.
        world.Do("sing A:4 80");
        world.Frames(79);
        Assert.Equal("E:4:1.00", Text(puzzle, "Target"));
        // Thirty-five right frames, five wrong ones, then 35 right: 70 right in all, but no single
        // unbroken run reaches 60, so the target does not advance.
        SingShown(world, puzzle, 35);
        world.Do("sing A:4 5");
        world.Frames(4);
        SingShown(world, puzzle, 35);
        Assert.Equal("E:4:1.00", Text(puzzle, "Target"));
        Assert.False(puzzle.IsCompleted);
    }

    [Fact]
    public void Falling_silent_breaks_the_hold_of_the_right_note()
    {
        using GameWorld world = GameWorld.StartInHub();
        var puzzle = EnterPitch(world);

        SingShown(world, puzzle, 35);
        // Forty silent frames split the held note into two runs of 35, and neither run advances
        // the target.
        world.Frames(40);
        SingShown(world, puzzle, 35);
        Assert.Equal("E:4:1.00", Text(puzzle, "Target"));
        Assert.False(puzzle.IsCompleted);
    }

    // The tablet's words, as it shows them (each coloured by whether it has been spoken yet).
    private static string[] Words(ParagraphVoicePuzzle tablet, out int spoken)
    {
        // Group 1 is the six-digit hex colour and group 2 is the word. Only 00FF00 counts as
        // spoken; words without a colour tag are not matched at all.
        MatchCollection words = Regex.Matches(Text(tablet, "Text"), "<color=#([0-9A-F]{6})>([^<]*)</color>");
        spoken = words.Count(m => m.Groups[1].Value == "00FF00");
        return words.Select(m => m.Groups[2].Value).ToArray();
    }

    private static ParagraphVoicePuzzle EnterTablet(GameWorld world)
    {
        PuzzleRoom.Place(world, Puzzles.PuzzleRoom);
        var tablet = PuzzleRoom.Single<ParagraphVoicePuzzle>();
        world.GoTo(tablet.transform.position);
        return tablet;
    }

    [Fact]
    public void Speaking_every_word_of_the_tablet_opens_it_and_a_valuable_appears()
    {
        using GameWorld world = GameWorld.StartInHub();
        var tablet = EnterTablet(world);
        string[] words = Words(tablet, out int spoken);
        // A fresh tablet shows 3 or 4 words, none spoken, and is yellow.
        Assert.InRange(words.Length, 3, 4);
        Assert.Equal(0, spoken);
        Assert.Equal(Color.yellow, tablet.transform.Find("Tablet").GetComponent<Renderer>().material.color);

        world.Do("say " + string.Join(" ", words));
        // Checked with no frame after the say command, so completion happens at once. All words
        // then read spoken, the tablet turns green, and a valuable appears within 1 unit.
        Assert.True(tablet.IsCompleted);
        Words(tablet, out spoken);
        Assert.Equal(words.Length, spoken);
        Assert.Equal(Color.green, tablet.transform.Find("Tablet").GetComponent<Renderer>().material.color);
        world.RunUntil(() => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Any(v => Vector3.Distance(v.transform.position, tablet.transform.position) < 1f), 150);
    }

    [Fact]
    public void Each_word_counts_once_and_the_spoken_ones_are_forgotten_when_time_runs_out()
    {
        using GameWorld world = GameWorld.StartInHub();
        var tablet = EnterTablet(world);
        string[] words = Words(tablet, out _);

        // One saying of the first word marks one word spoken.
        world.Do("say " + words[0]);
        Words(tablet, out int spoken);
        Assert.Equal(1, spoken);
        world.Do("say " + words[0] + " " + words[0]);
        Words(tablet, out spoken);
        // The first word has now been said three times, and each saying marks at most one copy of
        // it. The count is its number of copies on the tablet, capped at 3: one copy gives 1, two
        // copies give 2.
        Assert.Equal(System.Math.Min(3, words.Count(w => w == words[0])), spoken);

        // After 1000 frames time has run out, so every word is unmarked and the tablet is not
        // complete.
        world.Frames(1000);
        Words(tablet, out spoken);
        Assert.Equal(0, spoken);
        Assert.False(tablet.IsCompleted);
    }
}
