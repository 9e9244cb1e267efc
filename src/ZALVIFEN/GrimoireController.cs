/*
 * Keeps a single grimoire instance and opens the page matching the wand held by the current user,
 * unlocking that page over the network if needed. Page unlocks that reach the server are recorded
 * once in UnlockedPages. They are saved as a comma-separated list of ids under a key built from
 * the object's asset id. Restoring merges the saved list into the current set, drops ids outside
 * the page range and stores the rest in ascending order. Persistence is skipped whenever no save
 * manager or no usable key is available.
 */
using ZALVIFEN;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using RootMotion.Dynamics;
using UnityEngine;
using FMODUnity;
using System.Collections;

namespace ZALVIFEN
{
    public class GrimoireController : BookController
    {
        const string SAVE_KEY_GRIMOIRE_PREFIX = "GAME.GRIMOIRE.";

        public static GrimoireController Instance { get; private set; }

        /// <summary>
        /// Later copies destroy their whole GameObject, so only the first grimoire runs Initialize.
        /// </summary>
        protected override void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                Initialize();
            }
            else
            {
                Destroy(gameObject);
            }
        }

        protected override void CheckForPageUnlock()
        {
            int pageIndex = CheckForWandPage();
            CmdSetPage(pageIndex);
        }

        int CheckForWandPage()
        {
            // Page 0 is the default when there is no local pawn or no one using the book.
            if (Pawn.LocalInstance == null || _currentIdentity == null)
                return 0;

            Pawn instance = _currentIdentity.GetComponent<Pawn>();
            NetworkPuppetWandProp newHolding = null;
            BookPageRuntime newPage = null;

            // Get what wand is the instance holding and if it have a spell
            if (instance.PropInteractions.NetworkCurrentRightHandNetworkProp != null)
            {
                NetworkPuppetWandProp wandProp = instance.PropInteractions.NetworkCurrentRightHandNetworkProp.GetComponent<NetworkPuppetWandProp>();
                if (wandProp != null && wandProp.Spell != null) newHolding = wandProp;
            }

            if (newHolding == null && instance.PropInteractions.NetworkCurrentLeftHandNetworkProp != null)
            {
                NetworkPuppetWandProp wandProp = instance.PropInteractions.NetworkCurrentLeftHandNetworkProp.GetComponent<NetworkPuppetWandProp>();
                if (wandProp != null && wandProp.Spell != null) newHolding = wandProp;
            }

            // The held wand is a spawned instance, so its asset id is resolved to the registered
            // prefab, which is what pages reference as AssociatedWand.
            if (newHolding != null && GameManager.Instance.TryGetNetworkPrefabFromAssetId(newHolding.NetworkIdentity.assetId, out NetworkIdentity identity))
            {
                // There is no break, so if several pages reference the same wand prefab, the last
                // one in _allPages wins.
                foreach (BookPageRuntime page in _allPages)
                {
                    if (page.PageData.AssociatedWand == null) continue;
                    if (page.PageData.AssociatedWand.gameObject != identity.gameObject) continue;
                    {
                        newPage = page;
                    }
                }
            }

            // Locked pages are unlocked through a command before their id is returned, so the page
            // can be shown.
            if (newPage != null && newPage.Locked)
                CmdUnlockPage(newPage.Id);

            if (newPage == null)
                return 0;

            return newPage.Id;
        }

        [Server]
        public void ServerOnPageUnlocked(BookPageRuntime page)
        {
            // Duplicates are ignored, so the save is only rewritten on a real change.
            if (UnlockedPages.Contains(page.Id))
                return;

            UnlockedPages.Add(page.Id);
            PersistUnlockedPages();
        }

        [Server]
        void PersistUnlockedPages()
        {
            if (!Service.Get(out SaveManager saveManager)) return;

            string key = GetInstanceSaveKey();
            if (string.IsNullOrEmpty(key)) return;

            // An empty set is written as an empty string, so an earlier save is overwritten rather
            // than kept.
            if (UnlockedPages == null || UnlockedPages.Count == 0)
            {
                saveManager.SetString(key, string.Empty);
                return;
            }

            // For example, pages {2, 5} are stored as "2,5".
            IEnumerable<string> ids = UnlockedPages.Select(i => i.ToString());
            string data = string.Join(",", ids);
            saveManager.SetString(key, data);
        }

        [Server]
        void TryRestoreUnlockedPages()
        {
            if (!Service.Get(out SaveManager saveManager)) return;

            string key = GetInstanceSaveKey();
            if (string.IsNullOrEmpty(key)) return;

            if (!saveManager.TryGetString(key, out string stored) || string.IsNullOrEmpty(stored))
                return;

            string[] parts = stored.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;

            // Starts from the pages already unlocked, so a restore only adds ids and never drops
            // current ones.
            HashSet<int> parsed = new HashSet<int>(UnlockedPages);
            foreach (string p in parts)
            {
                // Unparsable entries are skipped; "5,x,2,5" yields {2, 5}.
                if (int.TryParse(p, out int id))
                    parsed.Add(id);
            }

            UnlockedPages.Clear();
            foreach (int id in parsed.OrderBy(i => i))
            {
                // Ids outside 0 to _allPages.Count - 1 are discarded, such as 7 when only five
                // pages exist.
                if (id >= 0 && id < _allPages.Count)
                    UnlockedPages.Add(id);
            }
        }

        private string GetInstanceSaveKey()
        {
            if (!TryGetComponent(out NetworkIdentity networkIdentity)) return null;
            uint id = networkIdentity.assetId;
            // An asset id of 0 gives no key, which makes both persist and restore return early.
            if (id == 0) return null;
            string idString = PropPersistence.AssetIdToString(id);
            return SAVE_KEY_GRIMOIRE_PREFIX + idString;
        }
    }
}
