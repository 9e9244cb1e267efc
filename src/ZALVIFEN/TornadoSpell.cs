/*
 * A spawnable-object spell for ProjectileTornado with no behaviour beyond the base class.
 */
namespace ZALVIFEN
{
	public class TornadoSpell : SpawnableObjectSpell<ProjectileTornado>
	{
		public override bool Weaved()
		{
			return true;
		}
	}
}
