using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Hand state enum representing the current animation/IK state of a hand
    /// </summary>
    public enum HandState
    {
        /// <summary>
        /// Unity stores enum fields by underlying value. Appending is safe, but inserting or
        /// reordering members changes the meaning of saved HandStateData and WaitingStateData.
        /// </summary>
        Idle,               // Regular upright state, used either after previous states or equip.
        
        Reaching,           // Reaching for a specific target (interactables) OR an entity transform (props).
        
        Casting,            // Playing a one-shot casting animation (layer weights lerped up)
        CastingLoop,        // Playing a one-shot casting animation in a loop
        Returning,          // Moving back to idle position
        ExplicitTarget,     // Two-handed state - both hands target specific transform 

        Waiting,             // Holds current position for a duration before transitioning

        Focused,

        Holding,
        Priming,
        PostCast
    }

    /// <summary>
    /// Casting animation type 
    /// </summary>
    public enum CastingAnimationType
    {
        /// <summary>
        /// None is 0, the value an unset serialized field holds.
        /// </summary>
        None,
        Charge,
        Shoot,
        CastForward,
        CastAcross,
        CastSummon,
        CastEat,
        CastPotion,
        CastPotionEmpty,
        ThrowCharge,
        ThrowRelease,
        Pickup,
        PlayLute
    }

    /// <summary>
    /// Casting looping animation type 
    /// </summary>
    public enum CastingLoopAnimationType
    {
        /// <summary>
        /// None is 0. Keep it first so default fields mean no loop animation.
        /// </summary>
        None,
        Charging,
        Firing,
        // Extinguisher Loop
        Pumping,
        Extinguishing,
        CastLoopCrotch,
        CastLoopPoint,
        ThrowLoop,
        PlayFlute
    }

    /// <summary>
    /// Explicit target animation type for DeliverStunDamage
    /// </summary>
    public enum ExplicitTargetAnimationType
    {
        /// <summary>
        /// None is 0. TransitionTo restores it whenever the hand leaves ExplicitTarget.
        /// </summary>
        None,
        Punch,
        GrabberUseStart,
        Grabbing
    }

    /// <summary>
    /// Casting animation data structure
    /// </summary>
    [System.Serializable]
    public class CastingAnimationData
    {
        public CastingAnimationType type;
        [Tooltip("The duration of the one-shot casting animation in seconds.")]
        public float duration = 1f;
        public bool doLerpWeight = true;
    }
    /// <summary>
    /// Data structure for Waiting state configuration
    /// </summary>
    [System.Serializable]
    public struct WaitingStateData
    {
        public float duration;
        public HandState targetStateAfterWaiting;
        
        /// <summary>
        /// This does not copy into HandStateData. Its fields map to WaitingDuration and
        /// TargetStateAfterWaiting.
        /// </summary>
        public WaitingStateData(float duration, HandState targetState)
        {
            this.duration = duration;
            this.targetStateAfterWaiting = targetState;
        }
    }


    /// <summary>
    /// Hand state data structure
    /// </summary>
    [System.Serializable]
    public class HandStateData
    {
        // Explicit deliver animations types
        public CastingAnimationType CastingType = CastingAnimationType.None;
        public CastingLoopAnimationType LoopCastingType = CastingLoopAnimationType.None;
        public ExplicitTargetAnimationType ExplicitTargetAnim = ExplicitTargetAnimationType.None;
        // Waiting state data
        public float WaitingDuration = 0f;
        public HandState TargetStateAfterWaiting = HandState.Idle;
        // Current and previous states, timing, and target transform information
        public HandState CurrentState = HandState.Idle;
        public HandState PreviousState = HandState.Idle;
        public float StateTime = 0f;
        public float TransitionProgress = 0f; // 0 to 1 over transition time
        /// <summary>
        /// Null means no explicit position. Unity's serializer skips nullable fields, so this is
        /// never saved with the asset.
        /// </summary>
        public Vector3? ExplicitTargetPosition = null; // Optional explicit target position 
        public Transform ReachTarget = null; // Target for hand to reach toward
        public bool SnapToTarget = false; // Should it snap to target instantly instead of lerping

        // IK and layer weights with current and target values
        public float CurrentIKWeight = 0f;
        public float TargetIKWeight = 0f;

        public float CurrentLayerWeight = 0f;
        public float TargetLayerWeight = 0f;

        // Position tracking
        public Vector3 CurrentPosition = Vector3.zero;
        public Vector3 TargetPosition = Vector3.zero;
        public Vector3 OriginalPosition = Vector3.zero;

        public void TransitionTo(HandState newState)
        {
            // Re-entering the current state is a no-op. StateTime and PreviousState keep running,
            // so timing is not restarted.
            if (CurrentState == newState) return;

            PreviousState = CurrentState;
            CurrentState = newState;
            // Per-state data set before this call survives only for the state being entered. For
            // example, CastingType set before TransitionTo(Casting) is kept, but it is cleared by
            // any other target state.
            StateTime = 0f;
            TransitionProgress = 0f;

            // Reset target if not reaching or explicit target
            if (newState != HandState.Reaching) ReachTarget = null;
            if (newState != HandState.ExplicitTarget)
            {
                ExplicitTargetPosition = null;
                ExplicitTargetAnim = ExplicitTargetAnimationType.None;
            }

            // Reset casting type if not casting
            if (newState != HandState.Casting)
                CastingType = CastingAnimationType.None;
            // Reset loop casting type if not casting loop
            if (newState != HandState.CastingLoop)
                LoopCastingType = CastingLoopAnimationType.None;

            // Reset waiting data if not waiting
            if (newState != HandState.Waiting)
            {
                // Leaving Waiting falls back to 0 duration and Idle as the next state.
                WaitingDuration = 0f;
                TargetStateAfterWaiting = HandState.Idle;
            }
        }

        public bool IsInState(HandState state) => CurrentState == state;
        /// <summary>
        /// This reflects the state before the last real change, since same-state calls do not touch
        /// PreviousState.
        /// </summary>
        public bool WasInState(HandState state) => PreviousState == state;
    }
}
