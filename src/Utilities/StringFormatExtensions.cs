/*
 * Lets a format string call Utility.TryFormat as an extension method on itself.
 */
namespace Utilities
{
    public static class StringFormatExtensions
    {
        public static string TryFormat(this string format, params object[] args)
        {
            return Utility.TryFormat(format, args);
        }
    }
}
