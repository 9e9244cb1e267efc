/*
 * Runs the spectator overlay. It shows and hides the panel, turns previous/next button clicks and
 * input actions into requests to change which player is watched, and keeps one list entry for each
 * player who is in spectator mode. The buttons are wired once in Awake. The input action handlers
 * are attached only while the panel is shown: Show adds them and Hide removes them. Game events
 * keyed by player id create, refresh or destroy entries in playerEntriesByPlayerId.
 * OnSpectatedPlayer fills the caption from the localised format string that Localise stores.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace ZALVIFEN
{
    public class UISpectate : MonoBehaviour, ILocalised
    {
        [Header("References")]
        [SerializeField] private UIFader fader = null;
        [SerializeField] private CanvasGroup canvasGroup = null;
        [SerializeField] private TMP_Text spectatingText = null;
        [SerializeField] private Button buttonSpectatePrev = null;
        [SerializeField] private Button buttonSpectateNext = null;
        [SerializeField] private UIInputIcon inputIconSpectatePrev = null;
        [SerializeField] private UIInputIcon inputIconSpectateNext = null;

        [Header("Spectator Players")]
        [SerializeField] private Transform playersContainer = null;
        [SerializeField] private UIPlayerSpectatorEntry playerEntryPrefab = null;

        [Header("Config")]
        [SerializeField] private string spectatingLocalisationKey = null;
        /// <summary>
        /// Minimum gap in seconds between accepted previous/next input presses. With 0.2, a second
        /// press 0.15 s after an accepted one is dropped.
        /// </summary>
        [SerializeField] private float spectateInputsCooldown = 0.2f;

        /// <summary>
        /// Starts at 0, so presses during the first cooldown seconds after startup are also
        /// dropped.
        /// </summary>
        private float lastSpectateButtonTime = 0f;

        private InputMapping inputMappingPrevious = null;
        private InputMapping inputMappingNext = null;
        private string spectatingStr = null;

        /// <summary>
        /// Holds one entry per player id. AddSpectatedPlayer and RemoveSpectatedPlayer keep this
        /// map and the spawned objects under playersContainer in step.
        /// </summary>
        private Dictionary<int, UIPlayerSpectatorEntry> playerEntriesByPlayerId = new Dictionary<int, UIPlayerSpectatorEntry>();

        /// <summary>
        /// Follows the interactable flag that Show and Hide set, not the fader's current alpha.
        /// </summary>
        public bool IsOpen => canvasGroup.interactable;

        private void Awake()
        {
            // Clicks call CyclePlayer directly. Input actions go through SubmitSpectateButton,
            // which submits these same buttons, so both routes end here.
            buttonSpectatePrev.onClick.AddListener(() => CyclePlayer(SpectateManager.CycleAction.Prev));
            buttonSpectateNext.onClick.AddListener(() => CyclePlayer(SpectateManager.CycleAction.Next));
            GameManager.ClOnPlayerSpectatorChanged += OnPlayerSpectatorChanged;
            GameManager.ClOnPlayerDisconnected += RemoveSpectatedPlayer;
            GameManager.ClOnPlayerNameChanged += UpdatePlayerName;
            UIManager.OnInputModeChangedAction += OnInputModeChanged;

            // Both mappings are fetched once and reused each time the input mode changes and the
            // icons are redrawn.
            inputMappingPrevious = InputManager.Instance.GetInputMappingByTarget(InputTarget.Previous);
            inputMappingNext = InputManager.Instance.GetInputMappingByTarget(InputTarget.Next);

            // Without a localisation manager, spectatingStr stays null until Localise is called
            // some other way.
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.Register(this);
            }
        }

        private void OnDestroy()
        {
            GameManager.ClOnPlayerSpectatorChanged -= OnPlayerSpectatorChanged;
            GameManager.ClOnPlayerDisconnected -= RemoveSpectatedPlayer;
            GameManager.ClOnPlayerNameChanged -= UpdatePlayerName;
            UIManager.OnInputModeChangedAction -= OnInputModeChanged;
            // The handlers are removed only while an InputManager instance still exists, because
            // RemoveInputListeners dereferences it.
            if (InputManager.Instance != null)
            {
                RemoveInputListeners();
            }
        }

        public void Localise(Translator translator)
        {
            spectatingStr = translator.Translate(spectatingLocalisationKey);
        }

        private void HandlePrevious(InputAction.CallbackContext ctx)
        {
            SubmitSpectateButton(buttonSpectatePrev);
        }

        private void HandleNext(InputAction.CallbackContext ctx)
        {
            SubmitSpectateButton(buttonSpectateNext);
        }

        /// <summary>
        /// A press is ignored while the debug log console is shown, while chat has focus, or during
        /// the cooldown. The timestamp is updated only for accepted presses, so rejected presses do
        /// not extend the cooldown.
        /// </summary>
        private void SubmitSpectateButton(Button button)
        {
            if (Debugging.DebugManager.Instance != null && Debugging.DebugManager.Instance.LogConsoleIsShown)
            {
                return;
            }

            if (UIManager.Instance.uiChat.IsFocused)
            {
                return;
            }

            if (Time.time - lastSpectateButtonTime < spectateInputsCooldown)
            {
                return;
            }

            lastSpectateButtonTime = Time.time;

            // Submits the matching button instead of calling CyclePlayer directly.
            UIManager.Submit(button);
        }

        private void AddInputListeners()
        {
            // Removing first means repeated calls never stack duplicate handlers. In C#, removing
            // a delegate that is not subscribed does nothing.
            RemoveInputListeners();

            InputManager.Instance.PreviousAction.performed += HandlePrevious;
            InputManager.Instance.NextAction.performed += HandleNext;
        }

        private void RemoveInputListeners()
        {
            InputManager.Instance.PreviousAction.performed -= HandlePrevious;
            InputManager.Instance.NextAction.performed -= HandleNext;
        }

        private void OnInputModeChanged(InputMode inputMode)
        {
            inputIconSpectatePrev.SetInput(inputMappingPrevious, inputMode);
            inputIconSpectateNext.SetInput(inputMappingNext, inputMode);
        }

        /// <summary>
        /// Does nothing when there is no local pawn. A client without an active server sends the
        /// request as a command, while a host or server applies it directly.
        /// </summary>
        private void CyclePlayer(SpectateManager.CycleAction cycleAction)
        {
            Pawn localPawn = Pawn.LocalInstance;
            if (localPawn == null)
            {
                return;
            }
            
            if (!Mirror.NetworkServer.active)
            {
                SpectateManager.Instance.CmdSpectatePlayer(localPawn, cycleAction);
            }
            else
            {
                SpectateManager.Instance.SpectatePlayer(localPawn, cycleAction);
            }
        }

        /// <summary>
        /// spectatingStr is the format and the player name is its argument, so a null format from
        /// missing localisation reaches TryFormat as is.
        /// </summary>
        public void OnSpectatedPlayer(Pawn spectatedPawn)
        {
            string spectatedPlayerName = spectatedPawn.PlayerName;
            spectatingText.text = Utilities.Utility.TryFormat(spectatingStr, spectatedPlayerName);
        }

        /// <summary>
        /// Clears the caption, which stays empty until OnSpectatedPlayer is next called.
        /// </summary>
        public void Show()
        {
            fader.FadeIn();

            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            spectatingText.text = string.Empty;
            playersContainer.gameObject.SetActive(true);
            RemoveInputListeners();
            AddInputListeners();
        }

        /// <summary>
        /// Detaching the input handlers means previous/next presses do nothing while the panel is
        /// hidden.
        /// </summary>
        public void Hide()
        {
            fader.FadeOut();

            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            playersContainer.gameObject.SetActive(false);
            RemoveInputListeners();
        }

        /// <summary>
        /// Only players who are currently spectating get an entry. Because AddSpectatedPlayer
        /// reuses an existing entry and calls Initialize again, a rename refreshes that entry in
        /// place. An unknown id is logged and ignored.
        /// </summary>
        private void UpdatePlayerName(int playerId, string playerName)
        {
            if (!GameManager.Instance.playersByPlayerId.TryGetValue(playerId, out Pawn pawn))
            {
                Debug.Log($"[UISpectate] UpdatePlayerName: Player id {playerId} not found");
                return;
            }

            if (pawn.Spectate.SpectatorEnabled)
            {
                AddSpectatedPlayer(playerId, pawn);
            }
        }

        /// <summary>
        /// Entering spectator mode needs the pawn, so an unknown id is logged and skipped. Leaving
        /// it needs only the id.
        /// </summary>
        private void OnPlayerSpectatorChanged(bool isSpectating, int playerId)
        {
            if (isSpectating)
            {
                if (!GameManager.Instance.playersByPlayerId.TryGetValue(playerId, out Pawn pawn))
                {
                    Debug.Log($"[UISpectate] OnPlayerSpectatorChanged: Player id {playerId} not found");
                    return;
                }

                AddSpectatedPlayer(playerId, pawn);
            }
            else
            {
                RemoveSpectatedPlayer(playerId);
            }
        }

        /// <summary>
        /// The entry is created under playersContainer the first time an id is seen and reused
        /// after that. Initialize runs in both cases.
        /// </summary>
        private void AddSpectatedPlayer(int playerId, Pawn pawn)
        {
            if (!playerEntriesByPlayerId.TryGetValue(playerId, out UIPlayerSpectatorEntry playerEntry))
            {
                playerEntry = Instantiate(playerEntryPrefab, playersContainer);
                playerEntriesByPlayerId.Add(playerId, playerEntry);
            }
            
            playerEntry.Initialize(pawn);
        }

        /// <summary>
        /// Also handles disconnects. An id without an entry is a no-op.
        /// </summary>
        private void RemoveSpectatedPlayer(int playerId)
        {
            if (playerEntriesByPlayerId.TryGetValue(playerId, out UIPlayerSpectatorEntry playerEntry))
            {
                Destroy(playerEntry.gameObject);
                playerEntriesByPlayerId.Remove(playerId);
            }
        }

        /// <summary>
        /// Destroys every entry first and then empties the map once, after the loop, since removing
        /// keys while enumerating Values would throw.
        /// </summary>
        public void ClearSpectatedPlayers()
        {
            foreach (UIPlayerSpectatorEntry playerEntry in playerEntriesByPlayerId.Values)
            {
                Destroy(playerEntry.gameObject);
            }

            playerEntriesByPlayerId.Clear();
        }
    }
}
