/*
 * Spell that spawns follower projectiles through the shared spawnable-spell pipeline.
 */
using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    public class AchooSpell : SpawnableObjectSpell<ProjectileSpawnFollower>
    {

    }
}
