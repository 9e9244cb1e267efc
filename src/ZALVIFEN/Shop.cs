/*
 * Runs a networked shop with Mirror. The server fills every listing with a prop picked by weight
 * from its section's pool and stores each prop's netId in a synced list by listing index. It saves
 * the listing asset ids and the restock price through SaveManager and reloads them when the server
 * starts. Clients watch that list to switch the sold-out objects and to set props up as shop items
 * on their side. Purchases, sales and paid restocks come in as hold-interactions on the props and
 * on two fixed interactables, and all gold moves through GameManager. Awake must build the listing
 * array before OnStartServer sizes the synced list to match it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class Shop : NetworkBehaviour
    {
        /// <summary>
        /// Awake joins these three sections in the fixed order wand, utilities, ingredient. That
        /// order sets every listing's index in allListings, the synced netId list and the saved
        /// shop string, so reordering them changes what saved indices point to.
        /// </summary>
        [Header("Sections")]
        [Tooltip("All available shop sections")]
        [SerializeField, Space(8), BoxArea] private Section wandSection;
        [SerializeField, Space(8), BoxArea] private Section utilitiesSection;
        [SerializeField, Space(8), BoxArea] private Section ingredientSection;
        
        /// <summary>
        /// Awake binds the affordability checks of these interactables. The server binds their hold
        /// actions to selling and restocking, and clients bind their tooltips.
        /// </summary>
        [Header("References")]
        [SerializeField] private Interactable sellItemInteractable;
        [SerializeField] private Interactable restockInteractable;

        /// <summary>
        /// sellPriceMultiplier scales purchasePrice in GetSellPrice. restockPrice is the base cost
        /// that each finished round returns to. restockPriceIncrease is added after every paid
        /// restock, so with 1 and 1 the restocks cost 1, then 2, then 3 until the round ends.
        /// </summary>
        [Header("Config")]
        [Tooltip("How much to multiply the original selling price of an item")]
        [SerializeField] private float sellPriceMultiplier = 0.75f;
        [SerializeField] [Min(0)] private int restockPrice = 1;
        [SerializeField] [Min(0)] private int restockPriceIncrease = 1;
        /// <summary>
        /// Each prop gets this value as its HoldInteractDuration while it is set up as a shop item.
        /// </summary>
        [SerializeField, Min(0.1f)] private float holdPurchaseDuration = 0.5f;
        /// <summary>
        /// OnLanguageChanged translates these keys into the matching *Str fields. The purchase and
        /// sell strings are formatted with a name and a price, the free string with a name only,
        /// and the restock string with the price.
        /// </summary>
        [SerializeField] private string inputHoldKey;
        [SerializeField] private string purchaseTooltipKey;
        [SerializeField] private string purchaseTooltipFreeKey;
        [SerializeField] private string cantPurchaseTooltipKey;
        [SerializeField] private string sellNothingTooltipKey;
        [SerializeField] private string sellTooltipKey;
        [SerializeField] private string restockTooltipKey;
        
        /// <summary>
        /// Sales reuse purchaseVfx by moving it to the sell point. Purchases, sales and restocks
        /// all play purchaseSfx.
        /// </summary>
        [Header("FX")]
        [SerializeField] private ParticleSystem purchaseVfx;
        [SerializeField] private ParticleSystem restockVfx;
        [SerializeField] private EventReference purchaseSfx;
        
        /// <summary>
        /// All shop sections for potential UI display
        /// </summary>
        public Section[] Sections => sections;

        /// <summary>
        /// Net IDs of the items in each shop listing
        /// </summary>
        public SyncList<uint> ListingObjectNetIds => listingObjectNetIds;
        
        /// <summary>
        /// Invoked when a purchase has been made <br/>
        /// The NetworkPuppetProp is the purchased item
        /// </summary>
        public event Action<NetworkPuppetProp> OnPurchaseMade;
        
        /// <summary>
        /// Invoked when items have been sold <br/>
        /// The NetworkPuppetProp is the item that was sold
        /// </summary>
        public event Action<NetworkPuppetProp> OnSellItem;
        
        /// <summary>
        /// Invoked when the shop is fully out of stock
        /// </summary>
        public event Action OnOutOfStock;

        /// <summary>
        /// allListings is every section's listings flattened in order. A listing's position in it
        /// is the index used by listingObjectNetIds, the RPCs and the save data.
        /// </summary>
        private Section[] sections;
        private ShopListing[] allListings;

        /// <summary>
        /// Maps shop listing index -> netID of <see cref="NetworkPuppetProp"/> in that listing
        /// <br/>0 = empty/unassigned
        /// </summary>
        private readonly SyncList<uint> listingObjectNetIds = new SyncList<uint>();

        /// <summary>
        /// The hook refreshes the restock interactable on clients, so its hold check and tooltip
        /// are evaluated again against the new price.
        /// </summary>
        [SyncVar(hook = nameof(OnCurrentRestockPriceChanged))]
        private int currentRestockPrice;

        /// <summary>
        /// These hold translated text. They stay unset if no LocalisationManager is found in Awake.
        /// </summary>
        private string inputHoldStr;
        private string purchaseTooltipStr;
        private string purchaseTooltipFreeStr;
        private string cantPurchaseTooltipStr;
        private string sellNothingTooltipStr;
        private string sellTooltipStr;
        private string restockTooltipStr;
        
        #region Native Methods

        /// <summary>
        /// Runs on server and clients alike, so both sides have the same flattened listings and the
        /// same affordability checks before any networking callback uses them.
        /// </summary>
        void Awake()
        {
            sections = new[] { wandSection, utilitiesSection, ingredientSection };

            List<ShopListing> listings = new();
            foreach (Section section in sections)
            {
                for (int i = 0; i < section.listings.Length; i++)
                {
                    listings.Add(section.listings[i]);
                }
            }
            
            allListings = listings.ToArray();

            // These checks gate the hold-interactions on both sides. The server checks again
            // inside OnTryRestock, and selling relies on CanSellItem alone.
            sellItemInteractable.CanHoldInteractAction += CanSellItem;
            restockInteractable.CanHoldInteractAction += CanRequestRestock;

            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged += OnLanguageChanged;
                // Called once straight away so the strings exist before the first language change
                // is raised.
                OnLanguageChanged(localisationManager.CurrentTranslator);
            }
            
            // The server starts from the base price. On clients this value is replaced by the
            // server's SyncVar state.
            currentRestockPrice = restockPrice;
        }

        void OnDestroy()
        {
            // Removes the hooks added in Awake so the interactables no longer call into a
            // destroyed shop.
            sellItemInteractable.CanHoldInteractAction -= CanSellItem;
            restockInteractable.CanHoldInteractAction -= CanRequestRestock;
            
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        void OnLanguageChanged(Translator translator)
        {
            inputHoldStr = translator.Translate(inputHoldKey);
            purchaseTooltipStr = translator.Translate(purchaseTooltipKey);
            purchaseTooltipFreeStr = translator.Translate(purchaseTooltipFreeKey);
            cantPurchaseTooltipStr = translator.Translate(cantPurchaseTooltipKey);
            sellNothingTooltipStr = translator.Translate(sellNothingTooltipKey);
            sellTooltipStr = translator.Translate(sellTooltipKey);
            restockTooltipStr = translator.Translate(restockTooltipKey);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            // Adds one zero entry per listing before anything else runs. Restock, TryRestoreShop
            // and ClearAllListingItems all read and write the list by listing index, so it must
            // already be full length.
            for (int i = 0; i < allListings.Length; i++)
            {
                listingObjectNetIds.Add(0);
            }

            // Saved state wins. A fresh restock is saved right away so that the next server start
            // restores that stock.
            if (!TryRestoreShop())
            {
                Restock();
                PersistShop();
            }

            // Restock the shop whenever a round finishes
            GameManager.OnRoundFinishedAction += OnRoundFinished;

            // Only the server carries out the sell and restock effects. Clients get only the
            // tooltips and checks.
            sellItemInteractable.SvOnHoldInteractAction += OnTrySellItem;
            restockInteractable.SvOnHoldInteractAction += OnTryRestock;
        }
        
        public override void OnStopServer()
        {
            base.OnStopServer();
            // Destroys the props still on display before the server goes away.
            ClearAllListingItems();
            GameManager.OnRoundFinishedAction -= OnRoundFinished;

            sellItemInteractable.SvOnHoldInteractAction -= OnTrySellItem;
            restockInteractable.SvOnHoldInteractAction -= OnTryRestock;
        }

        public override void OnStartClient()
        {
            // Entries that are already set when the client starts are replayed below as adds. This
            // shows the correct sold-out objects and sets up props that are already on display.
            listingObjectNetIds.Callback += OnListingNetIdChanged;
            
            for (int i = 0; i < listingObjectNetIds.Count; i++)
            {
                if (listingObjectNetIds[i] != 0)
                {
                    OnListingNetIdChanged(SyncList<uint>.Operation.OP_ADD, i, 0, listingObjectNetIds[i]);
                }
            }

            // Tooltips are only needed where a local player looks at the interactables.
            sellItemInteractable.CustomTooltipAction += CustomSellTooltipAction;
            restockInteractable.CustomTooltipAction += CustomRestockTooltipAction;
        }
        
        public override void OnStopClient()
        {
            listingObjectNetIds.Callback -= OnListingNetIdChanged;
        }

        #endregion
        
        /// <summary>
        /// Restocks the shop on round finish, resets the restock price
        /// </summary>
        void OnRoundFinished()
        {
            // The price goes back to base after the free restock. PersistShop runs last, so the
            // save holds both the new stock and the base price.
            Restock();
            currentRestockPrice = restockPrice;
            PersistShop();
        }

        /// <summary>
        /// Destroys only props that are still listed and still in the server's spawned table.
        /// Purchased props already have a 0 entry and are left alone. An entry whose object is gone
        /// is just set to 0.
        /// </summary>
        [Server]
        private void ClearAllListingItems()
        {
            for (int i = 0; i < allListings.Length; i++)
            {
                if (listingObjectNetIds[i] != 0)
                {
                    if (NetworkServer.spawned.TryGetValue(listingObjectNetIds[i], out NetworkIdentity propIdentity))
                    {
                        NetworkServer.Destroy(propIdentity.gameObject);
                    }

                    listingObjectNetIds[i] = 0;
                }
            }
        }

        /// <summary>
        /// Runs again on the server the same gold check the client used. The charge is the price
        /// before the increase, and the price rises before the restock and save, so the save holds
        /// the next price.
        /// </summary>
        [Server]
        private void OnTryRestock(Interactable interactable, NetworkIdentity identity)
        {
            if (!CanRequestRestock(identity, interactable)) return;
            
            GameManager.Instance.ModifyGold(-currentRestockPrice);
            currentRestockPrice = currentRestockPrice + restockPriceIncrease;
            Restock();
            PersistShop();
            
            // Show FX for the restock
            RpcOnRestockRequested();
        }

        /// <summary>
        /// True when gold covers the current price. With 2 gold and a price of 3 it returns false.
        /// </summary>
        private bool CanRequestRestock(NetworkIdentity identity, Interactable item)
        {
            // Client side check - also runs on server to match the CanHoldInteractAction signature
            if (GameManager.Instance.Gold < currentRestockPrice) return false;
            return true;
        }

        /// <summary>
        /// isHeld follows affordability, so the hold prompt appears only when the restock can be
        /// paid for.
        /// </summary>
        private void CustomRestockTooltipAction(Interactable interactable, NetworkIdentity identity)
        {
            string formatted = Utility.TryFormat(restockTooltipStr, currentRestockPrice);
            formatted = $"({inputHoldStr}) {formatted}";
            UIManager.Instance.uiTooltip.ShowTooltip(formatted, isHeld: CanRequestRestock(identity, interactable));
        }
        
        /// <summary>
        /// Plays the restock effect on each client at the VFX's own position and the sound at the
        /// restock interactable.
        /// </summary>
        [ClientRpc]
        private void RpcOnRestockRequested()
        {
            if (restockVfx != null)
            {
                restockVfx.Play();
            }
            
            if (!purchaseSfx.IsNull && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(purchaseSfx, restockInteractable.transform.position);
            }
        }
        
        /// <summary>
        /// Restocks all available shop listings
        /// </summary>
        [Server]
        private void Restock()
        {
            // Returns without any change when this instance is not the server.
            if (!isServer) return;
            
            // Clears every listing first, sold-out ones too, so the whole shop is refilled and the
            // previous stock is destroyed.
            ClearAllListingItems();
            
            foreach (Section section in sections)
            {
                // Skip if there are no available props
                if (section.listings.Length == 0 || section.propPool.Length == 0)
                {
                    continue;
                }

                // Picks within a section without repeats until the pool runs out, then fills it
                // again. With two pool props and three listings, the first two listings get
                // different props and the third draws from both again.
                List<Section.Pool> unusedPool = new(section.propPool);

                for (int i = 0; i < section.listings.Length; i++)
                {
                    // Reset pool if we have used all of them
                    if (unusedPool.Count == 0)
                    {
                        unusedPool.AddRange(section.propPool);
                    }

                    // The pick uses each pool entry's weight. A result of -1 ends this section,
                    // and its remaining listings stay at 0 as sold out.
                    int selectIndex = Utility.GetRandomIndex(unusedPool, x => x.weight);
                    if (selectIndex == -1) break;

                    NetworkPuppetProp prop = unusedPool[selectIndex].prop;
                    unusedPool.RemoveAt(selectIndex);

                    // Finds the listing's global index by reference. If the same listing object
                    // appears twice, IndexOf returns its first position.
                    int listingIndex = Array.IndexOf(allListings, section.listings[i]);
                    if (listingIndex != -1)
                    {
                        SpawnListing(listingIndex, prop);
                    }
                }
            }
        }

        [Server]
        private void SpawnListing(int index, NetworkPuppetProp item)
        {
            // The entry was already cleared to 0 by Restock, so this listing shows as sold out.
            if (item == null)
            {
                Debug.LogError($"SpawnListing item is null for index {index}");
                return;
            }

            ShopListing listing = allListings[index];
            
            Vector3 spawnPos = listing.point.position;
            GameObject spawnedProp = GameManager.SpawnNetworkPrefab(item.GetComponent<NetworkIdentity>(), spawnPos, listing.point.rotation);
            
            // Correct height if prop pivot is not centered
            Transform propTransform = spawnedProp.transform;
            Bounds bounds = propTransform.GetWorldBounds();
            // Moves the prop up by the gap between its pivot and the bottom of its bounds. With
            // the pivot at y 1.0 and bounds.min.y at 0.6, it rises by 0.4, and its bottom then
            // sits at the listing point's height.
            propTransform.position += new Vector3(0, propTransform.position.y - bounds.min.y, 0);
            
            NetworkPuppetProp networkProp = spawnedProp.GetComponent<NetworkPuppetProp>();
            
            // Set up the prop as purchasable
            SetUpItemPurchasable(networkProp, true);
            
            // Writing the netId triggers OnListingNetIdChanged on clients, which hides the
            // sold-out object and sets up the prop there.
            listingObjectNetIds[index] = networkProp.netId;
        }

        /// <summary>
        /// Switches a prop between shop item and ordinary physics prop. The server calls it
        /// directly, and clients call it from OnListingNetIdChanged. While it is for sale the prop
        /// is kinematic, invincible, not grabable, has its unstick trigger off, and on the server
        /// carries the immovable tag.
        /// </summary>
        private void SetUpItemPurchasable(NetworkPuppetProp item, bool isPurchasable)
        {
            // Base stuff that are locally set regardless of isServer
            item.IsShopItem = isPurchasable;
            
            if (item.TryGetComponent(out Rigidbody rigidbody))
            {
                rigidbody.isKinematic = isPurchasable;
            }

            if (item.TryGetComponent(out NetworkPhysicsPropDestroy destroy))
            {
                destroy.invincible = isPurchasable;
            }

            if (item.TryGetComponent(out UnstickTrigger unstickTrigger))
            {
                unstickTrigger.enabled = !isPurchasable;
            }

            if (item.TryGetComponent(out IGrabable<NetworkIdentity> grabable))
            {
                grabable.IsGrabable = !isPurchasable;
            }

            if (isServer && item.TryGetComponent(out TaggableObject taggableObject))
            {
                if (isPurchasable)
                {
                    taggableObject.AddTag(TagReferences.ImmovableTag);
                }
                else
                {
                    taggableObject.RemoveTag(TagReferences.ImmovableTag);
                }
            }
            
            if (isPurchasable)
            {
                item.HoldInteractDuration = holdPurchaseDuration;
            }
            
            // Removing the handlers before adding them means repeated calls never subscribe twice.
            // With false, only the removal happens.
            item.CanInteractAction -= DontInteract;
            item.CanHoldInteractAction -= CanPurchaseItem;
            
            // The purchase handler exists only on the server and the tooltip only on clients. A
            // host does both.
            if (isServer)
            {
                item.SvOnHoldInteractAction -= PurchaseItem;
            }
            
            if (isClient)
            {
                item.CustomTooltipAction -= CustomItemTooltipAction;
            }

            if (isPurchasable)
            {
                item.CanInteractAction += DontInteract;
                item.CanHoldInteractAction += CanPurchaseItem;
                
                if (isServer)
                {
                    item.SvOnHoldInteractAction += PurchaseItem;
                }
                
                if (isClient)
                {
                    item.CustomTooltipAction += CustomItemTooltipAction;
                }
            }
            
            // Makes the interactable use the changed flags and handlers at once.
            item.RefreshLocalInteractable();
        }

        /// <summary>
        /// Turns off plain interaction for shop items, so only the hold-to-buy path through
        /// CanPurchaseItem and PurchaseItem is left.
        /// </summary>
        private bool DontInteract(NetworkIdentity identity, Interactable item)
        {
            return false;
        }
        
        /// <summary>
        /// Affordable when gold is at least the price. A price of 0 can be bought with any gold
        /// balance of 0 or more.
        /// </summary>
        private bool CanPurchaseItem(NetworkIdentity identity, Interactable item)
        {
            NetworkPuppetProp networkPuppetProp = item as NetworkPuppetProp;
            return GameManager.Instance.Gold >= networkPuppetProp.purchasePrice;
        }

        private void CustomItemTooltipAction(Interactable item, NetworkIdentity identity)
        {
            NetworkPuppetProp networkPuppetProp = item as NetworkPuppetProp;
            string name = networkPuppetProp.DisplayName;
            bool canPurchase = CanPurchaseItem(null, item);
            // A positive price picks the buy or can't-buy text with name and price. A price of 0
            // or less uses the free text with the name only.
            string formatted = networkPuppetProp.purchasePrice > 0
                ? Utility.TryFormat(canPurchase ? purchaseTooltipStr : cantPurchaseTooltipStr, name, networkPuppetProp.purchasePrice)
                : Utility.TryFormat(purchaseTooltipFreeStr, name);
            UIManager.Instance.uiTooltip.ShowTooltip(formatted, isHeld: canPurchase);
        }
        
        [Server]
        private void PurchaseItem(Interactable item, NetworkIdentity identity)
        {
            // Checks gold again on the server, since the client check may be out of date.
            if (!CanPurchaseItem(identity, item)) return;

            NetworkPuppetProp networkPuppetProp = item as NetworkPuppetProp;
            if (networkPuppetProp == null)
            {
                Debug.LogError($"PurchaseItem networkPuppetProp is null for item {item.name}");
                return;
            }
            
            // Deduct gold from the player
            GameManager.Instance.ModifyGold(-networkPuppetProp.purchasePrice);
            
            // Restore the object into a regular object
            SetUpItemPurchasable(networkPuppetProp, false);

            // Finds the listing by the prop's netId. Setting the entry to 0 below marks it sold
            // out on clients and keeps ClearAllListingItems from destroying the purchased prop.
            int listingIndex = listingObjectNetIds.IndexOf(item.netId);
            if (listingIndex == -1)
            {
                Debug.LogError($"PurchaseItem index {listingIndex} not found for object {item.name}");
            }
            else
            {
                listingObjectNetIds[listingIndex] = 0;
            }

            // Check if it's fully out of stock
            if (listingObjectNetIds.All(x => x == 0))
            {
                OnOutOfStock?.Invoke();
            }
            
            RpcOnPurchaseItem(listingIndex);
            
            // Now pick up the item since it has no parent
            PawnInventory senderInventory = identity.GetComponent<PawnInventory>();
            if (senderInventory != null)
            {
                // The prop was changed back into a normal prop above, so it can be picked up into
                // the buyer's current main-hand slot.
                senderInventory.ServerTryPickup(networkPuppetProp, senderInventory.CurrentMainHandSlot);
            }
            
            OnPurchaseMade?.Invoke(networkPuppetProp);
            // Saves the slot as sold out so a restart does not bring the item back.
            PersistShop();
        }

        [ServerCallback]
        private void OnTrySellItem(Interactable interactable, NetworkIdentity identity)
        {
            if (!identity.TryGetComponent(out Pawn pawn)) return;
            NetworkPuppetProp puppetProp = pawn.PropInteractions.NetworkCurrentRightHandNetworkProp;
            if (puppetProp == null) return;

            int price = GetSellPrice(puppetProp);
            GameManager.Instance.ModifyGold(price);
            
            puppetProp.ServerHandleDestroy();
            // ServerHandleDestroy runs before the network destroy. OnSellItem then receives the
            // prop after its destroy has been requested.
            NetworkServer.Destroy(puppetProp.gameObject);
            
            RpcOnSellItem();
            
            OnSellItem?.Invoke(puppetProp);
        }

        /// <summary>
        /// True for any right-hand prop, so a prop priced at 0 can still be sold for 0 gold.
        /// </summary>
        private bool CanSellItem(NetworkIdentity identity, Interactable item)
        {
            if (!identity.TryGetComponent(out Pawn pawn)) return false;
            NetworkPuppetProp puppetProp = pawn.PropInteractions.NetworkCurrentRightHandNetworkProp;
            if (puppetProp == null) return false;
            return true;
        }

        [Client]
        private void CustomSellTooltipAction(Interactable interactable, NetworkIdentity identity)
        {
            // With nothing to sell, a plain message is shown, and the following checks repeat
            // CanSellItem to get the prop.
            if (!CanSellItem(identity, interactable))
            {
                UIManager.Instance.uiTooltip.ShowTooltip(sellNothingTooltipStr, InputTarget.Interact, false, false);
                return;
            }
            
            if (!identity.TryGetComponent(out Pawn pawn)) return;
            NetworkPuppetProp puppetProp = pawn.PropInteractions.NetworkCurrentRightHandNetworkProp;
            if (puppetProp == null) return;

            string objectName = puppetProp.DisplayName;
            int price = GetSellPrice(puppetProp);
            string formatted = Utility.TryFormat(sellTooltipStr, objectName, price);
            formatted = $"({inputHoldStr}) {formatted}";
            UIManager.Instance.uiTooltip.ShowTooltip(formatted, isHeld: true);
        }

        /// <summary>
        /// A price of 0 or less sells for 0. Otherwise the price is scaled and rounded, with a
        /// floor of 1. A price of 4 at 0.75 gives 3, and a price of 1 at 0.25 rounds to 0 and is
        /// raised to 1. A multiplier of exactly 1 leaves the price unchanged.
        /// </summary>
        private int GetSellPrice(NetworkPuppetProp prop)
        {
            int originalPrice = prop.purchasePrice;
            if (originalPrice <= 0) return 0;

            // Modify the sell price
            if (sellPriceMultiplier != 1)
            {
                originalPrice = Mathf.RoundToInt(originalPrice * sellPriceMultiplier);
                originalPrice = Mathf.Max(originalPrice, 1);
            }
            
            return originalPrice;
        }

        [ClientRpc]
        private void RpcOnPurchaseItem(int index)
        {
            // Moves the shared purchase VFX to the listing that was bought from before playing it.
            Vector3 atPoint = allListings[index].point.position;

            if (purchaseVfx != null)
            {
                purchaseVfx.transform.position = atPoint;
                purchaseVfx.Play();
            }
            
            if (!purchaseSfx.IsNull && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(purchaseSfx, atPoint);
            }
        }

        [ClientRpc]
        private void RpcOnSellItem()
        {
            // A sale plays the purchase effects at the sell interactable's position.
            Vector3 atPoint = sellItemInteractable.transform.position;

            if (purchaseVfx != null)
            {
                purchaseVfx.transform.position = atPoint;
                purchaseVfx.Play();
            }
            
            if (!purchaseSfx.IsNull && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(purchaseSfx, atPoint);
            }
        }

        /// <summary>
        /// Runs on clients for each list change, and for the replayed adds from OnStartClient. The
        /// sold-out object is active exactly when the entry is 0.
        /// </summary>
        private void OnListingNetIdChanged(SyncList<uint>.Operation op, int index, uint oldItem, uint newItem)
        {
            // Enable/disable SoldOut object
            allListings[index].soldOutObj.SetActive(newItem == 0);
            
            // Client-side only mutations
            if (isServer) return;

            // Old item was spawned
            if (oldItem != 0 && NetworkClient.spawned.TryGetValue(oldItem, out NetworkIdentity propIdentity))
            {
                NetworkPuppetProp item = propIdentity.GetComponent<NetworkPuppetProp>();
                SetUpItemPurchasable(item, false);
            }
            
            // New item was spawned
            if (newItem != 0 && NetworkClient.spawned.TryGetValue(newItem, out NetworkIdentity identity))
            {
                NetworkPuppetProp item = identity.GetComponent<NetworkPuppetProp>();
                SetUpItemPurchasable(item, true);
            }
        }

        /// <summary>
        /// Only the hook call matters here. The refresh re-runs the restock interactable's checks
        /// against the new price.
        /// </summary>
        private void OnCurrentRestockPriceChanged(int oldValue, int newValue)
        {
            restockInteractable.RefreshLocalInteractable();
        }

        /// <summary>
        /// Writes one "index:encodedAssetId:soldOutFlag" entry per listing, joined by commas.
        /// Nothing is saved when no SaveManager is available.
        /// </summary>
        [Server]
        private void PersistShop()
        {
            if (!Service.Get(out SaveManager saveManager))
            {
                return;
            }
            
            List<string> serializedListings = new(allListings.Length);
            for (int i = 0; i < allListings.Length; i++)
            {
                bool isSoldOut = listingObjectNetIds[i] == 0;
                uint assetId = 0;
                
                // An entry with a netId that is no longer spawned is saved with asset id 0 and
                // flag 0. TryRestoreShop treats asset id 0 as an empty slot.
                if (!isSoldOut && NetworkServer.spawned.TryGetValue(listingObjectNetIds[i], out NetworkIdentity identity))
                {
                    assetId = identity.assetId;
                }
                
                string encoded = PropPersistence.AssetIdToString(assetId);
                serializedListings.Add($"{i}:{encoded}:{(isSoldOut ? 1 : 0)}");
            }
            
            // Persist active listings
            saveManager.SetString("GAME.SHOP_ACTIVE", string.Join(",", serializedListings));
            // Persist restock price
            saveManager.SetInt("GAME.SHOP_RESTOCK_PRICE", currentRestockPrice);
        }

        [Server]
        private bool TryRestoreShop()
        {
            // Returning false makes OnStartServer restock and save instead, which happens here
            // when there is no SaveManager or no saved string.
            if (!Service.Get(out SaveManager saveManager)) return false;

            // ====== Restores the active shop listings ======
            if (!saveManager.TryGetString("GAME.SHOP_ACTIVE", out string activeString) || string.IsNullOrEmpty(activeString))
            {
                return false;
            }
            
            string[] serializedItems = activeString.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (serializedItems.Length == 0) 
            {
                return false;
            }

            // Listings missing from the string, or with a bad index or too few fields, stay at 0
            // after this clear and show as sold out.
            ClearAllListingItems();
            for (int i = 0; i < serializedItems.Length; i++)
            {
                string[] itemData = serializedItems[i].Split(':');
                if (itemData.Length < 3 || 
                    !int.TryParse(itemData[0], out int index) ||
                    index < 0 || index >= allListings.Length)
                {
                    continue;
                }

                PropPersistence.TryParseAssetId(itemData[1], out uint assetId);
                
                // Only the text "1" means sold out. A sold-out flag or an asset id of 0 leaves the
                // slot empty.
                bool isSoldOut = itemData[2] == "1";
                if (isSoldOut || assetId == 0)
                {
                    listingObjectNetIds[index] = 0;
                    continue;
                }
                
                // An asset id with no matching network prefab leaves the slot empty.
                if (!GameManager.Instance.TryGetNetworkPrefabFromAssetId(assetId, out NetworkIdentity prefabIdentity))
                {
                    listingObjectNetIds[index] = 0;
                    continue;
                }
                
                // Falls back to the shop's own transform when the listing has no point. Unlike
                // SpawnListing, no bounds-based height correction is done here.
                Transform spawnPoint = allListings[index]?.point;
                Vector3 pos = spawnPoint != null ? spawnPoint.position : transform.position;
                Quaternion rot = spawnPoint != null ? spawnPoint.rotation : transform.rotation;
                GameObject spawnedObj = GameManager.SpawnNetworkPrefab(prefabIdentity, pos, rot);
                
                if (spawnedObj != null)
                {
                    NetworkIdentity spawnedIdentity = spawnedObj.GetComponent<NetworkIdentity>();
                    listingObjectNetIds[index] = spawnedIdentity != null ? spawnedIdentity.netId : 0;

                    NetworkPuppetProp networkProp = spawnedObj.GetComponent<NetworkPuppetProp>();
                    if (networkProp != null)
                    {
                        SetUpItemPurchasable(networkProp, true);
                    }
                }
                else
                {
                    listingObjectNetIds[index] = 0;
                }
            }

            // Returns true even if every entry came back empty. A negative or missing saved price
            // keeps the value Awake set.
            if (saveManager.TryGetInt("GAME.SHOP_RESTOCK_PRICE", out int savedRestockPrice) &&
                savedRestockPrice >= 0)
            {
                currentRestockPrice = savedRestockPrice;
            }

            return true;
        }

        /// <summary>
        /// A group of listings filled from one weighted prop pool by Restock.
        /// </summary>
        [Serializable]
        public class Section
        {
            [Tooltip("List of available listings")]
            public ShopListing[] listings;
            
            [Serializable]
            public class Pool
            {
                /// <summary>
                /// weight is the value Restock passes to Utility.GetRandomIndex for the weighted
                /// pick, and the inspector limits it to the range 0 to 1.
                /// </summary>
                public NetworkPuppetProp prop;
                public EventReference purchaseSfx;
                [Range(0, 1)] public float weight = 1;
            }
            
            [Inline] public Pool[] propPool;
        }
    }
}
