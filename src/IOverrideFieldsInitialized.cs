// Called on a spawned instance once GameplayRoom.ProcessOverrideInstanceField has copied its overridden fields.
public interface IOverrideFieldsInitialized
{
    /// <summary>
    /// Fires after every pair's fields are copied, not just this instance's.
    /// </summary>
    void OnOverrideFieldsInitialized();
}
