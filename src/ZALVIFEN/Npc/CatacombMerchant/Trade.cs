/*
 * Builds the catacomb merchant's trade sequence: it picks up the offered item, evaluates it, and
 * then accepts, rejects or fails, with each branch ending in Idle.DisappearState. Accept goes
 * through a drop state that hands out the result before disappearing. The states keep their own
 * timers, and each move happens through callbacks passed to the constructors or through
 * StateWaitComponents attached in Build. CurrentItem on the state machine is the shared state:
 * PickUpState checks it on every tick, and TradeRejectState releases and clears it.
 */
using System;
using FMODUnity;
using Utilities;

namespace ZALVIFEN.Npc.CatacombMerchant {
    public static class Trade {
        [System.Serializable]
        public class Settings {
            /// <summary>
            /// Inspector-facing tuning for each trade state, read only by Build and the state
            /// constructors.
            /// </summary>
            [UnityEngine.Space(5f)] [Utilities.Style.BoxArea] public PickUpState.Settings _pickUpSettings;
            [UnityEngine.Space(5f)] [Utilities.Style.BoxArea] public EvaluateTradeState.Settings _evaluateTradeSettings;
            [UnityEngine.Space(5f)] [Utilities.Style.BoxArea] public TradeAcceptState.Settings _tradeAcceptSettings;
            [UnityEngine.Space(5f)] [Utilities.Style.BoxArea] public TradeDropItemState.Settings _tradeDropItemSettings;
            [UnityEngine.Space(5f)] [Utilities.Style.BoxArea] public TradeRejectState.Settings _tradeRejectSettings;
            [UnityEngine.Space(5f)] [Utilities.Style.BoxArea] public TradeFailState.Settings _tradeFailSettings;
        }

        /// <summary>
        /// Reaches for the item, grabs it after pickUpReachDuration, and fails the trade if the
        /// item disappears or becomes invalid; the StateWaitComponent from Build moves on to
        /// evaluation after pickUpSequenceDuration.
        /// </summary>
        public class PickUpState : NpcState {
            [System.Serializable]
            public class Settings {
                public StateNpcAnimationRpcComponent.Settings animationSettings;

                // pickUpReachDuration < pickUpSequenceDuration
                public float pickUpReachDuration = 1f;
                public float pickUpSequenceDuration = 2f;
                public EventReference sfxEvent;

                /// <summary>
                /// Keeps the reach at least 0.1 s shorter than the sequence, so the grab happens
                /// before the state ends; with a sequence of 2, a reach of 2 is cut to 1.9.
                /// </summary>
                public void OnValidate() {
                    if (pickUpReachDuration > pickUpSequenceDuration - 0.1f) {
                        pickUpReachDuration = pickUpSequenceDuration - 0.1f;
                    }
                }
            }

            private CatacombMerchantStateMachine _sm;
            private Settings _settings;
            private Action _tradeFailTransition;
            private float _timer;

            public PickUpState(CatacombMerchantStateMachine sm, Settings settings,
                Action tradeFailTransition) {
                _sm = sm;
                _settings = settings;
                _tradeFailTransition = tradeFailTransition;
            }

            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                _timer = 0f;
            }

            public override void FixedUpdateState() {
                base.FixedUpdateState();

                // These checks run on every tick, even after the grab, so an item removed in the
                // middle of the sequence still fails the trade.
                if (_sm.CurrentItem == null) {
                    _tradeFailTransition();
                    return;
                }

                if (!_sm.IsItemValidForTrade(_sm.CurrentItem)) {
                    _tradeFailTransition();
                    return;
                }

                // Once the timer reaches the threshold it stops advancing, so StartGrabItem is
                // called only once per entry; with a reach of 1 and steps of 0.02, that happens on
                // the 50th step.
                if (_timer < _settings.pickUpReachDuration) {
                    _timer += UnityEngine.Time.fixedDeltaTime;
                    if (_timer >= _settings.pickUpReachDuration) {
                        _sm.StartGrabItem(_sm.CurrentItem);
                    }
                }
            }
        }

        /// <summary>
        /// Waits a random time, then asks the state machine to judge the trade and takes the accept
        /// or reject callback.
        /// </summary>
        public class EvaluateTradeState : NpcState {
            [System.Serializable]
            public class Settings {
                public RangeFloat evaluateTradeRange;
                public EventReference sfxEvent;
            }

            private CatacombMerchantStateMachine _sm;
            private Settings _settings;
            private Action _tradeAcceptTransition;
            private Action _tradeRejectTransition;
            private float _duration;
            private float _timer;

            public EvaluateTradeState(CatacombMerchantStateMachine sm, Settings settings, Action tradeAcceptTransition,
                Action tradeRejectTransition) {
                _sm = sm;
                _settings = settings;
                _tradeAcceptTransition = tradeAcceptTransition;
                _tradeRejectTransition = tradeRejectTransition;
            }

            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                // Drawn again on every entry, so each evaluation can take a different time within
                // the range.
                _duration = UnityEngine.Random.Range(_settings.evaluateTradeRange.min,
                    _settings.evaluateTradeRange.max);
                _timer = 0f;
            }

            public override void FixedUpdateState() {
                base.FixedUpdateState();
                _timer += UnityEngine.Time.fixedDeltaTime;
                // EvaluateTrade is consulted only once the wait has passed, and its result alone
                // picks the branch.
                if (_timer >= _duration) {
                    if (_sm.EvaluateTrade()) {
                        _tradeAcceptTransition();
                    }
                    else {
                        _tradeRejectTransition();
                    }
                }
            }
        }

        /// <summary>
        /// Lasts a fixed duration, then moves to dropping the result; OnTradeComplete runs on exit
        /// whatever state comes next.
        /// </summary>
        public class TradeAcceptState : NpcState {
            [System.Serializable]
            public class Settings {
                public float duration;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
                public EventReference sfxEvent;
            }

            private CatacombMerchantStateMachine _sm;

            public TradeAcceptState(CatacombMerchantStateMachine sm) {
                _sm = sm;
            }

            public override void ExitState(IState fromState) {
                base.ExitState(fromState);
                _sm.OnTradeComplete();
            }
        }

        /// <summary>
        /// Drops the trade result part way through the state and still drops it on exit if the
        /// state ends first.
        /// </summary>
        public class TradeDropItemState : NpcState {
            [System.Serializable]
            public class Settings {
                public float duration;
                public float tradeItemDropDuration;
                public EventReference sfxEvent;
            }

            private CatacombMerchantStateMachine _sm;
            private Settings _settings;
            private float _timer;
            private bool _dropped;

            public TradeDropItemState(CatacombMerchantStateMachine sm, Settings settings) {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                _timer = 0f;
                _dropped = false;
            }

            public override void FixedUpdateState() {
                base.FixedUpdateState();
                _timer += UnityEngine.Time.fixedDeltaTime;
                // The _dropped flag stops a second drop on later ticks.
                if (!_dropped && _timer >= _settings.tradeItemDropDuration) {
                    _dropped = true;
                    _sm.DropTradeResult();
                }
            }

            public override void ExitState(IState fromState) {
                base.ExitState(fromState);
                // Covers a duration shorter than tradeItemDropDuration, or an early exit, so the
                // result is dropped exactly once either way.
                if (!_dropped) {
                    _sm.DropTradeResult();
                }
            }
        }

        /// <summary>
        /// Reports the rejection on entry and, on exit, lets go of the grabbed item and clears
        /// CurrentItem so the next trade starts empty.
        /// </summary>
        public class TradeRejectState : NpcState {
            [System.Serializable]
            public class Settings {
                public float duration;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
            }

            private CatacombMerchantStateMachine _sm;

            public TradeRejectState(CatacombMerchantStateMachine sm) {
                _sm = sm;
            }

            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                _sm.OnTradeReject();
            }

            public override void ExitState(IState fromState) {
                base.ExitState(fromState);
                _sm.ReleaseGrabItem(_sm.CurrentItem);
                _sm.CurrentItem = null;
            }
        }

        /// <summary>
        /// Has no logic of its own; it only plays the fail animation for its duration before
        /// disappearing.
        /// </summary>
        public class TradeFailState : NpcState {
            [System.Serializable]
            public class Settings {
                public float duration;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
            }

            public TradeFailState() {
            }
        }

        /// <summary>
        /// Registers every trade state on sm; each accept, reject or fail path ends in
        /// Idle.DisappearState through a StateWaitComponent.
        /// </summary>
        public static void Build(CatacombMerchantStateMachine sm, Settings settings) {
            // The fail transition passed here is what PickUpState calls when the item is null or
            // invalid.
            sm.RegisterState(new PickUpState(sm, settings._pickUpSettings,
                sm.EnqueueTransition<TradeFailState>)
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._pickUpSettings.sfxEvent))
                .AddComponent(
                    new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings._pickUpSettings.animationSettings))
                .AddComponent(new StateWaitComponent(settings._pickUpSettings.pickUpSequenceDuration,
                    sm.EnqueueTransition<EvaluateTradeState>)));
            // Has no wait component; the state itself calls the accept or reject transition once
            // its random time is up.
            sm.RegisterState(new EvaluateTradeState(sm, settings._evaluateTradeSettings,
                    sm.EnqueueTransition<TradeAcceptState>, sm.EnqueueTransition<TradeRejectState>)
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._evaluateTradeSettings.sfxEvent)));
            sm.RegisterState(new TradeAcceptState(sm)
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._tradeAcceptSettings.sfxEvent))
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour,
                    settings._tradeAcceptSettings.animationSettings))
                .AddComponent(new StateWaitComponent(settings._tradeAcceptSettings.duration,
                    sm.EnqueueTransition<TradeDropItemState>)));
            sm.RegisterState(new TradeDropItemState(sm, settings._tradeDropItemSettings)
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._tradeDropItemSettings.sfxEvent))
                .AddComponent(new StateWaitComponent(settings._tradeDropItemSettings.duration,
                    sm.EnqueueTransition<Idle.DisappearState>)));
            sm.RegisterState(new TradeRejectState(sm)
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour,
                    settings._tradeRejectSettings.animationSettings))
                .AddComponent(new StateWaitComponent(settings._tradeRejectSettings.duration,
                    sm.EnqueueTransition<Idle.DisappearState>)));
            sm.RegisterState(new TradeFailState()
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour,
                    settings._tradeFailSettings.animationSettings))
                .AddComponent(new StateWaitComponent(settings._tradeFailSettings.duration,
                    sm.EnqueueTransition<Idle.DisappearState>)));
        }
    }
}
