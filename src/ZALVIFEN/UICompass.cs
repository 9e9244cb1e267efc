/*
 * Drives a 3D compass orb, rendered into the UI, that points at the extraction circle while a
 * round is active. Awake spawns a separate references prefab holding the orb's pivots. Each
 * LateUpdate then does three things with the main camera: it rotates the cardinal, target and
 * elevation pivots, scales the orb by distance, and publishes a smoothed alignment as the global
 * shader float _TargetAlignment. The target is the Outline child of a TeleportExtractionCircle,
 * found on game-state changes, on the circle's spawn event or by a scene search. SetEnabled and
 * SetTarget switch the frames, the renderer components and the info rect position between the
 * active and inactive layouts.
 */
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
	[RequireComponent(typeof(UberLitUIGraphic))]
	[RequireComponent(typeof(RenderObjectToDiffuseNormal))]
	public class UICompass : MonoBehaviour
	{
		[SerializeField] private GameObject compassActiveFrame;
		[SerializeField] private GameObject compassInactiveFrame;
		[Header("RectTransform Positioning")]
		[SerializeField] private RectTransform infoRect;
		[SerializeField] private float infoRectInactivePosX = 0f;
		[SerializeField] private float infoRectActivePosX = -46f;

		[Header("Distance Scale Settings")]
		[SerializeField] private Vector2 distanceScaleLimits = new Vector2(0.1f,50f);
		[SerializeField] private float distanceSmoothing = 10f;
		/// <summary>
		/// The curve input is the inverted remapped distance, so its right end applies to the
		/// nearer distances.
		/// </summary>
		[SerializeField] private AnimationCurve distanceScaleCurve = AnimationCurve.Linear(0, 0.5f, 1, 1.5f);

		[Header("Rotation Settings")]
		[SerializeField, Min(0.01f)] private float rotationSmoothing = 10f;
		[Header("Elevation Indicator")]
		[Tooltip("Vertical distance (m) within which target is treated as level; indicator at 0°.")]
		[SerializeField, Min(0f)] private float elevationLevelDistance = 2f;
		[Tooltip("Vertical distance (m) above/below camera at which indicator shows full up/down (90° / -90°).")]
		[SerializeField, Min(0f)] private float elevationFullDeflectionDistance = 10f;
		[Tooltip("Smoothing speed for elevation indicator; higher = snappier.")]
		[SerializeField, Min(0.1f)] private float elevationSmoothing = 8f;
		[Header("Alignment")]
		[Tooltip("Distance within which we are considered fully aligned (alignment = 1).")]
		[SerializeField, Min(0f)] private float alignmentRadius = 2f;
		[Tooltip("Z rotation speed (deg/s) applied to the visual object while within alignment radius.")]
		[SerializeField] private float alignedVisualObjZRotationSpeed = 90f;
		[Tooltip("Beyond alignmentRadius, alignment falls off over this distance toward the directional dot.")]
		[SerializeField, Min(0f)] private float nearAlignmentRange = 4f;
		[Tooltip("Smoothing speed for alignment (moving average); higher = faster response.")]
		[SerializeField, Min(0.1f)] private float alignmentSmoothing = 8f;

		[Header("Runtime References")]
		[SerializeField] private GameObject compassReferencesPrefab;

		/// <summary>
		/// Spawned in Awake and owned by this component, which destroys it in OnDestroy.
		/// </summary>
		private UICompassReferences _visualRefs;
		private Transform currentTarget;
		private float _smoothedAlignment;
		private float _smoothedElevationDeg;
		private float _visualObjZDeg;
		private Transform extractionTarget;
		/// <summary>
		/// Tracks the root last passed to RefreshTarget so the renderer is only refreshed when the
		/// root changes.
		/// </summary>
		private GameObject _lastSetRenderTargetRoot;
		private bool _enabled = true;
		private RenderObjectToDiffuseNormal _renderObjectToDiffuseNormal;
		private UberLitUIGraphic _uiGraphic;
		private static readonly int _TargetAlignment = Shader.PropertyToID("_TargetAlignment");


		private void Awake()
		{
			_renderObjectToDiffuseNormal = this.GetComponent<RenderObjectToDiffuseNormal>();
			_uiGraphic = this.GetComponent<UberLitUIGraphic>();
			
			// Instantiate the compass references prefab and get the component
			if (compassReferencesPrefab != null)
			{
				// Instantiated without a parent, so it sits at the scene root.
				var compassReferencesObj = Instantiate(compassReferencesPrefab);
				compassReferencesObj.name = compassReferencesPrefab.name;
				_visualRefs = compassReferencesObj.GetComponent<UICompassReferences>();
			}
		}

		private void OnDestroy()
		{
			if (_visualRefs != null && _visualRefs.gameObject != null)
			{
				Destroy(_visualRefs.gameObject);
			}
		}

		private void OnEnable()
		{
			GameManager.OnGameStateChangedAction += RefreshTarget;
			TeleportExtractionCircle.OnSpawned += OnExtractionCircleSpawned;
			RefreshTarget();
			// The compass counts as enabled when the UI manager or its settings are unavailable.
			var enabled = UIManager.Instance?.uiSettings?.CompassEnabled ?? true;
			SetEnabled(enabled);
		}

		private void OnDisable()
		{
			GameManager.OnGameStateChangedAction -= RefreshTarget;
			TeleportExtractionCircle.OnSpawned -= OnExtractionCircleSpawned;
		}
		
		/// <summary>
		/// A spawned circle is adopted only during an active round; while disabled it is cached in
		/// extractionTarget for SetEnabled to use later.
		/// </summary>
		void OnExtractionCircleSpawned(TeleportExtractionCircle circle)
		{
			if (GameManager.Instance != null && GameManager.Instance.RoundActive == true)
			{
				var outline = circle.GetComponentInChildren<Outline>();
				extractionTarget = outline != null ? outline.transform : null;
				if (extractionTarget == null)
				{
					Debug.LogError("No Outline component found on TeleportExtractionCircle", circle);
					return;
				}

				if (_enabled)
				{
					SetTarget(extractionTarget);
				}
			}
		}

		private void LateUpdate()
		{
			// Even without a target, the alignment keeps easing toward 0 and is published, so the
			// shader value fades out instead of snapping.
			if (_visualRefs == null || currentTarget == null)
			{
				// Cleanup / Early Bail if missing references => smoothly transition alignment to 0 and return
				ApplyAlignment(0f);
				Shader.SetGlobalFloat(_TargetAlignment, _smoothedAlignment);
				return;
			}

			// Without a camera the frame is skipped entirely, leaving the last published alignment
			// in place.
			if (CameraManager.Instance == null)
			{
				return;
			}

			Camera activeCam = CameraManager.Instance.MainCamera;
			if (activeCam == null)
			{
				return;
			}

			// After SetTarget(null) clears _lastSetRenderTargetRoot, the first active frame hands
			// the root to the renderer again.
			if (_renderObjectToDiffuseNormal != null && _visualRefs.RenderTargetRoot != _lastSetRenderTargetRoot)
			{
				_renderObjectToDiffuseNormal.RefreshTarget(_visualRefs.RenderTargetRoot); 
				_lastSetRenderTargetRoot = _visualRefs.RenderTargetRoot;
			}

			UpdateCompassRotation(_visualRefs.CardinalDirectionsPivot,
				_visualRefs.TargetObjectPivot,
				_visualRefs.ElevationIndicatorPivot,
				activeCam.transform,
				currentTarget);
			UpdateCompassAlignment(_visualRefs.DistanceScaleTransform,
				activeCam.transform);

			Shader.SetGlobalFloat(_TargetAlignment, _smoothedAlignment);
		}

		private void RefreshTarget()
		{
			if (GameManager.Instance == null)
			{
				SetTarget(null);
				return;
			}
			else if (GameManager.Instance.RoundActive == false)
			{
				extractionTarget = null;
				SetTarget(null);
				return;
			}
			else if (_enabled == true)
			{
				FindExtractionIfNull();
				SetTarget(extractionTarget);
			}
		}
		
		/// <summary>
		/// The scene is searched only when no target is cached, and inactive objects are excluded;
		/// if the circle has no Outline, an error is logged and the target stays null.
		/// </summary>
		private void FindExtractionIfNull()
		{
			if (extractionTarget == null && GameManager.Instance != null && GameManager.Instance.RoundActive == true)
			{
				TeleportExtractionCircle foundExtractionCircle =
					FindFirstObjectByType<TeleportExtractionCircle>(FindObjectsInactive.Exclude);
				if (foundExtractionCircle != null)
				{
					var outline = foundExtractionCircle.GetComponentInChildren<Outline>();
					extractionTarget = outline != null ? outline.transform : null;
					if (extractionTarget == null)
					{
						Debug.LogError("No Outline component found on TeleportExtractionCircle", foundExtractionCircle);
						return;
					}
				}
			}
		}

		public void SetEnabled(bool enabled)
		{
			_enabled = enabled;
			if (_enabled == true)
			{
				FindExtractionIfNull();
			}
			// Disabling hides the target but keeps extractionTarget cached.
			SetTarget(_enabled == true ? extractionTarget : null);
		}

		/// <summary>
		/// The frames, infoRect and both required components are used without null checks, so all
		/// of them must be assigned.
		/// </summary>
		public void SetTarget(Transform target)
		{
			currentTarget = target;

			if (target == null)
			{
				compassInactiveFrame.SetActive(true);
				compassActiveFrame.SetActive(false);
				_uiGraphic.enabled = false;
				_renderObjectToDiffuseNormal.enabled = false;
				_renderObjectToDiffuseNormal.RefreshTarget(null);
				_lastSetRenderTargetRoot = null;
				infoRect.anchoredPosition = new Vector2(infoRectInactivePosX, infoRect.anchoredPosition.y);
			}
			else
			{
				compassInactiveFrame.SetActive(false);
				compassActiveFrame.SetActive(true);
				_uiGraphic.enabled = true;
				_renderObjectToDiffuseNormal.enabled = true;
				infoRect.anchoredPosition = new Vector2(infoRectActivePosX, infoRect.anchoredPosition.y);
				
			}
		}

		private void UpdateCompassRotation(
			Transform cardinalPivot,
			Transform visualObjPivot,
			Transform elevationIndicatorPivot,
			Transform camTransform,
			Transform target
		)
		{
			// Horizontal: yaw to target, yaw cancelled so cardinals and target follow camera.
			float camYY = camTransform.eulerAngles.y;
			// Vertical: elevation indicator shows where the target is relative to camera in world up.
			Vector3 toTarget = target.position - camTransform.position;
			float distance = toTarget.magnitude;
			float elevationDeg = GetElevationFromVerticalDistance(toTarget.y);
			// Exponential smoothing, t = 1 - e^(-k·dt), is frame-rate independent; with k 8 at 60
			// fps, t ≈ 0.125 per frame.
			float elevationLerpT = 1f - Mathf.Exp(-elevationSmoothing * Time.deltaTime);
			_smoothedElevationDeg = Mathf.Lerp(_smoothedElevationDeg, elevationDeg, elevationLerpT);
			// Visual Obj Z
			if (distance <= alignmentRadius && alignedVisualObjZRotationSpeed != 0f)
			{
				_visualObjZDeg += alignedVisualObjZRotationSpeed * Time.deltaTime;
			}
			else
			{
				_visualObjZDeg = Mathf.Lerp(_visualObjZDeg, 0f, Time.deltaTime * rotationSmoothing);
			}

			var baseQuat = Quaternion.Euler(0f, -camYY, 0f);
			var targetQuat = Quaternion.Euler(0f, camYY, _visualObjZDeg);
			var elevationQuat = Quaternion.Euler(_smoothedElevationDeg, 0f, 0f);

			// Slerp uses dt·rotationSmoothing directly, so 10 at 60 fps moves about 0.167 of the
			// way per frame, and the rotation snaps once that product reaches 1.
			cardinalPivot.localRotation = Quaternion.Slerp(
				cardinalPivot.localRotation,
				baseQuat,
				Time.deltaTime * rotationSmoothing);

			visualObjPivot.localRotation = Quaternion.Slerp(
				visualObjPivot.localRotation,
				targetQuat,
				Time.deltaTime * rotationSmoothing);

			elevationIndicatorPivot.localRotation = Quaternion.Slerp(
				elevationIndicatorPivot.localRotation,
				elevationQuat,
				Time.deltaTime * rotationSmoothing);
		}

		/// <summary>
		/// Differences within ±elevationLevelDistance give 0°, and beyond that the angle rises
		/// linearly to ±90° at the full-deflection distance. For example, with level 2 and full 10,
		/// a difference of 6 gives t = 4/8 and 45°. The 0.001 floor turns the curve into a step
		/// when full ≤ level.
		/// </summary>
		private float GetElevationFromVerticalDistance(float verticalDiff)
		{
			if (verticalDiff >= elevationLevelDistance)
			{
				float range = Mathf.Max(elevationFullDeflectionDistance - elevationLevelDistance, 0.001f);
				float t = Mathf.Clamp01((verticalDiff - elevationLevelDistance) / range);
				return Mathf.Lerp(0f, 90f, t);
			}

			if (verticalDiff <= -elevationLevelDistance)
			{
				float range = Mathf.Max(elevationFullDeflectionDistance - elevationLevelDistance, 0.001f);
				float t = Mathf.Clamp01((-verticalDiff - elevationLevelDistance) / range);
				return Mathf.Lerp(0f, -90f, t);
			}

			return 0f;
		}

		/// <summary>
		/// Here pivot is the camera transform; the distance scale is updated before any of the
		/// alignment early returns.
		/// </summary>
		private void UpdateCompassAlignment(Transform distanceScaleTransform, Transform pivot)
		{
			Vector3 pos = pivot.position;
			
			// Directional alignment: horizontal, angle-based
			Vector3 toTarget = currentTarget.position - pos;
			float distance = toTarget.magnitude;

			if (distanceScaleTransform != null)
			{
				float distanceScale = Mathf.Clamp(distance, distanceScaleLimits.x, distanceScaleLimits.y);
				// Inverting the remapped value makes shorter distances sample higher curve inputs.
				distanceScale = distanceScaleCurve.Evaluate(1.0f - Utility.Remap(distanceScale, distanceScaleLimits.x, distanceScaleLimits.y, 0f, 1f));
				// Scale eases linearly by dt·distanceSmoothing per frame.
				distanceScaleTransform.localScale = Vector3.Lerp(distanceScaleTransform.localScale, Vector3.one * distanceScale, Time.deltaTime * distanceSmoothing);
			}

			if (distance < 1e-6f)
			{
				// Essentially at same position; consider fully aligned.
				ApplyAlignment(1f);
				return;
			}

			// Horizontal-only direction to target
			Vector3 dirToTargetFlat = toTarget;
			dirToTargetFlat.y = 0f;
			if (dirToTargetFlat.sqrMagnitude < 1e-6f)
			{
				// Target is directly above/below; no horizontal direction
				ApplyAlignment(0.0f /* requested 0 dot -> 0 alignment */);
				return;
			}
			dirToTargetFlat.Normalize();

			// Horizontal-only forward for pivot
			Vector3 pivotForwardFlat = pivot.forward;
			pivotForwardFlat.y = 0f;
			if (pivotForwardFlat.sqrMagnitude < 1e-6f)
			{
				ApplyAlignment(0f);
				return;
			}
			pivotForwardFlat.Normalize();

			// Dot product = cos(angle); +1 when pointing at target, -1 when facing away.
			float dot = Vector3.Dot(dirToTargetFlat, pivotForwardFlat);

			// Distance-aware falloff:
			// - Within alignmentRadius: always 1 (fully aligned)
			// - Between alignmentRadius and alignmentRadius + nearAlignmentRange: lerp from 1 to full dot
			// - Beyond that: full dot result.
			float alignment;
			if (distance <= alignmentRadius)
			{
				alignment = 1f;
			}
			else if (nearAlignmentRange <= 0f || distance >= alignmentRadius + nearAlignmentRange)
			{
				alignment = dot;
			}
			else
			{
				// For example, with radius 2, range 4, distance 4 and dot -1, t is 0.5 and
				// alignment is 0.
				alignment = Mathf.Lerp(1f, dot, (distance - alignmentRadius) / nearAlignmentRange);
			}

			ApplyAlignment(alignment);
		}

		/// <summary>
		/// Only moves the smoothed value; LateUpdate publishes it to the shader after the early
		/// returns above.
		/// </summary>
		private void ApplyAlignment(float targetAlignment)
		{
			// frame-rate independent smoothing
			float lerpT = 1f - Mathf.Exp(-alignmentSmoothing * Time.deltaTime);
			_smoothedAlignment = Mathf.Lerp(_smoothedAlignment, targetAlignment, lerpT);
		}
	}
}
