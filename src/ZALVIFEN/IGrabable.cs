/*
 * Something an identity of type T can grab and release.
 */
namespace ZALVIFEN
{
    public interface IGrabable<in T>
    {
        public bool IsGrabable { get; set; }

        public void HandleGrab(T identity);
        public void ReleaseGrab(T identity);
    }
}
