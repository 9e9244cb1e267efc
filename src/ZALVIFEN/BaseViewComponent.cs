/*
 * Gives view-state components typed access to the bound ViewState and, through it, the pawn, view,
 * blackboard and network animator. Each of these is null, and HasAuthority is false, until
 * Initialize binds a ViewState.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Base class for components that run inside the pawn's view state.
    /// </summary>
    public abstract class BaseViewComponent : StateComponentBase
    {
        // State references - declare as required by subclasses
        protected ViewState State { get; private set; }
        protected Pawn Pawn => State?.Pawn;
        protected PawnView View => State?.View;
        protected PawnBlackboard Blackboard => Pawn?.Blackboard;
        protected NetworkAnimator NetworkAnimator => View?.NetworkAnimator;

        protected bool HasAuthority => Pawn?.HasAuthority ?? false;

        /// <summary>
        /// Binds State only for a ViewState; any other state logs an error, leaves State as it was
        /// and returns false, so subclasses can stop their own setup.
        /// </summary>
        protected bool Initialize(IState state)
        {
            if (state is ViewState viewState)
            {
                State = viewState;
                return true;
            }
            Debug.LogError($"BaseViewComponent: State is not of type ViewState. Type: {state.GetType()}");
            return false;
        }

        public override void OnEnterState(IState fromState = null) { }

        public override void OnExitState(IState toState = null) { }

        public override void UpdateComponent() { }

        public override void FixedUpdateComponent() { }

        public override void LateUpdateComponent() { }

    }
}
