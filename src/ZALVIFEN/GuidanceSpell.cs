/*
 * Draws a temporary line on clients along a path from the caster to a room named "ExtractionRoom"
 * when the spell activates. PerformGuidance asks the DungeonGameplay singleton for the path and,
 * if one is found, hands the points to the RpcShowGuidanceLine ClientRpc. Each instance then draws
 * the points with its LineRenderer and starts a coroutine that hides the line after lineDuration
 * seconds. That coroutine's handle is the state shared by showing, clearing, stopping and
 * destruction, so each of them cancels a pending timer first.
 */
using System.Collections;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    [RequireComponent(typeof(LineRenderer))]
    public class GuidanceSpell : Spell
    {
        [Header("Guidance Settings")]
        [SerializeField] private float lineDuration = 10f;

        [SerializeField] private LineRenderer lineRenderer;

        /// <summary>
        /// Holds the pending hide timer, or null when none runs, so a new show or a clear can
        /// cancel the old timer before acting.
        /// </summary>
        private Coroutine clearLineCoroutine;


        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            PerformGuidance(NetworkcasterIdentity);
        }

        protected override void Awake()
        {
            base.Awake();
            // The line starts hidden until an RPC supplies a path.
            lineRenderer.enabled = false;
        }

        private void PerformGuidance(NetworkIdentity netId)
        {
            if (DungeonGameplay.Instance == null)
            {
                Debug.LogWarning("[GuidanceSpell.PerformGuidance] DungeonGameplay instance not found.", this);
                return;
            }

            // Create room guidance data for pathfinding
            DungeonGameplay.RoomGuidance[] roomGuidances = new DungeonGameplay.RoomGuidance[]
            {
                new DungeonGameplay.RoomGuidance(
                    "ExtractionRoom",
                    roomData => true
                )
            };

            // Get the path
            if (DungeonGameplay.Instance.TryGetGuidancePath(netId.transform, roomGuidances, out Vector3[] path, 1.5f))
            {
                Debug.Log($"[GuidanceSpell] Found path to extraction room");
                // The points and duration travel as RPC arguments, so clients draw the path
                // computed here and do no search of their own.
                AfterServerUpdate(() => RpcShowGuidanceLine(path, lineDuration));
                return;
            }

            // No path found at all
            Debug.LogWarning("[GuidanceSpell] Failed to get any guidance path - no puzzles or extraction available");
        }

        [ClientRpc]
        private void RpcShowGuidanceLine(Vector3[] points, float duration)
        {
            if (lineRenderer == null)
            {
                return;
            }

            // Without this, an earlier cast's timer could hide this new line before its own
            // duration is up.
            if (clearLineCoroutine != null)
            {
                StopCoroutine(clearLineCoroutine);
            }

            // A line needs at least two points, so with zero or one the renderer is emptied and
            // hidden, and no timer starts.
            if (points == null || points.Length < 2)
            {
                lineRenderer.positionCount = 0;
                lineRenderer.enabled = false;
                return;
            }

            lineRenderer.positionCount = points.Length;
            lineRenderer.SetPositions(points);
            lineRenderer.enabled = true;

            // With the default duration of 10, the line hides ten seconds after this call, unless
            // a clear or StopSpell comes first.
            clearLineCoroutine = StartCoroutine(ClearLineAfterDelay(duration));
        }

        private IEnumerator ClearLineAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            if (lineRenderer != null)
            {
                lineRenderer.enabled = false;
                lineRenderer.positionCount = 0;
            }
            clearLineCoroutine = null;
        }


        [ClientRpc]
        private void RpcClearGuidanceLine()
        {
            if (clearLineCoroutine != null)
            {
                StopCoroutine(clearLineCoroutine);
                clearLineCoroutine = null;
            }

            if (lineRenderer != null)
            {
                lineRenderer.enabled = false;
                lineRenderer.positionCount = 0;
            }
        }

        public override void StopSpell()
        {
            base.StopSpell();
            // Only the server sends the ClientRpc, while the local cleanup below runs on whichever
            // instance calls StopSpell.
            if (isServer)
            {
                RpcClearGuidanceLine();
            }

            if (clearLineCoroutine != null)
            {
                StopCoroutine(clearLineCoroutine);
                clearLineCoroutine = null;
            }

            if (lineRenderer != null)
            {
                lineRenderer.enabled = false;
                lineRenderer.positionCount = 0;
            }
        }

        private void OnDestroy()
        {
            if (clearLineCoroutine != null)
            {
                StopCoroutine(clearLineCoroutine);
                clearLineCoroutine = null;
            }
        }
    }
}
