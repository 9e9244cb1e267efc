/// <summary>
/// Contract for entries exposing a float weight and a validity flag.
/// </summary>
public interface IWeightedEntry
{
    float Weight { get; }
    bool IsValid { get; }
}
