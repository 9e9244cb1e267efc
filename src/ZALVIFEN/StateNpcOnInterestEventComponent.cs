/*
 * Watches for interest events on the NPC and fires the transition when one passes the filters.
 * Events with a radius below MinEventRadius are ignored. An optional required type makes every
 * other event type wait. Before transitioning, it points the NPC at the event: usually it sets
 * CurrentTargetPosition to the event's position, but for a vandalized event with a known owner it
 * targets the owner's pawn instead.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    public class StateNpcOnInterestEventComponent : StateComponentBase
    {
        protected NpcBehaviour _npcBehaviour;
        protected Action _transitionAction;
        protected bool _requireType;
        protected InterestEventType _requiredType;

        /// <summary>
        /// Example: an event with radius 0.2 is skipped, while one with radius 0.3 passes.
        /// </summary>
        const float MinEventRadius = 0.3f;

        public StateNpcOnInterestEventComponent(NpcBehaviour npcBehaviour, Action transitionAction = null)
        {
            _npcBehaviour = npcBehaviour;
            _transitionAction = transitionAction;
        }

        /// <summary>
        /// Constructor for transitioning only when the event is of a specific type.
        /// </summary>
        public StateNpcOnInterestEventComponent(NpcBehaviour npcBehaviour, InterestEventType requiredType, Action transitionAction = null) : this(npcBehaviour, transitionAction)
        {
            _requireType = true;
            _requiredType = requiredType;
        }

        public override void OnEnterState(IState state)
        {
            base.OnEnterState(state);
        }

        public override void FixedUpdateComponent()
        {
            // wait for interest event to be received
            if (!_npcBehaviour.InterestEventTrigger)
                return;

            // ignore if event radius is too small
            if (_npcBehaviour.LatestInterestEvent.Radius < MinEventRadius)
                return;

            if (_requireType)
            {
                // The Activated branch and the generic branch further down do the same work. Only
                // the Vandalized type gets special handling.
                if (_requiredType == InterestEventType.Activated && _npcBehaviour.LatestInterestEvent.EventType == InterestEventType.Activated)
                {
                    _npcBehaviour.CurrentTargetPosition = _npcBehaviour.LatestInterestEvent.transform.position;
                    _transitionAction?.Invoke();
                }
                else if (_requiredType == InterestEventType.Vandalized && _npcBehaviour.LatestInterestEvent.EventType == InterestEventType.Vandalized)
                {
                    // An OwnerNetId of 0 counts as no owner. Otherwise it is cast to int and
                    // looked up in playersByPlayerId.
                    uint ownerId = _npcBehaviour.LatestInterestEvent.OwnerNetId;
                    if (ownerId != 0 && GameManager.Instance.playersByPlayerId.TryGetValue((int)ownerId, out var ownerPawn) && ownerPawn != null)
                    {
                        _npcBehaviour.targeting.SetTarget(ownerPawn.transform);
                    }
                    else
                    {
                        _npcBehaviour.CurrentTargetPosition = _npcBehaviour.LatestInterestEvent.transform.position;
                    }

                    _transitionAction?.Invoke();
                }
                else if (_requiredType == _npcBehaviour.LatestInterestEvent.EventType)
                {
                    // Reached for any required type other than Activated and Vandalized when the
                    // event matches it.
                    _npcBehaviour.CurrentTargetPosition = _npcBehaviour.LatestInterestEvent.transform.position;
                    _transitionAction?.Invoke();
                }
                // else: ignore, continue waiting for the right event type
            }
            else
            {
                // no type required: just set target and transition
                _npcBehaviour.CurrentTargetPosition = _npcBehaviour.LatestInterestEvent.transform.position;
                _transitionAction?.Invoke();
            }
        }

        public override void OnExitState(IState state)
        {
            base.OnExitState(state);
        }
    }
}
