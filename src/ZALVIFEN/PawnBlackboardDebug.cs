/*
 * Draws a floating debug panel above the pawn on every GUI pass, listing pawn, hurtbox and
 * blackboard values. Awake looks up both components on the same object and disables this script if
 * either one is missing. OnGUI projects a point one unit above the transform, along its up axis,
 * through the main camera. It draws nothing when that point is behind the camera or more than 25
 * units away, and fades the panel out over the last 30% of that range. The labels are laid out
 * inside a fixed 200 by 380 box.
 */
using UnityEngine;

namespace ZALVIFEN
{
	/// <summary>
	/// Debug component that displays Pawn, Hurtbox and PawnBlackboard properties using Unity's OnGUI.
	/// </summary>
	public class PawnBlackboardDebug : MonoBehaviour
	{
		private const float maxDistance = 25f;
		
		private PawnBlackboard blackboard;
		private Pawn pawn;

		private void Awake()
		{
			blackboard = GetComponent<PawnBlackboard>();
			pawn = GetComponent<Pawn>();

			if (blackboard == null || pawn == null)
			{
				Debug.LogError("PawnBlackboardDebug requires a PawnBlackboard and Pawn component on the same GameObject!");
				enabled = false;
			}
		}

		private void OnGUI()
		{
			if (blackboard == null) return;

			// Set up styling once for all draws
			GUI.skin.label.fontSize = 12;
			GUI.skin.label.normal.textColor = Color.yellow;
			
			// Project world position to screen space
			Vector3 worldPosition = transform.position + transform.up;
			Vector3 screenPosition = CameraManager.Instance.MainCamera.WorldToViewportPoint(worldPosition);
			
			// Viewport z is the distance in front of the camera, so a negative value means the
			// point is behind it.
			if(screenPosition.z < 0) return;
			if(screenPosition.z > maxDistance) return;
			
			float fadeStart = maxDistance * 0.7f; // Start fading at 70% of max distance
			float fadeAlpha = 1f;
			if (screenPosition.z > fadeStart)
			{
				// With maxDistance 25, fading starts at 17.5. At z = 21.25 the alpha is 1 - 3.75 /
				// 7.5 = 0.5, and at 25 it reaches 0.
				fadeAlpha = Mathf.Clamp01(1f - (screenPosition.z - fadeStart) / (maxDistance - fadeStart));
			}
			
			Color originalColor = GUI.color;
			// Only the alpha changes here, and the previous GUI.color is restored at the end so
			// later GUI drawing keeps its own color.
			GUI.color = new Color(originalColor.r, originalColor.g, originalColor.b, fadeAlpha);
			
			// Viewport y runs upward from the bottom and GUI y runs downward, so y is flipped
			// before scaling to pixels. For example, viewport (0.5, 0.8) on a 1920x1080 screen
			// becomes (960, 216).
			screenPosition.y = 1f - screenPosition.y; // Invert Y for GUI coordinates
			screenPosition = new Vector3(screenPosition.x * Screen.width, screenPosition.y * Screen.height, 0);

			float width = 200f;
			float height = 380f;
			// The box is centred horizontally on the projected point and hangs below it.
			Rect debugRect = new Rect(screenPosition.x - width / 2, screenPosition.y, width, height);
			
			GUI.Box(debugRect, $"{pawn.PlayerName}, netId: {pawn.PlayerNetId}");
			
			// The layout area is inset 10 pixels on each side and starts maxDistance (25) pixels
			// below the box top, which leaves room for the box title.
			GUILayout.BeginArea(new Rect(debugRect.x + 10, debugRect.y + maxDistance, width - 20, height - 35));
			
			// Define common label style with no margins
			GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
			// A copy of the label style with zero margin and padding keeps the rows tightly packed
			// without altering the skin's own label style.
			labelStyle.margin = new RectOffset(0, 0, 0, 0);
			labelStyle.padding = new RectOffset(0, 0, 0, 0);
			
			GUILayout.Label("Pawn Properties:", labelStyle);
			GUILayout.Label($"  Is Dead: {pawn.IsDead}", labelStyle);
			GUILayout.Label($"  Is Extracted: {pawn.IsExtracted}", labelStyle);
			GUILayout.Label($"  Is Polymorphed: {pawn.IsPolymorphed}", labelStyle);
			GUILayout.Label($"  Silenced Locks: {pawn.SilencedLocks}", labelStyle);
			GUILayout.Label($"  Input Lock: {pawn.InputLock}", labelStyle);
			GUILayout.Label($"  Is Skeleton: {pawn.IsSkeleton}", labelStyle);
			
			GUILayout.Space(5f);
			
			GUILayout.Label("Hurtbox Properties:", labelStyle);
			GUILayout.Label($"  Health: {pawn.Hurtbox.Health} / {pawn.Hurtbox.MaxHealth}", labelStyle);
			GUILayout.Label($"  Protected Locks: {pawn.Hurtbox.ProtectedLocks}", labelStyle);
			GUILayout.Label($"  Invulnerable Locks: {pawn.Hurtbox.InvulnerableLocks}", labelStyle);
			GUILayout.Label($"  Death Invul Locks: {pawn.Hurtbox.DeathInvulnerableLocks}", labelStyle);

			GUILayout.Space(5f);
			
			// Player State
			GUILayout.Label($"View State: {blackboard.CurrentViewStateId}", labelStyle);
			GUILayout.Label($"  Grounded: {blackboard.IsGrounded}", labelStyle);
			GUILayout.Label($"  Crouching: {blackboard.IsCrouching}", labelStyle);
			GUILayout.Label($"  Sprinting: {blackboard.IsSprinting}", labelStyle);
			GUILayout.Label($"  Hiding Locks: {blackboard.IsHidingLocks}", labelStyle);
			
			GUILayout.Space(5f);
			
			GUILayout.Label("Hand IK Weights:", labelStyle);
			GUILayout.Label($"  Right: {blackboard.RightHandWeight:F2}, Left: {blackboard.LeftHandWeight:F2}", labelStyle);
			
			GUILayout.Space(5f);
			
			// Aim Data
			GUILayout.Label("Aim Data:", labelStyle);
			// AimTargetPosition is nullable, and a missing value is shown as None.
			GUILayout.Label($"  Pos: {(blackboard.AimTargetPosition == null ? "None" : blackboard.AimTargetPosition.Value.ToString("F2"))}", labelStyle);
			GUILayout.Label($"  Dir: {blackboard.AimDirection:F2}", labelStyle);
			
			GUILayout.EndArea();
			
			// Restore original color
			GUI.color = originalColor;
		}
	}
}
