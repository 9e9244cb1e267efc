/*
 * Keeps static bookkeeping so several drag zones can stack on one rigidbody. The first Add stores
 * the body's linear damping as its base. Every change recomputes the damping from that base.
 * Removing the last tracker restores the base and forgets the body.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    // A zone that slows the rigidbodies inside it. A tracked rigidbody's drag is its own drag
    // plus the DragModifier of every tracker that holds it; its own drag returns when the last lets go.
    public interface IRigidbodyDragTracker
    {
        public float DragModifier { get; }

        /// <summary>
        /// The base damping per body, taken at its first Add. If the body's own damping changes
        /// while it is tracked, Apply overwrites that change.
        /// </summary>
        private static readonly Dictionary<Rigidbody, float> _baseDrag = new Dictionary<Rigidbody, float>();
        private static readonly Dictionary<Rigidbody, List<IRigidbodyDragTracker>> _trackers = new Dictionary<Rigidbody, List<IRigidbodyDragTracker>>();

        public static void Add(IRigidbodyDragTracker tracker, Rigidbody rb)
        {
            if (tracker == null || rb == null)
            {
                return;
            }

            if (!_trackers.TryGetValue(rb, out List<IRigidbodyDragTracker> trackers))
            {
                trackers = new List<IRigidbodyDragTracker>();
                _trackers[rb] = trackers;
                _baseDrag[rb] = rb.linearDamping;
            }

            // Adding the same tracker twice does nothing more, so its modifier is counted once.
            if (!trackers.Contains(tracker))
            {
                trackers.Add(tracker);
            }

            Apply(rb, trackers);
        }

        public static void Remove(IRigidbodyDragTracker tracker, Rigidbody rb)
        {
            // ReferenceEquals lets a destroyed Unity body, which compares equal to null, still be
            // found and removed from both dictionaries.
            if (tracker == null || ReferenceEquals(rb, null) || !_trackers.TryGetValue(rb, out List<IRigidbodyDragTracker> trackers))
            {
                return;
            }

            trackers.Remove(tracker);
            if (trackers.Count == 0)
            {
                Release(rb);
            }
            else if (rb != null)
            {
                Apply(rb, trackers);
            }
        }

        public static void Clear(IRigidbodyDragTracker tracker)
        {
            if (tracker == null)
            {
                return;
            }

            // The keys are copied first because Remove can delete entries from _trackers while the
            // loop runs.
            List<Rigidbody> bodies = new List<Rigidbody>(_trackers.Keys);
            foreach (Rigidbody rb in bodies)
            {
                Remove(tracker, rb);
            }
        }

        private static void Apply(Rigidbody rb, List<IRigidbodyDragTracker> trackers)
        {
            float drag = _baseDrag[rb];
            foreach (IRigidbodyDragTracker tracker in trackers)
            {
                drag += tracker.DragModifier;
            }

            // Negative modifiers can lower the drag but not below zero. For example, base 1 with
            // modifiers -2 and 0.5 gives max(0, -0.5) = 0.
            rb.linearDamping = Mathf.Max(0f, drag);
        }

        private static void Release(Rigidbody rb)
        {
            if (rb != null)
            {
                rb.linearDamping = _baseDrag[rb];
            }

            _baseDrag.Remove(rb);
            _trackers.Remove(rb);
        }
    }
}
