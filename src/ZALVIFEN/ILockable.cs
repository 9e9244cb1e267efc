/*
 * Something an identity of type T can check, lock and unlock.
 */
namespace ZALVIFEN
{
    public interface ILockable<in T>
    {
        public bool CanLock(T identity);
        public bool CanUnlock(T identity);
        public bool TryLock(T identity);
        public bool TryUnlock(T identity);
    }
}
