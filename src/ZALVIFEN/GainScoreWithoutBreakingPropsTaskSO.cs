/*
 * Tracks one pass/fail goal: the round score must reach targetScore while no prop has been
 * destroyed during play. A single set of delegates lives on this asset and is tied to the runtime
 * task passed to SubscribeToProgressEvents. Subscribing again first drops the earlier set, and
 * unsubscribing acts only for that same task. A prop-destroyed event sets a flag that blocks the
 * score check until the round finishes or the task is subscribed again.
 */
using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    [CreateAssetMenu(
        fileName = "NewGainScoreWithoutBreakingPropsTask",
        menuName = "ZALVIFEN/Tasks/Gain Score Without Breaking Props Task"
    )]
    public class GainScoreWithoutBreakingPropsTaskSO : GameplayTaskSO
    {
        [Header("Configuration")]
        [Tooltip("Round score must reach this value without breaking any prop.")]
        [SerializeField]
        private int targetScore = 500;

        // Per-round state
        private bool _hasBrokenAnything;

        // Captured delegates and the task instance they were made for — stored so we can unsubscribe them.
        // This handles the "previous round's task is still active when next round's subscribes" case.
        private GameplayTask _subscribedTask;
        private Action _onScoreModified;
        private Action<NetworkPhysicsPropDestroy, Mirror.NetworkIdentity> _onPropDestroyed;
        private Action _onRoundFinished;

        public override bool CanBeCreated()
        {
            return true;
        }

        protected override int CalculateTargetProgress()
        {
            // Completion is binary: one AdvanceProgress call made while the score condition holds
            // finishes the task.
            return 1;
        }

        public override string GetLocalisedTaskName(Translator translator)
        {
            // The translated name is treated as a format template, and targetScore is passed as
            // its {0} argument.
            return Utility.TryFormat(translator.Translate(nameLocalisationKey), targetScore);
        }

        public override void SubscribeToProgressEvents(GameplayTask runtimeTask)
        {
            // Detaches the delegates held for the earlier task before these fields are
            // overwritten; without this they would stay attached to the static events.
            UnsubscribeFromProgressEvents(_subscribedTask);
            _subscribedTask = runtimeTask;
            _hasBrokenAnything = false;

            _onScoreModified = () =>
            {
                if (!GameManager.Instance.RoundPlaying)
                    return;

                if (_hasBrokenAnything)
                    return;

                // Example with targetScore 500: a change to 520 with no prop broken advances
                // progress to 1 and completes the task. If a prop broke earlier, reaching 520 does
                // nothing until the flag is cleared.
                if (GameManager.Instance.RoundScore < targetScore)
                    return;

                if (runtimeTask != null && !runtimeTask.isCompleted)
                    runtimeTask.AdvanceProgress(1);
            };

            _onPropDestroyed = (_, _) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                    return;

                if (_hasBrokenAnything)
                    return;

                _hasBrokenAnything = true;
            };

            _onRoundFinished = () => { _hasBrokenAnything = false; };

            GameManager.OnRoundScoreModified += _onScoreModified;
            NetworkPhysicsPropDestroy.OnPropDestroyed += _onPropDestroyed;
            GameManager.OnRoundFinishedAction += _onRoundFinished;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // Calls for any task other than the one last subscribed are ignored, so a stale task
            // cannot detach the current task's delegates. The fields are nulled after removal, so
            // a repeated call does nothing.
            if (runtimeTask != _subscribedTask)
                return;

            if (_onScoreModified != null)
            {
                GameManager.OnRoundScoreModified -= _onScoreModified;
                _onScoreModified = null;
            }

            if (_onPropDestroyed != null)
            {
                NetworkPhysicsPropDestroy.OnPropDestroyed -= _onPropDestroyed;
                _onPropDestroyed = null;
            }

            if (_onRoundFinished != null)
            {
                GameManager.OnRoundFinishedAction -= _onRoundFinished;
                _onRoundFinished = null;
            }
        }
    }
}
