/*
 * Each test places the puzzle room, finds the one puzzle of the wanted type, and stands on its
 * position to start it. The test then plays it out with pawn commands and frame waits. Success is
 * judged by the puzzle's IsCompleted flag and by a valuable turning up within 0.5 of the puzzle's
 * Reward child. Failure is judged by the puzzle's objects going inactive and no reward appearing.
 * Orbs are found by name each time Orbs is read, so the count drops as they are destroyed.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The treasure room's puzzles, each started by stepping onto its pressure plate: the orbs to break
// in time, the balance to hold level, and the pitch maze whose wheel the sung pitch turns.
[Collection("UnityPlayerLoop")]
public class TreasurePuzzleTests
{
    /// <summary>
    /// Standing on the puzzle's own position is what starts it; Single throws unless the room holds
    /// exactly one puzzle of type T.
    /// </summary>
    private static T Enter<T>(GameWorld world) where T : Component
    {
        PuzzleRoom.Place(world, Puzzles.PuzzleRoom);
        var puzzle = PuzzleRoom.Single<T>();
        world.GoTo(puzzle.transform.position);
        return puzzle;
    }

    /// <summary>
    /// True once any valuable lies within 0.5 of the puzzle's Reward child.
    /// </summary>
    private static bool RewardAt(Component puzzle) =>
        Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Any(v => Vector3.Distance(v.transform.position, puzzle.transform.Find("Reward").position) < 0.5f);

    /// <summary>
    /// Destroyable props whose names begin with TreasureOrb; read afresh on each access.
    /// </summary>
    private static GameObject[] Orbs => GameObject.FindObjectsByType<NetworkPhysicsPropDestroy>(FindObjectsSortMode.None).Where(o => o.name.StartsWith("TreasureOrb")).Select(o => o.gameObject).ToArray();

    [Fact]
    public void Kicking_every_orb_before_the_hourglass_runs_out_completes_the_orbs_opens_the_gate_they_closed_and_brings_the_reward()
    {
        using GameWorld world = GameWorld.StartInHub();
        var puzzle = Enter<TreasureRoomPuzzleOrbs>(world);
        GameObject hourglass = puzzle.transform.Find("Hourglass").gameObject;
        GameObject gate = puzzle.transform.Find("ClosingGate/Blocker").gameObject;
        Assert.True(hourglass.activeSelf);
        // Starting the puzzle shows the hourglass, spawns 3 orbs, shows 0/3 progress, and raises
        // the gate's blocker with the gate at local y of -0.01 or above.
        world.RunUntil(() => Orbs.Length == 3, 100);
        Assert.Equal("0/3", UIManager.Instance.uiGame.uiGameRound.GetComponentsInChildren<TMPro.TMP_Text>(true).Single(t => t.name == "treasureRoomProgressText").text);
        world.RunUntil(() => gate.activeSelf && puzzle.transform.Find("ClosingGate/Gate").localPosition.y > -0.01f, 50);

        // The array is taken once, so destroying orbs does not disturb the loop.
        foreach (GameObject orb in Orbs)
        {
            // Stands at floor level 0.7 south of the orb and kicks it. A destroyed Unity object
            // compares equal to null, and the next kick waits until the pawn is back in its
            // move-and-jump state.
            world.GoTo(orb.transform.position + new Vector3(0f, -orb.transform.position.y, -0.7f));
            world.LookAt(orb.transform.position);
            world.Do("press Kick");
            world.RunUntil(() => orb == null, 50);
            world.RunUntil(() => world.State() is ControllerStateMoveJump, 100);
        }

        // Once all orbs are broken, the puzzle is complete, the reward appears, the hourglass
        // hides, and the gate's blocker goes inactive.
        Assert.True(puzzle.IsCompleted);
        world.RunUntil(() => RewardAt(puzzle), 150);
        Assert.False(hourglass.activeSelf);
        world.RunUntil(() => !gate.activeSelf, 50);
    }

    [Fact]
    public void Orbs_left_when_the_hourglass_runs_out_fail_the_puzzle_and_free_the_plate()
    {
        using GameWorld world = GameWorld.StartInHub();
        var puzzle = Enter<TreasureRoomPuzzleOrbs>(world);
        world.RunUntil(() => Orbs.Length == 3, 100);
        // A thousand idle frames outlast the hourglass. The orbs are removed, the puzzle stays
        // incomplete, and no reward appears even 100 frames later.
        world.Frames(1000);

        Assert.Empty(Orbs);
        Assert.False(puzzle.IsCompleted);
        Assert.False(puzzle.transform.Find("Hourglass").gameObject.activeSelf);
        world.Frames(100);
        Assert.False(RewardAt(puzzle));

        // Stepping 3 units off the plate and back on starts the puzzle again, shown by the
        // hourglass returning.
        world.GoTo(puzzle.transform.position + Vector3.right * 3f);
        world.GoTo(puzzle.transform.position);
        Assert.True(puzzle.transform.Find("Hourglass").gameObject.activeSelf);
    }

    // The pawn grabs a loose weight (Fire held), walks it, held ahead at eye height, up to the pan until it hangs
    // over the pan's middle, and lets it go: it falls into the pan.
    private static void LayInPan(GameWorld world, Rigidbody weight, Rigidbody pan)
    {
        // Stands 0.8 on the weight's −x side at floor level and grabs it for up to 300 frames.
        world.GoTo(weight.position + new Vector3(-0.8f, -weight.position.y, 0f));
        world.LookAt(weight.position);
        world.Do("hold Fire 300");
        // The direction to the pan, flattened to the ground. Looking along it from the eye holds
        // the weight ahead at eye height.
        Vector3 ahead = Vector3.ProjectOnPlane(pan.position - world.Pawn.transform.position, Vector3.up).normalized;
        world.LookAt(world.Pawn.LookOrigin + ahead);
        world.Do("set Move 0 0.15");
        // Creeps forward at 0.15 until the weight is no more than 0.1 short of the pan's centre
        // along that direction.
        world.RunUntil(() => Vector3.Dot(weight.position - pan.position, ahead) > -0.1f, 200);
        world.Do("set Move 0 0");
        Assert.True(world.Pawn.GrabInteractions.GrabbedRb == weight);
        // Waits for the 300-frame hold to lapse, which lets the weight go, then 50 frames for it
        // to settle 0 to 0.4 above the pan.
        world.RunUntil(() => !world.Pawn.GrabInteractions.IsGrabbing, 300);
        world.Frames(50);
        Assert.InRange(weight.position.y - pan.position.y, 0f, 0.4f);
    }

    [Fact]
    public void The_balance_stays_tipped_towards_its_heavier_pan_until_weights_laid_in_the_lighter_level_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        Random.InitState(2); // the balance's pans drawn two weights apart
        var puzzle = Enter<TreasureRoomPuzzleBalance>(world);
        Transform beam = puzzle.transform.Find("Beam");
        Rigidbody left = beam.Find("PanLeft").GetComponent<Rigidbody>(), right = beam.Find("PanRight").GetComponent<Rigidbody>();
        // The pan with more mass starts lower.
        Rigidbody heavier = left.mass > right.mass ? left : right, lighter = heavier == left ? right : left;
        Assert.True(heavier.position.y < lighter.position.y);
        // The two pans' Spawn children differ in count by two, which is how many weights the
        // lighter pan lacks.
        int missing = heavier.transform.Find("Spawn").childCount - lighter.transform.Find("Spawn").childCount;
        Assert.Equal(2, missing);
        Renderer levelLight = puzzle.transform.Find("LevelLight").GetComponent<Renderer>();

        // Once the beam is no longer kinematic and 150 frames have passed, it is still tipped and
        // the level light is off.
        world.RunUntil(() => !beam.GetComponent<Rigidbody>().isKinematic, 100);
        world.Frames(150);
        Assert.False(levelLight.enabled);
        Assert.True(heavier.position.y < lighter.position.y);

        // Takes the first two rigidbodies named Weight from the scene as the ones to lay in.
        Rigidbody[] loose = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None).Where(b => b.name.StartsWith("Weight")).Take(missing).ToArray();
        Assert.Equal(missing, loose.Length);
        foreach (Rigidbody weight in loose)
        {
            LayInPan(world, weight, lighter);
        }
        // After both are laid in the lighter pan, the level light comes on, then the puzzle
        // completes and the reward appears.
        world.RunUntil(() => levelLight.enabled, 200);
        world.RunUntil(() => puzzle.IsCompleted, 250);
        world.RunUntil(() => RewardAt(puzzle), 150);
    }

    [Fact]
    public void A_high_note_turns_the_maze_so_the_ball_rolls_into_its_goal()
    {
        using GameWorld world = GameWorld.StartInHub();
        var puzzle = Enter<TreasureRoomPuzzlePitch>(world);
        Transform wheel = puzzle.transform.Find("Maze/Wheel");
        // Waits for the maze ball to exist, then 20 frames for it to settle 0.1 to 0.3 above the
        // wheel.
        world.RunUntil(() => Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None).Any(b => b.name.StartsWith("MazeBall")), 100);
        world.Frames(20);
        Rigidbody ball = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None).Single(b => b.name.StartsWith("MazeBall"));
        Assert.InRange(ball.position.y - wheel.position.y, 0.1f, 0.3f);

        // E4 is MIDI note 64. After 39 frames of singing it, the puzzle shows the pawn as loudest
        // and the pitch as MIDI 64.
        world.Do("sing E:4 300");
        world.Frames(39);
        Assert.Equal(world.Pawn.PlayerName, puzzle.transform.Find("LoudestPawn").GetComponent<TMPro.TMP_Text>().text);
        Assert.StartsWith("MIDI: 64", puzzle.transform.Find("Pitch").GetComponent<TMPro.TMP_Text>().text);
        // localEulerAngles runs from 0 to 360, so a turn in the negative direction reads between
        // 180 and 359.
        Assert.InRange(wheel.localEulerAngles.z, 180f, 359f);
        // The ball is destroyed once the puzzle completes and the reward appears.
        world.RunUntil(() => puzzle.IsCompleted, 260);
        world.RunUntil(() => RewardAt(puzzle), 200);
        Assert.True(ball == null);
    }

    [Fact]
    public void A_low_note_turns_the_maze_the_other_way_and_silence_lets_it_stop()
    {
        using GameWorld world = GameWorld.StartInHub();
        var puzzle = Enter<TreasureRoomPuzzlePitch>(world);
        Transform wheel = puzzle.transform.Find("Maze/Wheel");
        world.Frames(70);

        // A3 (MIDI 57) for 60 frames turns the wheel to between 1 and 90 degrees, the positive
        // direction.
        world.Do("sing A:3 60");
        world.Frames(59);
        Assert.InRange(wheel.localEulerAngles.z, 1f, 90f);
        // After 200 silent frames, the angle holds to two decimals over the next 20 frames, and
        // the puzzle is still incomplete.
        world.Frames(200);
        float stopped = wheel.localEulerAngles.z;
        world.Frames(20);
        Assert.Equal(stopped, wheel.localEulerAngles.z, 2);
        Assert.False(puzzle.IsCompleted);
    }
}
