using UnityEngine;
using ZALVIFEN;

// What the player does with the pawn besides typed input: goes somewhere (the game's own teleport) and
// turns the camera onto something (the camera manager's look-at, as the mouse would).
public static class PawnSteps
{
    public static void GoTo(this GameWorld world, Vector3 position)
    {
        world.Pawn.SvTeleport(position, false, false);
        // Five frames let the teleport take effect before the next step.
        world.Frames(5);
    }

    // Stands on the floor a little south of a point, as the player walks up to what is there.
    public static void GoBefore(this GameWorld world, Vector3 point, float distance = 1.5f)
    {
        // Height is set to 0, the floor; "south" means -z.
        world.GoTo(new Vector3(point.x, 0f, point.z - distance));
    }

    public static void LookAt(this GameWorld world, Vector3 point)
    {
        // The direction is taken from the camera, not from the pawn's feet.
        CameraManager.Instance.ForceLookAtDirection(point - world.Pawn.PawnCamera.camTransform.position);
        world.Frames(3);
    }

    public static ControllerState State(this GameWorld world) => world.Pawn.ControllerStateMachine.CurrentState;
}
