/*
 * Projectile that, on the server, freezes the rigidbodies around the first body it hits by tagging
 * them and tying each with a spring joint to one kinematic anchor, without being destroyed. The
 * first hit creates the anchor and starts a single timer; later hits add bodies to the same
 * anchor. After freezeDuration the timer removes the frozen tag, destroys the joints and anchor
 * and empties both lists. OnDestroy releases joints and anchor early if the projectile goes away
 * first.
 */
using UnityEngine;
using Mirror;
using System.Collections.Generic;
using System.Collections;

namespace ZALVIFEN
{
	/// <summary>
	/// Projectile freeze effect that applies AOE freeze on target collision
	/// without being destroyed, using SpringJoint to connect targets to a shared anchor
	/// </summary>
	public class ProjectileFreeze : BaseProjectile
	{
		#region Variables

		[Header("Freeze Settings")]
		[SerializeField]
		private float freezeDuration = 5f;

		[SerializeField]
		private float jointSpring = 100f;

		[SerializeField]
		private float jointDamper = 10f;

		[Header("AOE Settings")]
		[SerializeField]
		private float aoeRadius = 3f;

		[SerializeField]
		private LayerMask aoeLayerMask = -1;

		/// <summary>
		/// Bodies already handled, used to skip duplicates both on hits and in the sweep.
		/// </summary>
		private List<Rigidbody> frozenTargets = new List<Rigidbody>();
		private List<SpringJoint> frozenJoints = new List<SpringJoint>();
		private GameObject sharedAnchor;

		#endregion

		protected override void OnTargetHit(Collider target, Rigidbody targetRigidbody, NetworkIdentity targetIdentity)
		{
			if (!isServer)
			{
				return;
			}

			if (targetRigidbody == null)
			{
				return;
			}

			if (frozenTargets.Contains(targetRigidbody))
			{
				return;
			}

			PerformAOEFreeze(target.transform.position);
			// Recorded after the sweep so the hit body gets its joint there; if the layer mask
			// excluded it, it is only recorded, with no tag or joint.
			frozenTargets.Add(targetRigidbody);
			stopMoving = true;
		}

		private void PerformAOEFreeze(Vector3 centerPosition)
		{
			if (sharedAnchor == null)
			{
				sharedAnchor = new GameObject("FreezeAnchor");
				sharedAnchor.transform.position = centerPosition;
				Rigidbody anchorRb = sharedAnchor.AddComponent<Rigidbody>();
				anchorRb.isKinematic = true;
				// The timer starts with the anchor, so bodies frozen by later hits are released at
				// the same moment as the first.
				StartCoroutine(BreakAllJointsAfterFreeze());
			}

			Collider[] nearby = Physics.OverlapSphere(centerPosition, aoeRadius, aoeLayerMask);
			foreach (Collider nearbyCollider in nearby)
			{
				// Only a Rigidbody on the collider's own object is taken; the Contains check stops
				// a body with several colliders getting several joints.
				Rigidbody nearbyRb = nearbyCollider.GetComponent<Rigidbody>();
				if (nearbyRb != null && !frozenTargets.Contains(nearbyRb))
				{
					if (nearbyCollider.TryGetComponent<TaggableObject>(out var taggable))
					{
						taggable.AddTag(TagReferences.FrozenTag);
						Debug.Log("[FreezeProjectile] Applied frozen tag to " + nearbyCollider.name);
						if (spellTag != null)
						{
							taggable.AddTag(spellTag);
						}
					}

					// Set recent interactor for valuable object rewards
					if (Caster != null && nearbyRb.TryGetComponent<ValuableObject>(out var valuable))
					{
						valuable.SetRecentInteractor(Caster.netId);
					}

					frozenTargets.Add(nearbyRb);
					// Create joint to shared anchor
					CreateJoint(nearbyRb);
				}
			}
		}

		private void CreateJoint(Rigidbody targetRigidbody)
		{
			SpringJoint joint = targetRigidbody.gameObject.AddComponent<SpringJoint>();
			joint.connectedBody = sharedAnchor.GetComponent<Rigidbody>();
			joint.anchor = Vector3.zero;
			joint.connectedAnchor = Vector3.zero;
			joint.spring = jointSpring;
			joint.damper = jointDamper;
			// Both anchors sit at the body and anchor origins, and the spring pulls the body back
			// once it drifts beyond 0.5 units.
			joint.autoConfigureConnectedAnchor = false;
			joint.minDistance = 0;
			joint.maxDistance = 0.5f;

			frozenJoints.Add(joint);
		}

		protected override bool ShouldDestroyOnTargetHit()
		{
			return false;
		}

		private IEnumerator BreakAllJointsAfterFreeze()
		{
			yield return new WaitForSeconds(freezeDuration);
			foreach (Rigidbody rb in frozenTargets)
			{
				if (rb != null)
				{
					TaggableObject taggable = rb.GetComponent<TaggableObject>();
					if (taggable != null)
					{
						taggable.RemoveTag(TagReferences.FrozenTag);
					}
				}
			}
			foreach (SpringJoint joint in frozenJoints)
			{
				if (joint != null)
				{
					Destroy(joint);
				}
			}

			if (sharedAnchor != null)
			{
				Destroy(sharedAnchor);
			}

			// Once the anchor is destroyed, a later hit builds a new anchor and starts a fresh
			// timer.
			frozenTargets.Clear();
			frozenJoints.Clear();
		}

		private void OnDestroy()
		{
			foreach (SpringJoint joint in frozenJoints)
			{
				if (joint != null)
				{
					Destroy(joint);
				}
			}

			if (sharedAnchor != null)
			{
				Destroy(sharedAnchor);
			}

			frozenTargets.Clear();
			frozenJoints.Clear();
		}

		private void OnDrawGizmosSelected()
		{
			Gizmos.color = Color.cyan;
			Gizmos.DrawWireSphere(transform.position, aoeRadius);
		}
	}
}
