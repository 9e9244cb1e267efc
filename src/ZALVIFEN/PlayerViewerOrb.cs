/*
 * Lets a player use an orb to watch a live camera feed of other living players who are far from
 * it, shown on a display whose opacity fades in and out. The server runs the session. Host calls
 * or client commands start it, then a coroutine moves the synced currentPlayerId through valid
 * targets on a timer. The session ends when no living player stays near the orb or no target
 * remains. On each client, the synced isViewing and currentPlayerId drive the view: the id hook
 * finds the pawn, places the camera and fades in, and RPCs start the client coroutine or run the
 * fade-out. While viewing, clients also move nearby players' voice speakers to the orb.
 */
using System.Collections;
using System.Linq;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PlayerViewerOrb : Interactable
    {
        /// <summary>
        /// viewDuration is the seconds before the first automatic switch. Later switches wait
        /// viewDuration plus switchCooldown, so with 10 and 1 they happen 10, 21 and 32 seconds
        /// after viewing starts.
        /// </summary>
        [Header("Settings")]
        [SerializeField] private float viewDuration = 10f;
        [SerializeField] private float switchCooldown = 1f;
        [SerializeField] private bool enableAutomaticCycling = true;
        [SerializeField] private float fadeInDuration = 1f;
        [SerializeField] private float fadeOutDuration = 1f;
        /// <summary>
        /// This radius works both ways. A pawn must be farther than it from the orb to be watched,
        /// and at least one living pawn must be within it for the session to go on.
        /// </summary>
        [SerializeField] private float minDistFromDisplay = 10f;
        /// <summary>
        /// Localisation key for the tooltip shown when nobody can be watched; it is translated once
        /// in Awake.
        /// </summary>
        [SerializeField] private string noPlayersToWatchKey;

        [Header("Camera Setup")]
        [SerializeField] private Camera viewerCamera;
        /// <summary>
        /// Switched on and off together with viewerCamera, by StartViewing and
        /// StopViewingCoroutine.
        /// </summary>
        [SerializeField] private GameObject cameraHolder;
        /// <summary>
        /// The offset is in the watched pawn's local axes; the default keeps the camera 1.5 units
        /// up and 2 units behind the pawn's facing direction.
        /// </summary>
        [Header("Camera Offset")]
        [SerializeField] private Vector3 cameraOffset = new Vector3(0f, 1.5f, -2f);

        [Header("Display Setup")]
        [SerializeField] private Transform displayRoot;
        [SerializeField] private MeshRenderer displayRenderer;
        /// <summary>
        /// Name of the float shader property that FadeCoroutine moves between 0 and 1 on this orb's
        /// display material.
        /// </summary>
        [SerializeField] private string renderTextureOpacityProperty = "_Blend";
        [SerializeField] private ParticleSystem displayVfx;
        
        [Header("VFX")] 
        [SerializeField] private ParticleSystem orbLoopVfx;
        [SerializeField] private GameObject orbVfxObj;
        
        /// <summary>
        /// Radius used only for moving voices on clients, separate from minDistFromDisplay; the
        /// default 5 is compared as 25 against squared distances.
        /// </summary>
        [Header("Dead Radio Settings")]
        [SerializeField] private float playerNearOrbRadius = 5f;
        /// <summary>
        /// Handle for PlayerViewCoroutine, kept so EndPlayerView, the end RPC and OnDestroy can
        /// stop it.
        /// </summary>
        private Coroutine viewCoroutine;
        private Coroutine autoDeactivateCoroutine;
        /// <summary>
        /// Handle for whichever fade is running, so starting a fade-in or a fade-out first stops
        /// the one before it.
        /// </summary>
        private Coroutine _fadeCoroutine;

        /// <summary>
        /// Synced session flag; Update, the id hook and the coroutine loops all stop their work
        /// once it is false.
        /// </summary>
        [SyncVar]
        private bool isViewing;
        
        /// <summary>
        /// Id of the watched pawn, or -1 for none; each change on a client runs
        /// OnCurrentPlayerIdChanged.
        /// </summary>
        [SyncVar(hook = nameof(OnCurrentPlayerIdChanged))]
        private int currentPlayerId = -1;
        /// <summary>
        /// Pawn found from currentPlayerId on this machine; the camera follows it every frame, and
        /// it is cleared when the fade-out ends.
        /// </summary>
        private Pawn _cachedPawn;

        /// <summary>
        /// Voice of the watched pawn whose speaker is now attached to the display root.
        /// </summary>
        private PawnVoice _spectatedVoice;

        /// <summary>
        /// Voices of other nearby pawns whose speakers were attached to the viewer camera; being in
        /// this list means their override is on.
        /// </summary>
        private System.Collections.Generic.List<PawnVoice> _movedVoices = new System.Collections.Generic.List<PawnVoice>();

        private Material _displayMaterial;
        private int _renderTextureOpacityPropertyId;
        /// <summary>
        /// Time of the last end caused by the proximity check in Update; that check is skipped for
        /// half a second afterwards.
        /// </summary>
        private float _refreshPlayersNearEndTime;

        // Cached so that computing distances do not require us to use square roots. 
        private float minDistFromDisplaySqr;

        /// <summary>
        /// Stays null when no LocalisationManager service is found.
        /// </summary>
        private string noPlayersToWatchStr;
        
        // Reusable buffer to avoid allocations in RebuildValidPlayersToViewBuffer
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Pawn>> _validViewPlayersBuffer = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Pawn>>();

        protected override void Awake()
        {
            base.Awake();
            // The display material is copied before any fade, so opacity changes stay on this
            // orb's own instance.
            InitializeRender();
           
            // The camera starts off; StartViewing turns it on and adds it to CullingManager.
            viewerCamera.enabled = false;
            cameraHolder.SetActive(false);
            // Looked up once, so every fade frame can set the float by id instead of by name.
            _renderTextureOpacityPropertyId = Shader.PropertyToID(renderTextureOpacityProperty);
            // When the display isn't being viewed, disable the entire root so the orb shows no display overlay
            if (displayRoot != null)
            {
                displayRoot.gameObject.SetActive(false);
            }
            orbVfxObj.SetActive(false);
            
            minDistFromDisplaySqr = minDistFromDisplay * minDistFromDisplay;
            
            // Removed again in OnDestroy; the handler acts only on the server.
            GameManager.ClOnPlayerDisconnected += HandlePlayerDisconnected;

            if (Service.Get<LocalisationManager>(out LocalisationManager localisationManager))
            {
                noPlayersToWatchStr = localisationManager.CurrentTranslator.Translate(noPlayersToWatchKey);
            }
        }
        
        /// <summary>
        /// Destroys any earlier copy, then gives the renderer a new copy of its current material,
        /// which this orb destroys itself in OnDestroy.
        /// </summary>
        private void InitializeRender()
        {
            // Clean up old material if it exists
            if (_displayMaterial != null)
            {
                DestroyImmediate(_displayMaterial);
            }
            
            // Create a new material instance for this orb
            if (displayRenderer != null)
            {
                _displayMaterial = new Material(displayRenderer.material);
                displayRenderer.material = _displayMaterial;
            }
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Voices are released first, so no speaker keeps an override from this orb after it is
            // gone.
            RestoreAllVoices();
            GameManager.ClOnPlayerDisconnected -= HandlePlayerDisconnected;
            if (viewCoroutine != null)
            {
                StopCoroutine(viewCoroutine);
                viewCoroutine = null;
            }

            if (autoDeactivateCoroutine != null)
            {
                StopCoroutine(autoDeactivateCoroutine);
                autoDeactivateCoroutine = null;
            }

            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
                _fadeCoroutine = null;
            }

            // Clean up material
            if (_displayMaterial != null)
            {
                DestroyImmediate(_displayMaterial);
            }

            // Remove camera from CullingManager when OnDestroyed
            if (CullingManager.Instance != null && viewerCamera != null)
            {
                CullingManager.Instance.RemoveCamera(viewerCamera);
            }
        }
        
        private void Update()
        {
            if (!isViewing)
            {
                return;
            }

            // Server side: ends the session when no living pawn is within minDistFromDisplay, and
            // replaces a target that is no longer valid.
            if (isServer)
            {
                // The check runs every frame, except within half a second after an end it caused.
                if (Time.time - _refreshPlayersNearEndTime > 0.5f)
                {
                    // End the view when no living players remain near the orb
                    if (!AnyPlayersNearOrb())
                    {
                        _refreshPlayersNearEndTime = Time.time;
                        EndPlayerView();
                    }
                }
            }
            if (_cachedPawn != null)
            {
                // If the current player is no longer a valid pawn to view, switch to the next player. 
                if (isServer && !PlayerIsValidToView(_cachedPawn))
                {
                    // The id is cleared first, so SwitchToNextPlayer cannot find it. With two or
                    // more targets it picks index 1, with one it picks that one, and with none the
                    // id stays -1.
                    currentPlayerId = -1;
                    SwitchToNextPlayer();
                    // There were no other valid pawns to view, no point in continuing viewing
                    if (currentPlayerId == -1)
                    {
                        EndPlayerView();
                    }
                }

                // Runs on every machine, so each camera follows the pawn as it moves.
                UpdateCameraPosition();
            }
            
            if (isClient)
            {
                UpdateNearbyPlayerVoices();
            }
        }

        /// <summary>
        /// Runs on clients in every viewing frame and acts only when something changes. A voice
        /// gets its override and its speaker moved when it comes into range, and loses the override
        /// when it leaves, so repeated frames change nothing. The watched pawn's voice depends on
        /// the local player's distance; the others depend on their own distance.
        /// </summary>
        private void UpdateNearbyPlayerVoices()
        {
            if (GameManager.Instance == null || GameManager.Instance.playersByPlayerId == null)
            {
                return;
            }

            // A squared radius lets the distance checks below skip square roots; a radius of 5 is
            // compared against 25.
            float radiusSqr = playerNearOrbRadius * playerNearOrbRadius;
            Vector3 orbPos = transform.position;
            
            // 1. Process the primary spectated player (_cachedPawn)
            if (_cachedPawn != null && _cachedPawn.Voice != null && _cachedPawn.Voice.Speaker != null)
            {
                PawnVoice pawnVoice = _cachedPawn.Voice;
                // With the check below, we should only spectate the player when the local player is also near the orb. 
                bool isLocalPlayerNear = Pawn.LocalInstance != null && (Pawn.LocalInstance.transform.position - orbPos).sqrMagnitude <= radiusSqr;
                bool isSpectated = _spectatedVoice == pawnVoice;

                if (isLocalPlayerNear && !isSpectated)
                {
                    pawnVoice.SetSpeakerOverride(true);
                    pawnVoice.Speaker.transform.SetParent(displayRoot);
                    // A zero local position places the sound at the display's origin.
                    pawnVoice.Speaker.transform.localPosition = Vector3.zero;
                    _spectatedVoice = pawnVoice;
                }
                else if (!isLocalPlayerNear && isSpectated)
                {
                    // Only the override is turned off here; the speaker keeps its current parent.
                    pawnVoice.SetSpeakerOverride(false);
                    _spectatedVoice = null;
                }
            }

            // 2. Process all other nearby players
            foreach (var kvp in GameManager.Instance.playersByPlayerId)
            {
                Pawn pawn = kvp.Value;
                // The watched pawn is skipped, so its voice is never tracked in both places.
                if (pawn == null || pawn == _cachedPawn) continue;

                PawnVoice pawnVoice = pawn.Voice;
                if (pawnVoice == null || pawnVoice.Speaker == null) continue;

                bool isNearby = (pawn.transform.position - orbPos).sqrMagnitude <= radiusSqr;
                // Contains is a linear search over the moved voices.
                bool isParented = _movedVoices.Contains(pawnVoice);

                // Transition: Became Nearby (and isn't the primary spectated player)
                if (isNearby && !isParented)
                {
                    pawnVoice.SetSpeakerOverride(true);
                    // Other voices go to the viewer camera instead of the display root.
                    pawnVoice.Speaker.transform.SetParent(viewerCamera.transform);
                    pawnVoice.Speaker.transform.localPosition = Vector3.zero;
                    _movedVoices.Add(pawnVoice);
                }
                // Transition: Left Nearby zone
                else if (!isNearby && isParented)
                {
                    pawnVoice.SetSpeakerOverride(false);
                    _movedVoices.Remove(pawnVoice);
                }
            }
        }

        /// <summary>
        /// Turns off every override this orb turned on and forgets those voices, so the next pass
        /// starts with nothing tracked; null entries for destroyed voices are skipped.
        /// </summary>
        private void RestoreAllVoices()
        {
            // Restore primary spectated player
            if (_spectatedVoice != null)
            {
                _spectatedVoice.SetSpeakerOverride(false);
                _spectatedVoice = null;
            }

            // Restore nearby tracked players
            foreach (PawnVoice pawnVoice in _movedVoices)
            {
                if (pawnVoice != null)
                {
                    pawnVoice.SetSpeakerOverride(false);
                }
            }
            _movedVoices.Clear();
        }
        
        private void HandlePlayerDisconnected(int playerId)
        {
            // Only the server reacts, and only when the departed id is the watched one. If that id
            // is no longer among valid targets, the search misses, and the new pick follows the
            // same rules as in Update.
            if (isViewing && currentPlayerId == playerId && isServer)
            {
                SwitchToNextPlayer();
            }
        }

        /// <summary>
        /// Iterates over the GameManager's player collection and rebuilds the valid view player buffer. 
        /// </summary>
        private void RebuildValidPlayersToViewBuffer()
        {
            // Cleared first, so the buffer never mixes two passes. Its order follows the
            // enumeration order of playersByPlayerId, which is the order the cycling index walks.
            _validViewPlayersBuffer.Clear();
            
            if (GameManager.Instance?.playersByPlayerId == null)
            {
                return;
            }

            foreach (var kvp in GameManager.Instance.playersByPlayerId)
            {
                if (PlayerIsValidToView(kvp.Value))
                {
                    _validViewPlayersBuffer.Add(kvp);
                }
            }
        }

        private Pawn GetFirstValidPlayer()
        {
            if (GameManager.Instance?.playersByPlayerId == null)
            {
                return null;
            }

            // FirstOrDefault on key-value pairs returns a default pair when nothing matches, and
            // its Value is null, so this returns null when there is no target.
            return GameManager.Instance.playersByPlayerId
                .FirstOrDefault(kvp => PlayerIsValidToView(kvp.Value)).Value;
        }

        private bool AnyValidPlayersToViewExists()
        {
            if (GameManager.Instance?.playersByPlayerId == null)
            {
                return false;
            }

            // Used to allow interaction, choose the tooltip text and keep automatic cycling going.
            return GameManager.Instance.playersByPlayerId
                .Any(kvp => PlayerIsValidToView(kvp.Value));
        }

        /// <summary>
        /// True when any pawn that is alive and not extracted is within minDistFromDisplay of the
        /// orb. For example, a pawn 8 units away with the default 10 passes, since 64 ≤ 100.
        /// </summary>
        private bool AnyPlayersNearOrb()
        {
            if (GameManager.Instance?.playersByPlayerId == null)
            {
                return false;
            }
            
            Vector3 orbPos = transform.position;
            foreach (var kvp in GameManager.Instance.playersByPlayerId)
            {
                Pawn pawn = kvp.Value;
                if (!IsPawnAlive(pawn))
                {
                    continue;
                }

                if ((pawn.transform.position - orbPos).sqrMagnitude <= minDistFromDisplaySqr)
                {
                    return true;
                }
            }
            
            return false;
        }
        
        private bool IsPawnAlive(Pawn pawn)
        {
            return pawn != null && !pawn.IsDead && !pawn.IsExtracted;
        }

        /// <summary>
        /// A pawn can be watched only when it is alive and strictly farther than
        /// minDistFromDisplay, so pawns standing by the orb are excluded. With 10, a pawn at 12
        /// units qualifies (144 &gt; 100), but one at exactly 10 does not.
        /// </summary>
        private bool PlayerIsValidToView(Pawn pawn)
        {
            return pawn != null && IsPawnAlive(pawn) && 
                   (pawn.transform.position - transform.position).sqrMagnitude > minDistFromDisplaySqr;
        }

        private Pawn GetPlayerById(int playerId)
        {
            if (GameManager.Instance?.playersByPlayerId == null)
            {
                return null;
            }
            
            // Returns null both when the collection is missing and when the id has no entry.
            if (!GameManager.Instance.playersByPlayerId.TryGetValue(playerId, out Pawn pawn))
            {
                return null;
            }

            return pawn;
        }

        public override bool CanInteract(NetworkIdentity identity)
        {
            // Interaction also needs at least one pawn that could be watched.
            return base.CanInteract(identity) && AnyValidPlayersToViewExists();
        }

        public override void Interact(NetworkIdentity identity)
        {
            if (!CanInteract(identity))
            {
                return;
            }
            
            // While a session runs, another interaction moves to the next target instead of
            // starting over. The host calls the server methods directly, while other clients send
            // commands.
            base.Interact(identity);

            // Handle local client interaction
            if (isViewing)
            {
                // Already viewing, signal server to cycle to next player
                if (!isServer)
                {
                    CmdSwitchToNextPlayer();
                }
                else
                {
                    SwitchToNextPlayer();
                }
            }
            else
            {
                // Start viewing
                if (!isServer)
                {
                    CmdBeginPlayerView();
                }
                else
                {
                    BeginPlayerView();
                }
            }
        }

        public override void ShowTooltip(NetworkIdentity identity)
        {
            // The text depends only on whether targets exist, while the enabled flag also includes
            // the base interaction checks.
            string tooltipString = AnyValidPlayersToViewExists() ? 
                uiTooltip.DefaultInteractStr : noPlayersToWatchStr;
            UIManager.Instance.uiTooltip.ShowTooltip(tooltipString, InputTarget.Interact, CanInteract(identity));
        }
        
        #region Commands
        /// <summary>
        /// requiresAuthority = false lets any client ask the server to start or advance viewing,
        /// not only the object's owner.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdBeginPlayerView()
        {
            BeginPlayerView();
        }

        [Command(requiresAuthority = false)]
        public void CmdSwitchToNextPlayer()
        {
            SwitchToNextPlayer();
        }
        #endregion

        #region Server Methods
        [Server]
        private void BeginPlayerView()
        {
            // Get first valid player
            Pawn firstPlayer = GetFirstValidPlayer();
            if (firstPlayer == null)
            {
                return;
            }

            // The id is set before the coroutine starts, so on the host StartViewing already has a
            // target to find.
            currentPlayerId = firstPlayer.PlayerNetId;
            
            // Start the viewing coroutine
            viewCoroutine = StartCoroutine(PlayerViewCoroutine());
            
            // Clients that are not the server start their own copy of the coroutine to show the
            // view.
            RpcBeginPlayerView();
        }

        /// <summary>
        /// Runs on the server and on each pure client. Only the server changes targets or ends the
        /// session; clients use it to show the view and keep the same timing.
        /// </summary>
        private IEnumerator PlayerViewCoroutine()
        {
            isViewing = true;
            
            // Immediately update local client
            if (isClient)
            {
                RefreshLocalInteractable();
                
                StartViewing();
            }

            // With cycling, the first switch comes after viewDuration and each later one after
            // viewDuration plus switchCooldown.
            if (enableAutomaticCycling)
            {
                yield return new WaitForSeconds(viewDuration);

                // Automatically switch to next player after viewDuration
                if (isServer)
                {
                    SwitchToNextPlayer();
                }

                yield return new WaitForSeconds(viewDuration + switchCooldown);

                // Keep cycling while there are valid players among remaining players
                while (isViewing && AnyValidPlayersToViewExists())
                {
                    if (isServer)
                    {
                        SwitchToNextPlayer();
                    }

                    yield return new WaitForSeconds(viewDuration + switchCooldown);
                }
            }
            else
            {
                // Without cycling, the coroutine just waits each frame until the session flag goes
                // false.
                while (isViewing)
                {
                    yield return null;
                }
            }

            // End view session
            if (isServer)
            {
                EndPlayerView();
            }
        }

        /// <summary>
        /// With ServerCallback, calls made on a client return without doing anything.
        /// </summary>
        [ServerCallback]
        private void SwitchToNextPlayer()
        {
            RebuildValidPlayersToViewBuffer();
            if (_validViewPlayersBuffer.Count <= 1)
            {
                // No more valid players, or only one remains and we keep viewing it. Don't end the session. 
                if (_validViewPlayersBuffer.Count == 1)
                {
                    currentPlayerId = _validViewPlayersBuffer[0].Key;
                }
                return;
            }

            // Get current player index
            int currentIndex = _validViewPlayersBuffer.FindIndex(kvp => kvp.Key == currentPlayerId);
            // An id not in the list counts as index 0, so the next pick is the second entry.
            if (currentIndex == -1)
            {
                currentIndex = 0;
            }

            // Move to next player (loop back to start if at end)
            int nextIndex = (currentIndex + 1) % _validViewPlayersBuffer.Count;
            currentPlayerId = _validViewPlayersBuffer[nextIndex].Key;
        }

        [Server]
        private void EndPlayerView()
        {
            // Stop viewing
            isViewing = false;
            currentPlayerId = -1;
            
            // Stop the viewing coroutine
            if (viewCoroutine != null)
            {
                // Stopping the coroutine also keeps it from reaching its own EndPlayerView call.
                StopCoroutine(viewCoroutine);
                viewCoroutine = null;
            }

            RpcEndPlayerView();
        }
        #endregion

        #region RPCs
        [ClientRpc]
        private void RpcBeginPlayerView()
        {
            // This RPC serves as a notification to clients
            // Only start if server hasn't already started it
            if (!isServer)
            {
                // Stop any existing coroutine before starting a new one
                if (viewCoroutine != null)
                {
                    // An older copy is stopped first, so two never run together.
                    StopCoroutine(viewCoroutine);
                }
                viewCoroutine = StartCoroutine(PlayerViewCoroutine());
            }
        }

        [ClientRpc]
        private void RpcEndPlayerView()
        {
            // Stop viewing
            if (viewCoroutine != null)
            {
                StopCoroutine(viewCoroutine);
                viewCoroutine = null;
            }
            
            // The visual teardown runs on every client, including the host.
            StopViewing();
        }
        #endregion

        #region Client Methods
        private void StartViewing()
        {
            Debug.Log("PlayerViewerOrb: StartViewing called");
            
            // Enable camera and display
            cameraHolder.SetActive(true);
            if (displayRoot != null)
            {
                displayRoot.gameObject.SetActive(true);
            }

            if (displayVfx != null)
            {
                displayVfx.Play();
            }
            
            orbLoopVfx.Play();
            orbVfxObj.SetActive(true);
            
            viewerCamera.enabled = true;
            
            // Add camera to CullingManager
            if (CullingManager.Instance != null)
            {
                // This registration is undone in StopViewingCoroutine and in OnDestroy.
                CullingManager.Instance.AddCamera(viewerCamera);
            }

            UpdateCameraTarget();
        }

        private void StopViewing()
        {
            // A running fade-in is stopped, so it cannot raise the opacity during the fade-out.
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
            }
            _fadeCoroutine = StartCoroutine(StopViewingCoroutine());
        }

        private IEnumerator StopViewingCoroutine()
        {
            if (isClient)
            {
                // Voices are released before the fade, so speakers return as soon as the session
                // ends.
                RestoreAllVoices();
            }
            
            // Fade out
            yield return StartCoroutine(FadeCoroutine(1f, 0f, fadeOutDuration));
            
            // Disable camera and display
            cameraHolder.SetActive(false);
            if (displayRoot != null)
            {
                displayRoot.gameObject.SetActive(false);
            }
            if (displayVfx != null)
            {
                displayVfx.Stop();
            }
            
            orbLoopVfx.Stop();
            orbVfxObj.SetActive(false);
            
            viewerCamera.enabled = false;
            
            // Remove camera from CullingManager
            if (CullingManager.Instance != null)
            {
                CullingManager.Instance.RemoveCamera(viewerCamera);
            }

            // Cleared so the next session finds its pawn from scratch.
            _cachedPawn = null;
            
            RefreshLocalInteractable();
        }

        /// <summary>
        /// Finds the watched pawn from the synced id, moves the camera to it and fades the display
        /// in from 0, so every change of target shows a fresh fade.
        /// </summary>
        private void UpdateCameraTarget()
        {
            if (currentPlayerId == -1)
            {
                return;
            }

            _cachedPawn = GetPlayerById(currentPlayerId);
            if (_cachedPawn == null)
            {
                Debug.Log("PlayerViewerOrb: UpdateCameraTarget, currentPlayer is null");
                return;
            }

            // Clean up old voices if client switches spectate targets
            if (isClient && _spectatedVoice != null && _spectatedVoice != _cachedPawn.Voice)
            {
                _spectatedVoice.SetSpeakerOverride(false);
                _spectatedVoice = null;
            }

            // Update camera position
            UpdateCameraPosition();
            
            // Start fade in
            StartFadeIn();
        }

        private void OnCurrentPlayerIdChanged(int oldId, int newId)
        {
            // Changes while not viewing are ignored, such as the reset to -1 in EndPlayerView.
            if (isViewing && isClient)
            {
                UpdateCameraTarget();
            }
        }

        private void UpdateCameraPosition()
        {
            if (_cachedPawn == null)
            {
                return;
            }

            Transform cameraTransform = viewerCamera.transform;
            Transform targetTransform = _cachedPawn.transform;
            
            // Position camera at offset relative to player
            cameraTransform.position = targetTransform.position + targetTransform.TransformDirection(cameraOffset);
            
            // Look at player
            cameraTransform.LookAt(targetTransform.position);
        }

        private void StartFadeIn()
        {
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
            }
            _fadeCoroutine = StartCoroutine(FadeCoroutine(0f, 1f, fadeInDuration));
        }

        private IEnumerator FadeCoroutine(float fromAlpha, float toAlpha, float duration)
        {
            // Without a material copy there is nothing to fade; a caller waiting on this continues
            // at once.
            if (_displayMaterial == null)
            {
                yield break;
            }

            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Lerp clamps its factor, so overshoot on the last frame does no harm. With
                // duration 1 and 0.5 seconds elapsed, a fade from 0 to 1 sets 0.5.
                float alpha = Mathf.Lerp(fromAlpha, toAlpha, elapsed / duration);
                _displayMaterial.SetFloat(_renderTextureOpacityPropertyId, alpha);
                yield return null;
            }

            // The final set gives the exact end value, and also covers a duration of 0 or less,
            // where the loop never runs.
            _displayMaterial.SetFloat(_renderTextureOpacityPropertyId, toAlpha);
            _fadeCoroutine = null;
        }
        #endregion
    }
}
