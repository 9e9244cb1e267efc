/*
 * A spell object fired once, in a direction, when cast.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public interface IInstantSpellSpawnable : ISpellSpawnable
    {
        void Fire(Vector3 direction);
    }
}
