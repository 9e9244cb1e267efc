/*
 * Something that can be set alight or put out.
 */
namespace ZALVIFEN
{
    public interface IIgnitable
    {
        public bool SetIgnited(bool ignited);
    }
}
