/*
 * Shows one IChargeable's charges as a row of icons, with a cooldown fill, a count or name label
 * and a canvas-group dim. PopulateCharges subscribes to the chargeable's OnChargesChanged event,
 * and each matching event rebuilds the icon count and snaps the fill states through
 * UpdateChargesDisplay. Every frame, Update does four things in turn: it advances per-icon fill
 * animations, writes regeneration progress, picks the fade target and steps the fade. ClearCharges
 * unsubscribes, destroys the icons and resets the visuals, and it runs whenever the chargeable is
 * null or has infinite charges. The nested ChargeData class holds each icon's image references and
 * animation state.
 */
using System.Collections.Generic;
using Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
	public class UIChargesElement : MonoBehaviour
	{
		[Header("UI References")]
		[SerializeField] private CanvasGroup canvasGroup;
		[SerializeField] private Transform chargesContainer;
		/// <summary>
		/// One prefab is picked at random for each new icon, so the array needs at least one entry
		/// by the time icons are created.
		/// </summary>
		[SerializeField] private GameObject[] singleChargePrefab;
		[SerializeField] private TMPro.TMP_Text chargesText;
		[SerializeField] private Image chargeCooldownFill;
		
		[Header("Settings")]
		[SerializeField] private bool showText = true;
		/// <summary>
		/// Receives current and max charges as arguments 0 and 1 through Utility.TryFormat, and is
		/// used only when the chargeable has no name.
		/// </summary>
		[SerializeField] private string textFormat = "{0}/{1}";
		/// <summary>
		/// Shared by three things: easing the icon fill animations, easing the canvas fade, and
		/// mapping regeneration progress to the cooldown fill.
		/// </summary>
		[SerializeField] private AnimationCurve curve = AnimationCurve.Linear(0, 0, 1, 1);

		[Header("Animation Settings")]
		[SerializeField, Min(0.01f)] private float fillLerpDuration = 0.25f;
		[SerializeField, Min(0.01f)] private float fadeLerpDuration = 0.15f;
		[SerializeField] private Color filledColor = Color.white;
		/// <summary>
		/// Multiplied with each charge's colour, so the default halves the RGB and alpha of that
		/// colour.
		/// </summary>
		[SerializeField] private Color emptyColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
		/// <summary>
		/// Per-icon state; the prefab must have children named "Fill" and "Active" carrying Image
		/// components, otherwise Initialize fails on the null Find result.
		/// </summary>
		private class ChargeData
		{
			public GameObject chargeUIObject;
			public Color chargeColor;
			public Image fillImage; // Reference to child object with image
			public Image activeImage; // Reference to outline.active object
			public bool isFilled;
			public float startFill;
			public float targetFill;
			public float animationTime;
			public bool isAnimating;
			
			public void Initialize(GameObject chargeObj, Color color)
			{
				chargeUIObject = chargeObj;
				chargeColor = color;
				fillImage = chargeObj.transform.Find("Fill").GetComponent<Image>();
				activeImage = chargeObj.transform.Find("Active").GetComponent<Image>();
				activeImage.color = chargeColor;
				isFilled = false;
				startFill = 0f;
				targetFill = 0f;
				animationTime = 0f;
				isAnimating = false;
			}
			
		public void UpdateColor(Color color)
		{
			chargeColor = color;
			activeImage.color = chargeColor;
		}
		
		/// <summary>
		/// default(Color) is transparent black, so passing that colour is impossible: it is
		/// replaced by white or the grey. startFill is read from the current fillAmount, so an
		/// animation restarted mid-way continues from the visible fill rather than jumping.
		/// </summary>
		public void SetFilled(bool filled, bool animate = true, Color filledColor = default(Color), Color emptyColor = default(Color))
		{
			if (filledColor == default(Color))
				filledColor = Color.white;
			if (emptyColor == default(Color))
				emptyColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
			
			isFilled = filled;
				targetFill = filled ? 1f : 0f;
				startFill = fillImage.fillAmount;
				
				if (!animate)
				{
					fillImage.fillAmount = targetFill;
					// Tint is the component-wise product of the charge colour and the filled or
					// empty colour.
					fillImage.color = chargeColor * (filled ? filledColor : emptyColor);
					activeImage.enabled = filled;
					isAnimating = false;
				}
				else
				{
					isAnimating = true;
					animationTime = 0f;
				}
			}
			
			/// <summary>
			/// Eased time is the curve sampled at elapsed/duration clamped to 0..1; with duration
			/// 0.25 and 0.05 s frames, a linear curve reaches 1 after 5 frames. The animation
			/// finishes only once the curve's output reaches 1.
			/// </summary>
			public void UpdateAnimation(float deltaTime, float defaultDuration, AnimationCurve curve, Color filledColor, Color emptyColor)
			{
				if (isAnimating)
				{
					animationTime += deltaTime;
					float easedTime = curve.Evaluate(Mathf.Clamp01(animationTime / defaultDuration));
					
					float animatedFill = Mathf.Lerp(startFill, targetFill, easedTime);
					fillImage.fillAmount = animatedFill;
					
					// Animate color based on fill amount
					Color targetColor = targetFill > 0.5f ? filledColor : emptyColor;
					// Lerps from the image's current colour each frame, so the colour converges
					// ahead of the fill.
					fillImage.color = Color.Lerp(fillImage.color, chargeColor * targetColor, easedTime);
					
					// Check if animation is complete
					if (easedTime >= 1f)
					{
						isFilled = targetFill > 0.5f;
						isAnimating = false;
						animationTime = 0f;
						fillImage.fillAmount = targetFill;
						fillImage.color = chargeColor * targetColor;
						activeImage.enabled = isFilled;
					}
				}
			}
		}

		/// <summary>
		/// Entry i is charge slot i; slots below the current charge count are filled, the rest are
		/// empty.
		/// </summary>
		private List<ChargeData> _chargeData = new List<ChargeData>();
		private float _targetCanvasAlpha = 1f;
		private float _currentCanvasAlpha = 1f;
		private float _fadeAnimationTime = 0f;
		private bool _isFading = false;
		private IChargeable _currentChargeable;

		private void Awake()
		{
			if (chargesContainer == null)
			{
				chargesContainer = transform;
			}
		}
		
		private void OnDestroy()
		{
			UnsubscribeFromChargeable();
		}
		
		/// <summary>
		/// Regeneration runs after the fill animations so its partial fill on the next-charge icon
		/// wins for this frame, and the fade target is chosen before the fade is stepped.
		/// </summary>
		private void Update()
		{
			UpdateChargeAnimations();
			UpdateRegenerationProgress();
			UpdateCanvasGroupFade();
			UpdateFadeAnimation();
		}
		
		private void UpdateChargeAnimations()
		{
			// Update all charge UI animations
			for (int i = 0; i < _chargeData.Count; i++)
			{
				ChargeData chargeData = _chargeData[i];
				if (chargeData != null)
				{
					chargeData.UpdateAnimation(Time.deltaTime, fillLerpDuration, curve, filledColor, emptyColor);
				}
			}
		}
		
		private void UpdateFadeAnimation()
		{
			if (_isFading && canvasGroup != null)
			{
				_fadeAnimationTime += Time.deltaTime;
				float easedTime = curve.Evaluate(Mathf.Clamp01(_fadeAnimationTime / fadeLerpDuration));
				// Lerps from the already-moving current alpha, so the approach is quicker than the
				// curve alone; the completion block then snaps it to the exact target.
				_currentCanvasAlpha = Mathf.Lerp(_currentCanvasAlpha, _targetCanvasAlpha, easedTime);
				canvasGroup.alpha = _currentCanvasAlpha;

				// Stop animation when complete
				if (easedTime >= 1f)
				{
					_isFading = false;
					_fadeAnimationTime = 0f;
					_currentCanvasAlpha = _targetCanvasAlpha;
					canvasGroup.alpha = _targetCanvasAlpha;
				}
			}
		}

		/// <summary>
		/// Null or infinite-charge chargeables only clear the display, which also drops any earlier
		/// subscription.
		/// </summary>
		public void PopulateCharges(IChargeable chargeable)
		{
			if (chargeable == null || chargeable.HasInfiniteCharges)
			{
				ClearCharges();
				return;
			}

			// Unsubscribing from the previous chargeable first keeps the handler from being
			// attached to two sources.
			UnsubscribeFromChargeable();
			_currentChargeable = chargeable;
			
			if (_currentChargeable != null)
			{
				_currentChargeable.OnChargesChanged += OnChargeableChargesChanged;
			}

			UpdateChargesDisplay();
			UpdateRegenerationProgress();
		}

		public void ClearCharges()
		{
			UnsubscribeFromChargeable();

			// Destroy all charge icons
			var chargeDataCopy = new List<ChargeData>(_chargeData); // Create copy to avoid modification during iteration issues
			_chargeData.Clear();
			
			foreach (var chargeData in chargeDataCopy)
			{
				if (chargeData != null && chargeData.chargeUIObject != null)
				{
					Destroy(chargeData.chargeUIObject);
				}
			}

			// Clear UI elements
			if (chargesText != null)
			{
				chargesText.text = "";
				chargesText.color = Color.white;
			}
			
			if (chargeCooldownFill != null)
			{
				chargeCooldownFill.fillAmount = 0f;
				chargeCooldownFill.color = Color.white;
			}
			
			// Restores full opacity at once, without a fade.
			if (canvasGroup != null)
			{
				_targetCanvasAlpha = 1f;
				_currentCanvasAlpha = 1f;
				_isFading = false;
				_fadeAnimationTime = 0f;
				canvasGroup.alpha = 1f;
			}
		}

		private void UnsubscribeFromChargeable()
		{
			if (_currentChargeable != null)
			{
				_currentChargeable.OnChargesChanged -= OnChargeableChargesChanged;
				_currentChargeable = null;
			}
		}

		private void OnChargeableChargesChanged(IChargeable chargeable, bool gainedCharge)
		{
			// Events raised by any chargeable other than the current one are ignored.
			if (chargeable == _currentChargeable)
			{
				UpdateChargesDisplay();
			}
		}

		/// <summary>
		/// Icon count and fill use the linked totals, while the label uses CurrentCharges and
		/// MaxCharges. For example, with linked max 3, linked current 1 and no icons yet, three
		/// icons are created and only index 0 is filled.
		/// </summary>
		private void UpdateChargesDisplay()
		{
			if (_currentChargeable == null || _currentChargeable.HasInfiniteCharges)
			{
				ClearCharges();
				return;
			}

			int totalMaxCharges = _currentChargeable.LinkedTotalMaxCharges;
			int totalCurrentCharges = _currentChargeable.LinkedTotalCharges;

			// Create missing charge icons
			while (_chargeData.Count < totalMaxCharges)
			{
				var chargeObj = Instantiate(singleChargePrefab[UnityEngine.Random.Range(0, singleChargePrefab.Length)], chargesContainer);
				var chargeData = new ChargeData();
				chargeData.Initialize(chargeObj, _currentChargeable.ChargeableColor);
				// Before Add, Count equals the new icon's index, so this checks that index against
				// the current total.
				bool shouldBeFilled = _chargeData.Count < totalCurrentCharges;
				chargeData.SetFilled(shouldBeFilled, false, filledColor, emptyColor);
				chargeData.UpdateColor(_currentChargeable.ChargeableColor);
				_chargeData.Add(chargeData);
			}

			// Remove excess charge icons
			while (_chargeData.Count > totalMaxCharges)
			{
				var chargeData = _chargeData[_chargeData.Count - 1];
				_chargeData.RemoveAt(_chargeData.Count - 1);
				if (chargeData != null)
				{
					Destroy(chargeData.chargeUIObject);
				}
			}

			// Update fill states
			for (int i = 0; i < _chargeData.Count; i++)
			{
				if (i >= _chargeData.Count)
				{
					break;
				}
				
				ChargeData chargeData = _chargeData[i];
				if (chargeData != null)
				{
					bool shouldBeFilled = i < totalCurrentCharges;
					// Fill states are snapped without animation on every change.
					chargeData.SetFilled(shouldBeFilled, false, filledColor, emptyColor);
				}
			}
			
			// Update colors for all charges (in case the chargeable color changed)
			foreach (var chargeData in _chargeData)
			{
				chargeData.UpdateColor(_currentChargeable.ChargeableColor);
			}

			UpdateChargesText();
		}

		private void UpdateChargesText()
		{
			if (_currentChargeable == null || chargesText == null || !showText)
			{
				return;
			}

			int currentCharges = _currentChargeable.CurrentCharges;
			int maxCharges = _currentChargeable.MaxCharges;

			// A non-empty chargeable name replaces the formatted count.
			if (string.IsNullOrEmpty(_currentChargeable.ChargeableName))
			{
				chargesText.text = Utility.TryFormat(textFormat, currentCharges, maxCharges);
			}
			else
			{
				chargesText.text = _currentChargeable.ChargeableName ?? "";
			}

			// Update canvas group fading based on state
			UpdateCanvasGroupFade();
		}

		private void UpdateRegenerationProgress()
		{
			if (_currentChargeable == null || chargeCooldownFill == null)
			{
				return;
			}

			// Update cooldown fill based on regeneration
			if (_currentChargeable.IsRegenerationEnabled && _currentChargeable.RegenerationStartTime > 0)
			{
				float regenerationProgress = (float)_currentChargeable.RegenerationProgress;
				// do linear 0-1 lerp to curve evaluated 0-1
				float curveEvaluatedFill = curve.Evaluate(Mathf.Clamp01(regenerationProgress));
				chargeCooldownFill.fillAmount = curveEvaluatedFill;

				// also update the current charge UI fill if it exists
				int currentCharges = _currentChargeable.CurrentCharges;
				if (currentCharges < _chargeData.Count)
				{
					ChargeData currentChargeData = _chargeData[currentCharges];
					currentChargeData.fillImage.fillAmount = curveEvaluatedFill;
				}
			}
			else
			{
				// Shows a full cooldown bar whenever regeneration is not in progress.
				chargeCooldownFill.fillAmount = 1f;
			}
		}

		private void UpdateCanvasGroupFade()
		{
			if (_currentChargeable == null)
			{
				return;
			}

			// Set target alpha based on state
			// Dimmed while on cooldown or when no charges are available
			float newTargetAlpha = _currentChargeable.IsOnCooldown || _currentChargeable.CurrentCharges <= 0 ? 0.8f : 1f;
			
			// This runs every frame, so without the change test _fadeAnimationTime would reset
			// each frame and the fade would never complete.
			if (Mathf.Abs(_targetCanvasAlpha - newTargetAlpha) > 0.01f)
			{
				// Start fade animation
				_targetCanvasAlpha = newTargetAlpha;
				_isFading = true;
				_fadeAnimationTime = 0f;
			}
		}
	}
}
