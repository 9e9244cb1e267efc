using UnityEngine;

namespace ZALVIFEN
{
    public class VfxOverride { }
}
