/*
 * Drives screen-wide feedback: fader overlays for damage, healing, invisibility and silence, a
 * full-screen render pass whose blend is eased in or out over time in Update, and a one-off appear
 * fade run by a coroutine with a matching sound. ToggleDrunkOverlay only sets the direction and
 * enables the pass. Update does the blending and switches the pass off once a fade out ends.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace ZALVIFEN {
	public class UIOverlayEffects : MonoBehaviour {

		[Header("FX")]
		[SerializeField] private UIFader damagedOverlayFader;
		[SerializeField] private UIFader healedOverlayFader;
		[SerializeField] UIFader invisibilityOverlayFader;
		[SerializeField] UIFader silencedOverlayFader;
		[SerializeField] private FullScreenPassRendererFeature drunkOverlayFeature;
		[SerializeField] private float drunkOverlayLerpDuration;


		[Header("Appear FX")]
		[SerializeField] private CanvasGroup appearOverlayGroup;
		[SerializeField] private float appearSequenceDuration;
		[SerializeField] private AnimationCurve appearOverlayCurve;
		[SerializeField] private EventReference appearSfxEvent;
		
		/// <summary>
		/// Moves between 0 and drunkOverlayLerpDuration and is not reset on toggle, so reversing
		/// mid-fade continues from the current point: with a duration of 2, toggling off after 1s
		/// fades back to 0 over 1s.
		/// </summary>
		private float drunkOverlayTimer;
		private bool drunkOverlayLerping;
		private bool drunkOverlayLerpIn;
		private int drunkOverlayBlendPropertyId;

		public void Awake() {
			drunkOverlayFeature.SetActive(false);
			drunkOverlayBlendPropertyId = Shader.PropertyToID("_Blend");
		}

		private void OnDestroy() {
			// Returns the pass material's blend to 0 so it is not left partly applied after this
			// object is gone.
			drunkOverlayFeature.passMaterial.SetFloat(drunkOverlayBlendPropertyId, 0f);
		}

		private void Update() {
			if (drunkOverlayLerping) {
				drunkOverlayTimer += drunkOverlayLerpIn ? Time.deltaTime : -Time.deltaTime;

				float overlayT = Easing.Cubic.InOut(drunkOverlayTimer / drunkOverlayLerpDuration);
				drunkOverlayFeature.passMaterial.SetFloat(drunkOverlayBlendPropertyId, overlayT);

				if ((drunkOverlayLerpIn == true && drunkOverlayTimer >= drunkOverlayLerpDuration) 
				    || (drunkOverlayLerpIn == false && drunkOverlayTimer <= 0)) {
					drunkOverlayLerping = false;
					// The pass stays on at the end of a fade in and is switched off at the end of
					// a fade out.
					drunkOverlayFeature.SetActive(drunkOverlayLerpIn);
				}
			}
		}
		
		public void OnDamaged() {
            damagedOverlayFader.FadeOut(true, -1f);
		}
		
		public void OnHealed() {
            healedOverlayFader.FadeOut(true, -1f);
		}
		
		public void OnInvisibilityChanged(bool active) {
			if (active) invisibilityOverlayFader.FadeIn(false, -1f);
			else invisibilityOverlayFader.FadeOut(false, -1f);
		}
		
		public void OnSilencedChanged(bool active) {
			if (active) silencedOverlayFader.FadeIn(false, -1f);
			else silencedOverlayFader.FadeOut(false, -1f);
		}

		public void BeginAppearSequence() {
			StartCoroutine(AppearSequence());
			
			if (Service.Get(out AudioManager audioManager)) {
				audioManager.PlayEvent(appearSfxEvent, Vector3.zero, 1.0f, false, null, true);
			}
		}
		
		public void ToggleDrunkOverlay(bool active) {
			drunkOverlayLerping = true;
			drunkOverlayLerpIn = active;
			drunkOverlayFeature.SetActive(true);
		}

		private IEnumerator AppearSequence() {
			appearOverlayGroup.gameObject.SetActive(true);
			float time = 0f;
			// With a duration of 1.5, t is 0.5 after 0.75s and alpha takes the curve's value
			// there; a duration of 0 or less skips the loop entirely.
			while (time < appearSequenceDuration) {
				time += Time.deltaTime;
				float t = time / appearSequenceDuration;
				appearOverlayGroup.alpha = appearOverlayCurve.Evaluate(t);
				yield return null;
			}
			// Ends hidden whatever the curve's last value was.
			appearOverlayGroup.alpha = 0f;
			appearOverlayGroup.gameObject.SetActive(false);
		}
	}
}
