/*
 * Builds the shopkeeper's three states, Idle, React and Selling, and registers them on the given
 * machine. Each state gets components whose callbacks enqueue the next transition: Idle moves to
 * Selling through a target-distance trigger, Selling goes back to Idle when the target is lost,
 * and React goes back to Idle through a wait component. React also calls the machine's client RPCs
 * on entry and exit. Settings nests the per-state settings so they can be serialized on the
 * machine.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Animations;
using FMODUnity;
using ZALVIFEN.Npc;

namespace ZALVIFEN.Npc.Shopkeeper
{
    public static class Idle {
        /// <summary>
        /// Called from ShopkeeperStateMachine.OnInitializeCustomStates with that machine's
        /// serialized Idle.Settings.
        /// </summary>
        public static void Build(ShopkeeperStateMachine sm, Settings settings)
        {
            // The distance trigger gets the NPC's targeting and the selling distance settings, and
            // its callback enqueues a transition to SellingState.
            sm.RegisterState(new IdleState(sm)
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(
                    sm._npcBehaviour.targeting,
                    settings._idleSettings.sellingDistanceSettings,
                    sm.EnqueueTransition<SellingState>)
                )
            );

            // The wait component gets crouchDuration and a callback that enqueues IdleState, so
            // React returns to Idle on its own; the animation component uses the react animation
            // settings.
            sm.RegisterState(new ReactState(sm)
                .AddComponent(new StateWaitComponent(settings._reactSettings.crouchDuration, sm.EnqueueTransition<IdleState>))
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings._reactSettings.animationSettings))
            );

            // The lost-target component shares the same targeting, so a Selling shopkeeper falls
            // back to Idle when its target is lost.
            sm.RegisterState(new SellingState(sm)
                .AddComponent(new StateNpcOnTargetLostComponent(
                    sm._npcBehaviour.targeting, 
                    sm.EnqueueTransition<IdleState>)
                )
            );
        }

        [Serializable]
        public class Settings {
            [BoxArea][Space(5)]
            public IdleState.Settings _idleSettings;
            [BoxArea][Space(5)]
            public ReactState.Settings _reactSettings;
            [BoxArea][Space(5)]
            public SellingState.Settings _sellingSettings;
        }

        #region States
        public class IdleState: NpcState
        {
            private ShopkeeperStateMachine _sm;
            public IdleState(ShopkeeperStateMachine sm) {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
            }

            [Serializable]
            public class Settings {
                public StateNpcAnimationRpcComponent.Settings animationSettings;
                public StateNpcOnTargetDistTriggerComponent.Settings sellingDistanceSettings;
            }
        }

        public class ReactState: NpcState
        {
            private ShopkeeperStateMachine _sm;
            public ReactState(ShopkeeperStateMachine sm) {
                _sm = sm;
            }

            /// <summary>
            /// RpcReactStart resets the exit trigger on clients, so a trigger left set by an
            /// earlier React is cleared before this one plays.
            /// </summary>
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                _sm.RpcReactStart();
            }

            /// <summary>
            /// RpcReactEnd sets the exit trigger and plays the end sound on clients, which is the
            /// counterpart of the reset done on entry.
            /// </summary>
            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);
                _sm.RpcReactEnd();
            }

            [Serializable]
            public class Settings {
                public StateNpcAnimationRpcComponent.Settings animationSettings;
                public EventReference sfxEvent;
                /// <summary>
                /// Duration handed to the wait component before React enqueues IdleState; defaults
                /// to 2.
                /// </summary>
                public float crouchDuration = 2;
                /// <summary>
                /// Animator trigger name that RpcReactStart resets and RpcReactEnd sets.
                /// </summary>
                public string exitAnimationTrigger;
                public EventReference endSfxEvent;
            }
        }

        public class SellingState: NpcState
        {
            private ShopkeeperStateMachine _sm;
            public SellingState(ShopkeeperStateMachine sm) {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
            }

            [Serializable]
            public class Settings {
                public StateNpcAnimationRpcComponent.Settings animationSettings;
            }
        }
        #endregion
    }
}
