using UnityEngine;

namespace ZALVIFEN
{
    public enum ReflectionsQuality { Low }
}
