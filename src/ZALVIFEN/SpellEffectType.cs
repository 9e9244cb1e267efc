/*
 * Enumeration of spell effect kinds; the members take the default values 0 to 4 in the order
 * listed.
 */
namespace ZALVIFEN
{
    public enum SpellEffectType
    {
        Cast,
        Spawn,
        End,
        Impact,
        Destroy
    }
}
