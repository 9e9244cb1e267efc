/*
 * The kinds of interest event, with None meaning no kind.
 */
namespace ZALVIFEN
{
    public enum InterestEventType
    {
        None,
        Noise,
        Vandalized,
        Activated
    }
}
