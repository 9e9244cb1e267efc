/*
 * Lists the phoneme kinds a value can name, with None first as the default.
 */
namespace ZALVIFEN
{
    public enum PhonemeType
    {
        None,
        Tongue,
        EE,
        OO,
        UU
    }
}
