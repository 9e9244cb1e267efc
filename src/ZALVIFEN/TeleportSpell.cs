/*
 * A teleport spell that can be linked to a parent TeleportSpell. It passes activation and
 * deactivation on to that parent and requires both spells to be ready before it can cast.
 * Activation starts a channel lasting teleportTime seconds, and CanCast refuses for as long as it
 * runs.
 */
using System.Collections;
using UnityEngine;

namespace ZALVIFEN
{
	public class TeleportSpell : SpawnableObjectSpell<ProjectileTeleporter>
	{
		[SerializeField]
		private float teleportTime = 1.1f;
		[SerializeField]
		private TeleportSpell parentSpell;
		
		/// <summary>
		/// Set on activation and cleared when the Channeling coroutine finishes. CanCast returns
		/// false while it is true.
		/// </summary>
		private bool isChanneling;

		public override void OnSpellActivate()
		{
			base.OnSpellActivate();
			
			if (parentSpell != null)
			{
				// Runs after this spell's own base activation has completed.
				parentSpell.SetCastData();
			}

			isChanneling = true;
			StartCoroutine(Channeling());
		}
		
		public override void OnSpellDeactivate()
		{
			base.OnSpellDeactivate();
			
			if (parentSpell != null)
			{
				parentSpell.OnSpellDeactivate();
			}
		}

		private IEnumerator Channeling()
		{
			yield return new WaitForSeconds(teleportTime);
			isChanneling = false;
		}
		
		public override bool CanCast()
		{
			// Check parent spell first if it exists
			if (parentSpell != null)
			{
				// The parent is checked with the same conditions as this spell itself, and any
				// failure here blocks the cast even if this spell is ready.
				if (parentSpell.IsCasting || parentSpell.IsOnCooldown || !parentSpell.isInitialized || 
				    parentSpell.NetworkcasterIdentity == null || isChanneling)
				{
					return false;
				}

				// Check if parent has infinite charges
				if (!parentSpell.HasInfiniteCharges)
				{
					int charge = parentSpell.spellData.chargePerCast;
					int chargeCost = parentSpell.spellData.chargeCostPerSecondCast;
					
					// Example: 3 charges with chargePerCast 2 pass this check, but a
					// chargeCostPerSecondCast of 5 then fails the next one.
					if (parentSpell.currentCharges < charge)
					{
						return false;
					}

					// Check cost per second if applicable
					if (chargeCost > 0 && parentSpell.currentCharges < chargeCost)
					{
						return false;
					}
				}
			}
			
			// Then check our own spell state
			if (isCasting || IsOnCooldown || !isInitialized || 
			    NetworkcasterIdentity == null || isChanneling)
			{
				return false;
			}

			// Check if we have infinite charges
			if (!HasInfiniteCharges)
			{
				int charge = spellData.chargePerCast;
				int chargeCost = spellData.chargeCostPerSecondCast;
				
				if (currentCharges < charge)
				{
					return false;
				}

				// Check cost per second if applicable
				if (chargeCost > 0 && currentCharges < chargeCost)
				{
					return false;
				}
			}

			return true;
		}
		
		public override bool Weaved()
		{
			return true;
		}
	}
}
