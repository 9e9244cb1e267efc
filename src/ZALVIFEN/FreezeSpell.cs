/*
 * Binds the shared spawnable-object spell behaviour to ProjectileFreeze and adds nothing of its
 * own.
 */
using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    public class FreezeSpell : SpawnableObjectSpell<ProjectileFreeze>
    {

    }
}
