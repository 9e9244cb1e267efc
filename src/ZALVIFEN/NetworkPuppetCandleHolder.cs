/*
 * Candle prop that burns down only while it is lit and held, then goes out on the server. isLit is
 * a SyncVar whose hook, OnLitStateChanged, spawns or destroys a spring-following light, starts or
 * stops a looping sound, and swaps the pickup sound and item data. SvExtinguishCandle clears the
 * flag, and an RPC plays the one-shot sound and effect. The server resets litTimer to litDuration
 * when it starts. Server and clients both count it down in Update, and the server's synced value
 * replaces each client's. The pick-up, drop and inventory overrides set the held flag and hide or
 * show the light.
 */
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;
using ZALVIFEN;

namespace ZALVIFEN
{
    public class NetworkPuppetCandleHolder : NetworkPuppetProp
    {
        [Header("Candle Settings")]
        [SerializeField] private ItemData unlitData;
        [SerializeField] private ItemData litData;
        [SerializeField] private float litDuration = 10f;
        [SerializeField] private GameObject[] progressObjs;
        /// <summary>
        /// A change made on the server runs OnLitStateChanged on clients. OnStartClient also calls
        /// the hook directly for the state present at spawn.
        /// </summary>
        [SyncVar(hook = nameof(OnLitStateChanged))]
        [SerializeField] private bool isLit;

        [Header("References")]
        [SerializeField] private SpringFollow steeringLightPrefab;
        [SerializeField] private Transform lightTip;
        [SerializeField] private GameObject extinguishVfx;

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

        private SpringFollow followClipped;
        private EventInstance loopEventInstance;
        private bool beingHeld = false;

        /// <summary>
        /// Index of the progress object currently shown. ClUpdateCandleProgress only toggles
        /// objects when the computed index differs from this.
        /// </summary>
        private int progressObjIndex = 0;
        [SyncVar]
        private float litTimer = 0f;

        public override void OnStartServer()
        {
            base.OnStartServer();
            litTimer = litDuration;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Passes the same value as old and new, so a client joining while the candle is
            // already lit gets its light, loop sound and item data set up.
            OnLitStateChanged(isLit, isLit);
            ClUpdateCandleProgress();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();

            // The light is a separately instantiated object and the loop sound a separate FMOD
            // instance, so both are released here when the client stops.
            DestroyCandleLight();

            if (loopEventInstance.isValid())
            {
                loopEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                loopEventInstance.release();
            }
        }

        private void Update()
        {
            if (isLit && beingHeld)
            {
                // Also runs on clients so the progress display moves between syncs. The synced
                // server value then replaces this local countdown.
                litTimer = litTimer - Time.deltaTime;

                // Only the server ends the burn. Clients wait for isLit to sync.
                if (litTimer <= 0 && isServer)
                {
                    SvExtinguishCandle();
                }

                if (isClient)
                {
                    ClUpdateCandleProgress();
                }
            }
        }

        [Server]
        private void SvExtinguishCandle()
        {
            isLit = false;
            litTimer = 0f;
            RpcOnSetLit();
        }

        [ClientRpc]
        private void RpcOnSetLit()
        {
            // Reads this client's isLit when the RPC arrives to choose between the ignite and
            // extinguish sounds.
            if (isLit)
            {
                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(igniteSfx, transform.position, 1f, true, transform);
                }
            }
            else
            {
                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(extinguishSfx, transform.position, 1f, true, transform);
                }

                if (extinguishVfx != null)
                {
                    extinguishVfx.SetActive(true);
                }
            }
        }

        private void OnLitStateChanged(bool oldValue, bool newValue)
        {
            if (newValue)
            {
                CreateTorchLight();

                // The validity check stops a repeated lit notification from starting a second loop
                // instance.
                if (!loopEventInstance.isValid() && Service.Get(out AudioManager audioManager))
                {
                    loopEventInstance = audioManager.PlayLoopingEvent(litLoopSfx, transform.position, 1f, true, transform);
                }

                interactEvent = pickupLitSfx;
            }
            else
            {
                DestroyCandleLight();

                if (loopEventInstance.isValid())
                {
                    loopEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    loopEventInstance.release();
                }

                interactEvent = pickupUnlitSfx;
            }

            itemData = newValue ? litData : unlitData;
            NotifyItemDataChanged();
        }

        private void ClUpdateCandleProgress()
        {
            if (progressObjs == null || progressObjs.Length == 0)
            {
                return;
            }

            // Avoids dividing by zero in the index calculation below.
            if (litDuration == 0f)
            {
                return;
            }

            // Maps the remaining fraction onto the array. With 5 objects and a litDuration of 10,
            // a timer of 10 gives 4, a timer of 6 gives ceil(0.6*4)=3, and a timer of 0 gives 0.
            // Because this rounds up, the lowest object is reached only when the timer hits zero.
            int newIndex = Mathf.CeilToInt((Mathf.Clamp01(litTimer / litDuration)) * (progressObjs.Length - 1));
            if (progressObjIndex == newIndex)
            {
                return;
            }

            progressObjIndex = newIndex;

            for (int i = 0; i < progressObjs.Length; i++)
            {
                if (progressObjs[i] != null)
                {
                    progressObjs[i].SetActive(i == progressObjIndex);
                }
            }
        }

        private void CreateTorchLight()
        {
            // Requiring followClipped to be null prevents a second light if the hook runs more
            // than once while lit.
            if (steeringLightPrefab != null && lightTip != null && followClipped == null && isLit)
            {
                GameObject instantiatedSteerLight = Instantiate(steeringLightPrefab.gameObject, lightTip.position, Quaternion.identity);
                followClipped = instantiatedSteerLight.GetComponent<SpringFollow>();
                // The light is not parented to the candle. Initialize makes it spring toward the
                // tip, which is why it must be hidden and destroyed explicitly elsewhere.
                followClipped.Initialize(lightTip);
            }
        }

        private void DestroyCandleLight()
        {
            if (followClipped != null)
            {
                Destroy(followClipped.gameObject);
                followClipped = null;
            }
        }

        protected override void OnPickedUp(PropStateData stateData)
        {
            base.OnPickedUp(stateData);
            // Only held candles burn down, so Update stops the countdown whenever this flag is
            // false.
            beingHeld = true;
        }

        protected override void OnDropped(PropStateData stateData)
        {
            base.OnDropped(stateData);
            beingHeld = false;
        }

        protected override void OnEnteredInventory(PropStateData stateData)
        {
            base.OnEnteredInventory(stateData);
            beingHeld = false;

            // Hide instantiated light when entering inventory
            if (followClipped != null)
            {
                followClipped.gameObject.SetActive(false);
            }
        }

        protected override void OnExitedInventory(PropStateData stateData)
        {
            base.OnExitedInventory(stateData);
            // Leaving the inventory counts as held, so the countdown resumes.
            beingHeld = true;

            // Show instantiated light if candle was demounted from tree mount point while in inventory
            if (followClipped != null && isLit)
            {
                followClipped.gameObject.SetActive(true);
            }
        }

        public override bool Weaved()
        {
            return true;
        }
    }
}
