/*
 * An object spawned by a spell, told its caster and its owning spell.
 */
using Mirror;

namespace ZALVIFEN
{
    public interface ISpellSpawnable
    {
        void Initialize(NetworkIdentity caster, Spell ownerSpell);
    }
}
