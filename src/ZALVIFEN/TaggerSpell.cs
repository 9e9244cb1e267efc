/*
 * A spawnable-object spell for ProjectileTag with no behaviour beyond the base class.
 */
namespace ZALVIFEN
{
	public class TaggerSpell : SpawnableObjectSpell<ProjectileTag>
	{
		public override bool Weaved()
		{
			return true;
		}
	}
}
