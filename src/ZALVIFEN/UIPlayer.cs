/*
 * Drives the player HUD: an HP bar whose number, fill and tint ease toward each new value while a
 * shadow fill trails behind after a wait, a stamina bar that fades in on change and out after idle
 * time, per-item charge widgets that auto-hide, and faders for throw charge, crouch, stand-up and
 * task indicators. Callers seed values with InitializeHp and InitializeStamina, then push changes
 * through OnHpChanged and OnStaminaChanged. Update advances every timed animation each frame from
 * those shared fields. The HP and stamina fills go through an UberLitUIGraphic when one sits on
 * the same object, otherwise through the Image's own fillAmount.
 */
using System.Collections.Generic;

using FMODUnity;

using TMPro;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace ZALVIFEN
{
	public class UIPlayer : MonoBehaviour
	{
		[Header("Components")]
		[SerializeField] public UIStatus uiStatus;
		[SerializeField] public UIInventory uiInventory;

		[Header("Hp Bar")]
		[SerializeField] private Image hpBarFill;
		[SerializeField] private Image hpBarFillShadow;
		[SerializeField] private TMP_Text hpText;

		[Header("Hp Bar Settings")]
		[SerializeField] private Color hpColor = Color.white;
		[SerializeField] private Color hpLostColor = Color.red;
		[SerializeField] private Color hpGainColor = Color.green;
		[SerializeField, Min(.01f)] private float hpLerpDuration = .25f;
		[SerializeField, Min(.01f)] private float hpShadowWaitDuration = 1f;
		[SerializeField, Min(.01f)] private float hpShadowDuration = .5f;

		[Header("Stamina Bar")]
		[SerializeField] private UIFader staminaBarFader;
		[SerializeField] private Image staminaBarFill;
		[SerializeField] private TMP_Text staminaText;

		[Header("Stamina Bar Settings")]
		[SerializeField] private float staminaStartHideDuration = 2f;

		[Header("Input Keys")]
		[SerializeField] private GameObject taskListInputObj;
		[SerializeField] private UIInputIcon taskListInputKey;

		[Header("New Task Indicator")]
		[SerializeField] private UIFader newTaskIndicatorFader;

		[Header("Throw Hold")]
		[SerializeField] private UIFader throwHoldInputFader;
		[SerializeField] private Image throwHoldInputFill;

		[SerializeField] private Color throwHoldEmptyColor;
		[SerializeField] private Color throwHoldFullColor;

		[Header("Crouch Indicator")]
		[SerializeField] private UIFader crouchIndicatorFader;
		[SerializeField] private GameObject crouchIndicator;
		[SerializeField] private GameObject lockedCrouchIndicator;

		[Header("Stand Up Message")]
		[SerializeField] private UIFader standUpMessageFader;
		[SerializeField] private UIAlphaLoop standUpMessageAlphaLoop;
		[SerializeField] private float standUpMessageDelay = 1f;

		[Header("Dead Panel")]
		[SerializeField] private UIFader deathPanelFader;
		[SerializeField] private TMP_Text deadText;
		[SerializeField] private EventReference deadSfx;

		//Hp Bar
		private int _hp;
		private int _maxHp;

		private bool _animatingHp;
		private float _animateHpTime;
		private int _lerpedHp;
		private float _hpFillAmount;
		private Color _lerpedHpColor;
		private Color _targetHpColor;

		private bool _hpShadowAnimating;
		private float _hpShadowAnimateTime;
		/// <summary>
		/// Shadow fill captured when its animation started; it lerps from here to the live
		/// _hpFillAmount.
		/// </summary>
		private float _hpShadowStartFill;

		//Stamina Bar
		private float _stamina;
		private float _maxStamina;

		/// <summary>
		/// Seconds left before the stamina bar fades out; refreshed on every stamina change and
		/// counted down in Update.
		/// </summary>
		private float _staminaHideDelayTimer;

		//Charge UI
		private Dictionary<IChargeable, UIChargesElement> _chargeElements = new();

		[Header("Charge UI")]
		[SerializeField] private UIFader chargesFader;
		[SerializeField] private Transform chargesContainer;
		[SerializeField] private GameObject chargeElementPrefab;
		/// <summary>
		/// The charges UI fades out once this many seconds pass without a show or a charge change.
		/// </summary>
		private float _hideChargesAfterTime = 10f;
		private float _lastShowChargesTime;

		//Optimized
		private UberLitUIGraphic _hpBarFill;
		private UberLitUIGraphic _staminaBarFill;

		/// <summary>
		/// Fetched once here so fill updates can prefer the UberLitUIGraphic path; null means the
		/// plain Image fill is used.
		/// </summary>
		private void Awake()
		{
			//Optimized materials
			_hpBarFill = hpBarFill.GetComponent<UberLitUIGraphic>();
			_staminaBarFill = staminaBarFill.GetComponent<UberLitUIGraphic>();

			taskListInputObj.SetActive(false);
			// Starts the crouch indicator faded out.
			SetCrouch(false);

			if(staminaBarFader != null)
			{
				staminaBarFader.FadeOutInstant();
			}

			if(newTaskIndicatorFader != null)
			{
				newTaskIndicatorFader.FadeOutInstant();
			}

			// Static event, so OnDestroy must remove this handler to stop calls reaching a
			// destroyed HUD.
			UIManager.OnInputModeChangedAction += UpdateInputKey;
		}

		private void OnDestroy()
		{
			UIManager.OnInputModeChangedAction -= UpdateInputKey;
		}

		private void Update()
		{
			// Check if the charges UI should be hidden
			// Only check if we have active charges
			if(_chargeElements != null && _chargeElements.Count > 0)
			{
				// Check if it's time to hide
				if(Time.time - _lastShowChargesTime > _hideChargesAfterTime)
				{
					HideChargesUI();
				}
			}

			if(_animatingHp)
			{
				_animateHpTime += Time.deltaTime;
				float alpha = Mathf.Clamp01(_animateHpTime / hpLerpDuration);
				// Lerps from the already-eased value, not the starting HP, so each frame closes a
				// growing share of the remaining gap; for 100 to 60 with a 0.25 s duration, a
				// 0.016 s frame gives alpha 0.064 and shows 97, and alpha 1 lands exactly on 60.
				_lerpedHp = Mathf.RoundToInt(Mathf.Lerp(_lerpedHp, _hp, alpha));
				SetHpText(_lerpedHp, _maxHp);

				// Needs a positive _maxHp; zero gives infinity or NaN as the fill.
				_hpFillAmount = _lerpedHp / (float)_maxHp;
				SetFillProgress(_hpFillAmount);	

				Color targetColor = Color.Lerp(_lerpedHpColor, _targetHpColor, alpha);
				hpBarFill.color = targetColor;
				hpText.color = targetColor;

				// When done, the tint snaps back to the neutral hpColor rather than staying at the
				// gain or loss color.
				if(alpha >= 1f)
				{
					_animatingHp = false;
					_animateHpTime = 0f;
					hpBarFill.color = hpColor;
					hpText.color = hpColor;
				}
			}

			if(_hpShadowAnimating)
			{
				_hpShadowAnimateTime += Time.deltaTime;
				// Time starts negative (see OnHpChanged), so alpha clamps to 0 and the shadow
				// holds its start fill through the wait; with wait 1 and duration 0.5 it moves
				// only between 1 s and 1.5 s after the change.
				float alpha = Mathf.Clamp01(_hpShadowAnimateTime / hpShadowDuration);
				// The target is the live main fill, which may still be easing, so the shadow
				// chases a moving value.
				float fillAmount = Mathf.Lerp(_hpShadowStartFill, _hpFillAmount, alpha);
				if(hpBarFillShadow != null) hpBarFillShadow.fillAmount = fillAmount;

				if(alpha >= 1f)
				{
					_hpShadowAnimating = false;
					_hpShadowAnimateTime = 0f;
				}
			}

			if(_staminaHideDelayTimer > 0f)
			{
				_staminaHideDelayTimer -= Time.deltaTime;
				// The timer crosses zero once per countdown, so FadeOut fires once until a later
				// stamina change restarts it.
				if(_staminaHideDelayTimer <= 0f && staminaBarFader != null)
				{
					staminaBarFader.FadeOut();
				}
			}
		}

		public void Hide()
		{
			gameObject.SetActive(false);
		}

		public void Show()
		{
			gameObject.SetActive(true);
		}

		/// <summary>
		/// Sets values and fills immediately with no easing or shadow wait, giving the baseline
		/// that later changes animate from.
		/// </summary>
		public void InitializeHp(int hp, int maxHp)
		{
			_hp = hp;
			_maxHp = maxHp;
			_lerpedHp = hp;

			SetHpText(hp, maxHp);

			// The float cast avoids integer division, which would yield 0 for any hp below maxHp.
			_hpFillAmount = (float)hp / maxHp;
			SetFillProgress(_hpFillAmount);
			SetFillShadowProgress(_hpFillAmount);
		}

		/// <summary>
		/// Starts or restarts easing from whatever is on screen now, so a change arriving
		/// mid-animation continues from the current number and color.
		/// </summary>
		public void OnHpChanged(int hp, int maxHp)
		{
			_hp = hp;
			_maxHp = maxHp;

			_animatingHp = true;
			_animateHpTime = 0f;

			// Compares with the shown value, not the previous target, so a heal above the
			// currently shown number tints with the gain color.
			_targetHpColor = hp > _lerpedHp ? hpGainColor : hpLostColor;
			_lerpedHpColor = hpBarFill.color;

			// A shadow already in motion keeps its original start fill, so rapid hits trail back
			// to the HP before the first one.
			if(!_hpShadowAnimating && hpBarFillShadow != null)
			{
				_hpShadowStartFill = hpBarFillShadow.fillAmount;
			}

			_hpShadowAnimating = true;
			// The negative start time encodes the wait before the shadow moves.
			_hpShadowAnimateTime = -hpShadowWaitDuration;
		}

		private void SetHpText(int hp, int maxHp)
		{
			hpText.text = $"{hp}";
		}

		private void SetFillProgress(float progress)
		{
			if(_hpBarFill != null)
			{
				_hpBarFill.SetFillAmount(progress);
			}
			else
			{
				hpBarFill.fillAmount = progress;
			}
		}

		private void SetFillShadowProgress(float progress)
		{
			if(hpBarFillShadow != null)
			{
				hpBarFillShadow.fillAmount = progress;
			}
		}

		public void InitializeStamina(float stamina, float maxStamina)
		{
			_stamina = stamina;
			_maxStamina = maxStamina;

			// Like the HP bar, this assumes a nonzero maximum.
			SetStaminaFillProgress(stamina / maxStamina);
			SetStaminaText(stamina);
		}

		public void OnStaminaChanged(float stamina, float maxStamina)
		{
			_stamina = stamina;
			_maxStamina = maxStamina;

			SetStaminaFillProgress(stamina / maxStamina);
			SetStaminaText(stamina);

			// Fades in only if not fully visible, so repeated changes don't restart a running
			// fade-in.
			if(staminaBarFader != null && staminaBarFader.CanvasGroup.alpha < 1f)
			{
				staminaBarFader.FadeIn();
			}

			// Each change pushes the hide back to the full duration; with 2 s, the bar fades out 2
			// s after the last change.
			_staminaHideDelayTimer = staminaStartHideDuration;
		}

		private void SetStaminaFillProgress(float progress)
		{
			if(_staminaBarFill != null)
			{
				_staminaBarFill.SetFillAmount(progress);
			}
			else
			{
				staminaBarFill.fillAmount = progress;
			}
		}

		private void SetStaminaText(float stamina)
		{
			if(staminaText != null)
			{
				staminaText.text = $"{Mathf.RoundToInt(stamina)}";
			}
		}

		/// <summary>
		/// Yellow text marks infinite stamina; white restores normal.
		/// </summary>
		public void SetStaminaInfinite(bool infinite)
		{
			staminaText.color = infinite ? Color.yellow : Color.white;
		}

		/// <summary>
		/// Builds a fresh widget for a chargeable; infinite ones get none. Calling again for a
		/// tracked chargeable removes its old widget and subscription first, so each chargeable has
		/// one handler and one widget.
		/// </summary>
		public void PopulateChargesUI(IChargeable chargeable)
		{
			if(chargeable == null) return;
			if(chargeable.HasInfiniteCharges) return;

			if(_chargeElements.ContainsKey(chargeable))
			{
				ClearChargesUI(chargeable);
			}

			if(chargesContainer != null && chargeElementPrefab != null)
			{
				GameObject element = Instantiate(chargeElementPrefab, chargesContainer);
				UIChargesElement chargesElement = element.GetComponent<UIChargesElement>();

				if(chargesElement != null)
				{
					_chargeElements[chargeable] = chargesElement;
					chargesElement.PopulateCharges(chargeable);

					ShowChargesUI();
					_lastShowChargesTime = Time.time;

					chargeable.OnChargesChanged += OnChargesChanged;
				}
			}
		}

		/// <summary>
		/// Any charge change, regeneration or not, reshows the UI and restarts the hide countdown.
		/// </summary>
		private void OnChargesChanged(IChargeable chargeable, bool isRegeneration)
		{
			_lastShowChargesTime = Time.time;
			ShowChargesUI();
		}

		/// <summary>
		/// Mirrors PopulateChargesUI: unsubscribes, lets the widget clean up, destroys it and drops
		/// the entry; untracked or infinite chargeables are ignored.
		/// </summary>
		public void ClearChargesUI(IChargeable chargeable)
		{
			if(chargeable == null) return;
			if(chargeable.HasInfiniteCharges) return;

			if(_chargeElements.TryGetValue(chargeable, out var chargesElement))
			{
				chargeable.OnChargesChanged -= OnChargesChanged;
				chargesElement.ClearCharges();
				Destroy(chargesElement.gameObject);
				_chargeElements.Remove(chargeable);
			}
		}

		public void ClearAllChargesUI()
		{
			foreach(var kvp in _chargeElements)
			{
				// Skips entries whose widget object is already destroyed, which Unity's null check
				// reports as null.
				if(kvp.Value != null)
				{
					kvp.Key.OnChargesChanged -= OnChargesChanged;
					kvp.Value.ClearCharges();
					Destroy(kvp.Value.gameObject);
				}
			}

			// Cleared after the loop, since removing during enumeration would throw.
			_chargeElements.Clear();
		}

		public void ShowChargesUI()
		{
			_lastShowChargesTime = Time.time;
			// Shows instantly; hiding fades via Update after the timeout.
			chargesFader.FadeInInstant();
		}

		public void HideChargesUI()
		{
			chargesFader.FadeOut();
		}

		private void UpdateInputKey(InputMode inputMode)
		{
			// Rebinds the task-list key icon to the new input mode.
			InputMapping inputMapping = InputManager.Instance.GetInputMappingByTarget(InputTarget.TaskList);
			taskListInputKey.SetInput(inputMapping, inputMode);
		}

		public void SetThrowHoldProgress(float progress)
		{
			// The fade-in only starts from fully hidden, so calling this every frame while holding
			// doesn't restart it.
			if(throwHoldInputFader.CanvasGroup.alpha == 0f)
			{
				throwHoldInputFader.FadeIn();
			}

			throwHoldInputFill.fillAmount = progress;
			// Progress 0 gives the empty color and 1 the full color; Color.Lerp clamps values
			// outside that range.
			throwHoldInputFill.color = Color.Lerp(throwHoldEmptyColor, throwHoldFullColor, progress);
		}

		public void OnThrowFinished()
		{
			throwHoldInputFader.FadeOut();
		}

		public void SetCrouch(bool show)
		{
			if(show)
			{
				crouchIndicatorFader.FadeIn();
			}
			else
			{
				crouchIndicatorFader.FadeOut(crouchIndicator.activeSelf);
			}
		}

		/// <summary>
		/// Swaps which of the two indicators is active and shows their shared fader.
		/// </summary>
		public void SetLockedCrouch(bool show)
		{
			crouchIndicator.SetActive(!show);
			lockedCrouchIndicator.SetActive(show);
			crouchIndicatorFader.FadeIn(true);
		}

		public void SetStandUpMessage(bool show)
		{
			if(show)
			{
				standUpMessageFader.FadeIn(true, standUpMessageDelay);
				// The loop offset matches the fade delay so the pulse and the fade share the same
				// delay.
				standUpMessageAlphaLoop.offset = standUpMessageDelay;
			}
			else
			{
				// Zeroed so the hide isn't held back by the delay given on show.
				standUpMessageFader.delay = 0f;
				standUpMessageFader.FadeOut();
			}
		}

		public void OnGameStateChanged()
		{
			// The task-list key is hidden only in the AstralPlane state.
			bool isTaskListVisible = GameManager.Instance.CurrentGameState != GameManager.GameState.AstralPlane;
			taskListInputObj.SetActive(isTaskListVisible);
		}

		public void OnDeath()
		{
			// Plays the death sound only when an AudioManager is registered.
			if(Service.Get<AudioManager>(out var audio))
			{
				audio.PlayEvent(deadSfx);
			}
		}

		public void ShowDeathPanel()
		{
		}

		public void HideDeathPanel()
		{
		}

		/// <summary>
		/// Null-guarded because the indicator fader is optional.
		/// </summary>
		public void ShowNewTaskIndicator()
		{
			if(newTaskIndicatorFader != null)
			{
				newTaskIndicatorFader.FadeIn();
			}
		}

		public void HideNewTaskIndicator()
		{
			if(newTaskIndicatorFader != null)
			{
				newTaskIndicatorFader.FadeOut();
			}
		}
	}
}
