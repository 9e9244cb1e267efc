/*
 * A menu widget for one save slot. Initialize binds the slot index and a selection callback, then
 * reads that slot's GameData from SaveManager to show night, gold, score against quota and the
 * last-write date, or an empty-slot panel. Text is rebuilt through SetText both on data refresh
 * and on language change. While the slot is selected, holding the clear input fills a meter over
 * two seconds before deleting the slot, with a progress sound that gets louder as it fills. Until
 * Initialize runs, _slotIndex stays -1, so the title formats slot number 0.
 */
using Steamworks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Utilities;

namespace ZALVIFEN
{
    /// <summary>
    /// Handling EventSystem select and deselect gives keyboard and controller navigation the same
    /// hover visuals as the pointer, and sets the _isSelected flag that gates the clear input.
    /// </summary>
    public class UISaveSlot : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField]
        private Button _button;

        [SerializeField]
        private GameObject _saveInfoObj;

        [SerializeField]
        private GameObject _emptySaveObj;

        [SerializeField]
        private UIFader _uiFader;

        [Space(10)]
        [SerializeField]
        private Image _deleteFill;

        [SerializeField]
        private CanvasGroup _deleteFillGroup;

        [SerializeField]
        private UIControllerButton _deleteControllerButton;

        /// <summary>
        /// Keys read from the slot's GameData; when a key is missing, the matching field keeps its
        /// previous value, which is -1 until first read.
        /// </summary>
        private const string SAVE_KEY_GOLD = "GAME.GOLD";
        private const string SAVE_KEY_ROUNDS_TOTAL = "GAME.ROUND_TOTAL";
        private const string SAVE_KEY_QUOTA_CURRENT = "GAME.QUOTA_CURRENT";
        private const string SAVE_KEY_SCORE_CURRENT = "GAME.CURRENT_SCORE";
        private const string SAVE_KEY_QUOTA_SESSIONS_COMPLETED = "GAME.QUOTA_SESSIONS_COMPLETED";
        private const string SAVE_KEY_LAST_WRITE = "LAST_WRITE";
        /// <summary>
        /// Seconds the clear input must be held before the slot is deleted.
        /// </summary>
        private const float TIME_TO_DELETE = 2f;

        [Header("Strings")]
        [SerializeField]
        protected string slotIndexLocalisationKey = "MENU_SAVE_SLOT";

        [SerializeField]
        protected string nightLocalisationKey = "MENU_SAVE_SLOT_NIGHT";

        [SerializeField]
        protected string emptySaveLocalisationKey = "MENU_SAVE_SLOT_EMPTY";

        [SerializeField]
        protected string goldLocalisationKey = "MENU_SAVE_SLOT_GOLD";

        [Header("Audio")]
        [SerializeField]
        private FMODUnity.EventReference _hoverEvent;

        [SerializeField]
        private FMODUnity.EventReference _deleteEvent;

        [SerializeField]
        private FMODUnity.EventReference _deleteProgressEvent;

        [Header("Text")]
        [SerializeField]
        private TextMeshProUGUI _titleText;

        [SerializeField]
        private TextMeshProUGUI _dateText;

        [SerializeField]
        private TextMeshProUGUI _nightText;

        [SerializeField]
        private TextMeshProUGUI _scoreText;

        [SerializeField]
        private TextMeshProUGUI _goldText;

        [SerializeField]
        private TextMeshProUGUI _emptySaveText;

        /// <summary>
        /// -1 marks a value not yet read; a _quotaValue of -1 hides the score text entirely.
        /// </summary>
        private int _slotIndex = -1;
        private int _goldValue = -1;
        private int _nightValue = -1;
        private int _scoreValue = -1;
        private int _quotaValue = -1;
        private int _quotaSessionsCompleted = -1;
        /// <summary>
        /// Null until a last-write value has been read and parsed; null leaves the date text blank.
        /// </summary>
        private DateTime? _lastWriteUtc;

        private Action OnSaveSelectAction = null;
        private bool _isSelected = false;

        //Delete
        private bool _tryingToDelete = false;
        private float _deleteTimer = 0f;
        /// <summary>
        /// Default-constructed handle, so isValid is false until a progress sound has actually been
        /// started.
        /// </summary>
        private FMOD.Studio.EventInstance _deleteFillSfxInstance = new FMOD.Studio.EventInstance();

        public Selectable Selectable
        {
            get { return _button; }
        }

        public void Initialize(int slotNumber, Action onSaveSelected)
        {
            _slotIndex = slotNumber;
            OnSaveSelectAction = onSaveSelected;
            // Removing before adding keeps repeated Initialize calls from registering OnSaveSelect
            // on onClick more than once.
            _button.onClick.RemoveListener(OnSaveSelect);
            _button.onClick.AddListener(OnSaveSelect);
            UpdateUI();
        }

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable means inactive slots ignore language
            // changes; Localise runs at once so text is filled for the current language.
            if (Service.Get<LocalisationManager>(out LocalisationManager locManager))
            {
                locManager.OnLanguageChanged += Localise;
                Localise(locManager.CurrentTranslator);
            }

            if (InputManager.Instance != null)
            {
                // Both phases go to one handler that dispatches on context.phase: Performed starts
                // the hold and Canceled ends it.
                InputManager.Instance.UIClearAction.performed += OnUIClearInput;
                InputManager.Instance.UIClearAction.canceled += OnUIClearInput;
            }
        }

        private void OnDisable()
        {
            if (Service.Get<LocalisationManager>(out LocalisationManager locManager))
            {
                locManager.OnLanguageChanged -= Localise;
            }

            if (InputManager.Instance != null)
            {
                InputManager.Instance.UIClearAction.performed -= OnUIClearInput;
                InputManager.Instance.UIClearAction.canceled -= OnUIClearInput;
            }
        }

        private void OnUIClearInput(InputAction.CallbackContext context)
        {
            // Unity's overloaded null check is true once the object is destroyed, guarding against
            // input callbacks that still reach this handler afterwards.
            if (this == null)
            {
                return;
            }

            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            // Only the slot currently selected reacts, so one press cannot start deletion on every
            // slot at once.
            if (!_isSelected)
            {
                return;
            }

            switch (context.phase)
            {
                case InputActionPhase.Waiting:
                    break;
                case InputActionPhase.Disabled:
                    break;
                case InputActionPhase.Started:
                    break;
                case InputActionPhase.Performed:
                    OnDeleteButtonDown();
                    break;
                case InputActionPhase.Canceled:
                    OnDeleteButtonUp();
                    break;
            }
        }

        public void Localise(Translator translator)
        {
            // The translator argument is unused; SetText looks up the current translator itself.
            SetText();
        }

        private void UpdateUI()
        {
            if (!Service.Get<SaveManager>(out SaveManager saveManager))
                return;

            // Whether the slot has data decides which panel shows, and the controller delete hint
            // appears only for slots with data.
            bool isSlotAvailable = saveManager.TryGetSlot(_slotIndex, out SaveManager.GameData data);
            _saveInfoObj.SetActive(isSlotAvailable);
            _emptySaveObj.SetActive(!isSlotAvailable);
            _deleteControllerButton.SetInputVisibility(isSlotAvailable);

            if (!isSlotAvailable)
                return;

            // Attempt to get gold
            if (data.TryGetInt(SAVE_KEY_GOLD, out int gold))
                _goldValue = gold;

            // Attempt to get night
            if (data.TryGetInt(SAVE_KEY_ROUNDS_TOTAL, out int rounds))
                _nightValue = rounds;

            // Attempt to get score
            if (data.TryGetInt(SAVE_KEY_SCORE_CURRENT, out int score))
                _scoreValue = score;

            // Attempt to get quota
            if (data.TryGetInt(SAVE_KEY_QUOTA_CURRENT, out int quota))
                _quotaValue = quota;

            // Attempt to quota sessions completed
            if (data.TryGetInt(SAVE_KEY_QUOTA_SESSIONS_COMPLETED, out int quotaSessionsCompleted))
                _quotaSessionsCompleted = quotaSessionsCompleted;

            if (data.TryGetString(SAVE_KEY_LAST_WRITE, out string date))
            {
                // Yields null when the stored value cannot be parsed, which clears any earlier
                // date.
                _lastWriteUtc = ParseLastWriteToUtc(date);
            }

            // When a completed-sessions count was read and a GameManager exists, the quota is
            // recomputed from it and overrides the stored quota value.
            if (_quotaSessionsCompleted >= 0)
            {
                if (GameManager.Instance != null)
                {
                    int quotaForSession = GameManager.Instance.GetQuotaForSession(_quotaSessionsCompleted);
                    _quotaValue = quotaForSession;
                }
            }

            SetText();
        }

        private void SetText()
        {
            // English fallbacks used when no LocalisationManager is available; otherwise replaced
            // by the translations below.
            string savePrefix = "Save Slot {0}";
            string nightPrefix = "Night {0}";
            string goldPrefix = "{0} Gold";
            string emptySaveStr = "No Save Data";
            CultureInfo cultureInfo = CultureInfo.CurrentCulture;

            // Grab localisation
            if (Service.Get<LocalisationManager>(out LocalisationManager locManager))
            {
                savePrefix = locManager.CurrentTranslator.Translate(slotIndexLocalisationKey);
                nightPrefix = locManager.CurrentTranslator.Translate(nightLocalisationKey);
                goldPrefix = locManager.CurrentTranslator.Translate(goldLocalisationKey);
                emptySaveStr = locManager.CurrentTranslator.Translate(emptySaveLocalisationKey);
                cultureInfo = locManager.CurrentTranslator.CultureInfo;
            }

            // The shown number is one-based: index 0 displays as "Save Slot 1". A null result from
            // TryFormat becomes an empty string.
            _titleText.text = Utility.TryFormat(savePrefix, _slotIndex + 1) ?? "";
            _nightText.text = Utility.TryFormat(nightPrefix, _nightValue) ?? "";
            _emptySaveText.text = emptySaveStr ?? "";
            _goldText.text = Utility.TryFormat(goldPrefix, _goldValue) ?? "";
            // Shown as score over quota, e.g. 150 and 300 give "150/300"; if only the score key
            // was missing it reads "-1/300".
            _scoreText.text = _quotaValue == -1 ? $"" : $"{ _scoreValue }/{_quotaValue}";
            // The stored UTC time is converted to local time and printed in the long date pattern
            // "D" of the translator's culture.
            _dateText.text = _lastWriteUtc.HasValue ? _lastWriteUtc.Value.ToLocalTime().ToString("D", cultureInfo) : "";
        }

        private DateTime? ParseLastWriteToUtc(string raw)
        {
            // Current saves store a Unix timestamp in seconds, e.g. "86400" is one day after the
            // epoch; invariant culture keeps parsing independent of the user's locale.
            if (long.TryParse(
                    raw,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out long unixSeconds))
            {
                // DateTimeOffset.FromUnixTimeSeconds throws for values outside the range
                // DateTimeOffset supports.
                return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
            }
            // legacy/current-build string. parse best-effort, assume local unless proven otherwise
            return ParseLegacyLocalizedLongDateStringToUtc(raw);
        }

        private void OnSaveSelect()
        {
            if (!Service.Get<SaveManager>(out SaveManager saveManager))
                return;

            // The slot is loaded before the caller's callback runs; without a SaveManager neither
            // happens.
            saveManager.LoadSlot(_slotIndex);
            OnSaveSelectAction?.Invoke();
        }

        public void OnHover()
        {
            // Sanity check
            if (!gameObject.activeInHierarchy)
                return;

            // Set the cursor to interact
            if (UIManager.Instance != null)
                UIManager.Instance.SetInteractCursor();

            // The save info panel's active state serves as the signal that the slot holds data, so
            // the delete hint only shows for filled slots.
            _deleteControllerButton.SetInputVisibility(_saveInfoObj.activeSelf);
            _uiFader.FadeIn();

            if (Service.Get<AudioManager>(out AudioManager audioManager))
                audioManager.PlayEvent(_hoverEvent, Vector3.zero, 1f, true);
        }

        public void OnUnhover()
        {
            // Sanity check
            if (!gameObject.activeInHierarchy)
                return;

            // Set the cursor to normal
            if (UIManager.Instance != null)
                UIManager.Instance.SetNormalCursor();

            // The delete hint is always hidden on unhover, regardless of slot contents.
            _deleteControllerButton.SetInputVisibility(false);
            _uiFader.FadeOut();
        }

        private void Update()
        {
            if (_tryingToDelete)
            {
                // Alpha is taken before the timer advances, so it trails by one frame; after one
                // second held it is 0.5, driving both fill amount and fade.
                float alpha = _deleteTimer / TIME_TO_DELETE;
                _deleteTimer += Time.deltaTime;
                _deleteFill.fillAmount = alpha;
                _deleteFillGroup.alpha = alpha;

                if (_deleteFillSfxInstance.isValid())
                {
                    // Volume is alpha times 1.5 clamped to 0.5–2: it sits at 0.5 until alpha
                    // reaches about 0.33 and ends near 1.5 at full fill.
                    _deleteFillSfxInstance.setVolume(Mathf.Clamp(alpha * 1.5f, 0.5f, 2f));
                }

                // If timer is at 2 seconds, delete
                if (_deleteTimer > TIME_TO_DELETE)
                {
                    TryDelete();
                }
            }
            else
            {
                // Reset every frame while not deleting, so a released or cancelled hold snaps the
                // meter back to empty.
                _deleteFill.fillAmount = 0f;
                _deleteFillGroup.alpha = 0f;
            }
        }

        /// <summary>
        /// Reached from the clear input's Performed phase while selected, or called directly; each
        /// press starts a new progress sound instance.
        /// </summary>
        public void OnDeleteButtonDown()
        {
            // Sanity check
            if (!gameObject.activeInHierarchy)
                return;

            // Flag the delete
            _tryingToDelete = true;

            // Get the audio manager
            if (Service.Get<AudioManager>(out AudioManager audioManager))
            {
                _deleteFillSfxInstance = audioManager.PlayEvent(_deleteProgressEvent, Vector3.zero, 1f, true);
            }
        }

        public void OnDeleteButtonUp()
        {
            // Releasing before the timer passes two seconds abandons the delete and restarts the
            // count from zero next time.
            _tryingToDelete = false;
            _deleteTimer = 0f;

            // Stop the delete progress sound
            if (_deleteFillSfxInstance.isValid())
            {
                _deleteFillSfxInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            }
        }

        private void TryDelete()
        {
            // Clearing the flag and timer first stops Update from calling TryDelete again on later
            // frames, even if no SaveManager is found.
            _tryingToDelete = false;
            _deleteTimer = 0f;

            if (!Service.Get<SaveManager>(out SaveManager saveManager))
                return;

            saveManager.DeleteSlot(_slotIndex);
            // Refreshing switches the slot to the empty panel once its data is gone.
            UpdateUI();

            // Get the audio manager
            if (Service.Get<AudioManager>(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_deleteEvent, Vector3.zero, 1f, true);
            }

            // Stop the delete progress sound
            if (_deleteFillSfxInstance.isValid())
            {
                _deleteFillSfxInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            }
        }

        public void OnSelect(BaseEventData eventData)
        {
            // OnHover runs before the flag is set, so its visuals apply first.
            OnHover();
            _isSelected = true;
        }

        public void OnDeselect(BaseEventData eventData)
        {
            OnUnhover();
            _isSelected = false;

            // Cancel delete
            _tryingToDelete = false;
            _deleteTimer = 0f;
        }

        /// <summary> Get UTC DateTime from an old save file </summary>
        private DateTime? ParseLegacyLocalizedLongDateStringToUtc(string raw)
        {
            // Prefer the language selected at write-time, but we don't know it here
            // currentTranslator still works well enough.
            var cultures = new List<CultureInfo>();

            // Cultures are tried in order: the translator's, the current culture, invariant, then
            // en-US; the first that parses wins.
            if (Service.Get<LocalisationManager>(out LocalisationManager locManager))
            {
                cultures.Add(locManager.CurrentTranslator.CultureInfo);
            }

            cultures.Add(CultureInfo.CurrentCulture);
            cultures.Add(CultureInfo.InvariantCulture);
            cultures.Add(CultureInfo.GetCultureInfo("en-US"));

            foreach (CultureInfo culture in cultures)
            {
                // AssumeLocal treats strings without zone information as local time;
                // AllowWhiteSpaces tolerates extra spaces around parts.
                if (DateTime.TryParse(
                        raw,
                        culture,
                        DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                        out DateTime parsedLocal))
                {
                    Debug.Log($"[UISaveSlot] Parsing legacy saved date string: {raw} to UTC DateTime: {parsedLocal}");
                    // Utc results are kept, Local ones converted, and Unspecified ones marked
                    // local then converted, so the caller always gets UTC.
                    return parsedLocal.Kind switch
                    {
                        DateTimeKind.Utc => parsedLocal,
                        DateTimeKind.Local => parsedLocal.ToUniversalTime(),
                        _ => DateTime.SpecifyKind(parsedLocal, DateTimeKind.Local).ToUniversalTime(),
                    };
                }
            }

            // Returned when no culture could parse the string, leaving the date text blank.
            return null;
        }
    }
}
