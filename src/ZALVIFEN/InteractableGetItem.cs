/*
 * Gives the interacting pawn a newly spawned prop. On the server, each interaction spawns the
 * configured NetworkPuppetProp half a unit in front of the pawn, then asks the pawn's inventory to
 * pick it up. An optional stock count limits how many can be taken. Stock syncs to clients, blocks
 * interaction at zero through CanInteract, and refills to maxStock at server start and, if
 * enabled, when each round finishes.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class InteractableGetItem : Interactable
    {
        [Header("Item Settings")]
        [SerializeField] NetworkPuppetProp networkPuppetProp;

        [SerializeField] bool hasStock;
        [SerializeField] GameObject[] stockProgressObjects; // Each level up is if we have less than one level of resource collected
        /// <summary>
        /// The inspector minimum keeps the divisor in OnStockChanged at 1 or more.
        /// </summary>
        [SerializeField][Min(1f)] int maxStock;
        [SerializeField] bool restockOnRoundEnd;


        [SyncVar(hook = nameof(OnStockChanged))] int stock;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The base class raises this event only on the server, either after a client command
            // has passed CanInteract or when a host calls Interact directly.
            SvOnInteractAction += SvOnInteract;

            if (hasStock)
            {
                Restock();

                if (restockOnRoundEnd)
                {
                    GameManager.OnRoundFinishedAction += Restock;
                }
            }
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (hasStock && restockOnRoundEnd)
            {
                GameManager.OnRoundFinishedAction -= Restock;
            }
        }

        void Restock()
        {
            if (isServer)
            {
                stock = maxStock;
            }
        }

        public override bool CanInteract(NetworkIdentity identity)
        {
            if (hasStock && stock <= 0) { return false; }
            return base.CanInteract(identity);
        }

        private void SvOnInteract(Interactable interactable, NetworkIdentity identity)
        {
            if (identity == null) { return; }
            if (!identity.TryGetComponent<Pawn>(out var pawn)) { return; }

            if (hasStock)
            {
                // The check is repeated here because a host's direct Interact reaches this handler
                // without going through CanInteract.
                if (stock <= 0) { return; }
                stock--;
            }

            var gameObject = GameManager.SpawnNetworkPrefab(networkPuppetProp.GetComponent<NetworkIdentity>(), pawn.transform.position + (pawn.transform.forward * 0.5f), pawn.transform.rotation);

            NetworkPuppetProp puppetProp = gameObject.GetComponent<NetworkPuppetProp>();
            pawn.Inventory.ServerTryPickup(puppetProp);
        }

        void OnStockChanged(int oldValue, int newValue)
        {
            // Example: with four progress objects, maxStock 4 and stock 2, progress is 0.5, so
            // thresholds 0, 0.25, 0.5 and 0.75 show only the first two objects; stock 0 hides all
            // of them.
            float stockProgress = (float)newValue / maxStock;
            for (int i = 0; i < stockProgressObjects.Length; i++)
            {
                bool showObject = (float)i / stockProgressObjects.Length < stockProgress;
                stockProgressObjects[i].SetActive(showObject);
            }

            // If the local player is looking at this object, it is re-hovered so the tooltip's
            // enabled state follows the new stock.
            RefreshLocalInteractable();
        }


    }
}
