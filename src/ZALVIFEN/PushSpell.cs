/*
 * Spawns ProjectilePush objects using only the inherited spawnable-spell behavior.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PushSpell : SpawnableObjectSpell<ProjectilePush>
    {

    }
}
