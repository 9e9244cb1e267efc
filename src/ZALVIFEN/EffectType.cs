/*
 * Kinds of effect: cooldown reduction or double jump.
 */
namespace ZALVIFEN
{
    public enum EffectType
    {
        CooldownReduction,
        DoubleJump
    }
}
