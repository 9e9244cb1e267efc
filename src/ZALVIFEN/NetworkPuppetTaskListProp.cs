/*
 * Keeps the task-list prop's paper visuals and its task-list view in step with the hand that holds
 * it, and syncs whether the list is open. The server owns the open flag: each use press flips it,
 * and it is forced closed when the prop stops being held. Every client shows or hides the list
 * through the SyncVar hook. Pickup and drop choose which hand's paper renderer is visible and
 * which one the task visualizer draws on.
 */
#region

using Mirror;
using UnityEngine;

#endregion

namespace ZALVIFEN
{
    /// <summary>
    ///     Puppet prop that opens the gameplay task list when held.
    /// </summary>
    public class NetworkPuppetTaskListProp : NetworkPuppetProp
    {
        [SerializeField]
        private GameplayTaskVisualizer _taskVisualizer;

        [Header("Renderers")]
        [SerializeField]
        private Renderer rightHandPaperRenderer;

        [SerializeField]
        private Renderer leftHandPaperRenderer;

        /// <summary>
        /// Written only on the server through SetTaskListOpen. The hook shows or hides the list on
        /// each client, using the prop's current hand.
        /// </summary>
        [SyncVar(hook = nameof(OnTaskListOpenChanged))]
        private bool isTaskListOpen;
        public bool NetworkisTaskListOpen { get => isTaskListOpen; set => isTaskListOpen = value; }

        public override bool IsUsable => true;

        protected override void Awake()
        {
            base.Awake();

            // Default visual at start
            if (rightHandPaperRenderer) rightHandPaperRenderer.enabled = true;
            if (leftHandPaperRenderer) leftHandPaperRenderer.enabled = false;
        }

        protected override void OnPickedUp(PropStateData stateData)
        {
            base.OnPickedUp(stateData);

            bool isRightHand = stateData.isRightHand;

            // Only one paper renderer is visible at a time: the holding hand's while held, and the
            // right one otherwise, as in Awake and OnDropped.
            if (rightHandPaperRenderer) rightHandPaperRenderer.enabled = isRightHand;
            if (leftHandPaperRenderer) leftHandPaperRenderer.enabled = !isRightHand;

            if (_taskVisualizer)
            {
                // Assign renderer based on current hand
                Renderer activeRenderer = isRightHand ? rightHandPaperRenderer : leftHandPaperRenderer;
                // The visualizer gets the renderer for the hand now holding the prop, so its view
                // appears on the visible paper.
                _taskVisualizer.SetPaperRenderer(activeRenderer);
                _taskVisualizer.PrepareForHand(isRightHand);
            }
        }

        protected override void OnDropped(PropStateData stateData)
        {
            base.OnDropped(stateData);

            if (rightHandPaperRenderer) rightHandPaperRenderer.enabled = true;
            if (leftHandPaperRenderer) leftHandPaperRenderer.enabled = false;
        }


        protected override void OnPropStateChanged(PropStateData oldState, PropStateData newState)
        {
            base.OnPropStateChanged(oldState, newState);

            // Close task list if no longer being held
            if (oldState.state == PropState.BeingHeld && oldState.Interactor != null)
            {
                // Hides the list on the previous hand first. On a hand swap from right to left,
                // the right view is hidden before the left one is shown with the current open
                // state.
                if (_taskVisualizer != null) _taskVisualizer.Show(false, oldState.isRightHand);
            }

            if (newState.state == PropState.BeingHeld && newState.Interactor != null)
            {
                if (_taskVisualizer != null)
                    _taskVisualizer.Show(isTaskListOpen, newState.isRightHand);
            }
            else
            {
                // When the prop is not held, the server resets the flag. The hook then hides the
                // list on clients, and the next pickup starts closed.
                if (isServer && isTaskListOpen) SetTaskListOpen(false);
            }
        }

        [Server]
        protected override void OnPropUsed(bool useInput)
        {
            // Only presses count and releases are ignored, so each press toggles: closed to open,
            // then open to closed.
            if (!useInput) return;

            SetTaskListOpen(!isTaskListOpen);
        }

        [Server]
        private void SetTaskListOpen(bool open)
        {
            NetworkisTaskListOpen = open;
        }

        private void OnTaskListOpenChanged(bool oldState, bool newState)
        {
            // The hand comes from currentState rather than the hook's values, because the hook
            // only carries the open flag.
            if (_taskVisualizer != null) _taskVisualizer.Show(newState, currentState.isRightHand);
        }
    }
}
