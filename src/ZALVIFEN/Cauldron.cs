/*
 * Runs a networked brewing station. Physics triggers collect props into an ingredient list, an
 * interaction starts a timed brew, and a finished brew hands result props to players who hold an
 * empty container. The server owns the state machine (Idle to Brewing to Finished, then back to
 * Idle) and syncs the state, result asset id, remaining count and success flag to clients, whose
 * hooks drive the liquid colour, particles and interactable. Each peer builds its own ingredient
 * list from its own trigger events and runs its own brew timer, but only the server acts on them.
 * Adding or removing an ingredient mid-brew cancels the brew.
 */
using FMOD.Studio;
using FMODUnity;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Utilities;

namespace ZALVIFEN
{
    public class Cauldron : NetworkBehaviour
    {
        /// <summary>
        /// Brewing leaves only through EndBrewing (back to Idle) or CompleteBrewing (to Finished).
        /// Finished returns to Idle when the results run out or the cauldron is emptied with a hold
        /// interaction.
        /// </summary>
        public enum State
        {
            Idle, Brewing, Finished
        }

        [Header("References")]
        [SerializeField] RecipeSO[] recipes;
        [Tooltip("When a brew ingredients doesnt belong to any recipe, use a random object from this list")]
        [SerializeField] NetworkPuppetProp[] garbageResults;
        /// <summary>
        /// Number of results a failed brew yields. With the default of 1, the first retrieval drops
        /// resultCount to 0 and ends the brew.
        /// </summary>
        [SerializeField, Min(1)] int garbageResultCount = 1;
        /// <summary>
        /// CanRetrieveResult matches these by prefab asset id, so any spawned instance of a listed
        /// prefab counts as a container.
        /// </summary>
        [Tooltip("As well as empty potion components, also consider any props in this as empty containers")]
        [SerializeField] NetworkPuppetProp[] emptyContainerProps;

        [Header("Components")]
        [SerializeField] Interactable interactable;

        [Header("Translation Keys")]
        [SerializeField] string beginBrewingTooltipKey;
        [SerializeField] string needIngredientsTooltipKey;
        [SerializeField] string needEmptyContainerTooltipKey;
        [SerializeField] string fillWithTooltipKey;
        [SerializeField] string emptyCauldronTooltipKey;
        [SerializeField] string holdTooltipKey;

        [Header("Config")]
        [SerializeField, Min(0.01f)] float brewDuration = 5f;
        /// <summary>
        /// Both forces are applied on every physics step in OnTriggerStay as accelerations, so they
        /// move light and heavy bodies the same way.
        /// </summary>
        [SerializeField] float ingredientFloatForce = 5f;
        [SerializeField] float ingredientTorqueForce = 5f;

        [Header("FX Config")]
        [SerializeField] string liquidBoilIntensityPropertyName;
        [SerializeField] AnimationCurve boilIntensityCurve;
        [SerializeField] Color brewingColor;
        [SerializeField] Color defaultFinishedSuccessColor;
        [SerializeField] Color defaultFinishedFailColor;
        [SerializeField] float boilIntensityLerpSpeed = 5f;
        /// <summary>
        /// Seconds before the end of the brew at which clients start the success or fail sound.
        /// With a duration of 5 and an offset of 1, the sound starts once the local timer reaches
        /// 4.
        /// </summary>
        [SerializeField] float brewFinishStartOffset = 1f;

        [Header("FX")]
        [SerializeField] ParticleSystem brewingVfx;
        [SerializeField] Renderer brewingLiquidRenderer;
        [SerializeField] ParticleSystem finishedVfx;
        [SerializeField] ParticleSystem ingredientAddedVfx;

        [Header("SFX")]
        [SerializeField] EventReference ingredientAddedSfx;
        [SerializeField] EventReference brewingStartSfx;
        [SerializeField] EventReference brewingSuccessSfx;
        [SerializeField] EventReference brewingFailSfx;

        /// <summary>
        /// Set and read only on the server. Clients find the result prefab again from
        /// brewPropAssetId.
        /// </summary>
        NetworkPuppetProp resultPrefab;
        /// <summary>
        /// Synced so clients can pick the success or fail sound before the brew completes.
        /// </summary>
        [SyncVar] bool recipeSuccess;
        [SyncVar(hook = nameof(OnStateChanged))] State state;
        /// <summary>
        /// Zero means no pending result. EndBrewing resets it, and the Finished tooltip returns
        /// early on zero.
        /// </summary>
        [SyncVar(hook = nameof(OnBrewPropAssetIdChanged))] uint brewPropAssetId;
        /// <summary>
        /// Decremented once per retrieval. The tooltip shows it, so its hook refreshes the
        /// interactable.
        /// </summary>
        [SyncVar(hook = nameof(OnResultCountChanged))] int resultCount;
        /// <summary>
        /// Not synced. Each peer adds to it in FixedUpdate while in Brewing, and OnStateChanged
        /// resets it on any state other than Brewing.
        /// </summary>
        float brewTimer;

        /// <summary>
        /// Entries become null when an ingredient is destroyed, for example by CompleteBrewing on
        /// the server. FixedUpdate prunes them.
        /// </summary>
        List<NetworkIdentity> currentIngredients = new List<NetworkIdentity>();

        /// <summary>
        /// Lets FixedUpdate skip pruning when nothing is inside, and chooses between the begin and
        /// need-ingredients tooltips.
        /// </summary>
        bool anyIngredients;
        float lerpedBoilIntensity;
        int liquidBoilIntensityProperty;

        /// <summary>
        /// Kept so RpcOnBrewingStart and RpcOnBrewingStopped can stop a previous start or finish
        /// sound before it overlaps a new one.
        /// </summary>
        EventInstance _brewingStartInstance;
        EventInstance _brewingFinishInstance;

        // Translator cache
        string _beginBrewingTooltipStr;
        string _needIngredientsTooltipStr;
        string _needEmptyContainerTooltipStr;
        string _fillWithTooltipStr;
        string _emptyCauldronTooltipStr;
        string _holdTooltipStr;

        public static event Action<Cauldron, bool> OnBrewingFinished;

        void Awake()
        {
            interactable.interactCastFreeHand = false;

            // Caches the shader property id so the per-frame SetFloat in ClUpdateBrewingFx avoids
            // a string lookup.
            liquidBoilIntensityProperty = Shader.PropertyToID(liquidBoilIntensityPropertyName);
        }

        void Start()
        {
            // Subscribed for the object's whole lifetime on every peer, unlike the server-only
            // interaction handlers and the client-only tooltip handler.
            interactable.CanHoldInteractAction += CanHoldInteract;
        }

        void OnDestroy()
        {
            interactable.CanHoldInteractAction -= CanHoldInteract;
        }

        public override void OnStartServer()
        {
            interactable.SvOnInteractAction += OnInteractAction;
            interactable.SvOnHoldInteractAction += OnHoldInteractAction;
        }

        public override void OnStopServer()
        {
            interactable.SvOnInteractAction -= OnInteractAction;
            interactable.SvOnHoldInteractAction -= OnHoldInteractAction;
        }

        public override void OnStartClient()
        {
            // Force refresh visuals
            OnStateChanged(state, state);

            interactable.CustomTooltipAction += CustomTooltipAction;

            // Subscribe to language changed
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged += OnLanguageChanged;
                // Fills the string caches for the current language, because the event only fires
                // on later changes.
                OnLanguageChanged(localisationManager.CurrentTranslator);
            }
        }

        void OnLanguageChanged(Translator translator)
        {
            _beginBrewingTooltipStr = translator.Translate(beginBrewingTooltipKey);
            _needIngredientsTooltipStr = translator.Translate(needIngredientsTooltipKey);
            _needEmptyContainerTooltipStr = translator.Translate(needEmptyContainerTooltipKey);
            _fillWithTooltipStr = translator.Translate(fillWithTooltipKey);
            _emptyCauldronTooltipStr = translator.Translate(emptyCauldronTooltipKey);
            _holdTooltipStr = translator.Translate(holdTooltipKey);
        }

        public override void OnStopClient()
        {
            interactable.CustomTooltipAction -= CustomTooltipAction;

            // Unsub from language changed
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        void FixedUpdate()
        {
            // Skips the scan entirely while the list is known to be empty.
            if (anyIngredients)
            {
                // Iterates backwards so RemoveAt and RemoveIngredient do not shift entries that
                // have not been visited yet.
                for (int i = currentIngredients.Count - 1; i >= 0; i--)
                {
                    // A destroyed ingredient is dropped directly. Its invulnerability lock is not
                    // released here because the object no longer exists.
                    if (currentIngredients[i] == null)
                    {
                        currentIngredients.RemoveAt(i);
                        continue;
                    }
                    else if (!IsValidIngredient(currentIngredients[i]))
                    {
                        // A prop that leaves the idle prop state while inside is removed. This
                        // also releases its lock and, on the server, cancels a running brew.
                        RemoveIngredient(currentIngredients[i]);
                    }
                }

                anyIngredients = currentIngredients.Count > 0;
            }

            if (state == State.Brewing)
            {
                // Stop brewing if no ingredients
                if (isServer && currentIngredients.Count == 0)
                {
                    EndBrewing();
                    RpcOnBrewingStopped();
                }

                // Clients advance their own copy too, so the boil effect and finish sound track
                // progress without syncing the timer.
                brewTimer += Time.fixedDeltaTime;

                if (isClient)
                {
                    ClUpdateBrewingFx();
                }
                // With a duration of 5 and a fixed step of 0.02, completion comes after about 250
                // physics steps.
                if (isServer && brewTimer >= brewDuration)
                {
                    CompleteBrewing();
                }
            }
        }

        void Update()
        {
            if (isClient)
            {
                // Runs every frame as well as every physics step, so the lerped boil intensity
                // eases at frame rate.
                ClUpdateBrewingFx();

                // Checking the instance's validity stops the finish sound from being restarted on
                // every frame during the final offset window.
                if (state == State.Brewing && brewDuration - brewTimer <= brewFinishStartOffset &&
                    !_brewingFinishInstance.isValid() && Service.Get(out AudioManager audioManager))
                {
                    _brewingFinishInstance = audioManager.PlayEvent(
                        recipeSuccess ? brewingSuccessSfx : brewingFailSfx,
                        transform.position);
                }
            }
        }

        void OnTriggerEnter(Collider other)
        {
            // A trigger may hit a child collider, so the lookup falls back to the root object's
            // NetworkIdentity.
            if (!other.TryGetComponent(out NetworkIdentity entity) &&
                !other.transform.root.TryGetComponent(out entity))
                return;

            if (!IsValidIngredient(entity))
                return;

            // An object with several colliders fires an enter event for each one. The Contains
            // check keeps it to a single entry, and a single lock increment.
            if (currentIngredients.Contains(entity))
                return;

            AddIngredient(entity);
        }

        void OnTriggerExit(Collider other)
        {
            // Any collider leaving removes the whole entity. RemoveIngredient still ends a running
            // brew on the server even when the entity was not in the list.
            if (!other.TryGetComponent(out NetworkIdentity entity) &&
                !other.transform.root.TryGetComponent(out entity))
                return;

            RemoveIngredient(entity);
        }

        void OnTriggerStay(Collider other)
        {
            // Applies to every non-kinematic body inside the trigger, not only to valid
            // ingredients, except those tagged or layered to be ignored.
            if (other.attachedRigidbody != null)
            {
                if (other.CompareTag("IgnoreCollision"))
                    return;

                if (other.gameObject.layer == TagLayerManager.GibsLayer)
                    return;

                if (other.attachedRigidbody.isKinematic)
                    return;

                other.attachedRigidbody.AddForce(Vector3.up * ingredientFloatForce, ForceMode.Acceleration);
                // Torque around the object's own right axis makes floating items tumble while the
                // upward acceleration keeps them bobbing.
                other.attachedRigidbody.AddTorque(other.transform.right * ingredientTorqueForce, ForceMode.Acceleration);
            }
        }

        bool IsValidIngredient(NetworkIdentity entity)
        {
            // You cant add objects with items inside of it
            if (entity.TryGetComponent(out NetworkPuppetProp prop) && prop.CurrentState.state != PropState.Idle)
                return false;

            // Identities without a NetworkPuppetProp are always accepted.
            return true;
        }

        void AddIngredient(NetworkIdentity entity)
        {
            // The lock is a counter, so it can overlap other holders of the lock. Each add
            // increments it exactly once, and RemoveIngredient balances it.
            if (entity.TryGetComponent(out NetworkPhysicsPropDestroy propDestroy))
                propDestroy.InvulnerableLocks++;

            currentIngredients.Add(entity);
            anyIngredients = true;

            // Any change to the contents cancels a brew in progress, so the result, chosen when
            // the brew begins, can never differ from what is inside.
            if (isServer && state == State.Brewing)
            {
                EndBrewing();
                RpcOnBrewingStopped();
            }

            if (isClient)
            {
                // Plays the splash at the ingredient's position on the local client, driven by
                // that client's own trigger rather than an RPC.
                ClPlayIngredientAddedSfx(entity.transform.position);

                // Refresh interactable to possibly update tooltip
                interactable.RefreshLocalInteractable();
            }
        }

        void RemoveIngredient(NetworkIdentity entity)
        {
            // Decrements only when the entity was actually in the list, which keeps the lock
            // balanced with AddIngredient.
            if (currentIngredients.Remove(entity) && entity.TryGetComponent(out NetworkPhysicsPropDestroy propDestroy))
                propDestroy.InvulnerableLocks--;

            anyIngredients = currentIngredients.Count > 0;

            if (isServer && state == State.Brewing)
            {
                EndBrewing();
                RpcOnBrewingStopped();
            }
        }

        [Server]
        void BeginBrewing()
        {
            // Returns without changes when no server is active.
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Cauldron::BeginBrewing()' called when server was not active");
                return;
            }

            state = State.Brewing;

            // The result is chosen at the start from the current list, so clients receive the
            // success flag and the asset id while the brew is still running.
            ProcessBrewResult();

            brewTimer = 0f;

            RpcOnBrewingStart();
        }

        [Server]
        void EndBrewing()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Cauldron::EndBrewing()' called when server was not active");
                return;
            }

            state = State.Idle;
            brewTimer = 0f;
            brewPropAssetId = 0;
            resultPrefab = null;
        }

        [Server]
        void CompleteBrewing()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Cauldron::CompleteBrewing()' called when server was not active");
                return;
            }

            // Setting Finished triggers the hook on clients. The hook applies the result colour
            // and re-enables the interactable.
            state = State.Finished;

            // Destroy all ingredients
            foreach (NetworkIdentity ingredient in currentIngredients)
            {
                if (ingredient != null)
                {
                    // Clients' references to these objects become null and are pruned in their
                    // FixedUpdate. The server list is cleared just below.
                    NetworkServer.Destroy(ingredient.gameObject);
                }
            }
            currentIngredients.Clear();

            RpcOnBrewingFinished();

            // A static event, so every subscriber hears about every cauldron.
            OnBrewingFinished?.Invoke(this, recipeSuccess);
        }

        [Server]
        void ProcessBrewResult()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Cauldron::ProcessBrewResult()' called when server was not active");
                return;
            }

            NetworkPuppetProp result;

            RecipeSO recipe = GetMatchingRecipe();
            if (recipe != null)
            {
                result = recipe.result;
                resultCount = recipe.resultCount;
                recipeSuccess = true;
            }
            else
            {
                // The integer overload excludes the upper bound, so with three garbage results the
                // index is 0, 1 or 2.
                int randomIndex = UnityEngine.Random.Range(0, garbageResults.Length);
                result = garbageResults[randomIndex];
                recipeSuccess = false;
                resultCount = garbageResultCount;
            }

            this.resultPrefab = result;
            // The asset id identifies the prefab on every peer, so clients can resolve the result
            // without resultPrefab.
            brewPropAssetId = result.GetComponent<NetworkIdentity>().assetId;
        }

        RecipeSO GetMatchingRecipe()
        {
            // The first matching recipe in array order wins, so specific recipes must come before
            // broad ones.
            foreach (RecipeSO recipe in recipes)
            {
                if (MatchesRecipe(recipe))
                {
                    return recipe;
                }
            }

            return null;
        }

        /// <summary>
        /// Example: required [A, B] and any-of [C, D]. The ingredients A, B, D match. The
        /// ingredients A, D fail because B is missing. Extra ingredients never block a match, and a
        /// recipe with both lists empty matches any contents.
        /// </summary>
        bool MatchesRecipe(RecipeSO recipe)
        {
            // Check required ingredients
            if (recipe.requiredIngredients.Length > 0)
            {
                foreach (NetworkIdentity requiredIngredient in recipe.requiredIngredients)
                {
                    // Matching is by prefab asset id, so two copies of A satisfy a single A
                    // requirement.
                    if (!currentIngredients.Any(x => x.assetId == requiredIngredient.assetId))
                    {
                        return false;
                    }
                }
            }

            // Check any required ingredients
            if (recipe.anyRequiredIngredients.Length > 0)
            {
                if (!currentIngredients.Any(x =>
                    recipe.anyRequiredIngredients.Any(y => y.assetId == x.assetId)))
                {
                    return false;
                }
            }

            return true;
        }

        [Server]
        void OnInteractAction(Interactable interactable, NetworkIdentity identity)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Cauldron::OnInteractAction(ZALVIFEN.Interactable,Mirror.NetworkIdentity)' called when server was not active");
                return;
            }

            // Brewing
            if (state == State.Idle)
            {
                // Starts even when the list is empty. FixedUpdate then ends such a brew on the
                // server's next physics step.
                BeginBrewing();
            }
            else if (state == State.Finished)
            {
                SvOnResultInteractAction(identity);
            }
        }

        bool CanHoldInteract(NetworkIdentity identity, Interactable interactable)
        {
            // Holding is only offered once the brew has finished, and a hold empties the cauldron.
            return state == State.Finished;
        }

        [Server]
        void OnHoldInteractAction(Interactable interactable, NetworkIdentity identity)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Cauldron::OnHoldInteractAction(ZALVIFEN.Interactable,Mirror.NetworkIdentity)' called when server was not active");
                return;
            }

            // Finished brewing + empty the cauldron
            if (state == State.Finished)
            {
                // Discards any results that have not been retrieved yet, because EndBrewing clears
                // the result id and prefab.
                EndBrewing();

                RpcOnBrewResultEmptied();
            }
        }

        [Server]
        void SvOnResultInteractAction(NetworkIdentity identity)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Cauldron::SvOnResultInteractAction(Mirror.NetworkIdentity)' called when server was not active");
                return;
            }

            // Requires the Finished state and an empty container in the pawn's right hand.
            if (!CanRetrieveResult(identity))
                return;

            // Give pawn the result
            if (identity.TryGetComponent(out Pawn pawn))
            {
                // Destroy current container if any
                int invSlot = -1;
                // The held container is consumed, and the result goes into the inventory slot the
                // container occupied.
                NetworkPuppetProp currentProp = pawn.PropInteractions.NetworkCurrentRightHandNetworkProp;
                if (currentProp != null)
                {
                    currentProp.ServerHandleDestroy();
                    NetworkServer.Destroy(currentProp.gameObject);
                    invSlot = pawn.Inventory.CurrentMainHandSlot;
                }

                // Spawn result prefab in front of pawn
                NetworkPuppetProp spawned = GameManager.SpawnNetworkPrefab(
                    resultPrefab.GetComponent<NetworkIdentity>(),
                    pawn.transform.position + pawn.transform.forward * 0.5f,
                    pawn.transform.rotation).GetComponent<NetworkPuppetProp>();

                // The slot stays -1 only when nothing was held, which CanRetrieveResult already
                // excludes.
                pawn.Inventory.ServerTryPickup(spawned, invSlot);

                // Reduce result count
                if (resultCount > 0)
                {
                    resultCount--;
                }
                if (resultCount == 0)
                {
                    EndBrewing();
                }
            }
        }

        [Client]
        void CustomTooltipAction(Interactable interactable, NetworkIdentity identity)
        {
            if (!NetworkClient.active)
            {
                Debug.LogWarning("[Client] function 'System.Void ZALVIFEN.Cauldron::CustomTooltipAction(ZALVIFEN.Interactable,Mirror.NetworkIdentity)' called when client was not active");
                return;
            }

            // No custom tooltip is shown while brewing, since OnStateChanged deactivates the
            // interactable then.
            if (state == State.Idle)
            {
                CustomTooltipActionBegin(identity);
            }
            else if (state == State.Finished)
            {
                CustomTooltipActionFinished(identity);
            }
        }

        void CustomTooltipActionBegin(NetworkIdentity identity)
        {
            // Uses this client's own trigger-based view of the contents.
            if (anyIngredients)
            {
                UIManager.Instance.uiTooltip.ShowTooltip(_beginBrewingTooltipStr, InputTarget.Interact);
            }
            else
            {
                UIManager.Instance.uiTooltip.ShowTooltip(_needIngredientsTooltipStr, InputTarget.Interact, false);
            }
        }

        void CustomTooltipActionFinished(NetworkIdentity identity)
        {
            // Zero means the result was cleared by EndBrewing or has not been synced yet.
            if (brewPropAssetId == 0) return;

            // Find match
            NetworkPuppetProp prop = garbageResults.FirstOrDefault(x => x.GetComponent<NetworkIdentity>().assetId == brewPropAssetId);
            if (prop == null)
            {
                RecipeSO recipe = recipes.FirstOrDefault(x => x.result.GetComponent<NetworkIdentity>().assetId == brewPropAssetId);
                if (recipe != null)
                {
                    prop = recipe.result;
                }
            }

            if (prop == null)
            {
                Debug.LogWarning($"[{this.name}] CustomResultTooltipAction: prop is null for assetId {brewPropAssetId}");
                return;
            }

            if (!Service.Get(out LocalisationManager localisationManager))
            {
                return;
            }

            string name = localisationManager.CurrentTranslator.Translate(prop.ItemData.localisationKey);
            // For example, a result with two portions left reads "Name (2)".
            string nameAmount = $"{name} ({resultCount})";

            // The hold-to-empty hint appears in both branches, and is enabled according to
            // CanHoldInteract.
            string emptyTooltip = $"({_holdTooltipStr}) {_emptyCauldronTooltipStr}";
            if (CanRetrieveResult(identity))
            {
                string str = _fillWithTooltipStr.TryFormat(nameAmount);
                UIManager.Instance.uiTooltip.ShowTooltip(str, InputTarget.Interact, true, false,
                    emptyTooltip, InputTarget.Interact, interactable.CanHoldInteract(identity), true);
            }
            else
            {
                string str = _needEmptyContainerTooltipStr.TryFormat(nameAmount);
                UIManager.Instance.uiTooltip.ShowTooltip(str, InputTarget.Interact, false, false,
                    emptyTooltip, InputTarget.Interact, interactable.CanHoldInteract(identity), true);
            }
        }

        bool CanRetrieveResult(NetworkIdentity identity)
        {
            if (state != State.Finished) return false;

            if (identity.TryGetComponent(out Pawn pawn))
            {
                NetworkPuppetProp prop = pawn.PropInteractions.NetworkCurrentRightHandNetworkProp;
                if (prop == null) return false;

                // Allow empty potions, or any empty container props
                if (prop is NetworkPuppetPropPotion potion && potion.IsEmpty)
                {
                    return true;
                }
                else
                {
                    // Any instance of a listed prefab qualifies, since only asset ids are
                    // compared.
                    return Array.Exists(emptyContainerProps, x => x.GetComponent<NetworkIdentity>().assetId == prop.netIdentity.assetId);
                }
            }

            // Interactors without a Pawn can never retrieve results.
            return false;
        }

        [ClientRpc]
        void RpcOnBrewingStart()
        {
            // Stop previous brewing sound
            if (_brewingStartInstance.isValid())
            {
                // The old start sound fades out, while the success or fail sound is cut
                // immediately so a stale outcome is not heard over the new brew.
                _brewingStartInstance.stop(STOP_MODE.ALLOWFADEOUT);
            }
            
            // Play brewing start sound
            if (Service.Get(out AudioManager audioManager))
            {
                _brewingStartInstance = audioManager.PlayEvent(brewingStartSfx, transform.position);
            }
            
            // Stop the success/fail sound
            if (_brewingFinishInstance.isValid())
            {
                _brewingFinishInstance.stop(STOP_MODE.IMMEDIATE);
            }
        }

        [ClientRpc]
        void RpcOnBrewingStopped()
        {
            if (_brewingStartInstance.isValid())
            {
                _brewingStartInstance.stop(STOP_MODE.ALLOWFADEOUT);
            }

            // Stop the success/fail sound
            if (_brewingFinishInstance.isValid())
            {
                _brewingFinishInstance.stop(STOP_MODE.IMMEDIATE);
            }
        }

        [ClientRpc]
        void RpcOnBrewResultEmptied()
        {
            // Emptying reuses the ingredient splash effect, played at the cauldron's centre.
            ClPlayIngredientAddedSfx(transform.position);
        }

        [ClientRpc]
        void RpcOnBrewingFinished()
        {
            // The effect object is activated and repositioned on every finish, in case it was
            // disabled or moved.
            finishedVfx.gameObject.SetActive(true);
            finishedVfx.transform.position = transform.position;
            finishedVfx.Play();
        }

        void ClUpdateBrewingFx()
        {
            // Example: a timer of 2.5 with a duration of 5 targets 0.5. With a speed of 5 at 60
            // frames per second, each frame closes about 8% of the remaining gap.
            float boilIntensity = brewTimer / brewDuration;
            // Once the value has settled, exact equality skips the material write.
            if (boilIntensity == lerpedBoilIntensity) return;

            // Snaps when the value is nearly there, so the eased value reaches the target exactly
            // instead of approaching it forever.
            if (Mathf.Approximately(lerpedBoilIntensity, boilIntensity))
            {
                lerpedBoilIntensity = boilIntensity;
            }
            lerpedBoilIntensity = Mathf.Lerp(lerpedBoilIntensity, boilIntensity, Time.deltaTime * boilIntensityLerpSpeed);

            float intensity = boilIntensityCurve.Evaluate(lerpedBoilIntensity);
            // Renderer.material gives this renderer its own material instance, so other cauldrons
            // sharing the asset keep their own intensity.
            brewingLiquidRenderer.material.SetFloat(liquidBoilIntensityProperty, intensity);
        }

        void ClPlayIngredientAddedSfx(Vector3 position)
        {
            ingredientAddedVfx.gameObject.SetActive(true);
            ingredientAddedVfx.transform.position = position;
            ingredientAddedVfx.Play();

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(ingredientAddedSfx, position);
            }
        }

        void OnStateChanged(State oldValue, State newValue)
        {
            // Colour
            if (newValue is State.Idle or State.Brewing)
            {
                brewingLiquidRenderer.material.SetColor("_Color", brewingColor);
            }
            else
            {
                OnBrewPropAssetIdChanged(brewPropAssetId, brewPropAssetId);
            }

            // Brewing FX
            if (newValue == State.Brewing)
            {
                // The particle object is activated before playing, since it may have been left
                // inactive.
                brewingVfx.gameObject.SetActive(true);

                brewingVfx.Play();
            }
            else
            {
                brewingVfx.Stop();

                // Reset timer
                brewTimer = 0f;
            }

            // Interactable
            interactable.gameObject.SetActive(newValue is State.Idle or State.Finished);
            if (interactable.gameObject.activeSelf)
            {
                interactable.RefreshLocalInteractable();
            }
        }

        void OnBrewPropAssetIdChanged(uint oldValue, uint newValue)
        {
            // The colour only changes in Finished. Id updates during Brewing or Idle just refresh
            // the tooltip.
            if (state == State.Finished)
            {
                Color color = default;
                if (NetworkClient.spawned.TryGetValue(newValue, out NetworkIdentity ni) &&
                    ni.TryGetComponent(out NetworkPuppetPropPotion potion))
                {
                    color = potion.MainColor;
                }

                // Falls back by result type: a garbage id gets the fail colour, and any other id
                // gets the success colour.
                if (color == default)
                {
                    color = Array.Exists(garbageResults, x => x.GetComponent<NetworkIdentity>().assetId == newValue) ?
                        defaultFinishedFailColor : defaultFinishedSuccessColor;
                }

                brewingLiquidRenderer.material.color = color;
            }

            // Refreshes so the tooltip reflects the new result name.
            interactable.RefreshLocalInteractable();
        }

        void OnResultCountChanged(int oldValue, int newValue)
        {
            interactable.RefreshLocalInteractable();
        }
    }
}
