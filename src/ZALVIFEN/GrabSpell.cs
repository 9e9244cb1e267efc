/*
 * Binds the shared spawnable-object spell behaviour to ProjectileHand and adds nothing of its own.
 */
using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    public class GrabSpell : SpawnableObjectSpell<ProjectileHand>
    {

    }
}
