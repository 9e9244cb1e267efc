/*
 * A spawnable-object spell for PropSpawnable that adds nothing beyond returning true from Weaved.
 */
using UnityEngine;

namespace ZALVIFEN
{
	public class SpawnPropSpell : SpawnableObjectSpell<PropSpawnable>
	{
		public override bool Weaved()
		{
			return true;
		}
	}
}
