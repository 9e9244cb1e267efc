/*
 * Pulls a networked rigidbody that enters the trigger into an orbit around a flush point, then
 * into the point itself, and counts it as a clog. All of this runs on the server. A captured body
 * is held in targetRigidbody, and FlushSequence steers it with forces for flushSpinDuration
 * seconds. It then sets its position directly for lerpToCenterTime seconds. On success it plays a
 * sound on clients, replicates isClogged, raises OnClogged, adds score and destroys the body.
 * Interaction is refused while a flush runs or the toilet is clogged.
 */
using System;
using System.Collections;
using UnityEngine;
using Mirror;
using FMODUnity;

namespace ZALVIFEN
{
	public class FlushCloggedComponent : NetworkBehaviour, ITriggereable
	{
		/// <summary>
		/// The default of ~0 sets every bit, so colliders on any layer can start a flush unless
		/// this is narrowed in the inspector.
		/// </summary>
		[SerializeField] private LayerMask triggerLayer = ~0;
		
		[Header("References")]
		[SerializeField] private Interactable interactable;
		[SerializeField] private Transform toiletFlushPoint;
		[SerializeField] private GameObject cloggedObj;

		[Header("Flush Settings")]
		[SerializeField] private float flushSpinDuration = 3f;
		[SerializeField] private float lerpToCenterTime = 1f;
		[SerializeField] private float spinSpeed = 2f;
		[SerializeField] private float downwardForce = 3f;
		[SerializeField] private float spinRadius = 1f;
		[SerializeField] private int scoreOnSuccess = 10;

		[Header("Audio")]
		[SerializeField] private EventReference cloggedSfx;

		/// <summary>
		/// Replicated to clients, where the hook shows cloggedObj. Nothing in this class sets it
		/// back to false.
		/// </summary>
		[SyncVar(hook = nameof(OnIsCloggedChanged))] private bool isClogged = false;
		public bool NetworkisClogged { get => isClogged; set => isClogged = value; }
		private Rigidbody targetRigidbody = null;
		private bool isFlushing = false;
		private Coroutine flushCoroutine;
		private float spinAngle = 0f;

		public static event Action<FlushCloggedComponent> OnClogged;

		private void Awake()
		{
			cloggedObj.SetActive(false);

			if (interactable != null)
			{
				interactable.CanInteractAction += CanInteractAction;
			}
		}

		private void OnDestroy()
		{
			if (interactable != null)
			{
				interactable.CanInteractAction -= CanInteractAction;
			}
		}

		/// <summary>
		/// The interactable asks this before allowing use, so interaction is refused mid-flush or
		/// once clogged.
		/// </summary>
		private bool CanInteractAction( NetworkIdentity identity,  Interactable interactable)
		{
			return !isFlushing && !isClogged;
		}

		/// <summary>
		/// This function is called by the interactable component when the object is interacted with.
		/// </summary>
		public void Trigger()
		{
			StartFlush();
		}

		/// <summary>
		/// Only one body is held at a time. The collider's root is used so that child colliders
		/// resolve to the whole object, which must carry a NetworkIdentity because it is later
		/// destroyed through NetworkServer.
		/// </summary>
		private void OnTriggerEnter(Collider other)
		{
			if (!isServer) return;
			if (!Utilities.Utility.MaskContainsLayer(triggerLayer, other.gameObject.layer)) return;
			if (targetRigidbody != null) return;

			var root = other.transform.root;

			if (root.TryGetComponent<Rigidbody>(out var rigidbody) && root.TryGetComponent<NetworkIdentity>(out var networkIdentity))
			{
				targetRigidbody = rigidbody;
				spinAngle = 0f;
				StartFlush();
			}
		}

		private void OnTriggerExit(Collider other)
		{
			if (!isServer) return;
			if (!Utilities.Utility.MaskContainsLayer(triggerLayer, other.gameObject.layer)) return;
			if (targetRigidbody == null) return;

			var root = other.transform.root;

			if (root.TryGetComponent<Rigidbody>(out var rigidbody) && root.TryGetComponent<NetworkIdentity>(out var networkIdentity) && targetRigidbody == rigidbody)
			{
				// With the target cleared, the running coroutine breaks out at its next null
				// check, so a body that leaves early is never counted as a clog.
				targetRigidbody = null;
			}
		}

		/// <summary>
		/// Trigger also lands here, but it does nothing unless OnTriggerEnter has captured a body.
		/// The isFlushing check stops a second coroutine from starting.
		/// </summary>
		public void StartFlush()
		{
			if (isFlushing || targetRigidbody == null) return;

			isFlushing = true;
			flushCoroutine = StartCoroutine(FlushSequence());
		}

		/// <summary>
		/// Halts steering only; targetRigidbody and isClogged are left as they are.
		/// </summary>
		public void StopFlush()
		{
			if (!isFlushing) return;

			isFlushing = false;
			if (flushCoroutine != null)
			{
				StopCoroutine(flushCoroutine);
				flushCoroutine = null;
			}
		}

		private IEnumerator FlushSequence()
		{
			if (targetRigidbody == null)
			{
				yield break;
			}

			// The body's height above the flush point. It is kept through the spin and shrinks to
			// zero during the lerp.
			float startHeight = targetRigidbody.transform.position.y - toiletFlushPoint.position.y;
			float elapsedTime = 0f;

			// Spin phase - spinning in circles
			while (elapsedTime < flushSpinDuration)
			{
				if (targetRigidbody == null)
				{
					break;
				}

				// spinAngle is in radians, so with spinSpeed 2 one orbit takes about 3.14 s.
				spinAngle += spinSpeed * Time.deltaTime;

				Vector3 localOffset = new Vector3(
					Mathf.Cos(spinAngle) * spinRadius,
					startHeight,
					Mathf.Sin(spinAngle) * spinRadius
				);

				Vector3 desiredPosition = toiletFlushPoint.position + localOffset;
				Vector3 directionToDesired = (desiredPosition - targetRigidbody.transform.position).normalized;

				// Because the direction is normalized, the pull toward the orbit point is a fixed
				// 10 m/s² whatever the distance. In this phase the body is moved only by forces.
				targetRigidbody.AddForce(directionToDesired * 10f, ForceMode.Acceleration);
				targetRigidbody.AddForce(Vector3.down * downwardForce, ForceMode.Acceleration);
				targetRigidbody.angularVelocity = Vector3.up * -spinSpeed * 2f;

				elapsedTime += Time.deltaTime;
				yield return null;
			}

			// Lerp to center phase - directly lerp position and rotation
			if (targetRigidbody != null)
			{
				float lerpElapsed = 0f;
				while (lerpElapsed < lerpToCenterTime)
				{
					if (targetRigidbody == null)
					{
						break;
					}

					lerpElapsed += Time.deltaTime;
					float progress = lerpElapsed / lerpToCenterTime;

					// Continue spinning while lerping
					spinAngle += spinSpeed * Time.deltaTime;

					// Lerp the spin radius from current orbital distance to center
					float currentRadius = Mathf.Lerp(spinRadius, 0f, progress);

					// At progress 0.5, with spinRadius 1 and startHeight 2, the radius is 0.5 and
					// the height is 1. At progress 1 the body sits on the flush point.
					Vector3 localOffset = new Vector3(
						Mathf.Cos(spinAngle) * currentRadius,
						startHeight * (1f - progress),
						Mathf.Sin(spinAngle) * currentRadius
					);

					Vector3 targetPosition = toiletFlushPoint.position + localOffset;

					// Directly set position and rotation
					targetRigidbody.transform.position = targetPosition;
					// Rotate takes degrees, so Rad2Deg converts the radian spin rate. The turn
					// fades to nothing as progress nears 1.
					targetRigidbody.transform.Rotate(Vector3.up, -spinSpeed * (1f - progress) * Time.deltaTime * Mathf.Rad2Deg);

					yield return null;
				}

				if (targetRigidbody != null)
				{
					// The sound RPC, the SyncVar, the event and the score all go out before the
					// body is destroyed. Score changes only when scoreOnSuccess is nonzero.
					RpcOnClogged();
					NetworkisClogged = true;
					OnClogged?.Invoke(this);
					if (scoreOnSuccess != 0)
					{
						GameManager.Instance.ModifyRoundScore(scoreOnSuccess);
						GameManager.Instance.RpcOnScoreEvent(scoreOnSuccess, transform.position);
					}
					NetworkServer.Destroy(targetRigidbody.gameObject);
				}
			}

			// Reached after a success and after an early break, so a later entry can start a new
			// flush.
			isFlushing = false;
			flushCoroutine = null;
		}

		[ClientRpc]
		private void RpcOnClogged()
		{
			if (Service.Get<AudioManager>(out var audioManager))
			{
				audioManager.PlayEvent(cloggedSfx, transform.position, 1f, true, null, true);
			}
		}

		/// <summary>
		/// Runs when the replicated flag changes, toggling the clogged visual to match.
		/// </summary>
		private void OnIsCloggedChanged(bool oldValue, bool newValue)
		{
			cloggedObj.SetActive(isClogged);
		}
	}
}
