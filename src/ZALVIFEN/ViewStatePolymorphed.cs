/*
 * While the pawn is polymorphed, its hand IK is cleared, its controller is made kinematic with the
 * collider off, and its camera is held in third person through a counted override lock. Exit
 * restores physics and releases one lock.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class ViewStatePolymorphed : ViewState
    {
        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);
            
            // Clear hand IK targets so they are not applied to the polymorphed object
            StateMachine.HandIKComponent.ClearHandTargets();
            
            Pawn.ControllerStateMachine.SetKinematic(true);
            Pawn.ControllerStateMachine.ToggleCollider(false);
            
            // Paired with the decrement in ExitState, so each entry must be matched by exactly one
            // exit.
            Pawn.PawnCamera.ViewModeOverrideLocks += 1;
            Pawn.PawnCamera.SetOverrideForceViewMode(PawnCamera.ViewMode.ThirdPerson);
        }
    
        public override void ExitState(IState toState)
        {
            base.ExitState(toState);
            // kinda bad, but we shouldnt do this if we're still polymorphed
            if (View.NameHeightOffsetModifier != 0f && toState is not ViewStatePolymorphed)
            {
                View.NameHeightOffsetModifier = 0f;
            }

            Pawn.ControllerStateMachine.SetKinematic(false);
            Pawn.ControllerStateMachine.ToggleCollider(true);
            
            if (Pawn.HasViewAuthority)
            {
                Pawn.PawnCamera.TakeCameraTemporary();
            }
            
            Pawn.PawnCamera.ViewModeOverrideLocks -= 1;
            Pawn.PawnCamera.SetOverrideForceViewMode();
        }
    }
}
