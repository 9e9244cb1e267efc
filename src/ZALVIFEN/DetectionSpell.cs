/*
 * Briefly reveals the locations of every ParagraphVoicePuzzle to all clients. On activation the
 * server collects the puzzles' positions and broadcasts them. Each client then spawns its own
 * non-networked indicator objects at those positions. A coroutine removes the indicators after
 * indicatorDuration seconds, and StopSpell or destruction removes them early.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class DetectionSpell : Spell
    {
        [Header("Detection Settings")]
        [SerializeField]
        private GameObject indicatorPrefab;

        [SerializeField]
        private float indicatorDuration = 5f;

        /// <summary>
        /// Local-only instances on each client, never spawned over the network. Cleared before
        /// every new batch and when the timer ends.
        /// </summary>
        private List<GameObject> spawnedIndicators = new List<GameObject>();
        private Coroutine despawnCoroutine;

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            ServerActivateDetection();
        }

        [Server]
        private void ServerActivateDetection()
        {
            ParagraphVoicePuzzle[] voicePuzzles =
                Object.FindObjectsByType<ParagraphVoicePuzzle>(FindObjectsSortMode.None);

            List<Vector3> positions = new List<Vector3>();
            foreach (var vp in voicePuzzles)
            {
                positions.Add(vp.transform.position);
            }

            if (positions.Count > 0)
            {
                // The RPC is sent only when at least one puzzle exists. In that case previous
                // indicators stay until their own timer runs out.
                AfterServerUpdate(() => RpcSpawnIndicators(positions.ToArray()));
            }
        }

        [ClientRpc]
        private void RpcSpawnIndicators(Vector3[] positions)
        {
            // A new detection replaces any indicators still shown from an earlier cast rather than
            // adding to them.
            ClearLocalIndicators();

            if (indicatorPrefab == null)
                return;

            foreach (var position in positions)
            {
                GameObject indicator = Instantiate(
                    indicatorPrefab,
                    position,
                    Quaternion.identity
                );
                spawnedIndicators.Add(indicator);
            }

            if (spawnedIndicators.Count > 0)
            {
                // Restarting the timer gives the new batch the full duration, and the old
                // coroutine cannot clear it early.
                if (despawnCoroutine != null)
                    StopCoroutine(despawnCoroutine);

                despawnCoroutine = StartCoroutine(
                    DespawnLocalIndicatorsAfterDelay(indicatorDuration)
                );
            }
        }

        private IEnumerator DespawnLocalIndicatorsAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            ClearLocalIndicators();
            despawnCoroutine = null;
        }

        private void ClearLocalIndicators()
        {
            foreach (var indicator in spawnedIndicators)
            {
                if (indicator != null)
                {
                    Destroy(indicator);
                }
            }

            spawnedIndicators.Clear();
        }

        /// <summary>
        /// Stops the timer first so it cannot run later against a cleared list, then removes the
        /// indicators immediately.
        /// </summary>
        public override void StopSpell()
        {
            base.StopSpell();

            if (despawnCoroutine != null)
            {
                StopCoroutine(despawnCoroutine);
                despawnCoroutine = null;
            }

            ClearLocalIndicators();
        }

        /// <summary>
        /// Indicators are separate scene objects, so they must be destroyed here or they would
        /// outlive this component.
        /// </summary>
        private void OnDestroy()
        {
            if (despawnCoroutine != null)
            {
                StopCoroutine(despawnCoroutine);
                despawnCoroutine = null;
            }

            ClearLocalIndicators();
        }
    }
}
