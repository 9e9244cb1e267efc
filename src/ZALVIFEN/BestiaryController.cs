/*
 * Keeps a single bestiary book per scene and, on the server, records which page ids are unlocked
 * and stores them in the save data. A new unlock is ignored if already present; otherwise it is
 * added and the whole list is written as comma-joined ids. Restoring reads that text back, merges
 * it with the pages already held, and keeps only valid ids in ascending order. Both saving and
 * restoring need a SaveManager service and a key built from the object's network asset id, and do
 * nothing without either.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class BestiaryController : BookController
    {
        /// <summary>
        /// Joined with the string form of the network asset id, so each prefab gets its own save
        /// entry.
        /// </summary>
        private const string SAVE_KEY_GRIMOIRE_PREFIX = "GAME.GRIMOIRE.";

        public static BestiaryController Instance { get; private set; }

        /// <summary>
        /// The first instance becomes the singleton and initializes. Any later one destroys its
        /// whole GameObject, so only one controller remains.
        /// </summary>
        protected override void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                Initialize();
                return;
            }

            Destroy(gameObject);
        }

        protected override void CheckForPageUnlock()
        {
            int pageId = CheckForNewMonsterEncounter();

            CmdSetPage(pageId);
        }

        private int CheckForNewMonsterEncounter()
        {
            if (Pawn.LocalInstance == null)
            {
                return 0;
            }

            _currentIdentity.GetComponent<Pawn>();

            return 0;
        }

        [Server]
        public void ServerOnPageUnlocked(BookPageRuntime page)
        {
            // Without an active server this logs a warning and returns, leaving the list
            // unchanged.
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void ZALVIFEN.BestiaryController::ServerOnPageUnlocked(ZALVIFEN.BookPageRuntime)' called when server was not active"
                );
                return;
            }

            // Repeated unlocks return here, so the save is not rewritten.
            if (UnlockedPages.Contains(page.Id))
            {
                return;
            }

            UnlockedPages.Add(page.Id);
            // Every new unlock rewrites the full list, not just the added id.
            PersistUnlockedPages();
        }

        [Server]
        private void PersistUnlockedPages()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void ZALVIFEN.BestiaryController::PersistUnlockedPages()' called when server was not active"
                );
                return;
            }

            if (!Service.Get<SaveManager>(out SaveManager saveManager))
            {
                return;
            }

            string saveKey = GetInstanceSaveKey();
            if (string.IsNullOrEmpty(saveKey))
            {
                return;
            }

            // An empty list is saved as an empty string, which restoring treats as nothing to
            // load.
            if (UnlockedPages == null || UnlockedPages.Count == 0)
            {
                saveManager.SetString(saveKey, string.Empty);
                return;
            }

            // For example, pages 0, 3 and 7 are stored as "0,3,7".
            string serialized = string.Join(",", UnlockedPages);
            saveManager.SetString(saveKey, serialized);
        }

        [Server]
        private void TryRestoreUnlockedPages()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void ZALVIFEN.BestiaryController::TryRestoreUnlockedPages()' called when server was not active"
                );
                return;
            }

            if (!Service.Get<SaveManager>(out SaveManager saveManager))
            {
                return;
            }

            string saveKey = GetInstanceSaveKey();
            if (string.IsNullOrEmpty(saveKey))
            {
                return;
            }

            if (!saveManager.TryGetString(saveKey, out string payload) || string.IsNullOrEmpty(payload))
            {
                return;
            }

            // RemoveEmptyEntries drops blanks from text such as "1,,2". Entries that are not
            // integers are skipped by TryParse below.
            string[] entries = payload.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (entries.Length == 0)
            {
                return;
            }

            // Seeding the set with the current pages merges saved ids with them and removes
            // duplicates.
            HashSet<int> unlockedSet = new HashSet<int>(UnlockedPages);
            foreach (string entry in entries)
            {
                if (int.TryParse(entry, out int pageId))
                {
                    unlockedSet.Add(pageId);
                }
            }

            UnlockedPages.Clear();
            // Ids come out ascending, and any outside 0 to _allPages.Count - 1 are dropped. For
            // example, with 5 pages, "4,9,2,2" restores as 2, 4.
            foreach (int pageId in unlockedSet.OrderBy(i => i))
            {
                if (pageId < 0 || pageId >= _allPages.Count)
                {
                    continue;
                }

                UnlockedPages.Add(pageId);
            }
        }

        /// <summary>
        /// Returns null when there is no NetworkIdentity or the asset id is 0. Callers then skip
        /// saving or restoring.
        /// </summary>
        private string GetInstanceSaveKey()
        {
            if (!this.TryGetComponent(out NetworkIdentity identity))
            {
                return null;
            }

            uint assetId = identity.assetId;
            if (assetId == 0)
            {
                return null;
            }

            string assetKey = PropPersistence.AssetIdToString(assetId);
            return SAVE_KEY_GRIMOIRE_PREFIX + assetKey;
        }
    }
}
