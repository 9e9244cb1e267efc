/*
 * Turns a wand prop into a torch whose lit state is a server-owned SyncVar. Changes happen through
 * TryLightTorch and ExtinguishTorch, directly on the server or through the Cmd wrappers. The isLit
 * hook runs on clients and at client start, and it builds or tears down the spring-follow tip
 * light, the emission keyword, the tip effects, the looping sound, the pickup sound and the item
 * data. A separate RPC plays a one-shot ignite or extinguish sound. Spell charges follow the lit
 * state, and hold and inventory transitions switch the ignite collider, the light's visibility and
 * the loop sound.
 */
#region

using FMODUnity;
using Mirror;
using UnityEngine;

#endregion

namespace ZALVIFEN
{
    /// <summary>
    ///     Puppet prop that can light and extinguish torches, igniting other torches at the tip collider.
    /// </summary>
    public class NetworkPuppetTorchProp : NetworkPuppetWandProp, IIgnitable
    {
        [Header("Torch Settings")]
        [SerializeField]
        private ItemData unlitTorchData;

        [SerializeField]
        private ItemData litTorchData;

        /// <summary>
        /// Changed only through NetworkisLit in TryLightTorch and ExtinguishTorch, each of which
        /// returns early when the value would not change.
        /// </summary>
        [SyncVar(hook = nameof(OnLitStateChanged))]
        [SerializeField]
        private bool isLit;
        public bool NetworkisLit { get => isLit; set => isLit = value; }

        [Header("Steering Light Settings")]
        [SerializeField]
        private SpringFollow steeringLightPrefab;

        [Header("References")]
        [SerializeField]
        private GameObject tipFxHolder;

        [SerializeField]
        private GameObject pickedUpIgniteCollider;

        [SerializeField]
        private Renderer torchRenderer;

        [Header("Sfx")]
        [SerializeField]
        private EventReference pickupLitSfx;

        [SerializeField]
        private EventReference pickupUnlitSfx;

        [SerializeField]
        private EventReference igniteSfx;

        [SerializeField]
        private EventReference extinguishSfx;

        [SerializeField]
        private EventReference litLoopSfx;

        /// <summary>
        /// The single spawned tip-light instance. It is null when unlit, and CreateTorchLight only
        /// spawns one when this is null.
        /// </summary>
        private SpringFollow followClipped;

        /// <summary>
        /// The lit loop sound. Each start is guarded with isValid so a second loop is not layered
        /// on top, and it is stopped with fade-out and released on extinguish, inventory entry and
        /// client stop.
        /// </summary>
        private FMOD.Studio.EventInstance loopEventInstance;

        public bool IsLit => isLit;

        public override bool IsUsable => true;

        public override void OnStartServer()
        {
            base.OnStartServer();

            // Aligns charges with the spawned state: a torch that starts lit gets full charges,
            // and an unlit one gets zero.
            if (isLit)
                spell.SetFullCharges();
            else
                spell.SetCurrentCharges(0);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Runs the hook by hand with the current value, so a newly started client builds its
            // visuals, audio and item data from the spawned state.
            OnLitStateChanged(isLit, isLit);
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            DestroyTorchLight();
            if (loopEventInstance.isValid())
            {
                loopEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                loopEventInstance.release();
            }
        }

        private void FixedUpdate()
        {
            // While lit, the light copies the mesh root's visibility, so a hidden mesh also hides
            // its light.
            if (isLit && followClipped != null && puppetProp.meshRoot != null)
            {
                bool shouldBeActive = puppetProp.meshRoot.gameObject.activeInHierarchy;
                if (shouldBeActive != followClipped.gameObject.activeSelf) followClipped.gameObject.SetActive(shouldBeActive);
            }
        }

        /// <summary>
        ///     Server: set torch ignited or extinguished.
        /// </summary>
        public bool SetIgnited(bool ignited)
        {
            // Returns false and changes nothing on clients. On the server it returns true even if
            // the torch was already in the requested state.
            if (!isServer) return false;

            if (ignited)
                TryLightTorch();
            else
                ExtinguishTorch();
            return true;
        }

        /// <summary>
        ///     Server: try to light this torch.
        /// </summary>
        [Server]
        public void TryLightTorch()
        {
            // An already-lit torch is left as is: no charge refill and no RPC, so the ignite sound
            // does not repeat.
            if (isLit) return;

            NetworkisLit = true;

            if (spell != null) spell.SetFullCharges();

            RpcOnSetLit();
        }

        /// <summary>
        ///     Server: extinguish this torch.
        /// </summary>
        [Server]
        public void ExtinguishTorch()
        {
            if (isLit)
            {
                NetworkisLit = false;
                // Extinguishing leaves charges untouched. Only lighting refills them.
                RpcOnSetLit();
            }
        }

        /// <summary>
        ///     Client: requests the server to light this torch.
        /// </summary>
        [Command]
        public void CmdTryLightTorch()
        {
            TryLightTorch();
        }

        /// <summary>
        ///     Client: requests the server to extinguish this torch.
        /// </summary>
        [Command]
        public void CmdExtinguishTorch()
        {
            ExtinguishTorch();
        }

        /// <summary>
        ///     Client RPC: wielder has ignited or extinguished this torch.
        /// </summary>
        [ClientRpc]
        private void RpcOnSetLit()
        {
            // The client's own isLit value decides which one-shot sound plays.
            if (isLit)
            {
                if (Service.Get(out AudioManager audioMan))
                    audioMan.PlayEvent(igniteSfx, transform.position, 1f, true, transform, true);
            }
            else
            {
                if (Service.Get(out AudioManager audioMan))
                    audioMan.PlayEvent(extinguishSfx, transform.position, 1f, true, transform, true);
            }
        }

        /// <summary>
        ///     Client hook: called when isLit SyncVar changes.
        /// </summary>
        private void OnLitStateChanged(bool oldValue, bool newValue)
        {
            if (newValue)
            {
                CreateTorchLight();
                EnableLitRenderer();
                tipFxHolder.SetActive(true);

                // Guarded so that a loop already started by OnPickedUp is not duplicated.
                if (!loopEventInstance.isValid() && Service.Get(out AudioManager audioMan))
                    loopEventInstance = audioMan.PlayLoopingEvent(litLoopSfx, transform.position, 1f, true, transform, true);

                // Switching interactEvent makes later pickups play the lit or unlit pickup sound.
                interactEvent = pickupLitSfx;
            }
            else
            {
                DestroyTorchLight();
                DisableLitRenderer();
                tipFxHolder.SetActive(false);

                if (loopEventInstance.isValid())
                {
                    loopEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    loopEventInstance.release();
                }

                interactEvent = pickupUnlitSfx;
            }

            // Item data is swapped for every change, and NotifyItemDataChanged then tells
            // listeners about the new data.
            itemData = newValue ? litTorchData : unlitTorchData;
            NotifyItemDataChanged();
        }

        private void CreateTorchLight()
        {
            // Returns early when unlit, and spawns only if no light exists yet, so repeated hook
            // calls keep a single instance.
            if (!isLit) return;
            if (steeringLightPrefab != null && tipFxHolder != null && followClipped == null)
            {
                // The light is spawned at the tip position without a parent, and Initialize hands
                // it the tip transform to follow.
                GameObject lightInstance = Instantiate(steeringLightPrefab.gameObject, tipFxHolder.transform.position, Quaternion.identity);
                followClipped = lightInstance.GetComponent<SpringFollow>();
                followClipped.Initialize(tipFxHolder.transform);
            }
        }

        private void DestroyTorchLight()
        {
            if (followClipped != null)
            {
                Destroy(followClipped.gameObject);
                followClipped = null;
            }
        }

        private void EnableLitRenderer()
        {
            // The _EMISSIONOVERLAY_ON keyword switches on the emission overlay. Accessing
            // .material works on this renderer's own material instance.
            if (torchRenderer != null) torchRenderer.material.EnableKeyword("_EMISSIONOVERLAY_ON");
        }

        private void DisableLitRenderer()
        {
            if (torchRenderer != null) torchRenderer.material.DisableKeyword("_EMISSIONOVERLAY_ON");
        }

        protected override void OnPickedUp(PropStateData stateData)
        {
            base.OnPickedUp(stateData);
            // The ignite collider is active only while the torch is held or out of the inventory.
            // Drop and inventory entry switch it off.
            pickedUpIgniteCollider.SetActive(true);

            // Restarts the loop for a lit torch, because entering the inventory stops it without
            // changing isLit.
            if (isLit && !loopEventInstance.isValid() && Service.Get(out AudioManager audioMan))
                loopEventInstance = audioMan.PlayLoopingEvent(litLoopSfx, transform.position, 1f, true, transform, true);
        }

        protected override void OnDropped(PropStateData stateData)
        {
            base.OnDropped(stateData);
            pickedUpIgniteCollider.SetActive(false);
        }

        protected override void OnEnteredInventory(PropStateData stateData)
        {
            base.OnEnteredInventory(stateData);
            pickedUpIgniteCollider.SetActive(false);

            // The light is hidden but kept, and OnExitedInventory shows it again if the torch is
            // still lit.
            if (followClipped != null) followClipped.gameObject.SetActive(false);

            if (loopEventInstance.isValid())
            {
                loopEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                loopEventInstance.release();
            }
        }

        protected override void OnExitedInventory(PropStateData stateData)
        {
            base.OnExitedInventory(stateData);
            pickedUpIgniteCollider.SetActive(true);

            if (followClipped != null && isLit)
            {
                followClipped.gameObject.SetActive(true);
            }
        }
    }
}
