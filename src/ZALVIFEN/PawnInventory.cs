/*
 * Keeps a server-owned three-slot prop inventory for a pawn, mirrored to clients by a Mirror
 * SyncList and a synced main-hand slot index. Cmd methods let the owning client ask the server to
 * move props between slots and the two hands held by PawnPropInteractions; the right-hand prop
 * counts as the main-hand slot's occupant. List and slot changes refresh the inventory UI on the
 * viewing client and, on the server, save the slots to SaveManager under a per-player key prefix.
 * Saved slots are respawned on server start, with _suppressPersist blocking saves during bulk
 * changes.
 */
using System;
using Mirror;

namespace ZALVIFEN
{
    public class PawnInventory : NetworkBehaviour
    {
        private Pawn pawn;
        private PawnPropInteractions propInteractions;

        /// <summary>
        /// Padded to MaxInventorySize entries on start, and empty slots hold InventoryItem.Empty
        /// instead of being removed. An index therefore keeps naming the same slot across saves,
        /// selection and moves.
        /// </summary>
        private readonly SyncList<InventoryItem> inventoryItems = new();

        /// <summary>
        /// Slot count used for padding, bounds checks, IsFull and the saved SLOT_COUNT value.
        /// </summary>
        private const int MaxInventorySize = 3;

        /// <summary>
        /// Index of the slot whose prop sits in the right hand, and its hook refreshes the UI and
        /// saves. Server code writes it through NetworkCurrentMainHandSlot and keeps it within
        /// 0..MaxInventorySize-1 by range checks and wrap-around.
        /// </summary>
        [NonSerialized]
        [SyncVar(hook = nameof(OnCurrentMainHandSlotChanged))]
        public int CurrentMainHandSlot;

        public int NetworkCurrentMainHandSlot
        {
            get => CurrentMainHandSlot;
            set => CurrentMainHandSlot = value;
        }

        public SyncList<InventoryItem> Items => inventoryItems;

        /// <summary>
        /// While true, ServerPersistKvpIfPossible returns early. It is set around padding, restore
        /// and disconnect cleanup so intermediate states are not written to the save.
        /// </summary>
        private bool _suppressPersist;
        /// <summary>
        /// Raised for UI listeners after list or main-slot changes on the viewing client, after
        /// client start, and at the end of a restore.
        /// </summary>
        public event Action OnInventoryUpdated;

        /// <summary>
        /// Expects a Pawn on the same object, since its events are hooked without a null check. The
        /// unsubscriptions in OnDestroy mirror these four hooks.
        /// </summary>
        private void Awake()
        {
            pawn = GetComponent<Pawn>();
            propInteractions = GetComponent<PawnPropInteractions>();

            pawn.OnStartViewAuthority += OnStartViewAuthority;
            pawn.OnStopViewAuthority += OnStopViewAuthority;
            pawn.OnCooldownReductionChanged += OnCooldownReductionChanged;
            pawn.OnExtraAirJumpsChanged += OnExtraAirJumpsChanged;
        }

        private void OnDestroy()
        {
            pawn.OnStartViewAuthority -= OnStartViewAuthority;
            pawn.OnStopViewAuthority -= OnStopViewAuthority;
            pawn.OnCooldownReductionChanged -= OnCooldownReductionChanged;
            pawn.OnExtraAirJumpsChanged -= OnExtraAirJumpsChanged;
            
            OnInventoryUpdated = null;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            // The server also needs the list callback, because that is how slot changes reach
            // ServerPersistKvpIfPossible.
            inventoryItems.Callback += OnInventoryChanged;

            if (propInteractions != null)
            {
                propInteractions.OnHandPropsChanged += OnHandPropsChangedPersist;
            }

            // Padding runs with saving suppressed. Otherwise the empty slots added here would be
            // written over an existing save before TryRestoreIfPossible reads it.
            _suppressPersist = true;
            while (inventoryItems.Count < MaxInventorySize)
            {
                inventoryItems.Add(InventoryItem.Empty);
            }
            _suppressPersist = false;

            // Restore runs here only when the player id is already known; TryRestoreIfPossible is
            // public so it can be called once the id is set.
            if (!string.IsNullOrEmpty(pawn?.PlayerId))
            {
                TryRestoreIfPossible();
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            inventoryItems.Callback += OnInventoryChanged;

            // Pads the client copy to three slots and raises the update once, so the UI can draw
            // every slot before any change arrives. On a host the server has already padded the
            // list, so this loop does nothing.
            while (inventoryItems.Count < MaxInventorySize)
            {
                inventoryItems.Add(InventoryItem.Empty);
            }
            OnInventoryUpdated?.Invoke();
        }

        public override void OnStopClient()
        {
            inventoryItems.Callback -= OnInventoryChanged;
            base.OnStopClient();
        }

        public override void OnStopServer()
        {
            inventoryItems.Callback -= OnInventoryChanged;

            if (propInteractions != null)
            {
                propInteractions.OnHandPropsChanged -= OnHandPropsChangedPersist;
            }

            base.OnStopServer();
        }

        /// <summary>
        /// Forwards pawn authority changes to the inventory UI; when uiGame is absent nothing
        /// happens.
        /// </summary>
        private void OnStartViewAuthority(Pawn pawn)
        {
            UIManager.Instance.uiGame?.uiPlayer.uiInventory.OnStartPawnAuthorityChanged(pawn);
        }

        private void OnStopViewAuthority(Pawn pawn)
        {
            UIManager.Instance.uiGame?.uiPlayer.uiInventory.OnStopPawnAuthorityChanged(pawn);
        }

        /// <summary>
        /// Shows the cooldown effect only on the viewing client. A multiplier of exactly 1.0
        /// removes the effect, while any other value, such as 0.8, is shown with that value.
        /// </summary>
        public void OnCooldownReductionChanged()
        {
            if (pawn.HasViewAuthority)
            {
                UIInventory uiInventory = UIManager.Instance?.uiGame?.uiPlayer.uiInventory;

                if (pawn.EffectiveCDRMultiplier != 1.0f)
                {
                    uiInventory.UpdateEffect(EffectType.CooldownReduction, pawn.EffectiveCDRMultiplier);
                }
                else
                {
                    uiInventory.RemoveEffect(EffectType.CooldownReduction);
                }
            }
        }

        /// <summary>
        /// Shows the double-jump effect while the pawn has extra air jumps; a count of 0 or less
        /// removes it.
        /// </summary>
        public void OnExtraAirJumpsChanged()
        {
            if (pawn.HasViewAuthority)
            {
                UIInventory uiInventory = UIManager.Instance?.uiGame?.uiPlayer.uiInventory;

                if (pawn.EffectiveAdditiveExtraAirJumps > 0)
                {
                    uiInventory.UpdateEffect(EffectType.DoubleJump, pawn.EffectiveAdditiveExtraAirJumps);
                }
                else
                {
                    uiInventory.RemoveEffect(EffectType.DoubleJump);
                }
            }
        }

        /// <summary>
        /// Public entry point for restoring the saved inventory. It returns quietly when not on the
        /// server, when there is no pawn or player id, or when Service has no SaveManager.
        /// </summary>
        [Server]
        public void TryRestoreIfPossible()
        {
            if (!isServer)
            {
                return;
            }

            if (pawn == null)
            {
                return;
            }

            string playerId = pawn.PlayerId;
            if (string.IsNullOrEmpty(playerId))
            {
                return;
            }

            if (!Service.Get(out SaveManager save))
            {
                return;
            }

            ServerTryRestoreFromKvp(save, playerId);
        }

        /// <summary>
        /// Single gate for saving: list callbacks, the main-slot hook, hand-prop changes and the
        /// end of a restore all call it. It writes only on the server, outside suppression, and
        /// with both a player id and a SaveManager.
        /// </summary>
        [Server]
        private void ServerPersistKvpIfPossible()
        {
            if (!isServer)
            {
                return;
            }

            if (pawn == null)
            {
                return;
            }

            if (_suppressPersist)
            {
                return;
            }

            string playerId = pawn.PlayerId;
            if (string.IsNullOrEmpty(playerId))
            {
                return;
            }

            if (!Service.Get(out SaveManager save))
            {
                return;
            }

            ServerSerializeToKvp(save, playerId);
        }

        [Server]
        public void ServerPersistInventory()
        {
            ServerPersistKvpIfPossible();
        }

        /// <summary>
        /// Hand changes do not touch the SyncList. This subscription is what saves the off-hand
        /// prop when only the hands change.
        /// </summary>
        [Server]
        private void OnHandPropsChangedPersist(NetworkPuppetProp oldProp, NetworkPuppetProp newProp)
        {
            ServerPersistKvpIfPossible();
        }

        /// <summary>
        /// Every key for one player shares this prefix. With player id 42, slot 1's asset is stored
        /// under PLAYER.42.INV.S1.ASSET.
        /// </summary>
        private static string GetKeyPrefix(string playerId)
        {
            return $"PLAYER.{playerId}.INV";
        }

        /// <summary>
        /// Returns an empty string when the prop is null, has no NetworkIdentity, or has asset id
        /// 0; TryRestoreProp skips such an entry.
        /// </summary>
        private string GetPropAssetId(NetworkPuppetProp prop)
        {
            uint assetId = (uint)(prop?.GetComponent<NetworkIdentity>()?.assetId ?? 0);
            if (assetId == 0)
            {
                return string.Empty;
            }
            return PropPersistence.AssetIdToString(assetId);
        }

        /// <summary>
        /// The ASSET key is written even for an empty slot. A slot emptied since the last save
        /// therefore overwrites the old asset instead of bringing it back, and custom prop data is
        /// written only for a real prop.
        /// </summary>
        private void SerializeProp(SaveManager save, string keyPrefix, NetworkPuppetProp prop)
        {
            save.SetString($"{keyPrefix}.ASSET", GetPropAssetId(prop));

            if (prop != null)
            {
                PropPersistence.TrySerializeCustomPropData(keyPrefix, prop);
            }
        }

        /// <summary>
        /// Spawns one saved prop at the pawn's position from the asset id under keyPrefix, then
        /// applies its custom data. It returns false with restored left null when the key is
        /// missing or empty, the id does not parse, no network prefab matches, or the spawned
        /// object lacks NetworkPuppetProp; the last three cases log a warning.
        /// </summary>
        [Server]
        private bool TryRestoreProp(SaveManager save, string keyPrefix, string playerId, out NetworkPuppetProp restored)
        {
            restored = null;

            if (!save.TryGetString($"{keyPrefix}.ASSET", out string assetIdText) || string.IsNullOrEmpty(assetIdText))
            {
                return false;
            }

            if (!PropPersistence.TryParseAssetId(assetIdText, out uint assetId))
            {
                UnityEngine.Debug.LogWarning($"[PawnInventory] Invalid asset id '{assetIdText}' for player {playerId}, key {keyPrefix}");
                return false;
            }

            if (!GameManager.Instance.TryGetNetworkPrefabFromAssetId(assetId, out NetworkIdentity sourcePrefab))
            {
                UnityEngine.Debug.LogWarning($"[PawnInventory] Restore skipped for unknown assetId '{assetIdText}'");
                return false;
            }

            UnityEngine.GameObject spawned = GameManager.SpawnNetworkPrefab(sourcePrefab, transform.position, UnityEngine.Quaternion.identity, true);
            if (spawned == null || !spawned.TryGetComponent(out restored))
            {
                UnityEngine.Debug.LogWarning($"[PawnInventory] Restore skipped for assetId '{assetIdText}' (no NetworkPuppetProp)");
                return false;
            }

            // Custom data is applied after spawning, so it lands on the live instance.
            PropPersistence.TryDeserializeCustomPropData(keyPrefix, restored);
            return true;
        }

        /// <summary>
        /// Writes SLOT_COUNT, the clamped main slot, the left-hand prop under OFF and each slot
        /// under S0..S2. A slot beyond the list's current length or holding Empty is saved as
        /// empty.
        /// </summary>
        [Server]
        private void ServerSerializeToKvp(SaveManager save, string playerId)
        {
            string prefix = GetKeyPrefix(playerId);
            save.SetInt($"{prefix}.SLOT_COUNT", MaxInventorySize);
            // The clamp keeps the saved index in 0..2, so a value of 5 would be stored as 2.
            save.SetInt($"{prefix}.MAIN", UnityEngine.Mathf.Clamp(CurrentMainHandSlot, 0, MaxInventorySize - 1));
            SerializeProp(save, $"{prefix}.OFF", propInteractions?.NetworkCurrentLeftHandNetworkProp);

            for (int i = 0; i < MaxInventorySize; i++)
            {
                NetworkPuppetProp prop = i < inventoryItems.Count && !inventoryItems[i].IsEmpty
                    ? inventoryItems[i].PropInstance
                    : null;
                SerializeProp(save, $"{prefix}.S{i}", prop);
            }
        }

        /// <summary>
        /// Replaces the current slots with the saved ones, chooses the main slot and restores the
        /// off-hand prop, all with saving suppressed. The finally block lifts suppression and saves
        /// once, so the resulting state is written even if a step throws.
        /// </summary>
        [Server]
        private void ServerTryRestoreFromKvp(SaveManager save, string playerId)
        {
            if (!isServer)
            {
                return;
            }

            string prefix = GetKeyPrefix(playerId);
            _suppressPersist = true;
            try
            {
                // A missing SLOT_COUNT falls back to three slots. A stored count is clamped to
                // 0..3, so 7 restores three slots and -1 restores none.
                int restoredSlotCount = MaxInventorySize;
                if (save.TryGetInt($"{prefix}.SLOT_COUNT", out int loadedSlotCount))
                {
                    restoredSlotCount = UnityEngine.Mathf.Clamp(loadedSlotCount, 0, MaxInventorySize);
                }

                // -1 stands for no usable saved main slot; a stored value is clamped to 0..2.
                int savedMainSlot = -1;
                if (save.TryGetInt($"{prefix}.MAIN", out int loadedMainSlot))
                {
                    savedMainSlot = UnityEngine.Mathf.Clamp(loadedMainSlot, 0, 2);
                }

                // Existing slots are emptied first so restored props can use the same indices,
                // because ServerAddItemToSlot refuses an occupied slot.
                for (int i = 0; i < inventoryItems.Count; i++)
                {
                    InventoryItem item = inventoryItems[i];
                    if (!item.IsEmpty)
                    {
                        ServerRemoveFromSlot(i);
                    }
                }

                // A slot whose prop fails to restore stays empty, and the loop moves on to the
                // next slot.
                for (int i = 0; i < restoredSlotCount; i++)
                {
                    if (!TryRestoreProp(save, $"{prefix}.S{i}", playerId, out NetworkPuppetProp restored))
                    {
                        continue;
                    }

                    InventoryItem restoredItem = new InventoryItem(restored);
                    ServerAddItemToSlot(i, restoredItem);
                    restored.CurrentState = new NetworkPuppetProp.PropStateData(PropState.InInventory, propInteractions, true);
                }

                int firstNonEmptySlotIndex = -1;
                for (int i = 0; i < inventoryItems.Count; i++)
                {
                    InventoryItem item = inventoryItems[i];
                    if (!item.IsEmpty)
                    {
                        firstNonEmptySlotIndex = i;
                        break;
                    }
                }

                // The saved main slot wins only if its prop actually came back; otherwise the
                // first filled slot is used. For example, MAIN 1 with slot 1 failing and slot 2
                // filled selects slot 2. With no filled slot at all, the selection is left
                // unchanged.
                int selectedSlot = -1;
                if (savedMainSlot >= 0 && savedMainSlot < inventoryItems.Count)
                {
                    InventoryItem saved = inventoryItems[savedMainSlot];
                    if (!saved.IsEmpty)
                    {
                        selectedSlot = savedMainSlot;
                    }
                }

                if (selectedSlot == -1)
                {
                    selectedSlot = firstNonEmptySlotIndex;
                }

                if (selectedSlot != -1)
                {
                    SelectSlotWithMainHand(selectedSlot);
                }

                // The off-hand prop is restored only into an empty left hand, so a prop the pawn
                // already holds there is kept.
                if (propInteractions != null && propInteractions.NetworkCurrentLeftHandNetworkProp == null)
                {
                    if (TryRestoreProp(save, $"{prefix}.OFF", playerId, out NetworkPuppetProp restoredOff))
                    {
                        restoredOff.ServerHandleHeld(propInteractions, false);
                    }
                }

                OnInventoryUpdated?.Invoke();
            }
            finally
            {
                _suppressPersist = false;
                ServerPersistKvpIfPossible();
            }
        }

        /// <summary>
        /// Destroys every prop the pawn holds or stores. Saving is suppressed throughout, so any
        /// save triggered by the destruction is skipped and the last saved record remains.
        /// </summary>
        [Server]
        public void ServerCleanupForDisconnect()
        {
            if (!isServer)
            {
                return;
            }

            _suppressPersist = true;
            try
            {
                if (propInteractions != null)
                {
                    NetworkPuppetProp leftHand = propInteractions.NetworkCurrentLeftHandNetworkProp;
                    if (leftHand != null)
                    {
                        NetworkServer.Destroy(leftHand.gameObject);
                    }

                    NetworkPuppetProp rightHand = propInteractions.NetworkCurrentRightHandNetworkProp;
                    // A prop referenced by both hands is destroyed only once.
                    if (rightHand != null && rightHand != leftHand)
                    {
                        NetworkServer.Destroy(rightHand.gameObject);
                    }
                }

                for (int i = 0; i < inventoryItems.Count; i++)
                {
                    // Slot entries are not cleared here; only their prop objects are destroyed.
                    if (!inventoryItems[i].IsEmpty)
                    {
                        NetworkPuppetProp inventoryProp = inventoryItems[i].PropInstance;
                        if (inventoryProp != null && inventoryProp.gameObject != null)
                        {
                            NetworkServer.Destroy(inventoryProp.gameObject);
                        }
                    }
                }
            }
            finally
            {
                _suppressPersist = false;
            }
        }

        /// <summary>
        /// Counts occupied slots rather than list length, since empty slots stay in the list. Three
        /// filled slots means the inventory is full.
        /// </summary>
        public bool IsFull()
        {
            int filledSlots = 0;
            for (int i = 0; i < inventoryItems.Count; i++)
            {
                if (!inventoryItems[i].IsEmpty)
                {
                    filledSlots++;
                }
            }
            return filledSlots >= MaxInventorySize;
        }

        /// <summary>
        /// Puts the item in the lowest-index empty slot and reports that index. It returns false
        /// with -1 for an Empty item or a full inventory. With slots [A, Empty, B], the item goes
        /// to slot 1.
        /// </summary>
        [Server]
        private bool ServerTryAddItem(InventoryItem item, out int slotIndex)
        {
            slotIndex = -1;

            if (item.IsEmpty || IsFull())
                return false;

            // Pads a short list so every index up to MaxInventorySize - 1 exists before the scan.
            while (inventoryItems.Count < MaxInventorySize)
                inventoryItems.Add(InventoryItem.Empty);

            for (int i = 0; i < inventoryItems.Count; i++)
            {
                if (ServerAddItemToSlot(i, item))
                {
                    slotIndex = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Refuses indices outside 0..2 and occupied slots, so a caller can scan the slots and stop
        /// at the first true.
        /// </summary>
        [Server]
        private bool ServerAddItemToSlot(int slotIndex, InventoryItem item)
        {
            if (slotIndex < 0 || slotIndex >= MaxInventorySize)
                return false;

            var oldSlotItem = inventoryItems[slotIndex];
            if (!oldSlotItem.IsEmpty)
                return false;

            inventoryItems[slotIndex] = item;
            return true;
        }

        /// <summary>
        /// Finds the slot by network id. An id not in the list gives -1, which ServerRemoveFromSlot
        /// rejects by returning false.
        /// </summary>
        [Server]
        public bool ServerRemoveItem(uint propNetId)
        {
            int slotIndex = inventoryItems.FindIndex(i => i.propNetId == propNetId);
            return ServerRemoveFromSlot(slotIndex);
        }

        /// <summary>
        /// Empties a slot by writing Empty in place, so the list length stays the same. It returns
        /// false for an out-of-range or already empty slot.
        /// </summary>
        [Server]
        private bool ServerRemoveFromSlot(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= MaxInventorySize)
                return false;

            var item = inventoryItems[slotIndex];
            if (item.IsEmpty)
                return false;

            inventoryItems[slotIndex] = InventoryItem.Empty;
            return true;
        }

        /// <summary>
        /// Picks one filled slot at random, empties it and drops its prop, returning false when
        /// nothing is stored. Random.Range with int bounds excludes the upper bound. So with slots
        /// 0 and 2 filled, it returns 0 or 1, which selects slot 0 or slot 2.
        /// </summary>
        [Server]
        public bool DropRandomItemFromInventory()
        {
            var nonEmptySlots = new System.Collections.Generic.List<int>();
            for (int i = 0; i < inventoryItems.Count; i++)
            {
                var item = inventoryItems[i];
                if (!item.IsEmpty)
                {
                    nonEmptySlots.Add(i);
                }
            }

            if (nonEmptySlots.Count > 0)
            {
                int randomSlotIndex = nonEmptySlots[UnityEngine.Random.Range(0, nonEmptySlots.Count)];
                var itemToDrop = inventoryItems[randomSlotIndex];
                // The slot is emptied before the drop, so the prop is no longer listed when its
                // drop handling runs.
                if (ServerRemoveItem(itemToDrop.propNetId))
                {
                    itemToDrop.PropInstance?.ServerHandleDrop(true);
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Empties each filled slot in turn and drops its prop into the world.
        /// </summary>
        [Server]
        public void SvDropAllItemsFromInventory()
        {
            for (int i = 0; i < inventoryItems.Count; i++)
            {
                var item = inventoryItems[i];
                if (!item.IsEmpty)
                {
                    ServerRemoveItem(item.propNetId);
                    item.PropInstance?.ServerHandleDrop(true);
                }
                item.propNetId = 0;
            }
        }

        /// <summary>
        /// Tries only the given slot. If that is the main-hand slot, SelectSlotWithMainHand moves
        /// the prop into the right hand after stowing the current right-hand prop; otherwise the
        /// prop is simply stored.
        /// </summary>
        [Server]
        public bool ServerTryPickupInventorySlotOnly(NetworkPuppetProp prop, int slotIndex)
        {
            bool added = ServerAddItemToSlot(slotIndex, new InventoryItem(prop));
            if (added)
            {
                if (CurrentMainHandSlot == slotIndex)
                {
                    SelectSlotWithMainHand(CurrentMainHandSlot);
                }
                else
                {
                    prop.ServerSetInInventory(propInteractions);
                }
            }
            return added;
        }

        /// <summary>
        /// Placement order is the preferred slot (the default -1 means the current main slot), then
        /// an empty left hand, then the first empty slot. Example: with main slot 0 filled and the
        /// left hand free, the prop goes to the left hand. With the left hand busy and slot 2 free,
        /// it is stored in slot 2.
        /// </summary>
        [Server]
        public bool ServerTryPickup(NetworkPuppetProp prop, int preferredSlotIndex = -1)
        {
            if (prop == null)
            {
                return false;
            }

            // A prop that refuses this pawn is rejected before any slot or hand is touched.
            if (prop == null || !prop.CanPickedUpBy(netIdentity)) return false;
            if (preferredSlotIndex == -1)
            {
                preferredSlotIndex = CurrentMainHandSlot;
            }

            if (ServerTryPickupInventorySlotOnly(prop, preferredSlotIndex))
            {
                return true;
            }

            if (propInteractions.NetworkCurrentLeftHandNetworkProp == null)
            {
                prop.ServerHandleHeld(propInteractions);
                return true;
            }
            else if (ServerTryAddItem(new InventoryItem(prop), out int addedSlotIndex))
            {
                if (CurrentMainHandSlot == addedSlotIndex)
                {
                    SelectSlotWithMainHand(CurrentMainHandSlot);
                }
                else
                {
                    prop.ServerSetInInventory(propInteractions);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves a network id to a spawned NetworkPuppetProp on the server. It returns null when
        /// nothing with that id is spawned or the object lacks the component.
        /// </summary>
        public NetworkPuppetProp SvGetPropFromNetId(uint netId)
        {
            if (NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity propIdentity))
            {
                NetworkPuppetProp prop = propIdentity.GetComponent<NetworkPuppetProp>();
                if (prop != null)
                {
                    return prop;
                }
            }

            return null;
        }

        /// <summary>
        /// Takes a stored prop out of the inventory. With toHands and the chosen hand busy, the
        /// hand prop and the slot prop trade places; with the hand free, the slot is emptied and
        /// the prop is held. Without toHands, the slot is emptied and the prop dropped. Ids that
        /// are unknown or not listed do nothing.
        /// </summary>
        [Server]
        public void ServerRetrieveItemFromInventory(uint propNetId, bool toHands, bool rightHand)
        {
            var prop = SvGetPropFromNetId(propNetId);
            if (prop == null)
            {
                return;
            }

            int targetSlot = inventoryItems.FindIndex(i => i.propNetId == propNetId);
            if (targetSlot == -1)
            {
                return;
            }

            if (toHands)
            {
                var propInHand = rightHand ? propInteractions.NetworkCurrentRightHandNetworkProp : propInteractions.NetworkCurrentLeftHandNetworkProp;
                if (propInHand != null)
                {
                    var itemInHand = new InventoryItem(propInHand);

                    bool swapped = false;
                    if (targetSlot >= 0 && targetSlot < inventoryItems.Count)
                    {
                        if (rightHand)
                        {
                            propInteractions.NetworkCurrentRightHandNetworkProp = null;
                        }
                        else
                        {
                            propInteractions.NetworkCurrentLeftHandNetworkProp = null;
                        }

                        // The slot is overwritten in place with the old hand prop, so the
                        // retrieved prop leaves the list while the slot stays occupied.
                        inventoryItems[targetSlot] = itemInHand;

                        prop.ServerHandleHeld(propInteractions, rightHand);
                        propInHand.ServerSetInInventory(propInteractions);

                        swapped = true;
                    }

                    if (!swapped) return;
                }
                else if (!ServerRemoveItem(propNetId))
                {
                    return;
                }

                // Only the free-hand path holds the prop here, because the swap path already did.
                if (propInHand == null)
                {
                    prop.ServerHandleHeld(propInteractions, rightHand);
                }
            }
            else
            {
                if (ServerRemoveItem(propNetId))
                {
                    prop.ServerHandleDrop(true);
                }
            }
        }

        /// <summary>
        /// Client request passed straight to the server method, which does its own id checks.
        /// </summary>
        [Command]
        public void CmdRetrieveItemFromInventory(uint propNetId, bool toHands, bool rightHand)
        {
            ServerRetrieveItemFromInventory(propNetId, toHands, rightHand);
        }

        /// <summary>
        /// Pulls the first filled slot when scrolling up, or the last when scrolling down, into the
        /// right hand, trading places with any prop already there. With slots [Empty, A, B], up
        /// picks A and down picks B.
        /// </summary>
        [Command]
        public void CmdCycleMainHandItem(bool scrollUp)
        {
            if (inventoryItems.Count == 0) return;

            InventoryItem targetItem = default;
            if (scrollUp)
            {
                for (int i = 0; i < inventoryItems.Count; i++)
                {
                    var item = inventoryItems[i];
                    if (!item.IsEmpty)
                    {
                        targetItem = item;
                        break;
                    }
                }
            }
            else
            {
                for (int i = inventoryItems.Count - 1; i >= 0; i--)
                {
                    var item = inventoryItems[i];
                    if (!item.IsEmpty)
                    {
                        targetItem = item;
                        break;
                    }
                }
            }

            // An id of 0 means the scan found no filled slot and targetItem kept its default.
            if (targetItem.propNetId == 0) return;

            if (SvGetPropFromNetId(targetItem.propNetId) == null)
            {
                UnityEngine.Debug.LogWarning($"[PawnInventory] Prop with netId {targetItem.propNetId} no longer exists");
                return;
            }

            ServerRetrieveItemFromInventory(targetItem.propNetId, true, true);
        }

        /// <summary>
        /// Stores a hand prop in the first empty slot. When the inventory is full, nothing changes
        /// and the prop stays in hand.
        /// </summary>
        [Command]
        public void CmdStoreHandItemInInventory(bool rightHand)
        {
            var propInHand = rightHand ? propInteractions.NetworkCurrentRightHandNetworkProp : propInteractions.NetworkCurrentLeftHandNetworkProp;
            if (propInHand == null) return;

            if (ServerTryAddItem(new InventoryItem(propInHand), out _))
            {
                propInHand.ServerSetInInventory(propInteractions);
            }
        }

        /// <summary>
        /// Empties the prop's slot and drops it. A prop that is spawned but not stored fails the
        /// removal and is not dropped.
        /// </summary>
        [Command]
        public void CmdDropItemFromInventory(uint propNetId)
        {
            var prop = SvGetPropFromNetId(propNetId);
            if (prop == null)
            {
                return;
            }

            if (ServerRemoveItem(propNetId))
            {
                prop.ServerHandleDrop(true);
            }
        }

        /// <summary>
        /// Swaps the source item with whatever is in the target slot, including Empty. Moving A
        /// from slot 0 to an empty slot 2 therefore leaves slot 0 empty, and targets outside 0..2
        /// are ignored.
        /// </summary>
        [Command]
        public void CmdMoveItemInInventory(uint sourcePropNetId, int targetSlotIndex)
        {
            int sourceSlotIndex = inventoryItems.FindIndex(item => item.propNetId == sourcePropNetId);
            if (sourceSlotIndex == -1) return;

            InventoryItem sourceSlot = inventoryItems[sourceSlotIndex];

            if (targetSlotIndex < 0 || targetSlotIndex >= MaxInventorySize)
            {
                return;
            }

            while (inventoryItems.Count < MaxInventorySize)
            {
                inventoryItems.Add(InventoryItem.Empty);
            }

            InventoryItem targetSlot = inventoryItems[targetSlotIndex];

            inventoryItems[sourceSlotIndex] = targetSlot;
            inventoryItems[targetSlotIndex] = sourceSlot;
        }

        /// <summary>
        /// Exchanges a slot with the right hand. A filled slot and a busy hand trade places, a
        /// filled slot with a free hand moves its prop into the hand, and an empty slot takes the
        /// hand prop. An empty slot with a free hand does nothing, and so does a filled slot whose
        /// prop is not spawned.
        /// </summary>
        [Command]
        public void CmdSwapSlotWithRightHand(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= MaxInventorySize)
            {
                return;
            }

            var propInHand = propInteractions.NetworkCurrentRightHandNetworkProp;
            var newItem = inventoryItems[slotIndex];
            if (!newItem.IsEmpty)
            {
                NetworkPuppetProp prop = SvGetPropFromNetId(newItem.propNetId);
                if (prop == null)
                {
                    return;
                }

                if (propInHand != null)
                {
                    propInHand.ServerSetInInventory(propInteractions);
                    propInteractions.NetworkCurrentRightHandNetworkProp = null;
                }

                prop.ServerHandleHeld(propInteractions, true);
                if (propInHand != null)
                {
                    inventoryItems[slotIndex] = new InventoryItem(propInHand);
                }
                else
                {
                    inventoryItems[slotIndex] = InventoryItem.Empty;
                }
            }
            else
            {
                if (propInHand != null)
                {
                    propInHand.ServerSetInInventory(propInteractions);
                    propInteractions.NetworkCurrentRightHandNetworkProp = null;
                    inventoryItems[slotIndex] = new InventoryItem(propInHand);
                }
            }
        }

        /// <summary>
        /// Client pickup request; the server uses its own CurrentMainHandSlot as the preferred
        /// slot.
        /// </summary>
        [Command]
        public void CmdAttemptPickup(NetworkPuppetProp prop)
        {
            ServerTryPickup(prop, CurrentMainHandSlot);
        }

        /// <summary>
        /// Steps the main slot with wrap-around, where forward lowers the index. From 0, forward
        /// gives -1, which wraps to 2; from 2, backward gives 3, which wraps to 0. The new slot's
        /// prop is then moved into the right hand.
        /// </summary>
        [Command]
        public void CmdCycleSlot(bool cycleForward)
        {
            NetworkCurrentMainHandSlot = cycleForward ? CurrentMainHandSlot - 1 : CurrentMainHandSlot + 1;

            if (CurrentMainHandSlot < 0)
            {
                NetworkCurrentMainHandSlot = MaxInventorySize - 1;
            }
            else if (CurrentMainHandSlot >= MaxInventorySize)
            {
                NetworkCurrentMainHandSlot = 0;
            }

            SelectSlotWithMainHand(CurrentMainHandSlot);
        }

        /// <summary>
        /// Reselecting the current slot is ignored, so repeated requests do not stow and re-hold
        /// the same prop.
        /// </summary>
        [Command]
        public void CmdSelectSlotWithMainHand(int slotIndex)
        {
            if (CurrentMainHandSlot == slotIndex)
            {
                return;
            }

            SelectSlotWithMainHand(slotIndex);
        }

        /// <summary>
        /// Sets the main slot, stows any right-hand prop, then holds the selected slot's prop in
        /// the right hand and notifies clients. An out-of-range index changes nothing. A slot whose
        /// id resolves to no spawned prop leaves the right hand empty and sends no notice.
        /// </summary>
        [Server]
        public void SelectSlotWithMainHand(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= MaxInventorySize)
            {
                return;
            }

            NetworkCurrentMainHandSlot = slotIndex;

            NetworkPuppetProp oldRightHand = propInteractions.NetworkCurrentRightHandNetworkProp;
            if (oldRightHand != null)
            {
                propInteractions.NetworkCurrentRightHandNetworkProp = null;
                oldRightHand.ServerSetInInventory(propInteractions);
            }

            NetworkPuppetProp newRightHand = SvGetPropFromNetId(inventoryItems[slotIndex].propNetId);

            if (newRightHand != null)
            {
                newRightHand.ServerHandleHeld(propInteractions, true);
                propInteractions.RpcOnMainHandSlotChanged();
            }
        }

        /// <summary>
        /// Swaps the two hand props and keeps the main slot in step. The prop moving to the left
        /// hand is removed from CurrentMainHandSlot, and the prop moving to the right hand is added
        /// there. Example: A in the right hand and slot 1, B in the left hand; afterwards B is in
        /// the right hand and slot 1, and A is in the left hand and no slot.
        /// </summary>
        [Command]
        public void CmdSwitchHands()
        {
            if (propInteractions.NetworkCurrentLeftHandNetworkProp == null && propInteractions.NetworkCurrentRightHandNetworkProp == null)
            {
                return;
            }

            var temp = propInteractions.NetworkCurrentLeftHandNetworkProp;
            propInteractions.NetworkCurrentLeftHandNetworkProp = propInteractions.NetworkCurrentRightHandNetworkProp;
            propInteractions.NetworkCurrentRightHandNetworkProp = temp;

            if (propInteractions.NetworkCurrentLeftHandNetworkProp != null && propInteractions.NetworkCurrentLeftHandNetworkProp.gameObject != null)
            {
                // CurrentState is read, changed and assigned back, so the new isRightHand value
                // goes through the setter.
                var state = propInteractions.NetworkCurrentLeftHandNetworkProp.CurrentState;
                state.isRightHand = false;
                propInteractions.NetworkCurrentLeftHandNetworkProp.CurrentState = state;

                // The removal must run before the add below, since ServerAddItemToSlot refuses the
                // still-occupied main slot.
                if (!ServerRemoveFromSlot(CurrentMainHandSlot))
                {
                    UnityEngine.Debug.LogWarning($"[PawnInventory] CmdSwitchHands: Failed to remove item from slot {CurrentMainHandSlot}");
                }
            }

            if (propInteractions.NetworkCurrentRightHandNetworkProp != null && propInteractions.NetworkCurrentRightHandNetworkProp.gameObject != null)
            {
                var state = propInteractions.NetworkCurrentRightHandNetworkProp.CurrentState;
                state.isRightHand = true;
                propInteractions.NetworkCurrentRightHandNetworkProp.CurrentState = state;

                if (!ServerAddItemToSlot(CurrentMainHandSlot, new InventoryItem(propInteractions.NetworkCurrentRightHandNetworkProp)))
                {
                    UnityEngine.Debug.LogWarning($"[PawnInventory] CmdSwitchHands: Failed to add item to slot {CurrentMainHandSlot}");
                }
            }

            propInteractions.RpcOnHandItemSwapped();
        }

        /// <summary>
        /// Serves both the server and client list callbacks. The viewing client refreshes its UI
        /// and closes an open voice-spell wheel, while the server saves.
        /// </summary>
        private void OnInventoryChanged(SyncList<InventoryItem>.Operation op, int itemIndex, InventoryItem oldItem, InventoryItem newItem)
        {
            if (pawn.HasViewAuthority)
            {
                OnInventoryUpdated?.Invoke();
                CloseVoiceSpellUI();
            }

            if (isServer)
            {
                ServerPersistKvpIfPossible();
            }
        }

        /// <summary>
        /// Applies the same handling to a main-slot change, so switching slots closes the voice
        /// wheel and the saved MAIN value follows.
        /// </summary>
        private void OnCurrentMainHandSlotChanged(int oldValue, int newValue)
        {
            if (pawn.HasViewAuthority)
            {
                OnInventoryUpdated?.Invoke();
                CloseVoiceSpellUI();
            }

            if (isServer)
            {
                ServerPersistKvpIfPossible();
            }
        }
        
        /// <summary>
        /// When the voice-spell wheel is open, removes the voice spell of a wand in either hand
        /// from the input focus stack, then ends the wheel selection with false. It returns early
        /// when Service cannot supply either manager.
        /// </summary>
        private void CloseVoiceSpellUI()
        {
            if (!Service.Get(out UIManager uiManager) || !Service.Get(out InputManager inputManager))
            {
                return;
            }

            if (uiManager.uiGame.uiSpellVoiceWheel != null && uiManager.uiGame.uiSpellVoiceWheel.WheelIsActive)
            {
                if (propInteractions != null)
                {
                    if (propInteractions.NetworkCurrentRightHandNetworkProp != null)
                    {
                        NetworkPuppetWandProp wandProp = propInteractions.NetworkCurrentRightHandNetworkProp.GetComponent<NetworkPuppetWandProp>();
                        if (wandProp != null && wandProp.Spell is VoiceSpell voiceSpell)
                        {
                            inputManager.RemoveFromInputFocusStack(voiceSpell);
                        }
                    }
                    
                    if (propInteractions.NetworkCurrentLeftHandNetworkProp != null)
                    {
                        NetworkPuppetWandProp wandProp = propInteractions.NetworkCurrentLeftHandNetworkProp.GetComponent<NetworkPuppetWandProp>();
                        if (wandProp != null && wandProp.Spell is VoiceSpell voiceSpell)
                        {
                            inputManager.RemoveFromInputFocusStack(voiceSpell);
                        }
                    }
                }
                
                uiManager.uiGame.uiSpellVoiceWheel.EndWheelSelect(false);
            }
        }
    }
}
