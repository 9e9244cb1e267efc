/*
 * Network component with an empty overridable spell-spawn initialization hook.
 */
using Mirror;

namespace ZALVIFEN
{
    public class PropSpawnable : NetworkBehaviour, ISpellSpawnable
    {
        public virtual void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
        }
    }
}
