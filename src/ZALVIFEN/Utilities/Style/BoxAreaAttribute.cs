/*
 * The global BoxAreaAttribute restricted to fields, with nothing added.
 */
using System;

namespace ZALVIFEN.Utilities.Style
{
    [AttributeUsage(AttributeTargets.Field)]
    public class BoxAreaAttribute : global::BoxAreaAttribute
    {
    }
}
